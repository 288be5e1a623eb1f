using Xamarin.Forms;

namespace Client_View
{
	public partial class App : Application
	{
        /// <summary>
        /// Static so other code reaches this app and the exact MainPage instance wrapped as
        /// navigation root.
        /// </summary>
        public static App m_App;
        public static MainPage m_mp;
		public App ()
		{
			InitializeComponent();

            m_App = this;
            m_mp = new MainPage();

            // The root page of your application
            MainPage = new NavigationPage(m_mp);
		}

		protected override void OnStart ()
		{
			// Handle when your app starts
		}

		protected override void OnSleep ()
		{
			// Handle when your app sleeps
		}

		protected override void OnResume ()
		{
			// Handle when your app resumes
		}
	}
}
