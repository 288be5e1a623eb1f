using System;
using System.Linq;
using System.Threading;
using Xamarin.Forms;
using Xunit;

namespace Client_View.Tests
{
    public class JobTests
    {
        [Fact]
        public void Areas_ListsTheServicesAreas_AndKeepsTheSwitchedOnesSelected()
        {
            var session = new Session(Session.Sample);
            session.Tap("Areas");
            Assert.Equal(new[] { "North", "South" }, session.Views.OfType<Label>().Select(l => l.Text));
            // Switch 3 goes on and then off again while switch 1 stays on, so only North is left
            // selected; the saved property is each selected area followed by ;;;.
            session.Do("toggle 3");
            session.Do("toggle 1");
            session.Do("toggle 3");
            Assert.Equal(new[] { "North" }, MainPage.mp.selectedAreas);
            Assert.Equal("North;;;", Application.Current.Properties["Areas"]);
            // Reopening the page has to show the switches from the kept selection, North on and
            // South off.
            session.Tap("Back");
            session.Tap("Areas");
            Assert.Equal(new[] { true, false }, session.Views.OfType<Switch>().Select(s => s.IsToggled));
        }

        [Fact]
        public void Login_ListsTheSelectedAreasUsers_RefusesAWrongPassword_AndOpensTheRota()
        {
            var session = new Session(Session.Sample, "South");
            session.Tap("Login");
            Assert.Equal(new[] { "Sam South" }, session.Views.OfType<Picker>().Single().Items);
            // View 2 is the password entry; a wrong password brings up the Password incorrect
            // alert that the host prints, and the page stays Login.
            session.Do("type 2 north");
            session.Tap("Login");
            Assert.Contains("Password incorrect", session.Output.ToString());
            Assert.IsType<Login>(session.Host.CurrentPage());
            session.Do("type 2 south");
            session.Tap("Login");
            Assert.IsType<Rota>(session.Host.CurrentPage());
            Assert.Equal("Sam South", Application.Current.Properties["User"]);
        }

        [Fact]
        public void Rota_ListsRowsByHasCallsInTheirColours_AndASlotsTapShowsItsCall()
        {
            // near is now, floored to its 15-minute slot, and far is 12 hours later on the clock:
            // at 14:37, near is 870 (slot 58) and far is 150 (02:30).
            var near = (DateTime.Now.Hour * 60 + DateTime.Now.Minute) / 15 * 15;
            var far = (near + 720) % 1440;
            var session = new Session(Session.Plan(
                Session.Visit(1, 1, far, far + 15),
                Session.Visit(2, 2, near, near + 15),
                Session.Clock(2, 2, near, "In")), "North", "South");
            session.LogIn("north");
            Assert.Equal(new[] { ("Lucy Carer", Color.Pink), ("John Carer", Color.Yellow) }, session.RowNames.Select(l => (l.Text, l.BackgroundColor)));
            var slot = session.Slots("Lucy Carer")[near / 15];
            Assert.Equal(Color.Green, slot.BackgroundColor);
            var day = DateTime.Today.ToString("yyyy-MM-dd ");
            Assert.Contains("Alert: Call Information: Lucy Carer - 01632 960102/07700 900102\r\nPeter Green - 01632 960002\r\n"
                + day + Session.Time(near) + ":00 - " + day + Session.Time(near + 15) + ":00\r\nArrived : " + day + Session.Time(near) + ":00", session.Tap(slot));

            session.Tap("Clients");
            Assert.Equal(new[] { ("Peter Green", Color.Pink), ("Mary Brown", Color.Yellow) }, session.RowNames.Select(l => (l.Text, l.BackgroundColor)));
            // Client 1's visit at far has no clock, so its slot reports no arrival.
            Assert.Contains("Not yet arrived", session.Tap(session.Slots("Mary Brown")[far / 15]));
        }

        [Fact]
        public void LoggingOut_TheFirstTouchPastTheTimeOutShowsTheMainPage()
        {
            var session = new Session(Session.Sample, "North");
            session.Tap("Settings");
            session.Do("type 3 1");
            session.Tap("Back");
            session.LogIn("north");
            Assert.IsType<Rota>(session.Host.CurrentPage());
            // The time-out of 1 set on the Settings page has run out by this tap. The host's
            // ActivityOccurred call therefore moves the app to the main page first, and the tap on
            // Employees never reaches the Rota.
            Thread.Sleep(3000);
            session.Tap("Employees");
            Assert.IsType<MainPage>(session.Host.CurrentPage());
        }
    }
}
