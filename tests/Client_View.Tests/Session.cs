using System.Collections.Generic;
using System.IO;
using System.Linq;
using Client_View;
using FormsHost;
using Xamarin.Forms;
using Xunit;

// The app keeps its state in statics: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Client_View.Tests
{
    /// <summary>
    /// Client_View started as FormsHost starts it, with its properties in a file of its own.
    /// </summary>
    public class Session
    {
        public readonly string PropertiesFile = Path.Combine(Directory.CreateTempSubdirectory().FullName, "properties.json");
        public readonly StringWriter Output = new StringWriter();
        public Host Host;

        public Session() => Start();

        public void Start() => Host = new Host(PropertiesFile, Output);

        public void Do(string command) => Host.Command(command);

        public List<View> Views => Host.Views(Host.CurrentPage());

        public void Tap(string text) => Do("tap " + (Views.FindIndex(v => v is Button button && button.Text == text) + 1));
    }
}
