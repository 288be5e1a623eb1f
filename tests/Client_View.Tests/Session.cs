using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using FormsHost;
using GPSService;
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
        public static readonly XElement Sample = XElement.Load("rota.xml");
        public readonly string PropertiesFile = Path.Combine(Directory.CreateTempSubdirectory().FullName, "properties.json");
        public readonly StringWriter Output = new StringWriter();
        public Host Host;
        public readonly List<Func<bool>> Timers = new List<Func<bool>>();

        public Session() => Start();

        /// <summary>
        /// Also starts the GPS service stand-in on a free loopback port, serving the data, and
        /// points the app at it with the areas selected.
        /// </summary>
        public Session(XElement data, params string[] areas) : this()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var address = "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            data.Save(PropertiesFile + ".xml");
            new Service(address, PropertiesFile + ".xml").Start();
            MainPage.mp.m_szServer = address;
            MainPage.mp.selectedAreas.AddRange(areas);
        }

        /// <summary>
        /// Starts the app as a new process would, with no login from an earlier test armed.
        /// </summary>
        public void Start()
        {
            Waiter.stop();
            Host = new TimedHost(PropertiesFile, Output, Timers);
        }

        /// <summary>
        /// FormsHost with the app's timers kept for the test to run.
        /// </summary>
        class TimedHost(string propertiesFile, TextWriter output, List<Func<bool>> timers) : Host(propertiesFile, output)
        {
            public override void StartTimer(TimeSpan interval, Func<bool> callback) => timers.Add(callback);
        }

        /// <summary>
        /// Runs the timers as if their time had come, and gives how many are started or kept for later.
        /// </summary>
        public int RunTimers()
        {
            var due = Timers.ToList();
            Timers.Clear();
            foreach (var timer in due)
                if (timer())
                    Timers.Add(timer);
            Host.Settle();
            return Timers.Count;
        }

        public void Do(string command) => Host.Command(command);

        public List<View> Views => Host.Views(Host.CurrentPage());

        public void Tap(string text) => Do("tap " + (Views.FindIndex(v => v is Button button && button.Text == text) + 1));

        /// <summary>
        /// Taps the view and gives what the host printed for it, the alerts it raised included.
        /// </summary>
        public string Tap(View view)
        {
            Output.GetStringBuilder().Clear();
            Do("tap " + (Views.IndexOf(view) + 1));
            return Output.ToString();
        }

        /// <summary>
        /// From the main page, logs in as the user the Login page selects.
        /// </summary>
        public void LogIn(string password)
        {
            Tap("Login");
            Do("type 2 " + password);
            Tap("Login");
        }

        /// <summary>
        /// The sample data with the given visits and clocks in place of its own.
        /// </summary>
        public static XElement Plan(params XElement[] items)
        {
            var data = new XElement(Sample);
            data.Elements().Where(e => e.Name == "VISIT" || e.Name == "CLOCK").Remove();
            data.Add(items);
            return data;
        }

        public static XElement Visit(int client, int employee, int start, int end) =>
            new XElement("VISIT", new XAttribute("CLIENT", client), new XAttribute("EMPLOYEE", employee), new XAttribute("START", Time(start)), new XAttribute("END", Time(end)));

        public static XElement Clock(int client, int employee, int minute, string direction) =>
            new XElement("CLOCK", new XAttribute("CLIENT", client), new XAttribute("EMPLOYEE", employee), new XAttribute("TIME", Time(minute)), new XAttribute("DIRECTION", direction));

        public static string Time(int minute) => (minute / 60).ToString("00") + ":" + (minute % 60).ToString("00");

        /// <summary>
        /// The Rota's row names, between its "Name" label and the header's first slot.
        /// </summary>
        public List<Label> RowNames => Views.OfType<Label>().SkipWhile(l => l.Text != "Name").Skip(1).TakeWhile(l => l.Text != "00:00").ToList();

        /// <summary>
        /// The Rota's slot labels, the ones that can be tapped, 96 a row.
        /// </summary>
        public List<Label> Slots() => Views.OfType<Label>().Where(l => l.GestureRecognizers.Count > 0).ToList();

        public List<Label> Slots(string row) => Slots().Skip(RowNames.FindIndex(l => l.Text == row) * 96).Take(96).ToList();
    }
}
