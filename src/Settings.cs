/*
 * Settings page that shows the server address, project number and timeout held on MainPage.mp.
 * Back copies the edited fields back, parsing the numbers with Int32Parse, and stores them in
 * Application.Current.Properties, while Cancel closes the page and changes nothing.
 */
using System;
using Xamarin.Forms;

namespace Client_View {
  public partial class Settings : ContentPage {

    public Settings() {
      InitializeComponent();

      tbIP.Text = MainPage.mp.m_szServer;
      tbProduct.Text = MainPage.mp.m_nProject.ToString();
      tbTimeOut.Text = MainPage.mp.m_nTimeOut.ToString();
    }

    private void Back_Tapped(object sender, EventArgs e) {

      Navigation.PopAsync();

      MainPage.mp.m_szServer = tbIP.Text;
      MainPage.mp.m_nProject = MainPage.mp.Int32Parse(tbProduct.Text);
      MainPage.mp.m_nTimeOut = MainPage.mp.Int32Parse(tbTimeOut.Text);
  
      Application.Current.Properties["IPAddress"] = MainPage.mp.m_szServer;
      // Project and TimeOut are stored as the raw box text, not the parsed numbers.
      Application.Current.Properties["Project"] = tbProduct.Text;
      Application.Current.Properties["TimeOut"] = tbTimeOut.Text;
    }
    private void Cancel_Tapped(object sender, EventArgs e) {

      Navigation.PopAsync();
    }
  }
}
