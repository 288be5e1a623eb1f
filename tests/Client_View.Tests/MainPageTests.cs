using System;
using System.Linq;
using Xamarin.Forms;
using Xunit;

namespace Client_View.Tests
{
    public class MainPageTests
    {
        [Fact]
        public void Settings_BackKeepsTheValues_CancelChangesNothing_AndTheyOutliveARestart()
        {
            var session = new Session();
            session.Tap("Settings");
            // The three editors are the server address, project and time-out, with defaults of
            // empty, 1 and 300.
            Assert.Equal(new[] { "", "1", "300" }, session.Views.OfType<Editor>().Select(e => e.Text));
            session.Do("type 1 127.0.0.1:8080");
            session.Do("type 2 2");
            session.Do("type 3 5");
            session.Tap("Back");
            Assert.IsType<MainPage>(session.Host.CurrentPage());
            // Back parses the project and time-out into the page's int fields and saves all three
            // values as strings.
            Assert.Equal(("127.0.0.1:8080", 2, 5), (MainPage.mp.m_szServer, MainPage.mp.m_nProject, MainPage.mp.m_nTimeOut));
            var properties = Application.Current.Properties;
            Assert.Equal(new object[] { "127.0.0.1:8080", "2", "5" }, new[] { properties["IPAddress"], properties["Project"], properties["TimeOut"] });

            session.Tap("Settings");
            session.Do("type 1 elsewhere:8080");
            session.Do("type 3 9");
            session.Tap("Cancel");
            Assert.Equal(("127.0.0.1:8080", 2, 5), (MainPage.mp.m_szServer, MainPage.mp.m_nProject, MainPage.mp.m_nTimeOut));
            Assert.Equal("127.0.0.1:8080", properties["IPAddress"]);

            // quit sends the app to sleep, which writes the properties to the session's file.
            // Start then builds a new host and app that read them back.
            session.Do("quit");
            session.Start();
            Assert.Equal(("127.0.0.1:8080", 2, 5), (MainPage.mp.m_szServer, MainPage.mp.m_nProject, MainPage.mp.m_nTimeOut));
        }

        [Fact]
        public void GetReturnedRows_SplitsRowsAndFields_TheFirstRowSettingTheFieldCount()
        {
            new Session();
            Assert.Equal(new[] { new[] { "North" }, new[] { "South" } }, MainPage.mp.getReturnedRows("North;;;South;;;"));
            // The first row's three fields set the field count, so the shorter second row gets
            // null as its third field.
            Assert.Equal(new[] { new[] { "1", "Anne", "x" }, new[] { "2", "Sam", null } }, MainPage.mp.getReturnedRows("1:::Anne:::x;;;2:::Sam;;;"));
            // Text with no ;;; holds no complete row, so it gives no rows.
            Assert.Empty(MainPage.mp.getReturnedRows("North"));
        }

        [Fact]
        public void Decrypt_GivesTheAnswersText_OrNullWhenCorrupt()
        {
            new Session();
            var encrypted = GPSService.Service.Encrypt("North;;;South;;;");
            Assert.Equal("North;;;South;;;", MainPage.mp.Decrypt(encrypted));
            // Thirty hex digits are 15 bytes, less than one AES block, so decryption fails and
            // Decrypt returns null instead of throwing.
            Assert.Null(MainPage.mp.Decrypt(encrypted.Substring(0, 30)));
        }
    }
}
