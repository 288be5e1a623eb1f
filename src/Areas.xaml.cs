/*
 * Shows the server's list of areas as rows, each with a label and a switch, and keeps the shared
 * MainPage.mp.selectedAreas list in step with the switches. The constructor asks the server for
 * "GetAreas" and passes HandleReturn as the callback, which builds one AreaDisplay per returned
 * row and hands them to cbAreas with CustomCell as the template. Each switch change edits
 * selectedAreas and then saves the whole list under the "Areas" application property.
 */
using System;
using System.Collections.Generic;


using Xamarin.Forms;

namespace Client_View
{
    public partial class Areas : ContentPage
    {
        /// <summary>
        /// Rows parsed from the "GetAreas" reply; column 0 of each row is used as the area name.
        /// </summary>
        string[][] szAreaRows;

        static Areas ar;
        class CustomCell : ViewCell
        {
            private Label areaText;
            private Switch selectedSwitch;
            /// <summary>
            /// Makes selectedAreas match this switch: a name already in the list is removed when
            /// switched off and never added twice, and a name not in the list is added when
            /// switched on. Blank or null names are never added.
            /// </summary>
            public void selectedSwitch_Toggled(object sender, EventArgs e)
            {
                bool bSelected = ((ToggledEventArgs)e).Value;
                bool bAdd = bSelected;

                for( int i=0;i<MainPage.mp.selectedAreas.Count; i++)
                {
                    if( MainPage.mp.selectedAreas[i] == areaText.Text)
                    {
                        if (!bSelected)
                        {
                            MainPage.mp.selectedAreas.RemoveAt(i);
                        }
                        bAdd = false;
                        break;
                    }
                }
                if(bAdd && areaText.Text != null && areaText.Text != "")
                {
                    MainPage.mp.selectedAreas.Add(areaText.Text);
                }

                // Saves the list as one string with ";;;" after every name, so ["A","B"] becomes
                // "A;;;B;;;" and an empty list becomes "".
                string x = "";
                foreach(string s in MainPage.mp.selectedAreas)
                {
                    x = x + s + ";;;";
                }
                Application.Current.Properties["Areas"] = x;
            }
            public CustomCell()
            {
                areaText = new Label
                {
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.Center
                };
                areaText.SetBinding(Label.TextProperty, new Binding("Name"));
                selectedSwitch = new Switch();

                selectedSwitch.Toggled += selectedSwitch_Toggled;
                // The handler is attached before this binding, so a row bound with Selected true
                // also raises Toggled; its name is already in selectedAreas, so the handler only
                // saves the list again.
                selectedSwitch.SetBinding(Switch.IsToggledProperty, new Binding("Selected"));

                var grid = new Grid();
                grid.RowDefinitions.Add(new RowDefinition());
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                // The switch goes in column 1 and the label in column 0 of a single row with two
                // equal columns.
                grid.Children.Add(selectedSwitch, 1, 0);
                grid.Children.Add(areaText, 0, 0);
                View = grid;
            }
        }
        private class AreaDisplay
        {
            public string Name { get; set; }
            public bool Selected { get; set; }
        }

        public Areas()
        {
            InitializeComponent();
            ar = this;
            // The reply arrives through HandleReturn, which fills cbAreas.
            MainPage.mp.CallServerFunctionRetry("GetAreas", false, HandleReturn, true);
        }
        void Back_Tapped(object sender, EventArgs e)
        {
            Navigation.PopAsync();
        }
        /// <summary>
        /// A null reply or no parsed rows leaves the list as it was; the method returns true in
        /// every case.
        /// </summary>
        public bool HandleReturn(string szIn)
        {
            if (szIn != null)
            {
                szAreaRows = MainPage.mp.getReturnedRows(szIn);
                List<AreaDisplay> l = new List<AreaDisplay>();
                DataTemplate d = new DataTemplate(typeof(CustomCell));
                if (szAreaRows != null)
                {
                    for (int i = 0; i < szAreaRows.Length; i++)
                    {
                        AreaDisplay a = new AreaDisplay();
                        a.Name = szAreaRows[i][0];
                        a.Selected = false;
                        // A row starts switched on when its name is already in selectedAreas, so
                        // earlier choices show again when the page reopens.
                        foreach (string s in MainPage.mp.selectedAreas)
                        {
                            if(s == szAreaRows[i][0])
                            {
                                a.Selected = true;
                            }
                        }
                        l.Add(a);
                    }
                    cbAreas.ItemsSource = l;
                    cbAreas.ItemTemplate = d;
                }
            }
            return true;
        }
    }
}
