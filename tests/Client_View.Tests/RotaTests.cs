/*
 * Checks how the Rota page draws the service's answers. Each row has 96 tappable labels, one per
 * 15 minutes, so minute m falls in slot m / 15. Plans replace the sample's visits and clocks.
 * Slots are read by their background colour and by the alert that a tap prints.
 */
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xunit;

namespace Client_View.Tests
{
    public class RotaTests
    {
        [Fact]
        public void HandleReturn_MatchesAClockWithin60MinutesGreen_Within120Aqua_AndLeavesTheVisitOpenBeyond()
        {
            // Each clock is measured from its visit's start. 680 is 40 minutes before 720, giving
            // green. The Undefined clock at 750 is 90 minutes before 840, giving aqua, and it
            // still counts as an arrival. 810 is 150 minutes before 960, so slot 64 stays
            // unmatched.
            var session = new Session(Session.Plan(
                Session.Visit(1, 1, 720, 735), Session.Clock(1, 1, 680, "In"),
                Session.Visit(2, 1, 840, 855), Session.Clock(2, 1, 750, "Undefined"),
                Session.Visit(3, 1, 960, 975), Session.Clock(3, 1, 810, "In"),
                Session.Visit(4, 1, 1080, 1095), Session.Clock(4, 1, 1085, "In"), Session.Clock(4, 1, 1180, "Out")), "North", "South");
            session.LogIn("north");
            var slots = session.Slots("John Carer");
            // The fourth visit is aqua even though its In clock is only 5 minutes after 18:00; its
            // Out clock at 19:40 comes 85 minutes after the 18:15 end.
            Assert.Equal(new[] { Color.Green, Color.Aqua, Color.Aqua }, new[] { slots[48], slots[56], slots[72] }.Select(l => l.BackgroundColor));
            Assert.DoesNotContain(slots[64].BackgroundColor, new[] { Color.Green, Color.Aqua });

            session.Tap("Clients");
            Assert.Equal(Color.Green, session.Slots("Mary Brown")[48].BackgroundColor);
            Assert.Matches(@"Arrived : \S+ 11:20:00 \[", session.Tap(session.Slots("Mary Brown")[48]));
            Assert.Equal(Color.Aqua, session.Slots("Peter Green")[56].BackgroundColor);
            Assert.Matches(@"Arrived : \S+ 12:30:00 \[", session.Tap(session.Slots("Peter Green")[56]));
            Assert.Contains("Not yet arrived", session.Tap(session.Slots("Joan White")[64]));
            Assert.Equal(Color.Aqua, session.Slots("Bill Black")[72].BackgroundColor);
            Assert.Matches(@"Arrived : \S+ 18:05:00, Departed : \S+ 19:40:00 \[", session.Tap(session.Slots("Bill Black")[72]));
        }

        [Fact]
        public void HandleReturn_DrawsAVisitUnderItsOwnSlots_InBothModes_TheDaysLastOneIncluded()
        {
            var session = new Session(Session.Plan(
                Session.Visit(1, 1, 540, 570), Session.Clock(1, 1, 545, "In"),
                Session.Visit(1, 1, 1425, 1440), Session.Clock(1, 1, 1430, "In")), "North");
            session.LogIn("north");
            Assert.Equal(new[] { 36, 37, 95 }, Green(session.Slots("John Carer")));
            session.Tap("Clients");
            Assert.Equal(new[] { 36, 37, 95 }, Green(session.Slots("Mary Brown")));
        }

        [Fact]
        public void HandleReturn_KeepsOneRefreshPending_AndNoneOnceThePageIsLeft()
        {
            var session = new Session(Session.Sample, "North");
            session.LogIn("north");
            session.Tap("Clients");
            // Each run fires the one pending refresh, which arms exactly one more; after Back, the
            // refresh arms none.
            Assert.Equal(1, session.RunTimers());
            Assert.Equal(1, session.RunTimers());
            session.Tap("Back");
            Assert.Equal(0, session.RunTimers());
        }

        /// <summary>
        /// Indices of the 96 slots that have a green background.
        /// </summary>
        static int[] Green(List<Label> slots) => Enumerable.Range(0, 96).Where(i => slots[i].BackgroundColor == Color.Green).ToArray();

        [Fact]
        public void HandleReturn_LeavesOnlyTheLatestAnswersRows()
        {
            var session = new Session(Session.Sample, "North", "South");
            session.LogIn("north");
            Assert.Equal(new[] { "John Carer", "Lucy Carer" }, session.RowNames.Select(l => l.Text).OrderBy(t => t));
            session.Tap("Clients");
            // After the second tap only that answer's rows are left: three clients of 96 slots
            // each, 288 labels.
            session.Tap("Clients");
            Assert.Equal(new[] { "Joan White", "Mary Brown", "Peter Green" }, session.RowNames.Select(l => l.Text).OrderBy(t => t));
            Assert.Equal(3 * 96, session.Slots().Count);
        }
    }
}
