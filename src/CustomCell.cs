/*
 * Defines a list cell that carries three bindable string values, each defaulting to an empty
 * string, and a label subclass that adds a free-form string tag.
 */
using Xamarin.Forms;

namespace Client_View
{
    public class FastCell : ViewCell
    {
        /// <summary>
        /// Each property is registered under the same name as its wrapper property, so XAML
        /// bindings and the GetValue/SetValue wrappers address the same stored value.
        /// </summary>
        public static readonly BindableProperty NameProperty =
            BindableProperty.Create("Name", typeof(string), typeof(FastCell), "");

        public static readonly BindableProperty CategoryProperty =
            BindableProperty.Create("Category", typeof(string), typeof(FastCell), "");

        public static readonly BindableProperty ImageFilenameProperty =
            BindableProperty.Create("ImageFilename", typeof(string), typeof(FastCell), "");

        public string Name
        {
            get { return (string)GetValue(NameProperty); }
            set { SetValue(NameProperty, value); }
        }

        public string Category
        {
            get { return (string)GetValue(CategoryProperty); }
            set { SetValue(CategoryProperty, value); }
        }

        public string ImageFilename
        {
            get { return (string)GetValue(ImageFilenameProperty); }
            set { SetValue(ImageFilenameProperty, value); }
        }
    }

    /// <summary>
    /// Tag is a plain public field, not a bindable property, so changing it raises no
    /// property-change notification and cannot be bound from XAML.
    /// </summary>
    class MyLabel : Label
    {
        public string Tag = "";
    }
}
