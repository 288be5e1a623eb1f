// Stand-in for the phone platform (a Xamarin.Forms Android or iOS head, none of which is served or
// runs here): a console program that does the platform's part for Client_View and no more. It runs
// the app's one main loop, keeps Application.Properties in a file, answers alerts, and shows the
// current page as a numbered list of views that the commands read from standard input touch.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Client_View;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace FormsHost
{
    public class Host : SynchronizationContext, IPlatformServices, ISystemResourcesProvider, IDeserializer
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly Thread mainThread = Thread.CurrentThread;
        readonly string propertiesFile;
        readonly TextWriter output;
        int running; // the app's async void calls (CallServerFunctionRetry) not yet finished
        public bool Quit;
        public App App;

        public Host(string propertiesFile, TextWriter output)
        {
            this.propertiesFile = propertiesFile;
            this.output = output;
            SetSynchronizationContext(this);
            Device.PlatformServices = this;
            DependencyService.RegisterSingleton<ISystemResourcesProvider>(this);
            DependencyService.RegisterSingleton<IDeserializer>(this);
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, alert) =>
            {
                output.WriteLine("Alert: " + alert.Title + ": " + alert.Message + " [" + alert.Cancel + "]");
                // Every alert is printed and answered at once with false, as if its cancel button
                // were pressed; on a real device the task completes only when the user dismisses
                // the dialog.
                alert.SetResult(false);
            });
            App = new App();
            App.SendStart();
        }

        public void Command(string line)
        {
            try
            {
                var words = line.Trim().Split(new[] { ' ' }, 3);
                if (words[0] == "quit")
                {
                    App.SendSleep();
                    Quit = true;
                    return;
                }
                if (words[0] != "show")
                {
                    var page = CurrentPage();
                    var view = Views(page)[int.Parse(words[1]) - 1];
                    // As a platform does on each user interaction; a timed-out user's touch goes
                    // no further than the page it leaves.
                    App.m_mp.ActivityOccurred();
                    if (page == CurrentPage())
                        Touch(words[0], view, words.Length > 2 ? words[2] : "");
                }
                Settle();
            }
            catch (Exception e)
            {
                output.WriteLine("? " + e.Message);
            }
            Show();
        }

        static void Touch(string command, View view, string text)
        {
            if (command == "tap" && view is Button button)
                ((IButtonController)button).SendClicked();
            else if (command == "tap")
                foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>())
                    tap.SendTapped(view);
            else if (command == "type")
                ((InputView)view).Text = text;
            else if (command == "pick")
                ((Picker)view).SelectedIndex = int.Parse(text);
            else if (command == "toggle")
                ((Switch)view).IsToggled = !((Switch)view).IsToggled;
            else
                throw new ArgumentException("unknown command " + command);
        }

        public void RunOne() => queue.Take()();

        /// <summary>
        /// Runs the main loop until nothing is queued and no server call is under way, or ten
        /// seconds have passed.
        /// </summary>
        public void Settle()
        {
            var until = DateTime.Now.AddSeconds(10);
            while ((running > 0 || queue.Count > 0) && queue.TryTake(out var action, Math.Max(0, (int)(until - DateTime.Now).TotalMilliseconds)))
                action();
        }

        public Page CurrentPage()
        {
            var page = App.MainPage is NavigationPage navigation ? navigation.CurrentPage : App.MainPage;
            ((IVisualElementController)page).IsPlatformEnabled = true;
            return page;
        }

        /// <summary>
        /// The views that show prints and the commands number, in the order of the page's tree.
        /// </summary>
        public static List<View> Views(Element element, List<View> views = null)
        {
            views = views ?? new List<View>();
            if (element is Button || element is Label || element is InputView || element is Picker || element is Switch)
                views.Add((View)element);
            var children = element is ListView list ? ((ITemplatedItemsView<Cell>)list).TemplatedItems : ((IElementController)element).LogicalChildren.AsEnumerable();
            foreach (var child in children)
                Views(child, views);
            return views;
        }

        public void Show()
        {
            var page = CurrentPage();
            output.WriteLine("== " + page.GetType().Name);
            var n = 0;
            foreach (var view in Views(page))
                output.WriteLine(++n + " " + view.GetType().Name + " " + Describe(view));
        }

        static string Describe(View view)
        {
            switch (view)
            {
                case Button button: return button.Text;
                case Label label: return label.Text + " (" + ColorName(label.BackgroundColor) + ")";
                case InputView input: return input.Text;
                case Picker picker: return string.Join(", ", picker.Items) + " (" + picker.SelectedIndex + ")";
                default: return ((Switch)view).IsToggled ? "on" : "off";
            }
        }

        static string ColorName(Color color) => color.IsDefault ? "Default" :
            typeof(Color).GetFields(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(f => color.Equals(f.GetValue(null)))?.Name ?? color.ToHex();

        public override void Post(SendOrPostCallback callback, object state) => queue.Add(() => callback(state));

        public override void Send(SendOrPostCallback callback, object state)
        {
            var done = new ManualResetEventSlim();
            Post(_ => { callback(state); done.Set(); }, null);
            done.Wait();
        }

        public override void OperationStarted() => Interlocked.Increment(ref running);

        public override void OperationCompleted() => Interlocked.Decrement(ref running);

        public bool IsInvokeRequired => Thread.CurrentThread != mainThread;

        public void BeginInvokeOnMainThread(Action action) => queue.Add(action);

        public virtual void StartTimer(TimeSpan interval, Func<bool> callback) =>
            Task.Delay(interval).ContinueWith(_ => queue.Add(() => { if (callback()) StartTimer(interval, callback); }));

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string RuntimePlatform => "FormsHost";

        /// <summary>
        /// Every named font size is 14 here, whatever the size or element, whereas the platforms
        /// give a size for each NamedSize.
        /// </summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => 14;

        /// <summary>
        /// Always Unspecified, whereas a device reports its light or dark theme.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Unspecified;

        /// <summary>
        /// Returns an empty dictionary on each call, whereas the platforms' providers fill in the
        /// device styles.
        /// </summary>
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();

        /// <summary>
        /// Values come back only as strings, whereas the platforms' deserializer restores the type
        /// each value was saved with.
        /// </summary>
        public Task<IDictionary<string, object>> DeserializePropertiesAsync() =>
            Task.FromResult<IDictionary<string, object>>(File.Exists(propertiesFile)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(propertiesFile)).ToDictionary(p => p.Key, p => (object)p.Value)
                : new Dictionary<string, object>());

        public Task SerializePropertiesAsync(IDictionary<string, object> properties)
        {
            File.WriteAllText(propertiesFile, JsonSerializer.Serialize(properties));
            return Task.CompletedTask;
        }

        /// <summary>
        /// These members throw here, whereas the platforms implement them, so under this host the
        /// app has no tickers, hashes, named colours, streams, isolated storage, URI opening or
        /// quitting.
        /// </summary>
        public Ticker CreateTicker() => throw new NotSupportedException();
        public string GetHash(string input) => throw new NotSupportedException();
        public string GetMD5Hash(string input) => throw new NotSupportedException();
        public Color GetNamedColor(string name) => throw new NotSupportedException();
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
        public void OpenUriAction(Uri uri) => throw new NotSupportedException();
        public void QuitApplication() => throw new NotSupportedException();
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => throw new NotSupportedException();
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            var host = new Host(args.Length > 0 ? args[0] : "Client_View.properties.json", Console.Out);
            host.Show();
            new Thread(() =>
            {
                for (string line; (line = Console.ReadLine()) != null;)
                {
                    var command = line;
                    host.Send(_ => host.Command(command), null);
                }
                host.Post(_ => host.Command("quit"), null);
            }) { IsBackground = true }.Start();
            while (!host.Quit)
                host.RunOne();
        }
    }
}
