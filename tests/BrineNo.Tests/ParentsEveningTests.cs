/*
 * Exercises the app's parents' evening pages against the gateway's "parentsEvening" JSON, editing
 * meetings, pairings and bookings directly to create each case. Screen text is read from the
 * phone's dump and tiles are tapped by their bracketed number through `Tile` and `TapTile`. Slot
 * states come from the grid page's view model, reached through the navigation stack in `Grid`.
 * Submitting or answering on a request page sends the app back to a grid that loads again.
 * `Reloading` therefore takes the grid's current list before the action and waits for a new one
 * that is no longer busy, so assertions never read the old grid.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BrineNo.Models.ParentsEvening;
using BrineNo.ViewModels.ParentsEvening;
using BrineNo.Views.ParentsEvening;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Xunit;

namespace BrineNo.Tests
{
    /// <summary>
    /// Parents' evening: choosing an evening, its booking grid, booking, moving and cancelling appointments, notes,
    /// and the parent's schedule with its PDF. The gateway's "parentsEvening" data: the Spring parents' evening
    /// (meeting 1, a week from today, 16:00 to 18:00 in 10-minute slots) pairs Amy (101) with Mrs Green (9001,
    /// a break at 17:00) and Ben (102) with Mr Brown (9002); Amy has 16:20 with Mrs Green. The Year 9 progress
    /// evening (meeting 2, no parents' notes) pairs Chloe (201) with Ms White (9101) and Mr Black (9102).
    /// </summary>
    [Collection("App")]
    public class ParentsEveningTests
    {
        /// <summary>
        /// The parent's user ID, which `Booking` matches so that bookings made by other parents are
        /// not found.
        /// </summary>
        private const int Parent = 1;
        private const int Amy = 101;
        private const int Ben = 102;
        private const int Chloe = 201;
        private const int MrsGreen = 9001;
        private const int MrBrown = 9002;
        private const int MsWhite = 9101;
        private const int MrBlack = 9102;
        /// <summary>
        /// Booking times are stored in the JSON as local date-times in this format, without a time
        /// zone.
        /// </summary>
        private const string TimeFormat = "yyyy-MM-ddTHH:mm:ss";

        private static JObject Area(Session session) => session.State.Area("parentsEvening");

        private static JObject Meeting(Session session, int meetingId) =>
            (JObject)Area(session)["meetings"].First(m => (int)m["meetingId"] == meetingId);

        private static JArray Bookings(Session session) => (JArray)Area(session)["bookings"];

        private static JObject Booking(Session session, int accountID, int staffAccountId) =>
            Bookings(session).Cast<JObject>().FirstOrDefault(b => (int)b["userID"] == Parent && (int)b["accountID"] == accountID && (int)b["staffAccountId"] == staffAccountId);

        private static string Start(JObject booking) =>
            DateTime.ParseExact((string)booking["startTime"], TimeFormat, CultureInfo.InvariantCulture).ToString("HH:mm", CultureInfo.InvariantCulture);

        /// <summary>The day of an evening's session (0 = its first), as the gateway dated it.</summary>
        private static DateTime Day(Session session, int meetingId, int date = 0) =>
            DateTime.ParseExact((string)Meeting(session, meetingId)["dates"][date]["date"], "yyyy-MM-dd", CultureInfo.InvariantCulture);

        private static void AddBooking(Session session, int meetingId, int userID, int accountID, int staffAccountId, DateTime start, int minutes)
        {
            Bookings(session).Add(new JObject
            {
                ["meetingId"] = meetingId,
                ["accountID"] = accountID,
                ["staffAccountId"] = staffAccountId,
                ["cohortId"] = Meeting(session, meetingId)["pairings"].First(p => (int)p["accountID"] == accountID && (int)p["staffAccountId"] == staffAccountId)["cohortId"],
                ["userID"] = userID,
                ["parentName"] = "Someone",
                ["startTime"] = start.ToString(TimeFormat, CultureInfo.InvariantCulture),
                ["endTime"] = start.AddMinutes(minutes).ToString(TimeFormat, CultureInfo.InvariantCulture),
                ["parentNote"] = "",
                ["teacherNote"] = ""
            });
        }

        private static string Number(string line) => Regex.Match(line, @"\[(\d+)\]").Groups[1].Value;

        /// <summary>A slot's tile: the nth "[n] HH:mm (tap)" line (0 = the left column's where both have the time).</summary>
        private static string Tile(string screen, string time, int nth = 0)
        {
            // A time can appear once in each column, so `nth` picks the tile in screen order. 0 is
            // the left column and 1 the right when both show that time.
            var tiles = screen.Split('\n').Where(l => l.Trim().EndsWith("] " + time + " (tap)", StringComparison.Ordinal)).ToList();
            Assert.True(tiles.Count > nth, $"no tile {nth} at {time}:\n{screen}");
            return Number(tiles[nth]);
        }

        private static string TapTile(Session session, string time, int nth = 0)
        {
            session.Do("tap " + Tile(session.Screen, time, nth));
            // Tapping any slot tile opens the request page, whether it books, moves or cancels.
            return session.Phone.WaitUntil("[ParentsEveningRequestPage]");
        }

        private static void Until(Func<bool> done)
        {
            // Waits up to 20 seconds, checking every 50 ms, and fails the test on timeout.
            var end = DateTime.Now.AddSeconds(20);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(50);
            }
        }

        /// <summary>The view model of the grid page on the navigation stack.</summary>
        private static ParentsEveningMeetingGridViewModel Grid(Session session)
        {
            // Takes the last grid page on the detail's stack, the one currently shown when request
            // pages have been pushed over it.
            var stack = ((FlyoutPage)session.Phone.App.MainPage).Detail.Navigation.NavigationStack;
            return (ParentsEveningMeetingGridViewModel)stack.OfType<ParentsEveningMeetingGridPage>().Last().BindingContext;
        }

        /// <summary>Does what makes the grid load again, and waits until it is back on it, loaded.</summary>
        private static string Reloading(Session session, Action action)
        {
            var grid = Grid(session);
            // The list reference is held so a reload can be told apart: the wait ends only when
            // `MeetingList` is a different instance and loading has finished.
            var rows = grid.MeetingList;
            action();
            Until(() => grid.MeetingList != rows && !grid.IsBusy);
            return session.Phone.WaitUntil("[ParentsEveningMeetingGridPage]");
        }

        /// <summary>The request page's button; the grid it goes back to loads again.</summary>
        private static string Submit(Session session) => Reloading(session, () => session.Tap("button: OK"));

        private static string OpenEvening(Session session, string name)
        {
            session.Home();
            session.Tap("Parents' evening");
            session.Phone.WaitUntil("[ParentsEveningMeetingSelectionPage]");
            session.Tap(name);
            session.Phone.WaitUntil("[ParentsEveningMeetingGridPage]");
            // Waiting for "(tap)" makes sure the slot tiles are drawn, not just the page title.
            return session.Phone.WaitUntil("(tap)");
        }

        /// <summary>The state of a slot of the grid on screen, as its tile is drawn (left or right column).</summary>
        private static BookingAvailability Slot(Session session, string time, bool left = true)
        {
            // `s?.` skips rows whose column has no slot. `First` throws if no slot in that column
            // shows the time.
            return Grid(session).MeetingList.SelectMany(g => g).Select(r => left ? r.Left : r.Right).First(s => s?.FormattedDisplay == time).Status;
        }

        [Fact]
        public void ChoosingAnEveningListsThemBySchoolOpensALoneOneAndSaysWhenThereIsNone()
        {
            using (var session = new Session())
            {
                session.Home();
                session.Tap("Parents' evening");
                var choices = session.Phone.WaitUntil("Year 9 progress evening");
                Assert.Contains("-- BRINECOMBE PRIMARY SCHOOL --", choices);
                // The other school's heading comes before the Year 9 evening, so evenings are
                // grouped by school in that order.
                Assert.True(choices.IndexOf("SALTMARSH ACADEMY", StringComparison.Ordinal) < choices.IndexOf("Year 9 progress evening", StringComparison.Ordinal));
                session.Tap("Year 9 progress evening");
                Assert.Contains("==== Year 9 progress evening ====", session.Phone.WaitUntil("Ms White"));

                ((JArray)Area(session)["meetings"]).Remove(Meeting(session, 2));
                session.Menu("Parents' evening");
                var grid = session.Phone.WaitUntil("Mrs Green");
                Assert.Contains("==== Spring parents' evening ==== [ParentsEveningMeetingGridPage]", grid);
                Assert.DoesNotContain("[ParentsEveningMeetingSelectionPage]", session.Do("back"));

                ((JArray)Area(session)["meetings"]).Clear();
                session.Menu("Parents' evening");
                Assert.Contains("[ParentsEveningMeetingSelectionPage]", session.Phone.WaitUntil("There are no parents' evenings to book."));
            }
        }

        [Fact]
        public void TheGridShowsEachTeachersSlotsAsTheParentMayBookThem()
        {
            using (var session = new Session())
            {
                // Amy's appointment takes two slots (16:20 to 16:40); another parent has Mr Brown at 16:50.
                Meeting(session, 1)["pairings"].First(p => (int)p["accountID"] == Amy && (int)p["staffAccountId"] == MrsGreen)["slotCount"] = 2;
                Booking(session, Amy, MrsGreen)["endTime"] = Day(session, 1).AddHours(16).AddMinutes(40).ToString(TimeFormat, CultureInfo.InvariantCulture);
                // User ID 2 is another parent, so the 16:50 slot with that teacher is taken by
                // someone else.
                AddBooking(session, 1, 2, Ben, MrBrown, Day(session, 1).AddHours(16).AddMinutes(50), 10);

                var grid = OpenEvening(session, "Spring parents' evening");
                Assert.Contains("Mrs Green\n  Amy Parker", grid.Replace("\r", ""));
                Assert.Contains("Mr Brown\n  Ben Parker", grid.Replace("\r", ""));
                Assert.Contains("-- " + Day(session, 1).ToString("ddd d MMMM") + " --", grid);
                // Slots are 10 minutes from 16:00, so the last one starts at 17:50 and no tile
                // shows 18:00.
                Tile(grid, "17:50", 1);
                Assert.DoesNotContain("18:00 (tap)", grid);

                Assert.Equal(BookingAvailability.Available, Slot(session, "16:00"));
                Assert.Equal(BookingAvailability.Booked, Slot(session, "16:20"));
                // The second slot of a two-slot appointment is reported as a continuation.
                Assert.Equal(BookingAvailability.ContinuationAvailable, Slot(session, "16:30"));
                // 17:00 is the left teacher's break.
                Assert.Equal(BookingAvailability.Unavailable, Slot(session, "17:00"));
                // The right column's slots at the times the parent is already booked on the left
                // are conflicted, for another child, because one parent cannot be in two places.
                Assert.Equal(BookingAvailability.Conflicted, Slot(session, "16:20", false));
                Assert.Equal(BookingAvailability.Conflicted, Slot(session, "16:30", false));
                Assert.Equal(BookingAvailability.Unavailable, Slot(session, "16:50", false));

                // Amy's third teacher is on the next page.
                session.Tap("button: Next");
                var next = session.Phone.WaitUntil("Previous");
                Assert.Contains("Mr Brown\n  Amy Parker", next.Replace("\r", ""));
                // Only the text before the menu is checked, so the first page's teacher must not
                // appear on the next page's grid.
                Assert.DoesNotContain("Mrs Green", next.Substring(0, next.IndexOf("menu:", StringComparison.Ordinal)));
            }
        }

        [Fact]
        public void BookingMovingAndCancellingFollowTheSlotTappedAndAClashIsRefused()
        {
            using (var session = new Session())
            {
                // With the existing appointment removed, the 16:20 tap below is a new booking
                // rather than a move.
                Bookings(session).Remove(Booking(session, Amy, MrsGreen));
                OpenEvening(session, "Spring parents' evening");

                var page = TapTile(session, "16:20");
                Assert.Contains("CONFIRM BOOKING", page);
                Assert.Contains("Appointment with Mrs Green about Amy Parker, 16:20 - 16:30 on " + Day(session, 1).ToString("dd/MM/yyyy"), page);
                Submit(session);
                Assert.Equal("16:20", Start(Booking(session, Amy, MrsGreen)));

                TapTile(session, "16:40", 1);
                session.Type("Add a note", "Ben finds fractions hard.");
                Submit(session);
                Assert.Equal("Ben finds fractions hard.", (string)Booking(session, Ben, MrBrown)["parentNote"]);

                // Amy with Mr Brown at 16:20 clashes with her own time with Mrs Green.
                session.Tap("button: Next");
                session.Phone.WaitUntil("Previous");
                Assert.Contains("You already have another appointment at this time.", TapTile(session, "16:20"));
                // The request page warns of the clash but still allows OK. The gateway refuses it,
                // and answering the alert sends the app back to a grid that reloads.
                Reloading(session, () =>
                {
                    session.Tap("button: OK");
                    Assert.Contains("This time slot is no longer available.", session.Phone.WaitUntil("alert:"));
                    session.Do("answer OK");
                });
                Assert.Null(Booking(session, Amy, MrBrown));
                session.Tap("button: Previous");
                session.Phone.WaitUntil("Mrs Green");

                page = TapTile(session, "17:20");
                Assert.Contains("MOVE BOOKING", page);
                // Tapping another slot for a pair that already has a booking offers to move it and
                // names the times it replaces.
                Assert.Contains("This will replace your booking from 16:20 to 16:30", page);
                Submit(session);
                Assert.Equal("17:20", Start(Booking(session, Amy, MrsGreen)));

                // Tapping the parent's own booked slot offers to cancel it, and afterwards the
                // slot is free again.
                Assert.Contains("CANCEL BOOKING", TapTile(session, "16:40", 1));
                Submit(session);
                Assert.Null(Booking(session, Ben, MrBrown));
                Assert.Equal(BookingAvailability.Available, Slot(session, "16:40", false));
            }
        }

        [Fact]
        public void NotesShowTheTeachersNoteAndSaveTheParentsWhereTheEveningAllowsIt()
        {
            using (var session = new Session())
            {
                OpenEvening(session, "Spring parents' evening");
                session.Tap("button: Notes");
                var notes = session.Phone.WaitUntil("Amy is doing very well in maths.");
                Assert.Contains("ADD NOTES", notes);
                // The teacher's note is shown in a disabled editor, so only the parent's note can
                // be typed.
                Assert.Contains("editor: Amy is doing very well in maths. (disabled)", notes);
                session.Type("Add a note", "Reading and spelling, please.");
                Submit(session);
                Assert.Equal("Reading and spelling, please.", (string)Booking(session, Amy, MrsGreen)["parentNote"]);

                // The Year 9 evening takes no notes from parents: its notes page only shows and goes back.
                session.Menu("Parents' evening");
                session.Tap("Year 9 progress evening");
                session.Phone.WaitUntil("Ms White");
                session.Tap("button: Notes");
                notes = session.Phone.WaitUntil("VIEW NOTES");
                Assert.DoesNotContain("Add a note", notes);
                // On an evening without parents' notes the button only goes back, so the grid
                // reloads with no failure message.
                Assert.DoesNotContain("could not be made", Submit(session));
            }
        }

        [Fact]
        public void TheScheduleListsTheAppointmentsByDayAndOpensItsPdfOrSaysTheDownloadFailed()
        {
            using (var session = new Session())
            {
                // Two bookings on the meeting's two dates, added out of time order, test the
                // grouping by day on the schedule.
                AddBooking(session, 2, Parent, Chloe, MrBlack, Day(session, 2, 1).AddHours(17).AddMinutes(30), 10);
                AddBooking(session, 2, Parent, Chloe, MsWhite, Day(session, 2).AddHours(17), 10);
                OpenEvening(session, "Year 9 progress evening");
                session.Tap("button: Schedule");
                var schedule = session.Phone.WaitUntil("Mr Black");
                // Each day has its own heading, and entries are numbered across the whole list.
                Assert.Contains("-- " + Day(session, 2).ToString("dddd, dd MMMM yyyy") + " --\n    [1] 17:00 - 17:10  Ms White", schedule.Replace("\r", ""));
                Assert.Contains("-- " + Day(session, 2, 1).ToString("dddd, dd MMMM yyyy") + " --\n    [2] 17:30 - 17:40  Mr Black", schedule.Replace("\r", ""));
                Assert.Contains("Ms White | Chloe Parker | Maths room M2", session.Tap("Ms White"));
                // Opened a second time: the first schedule page no longer answers to downloads.
                session.Do("back");
                session.Tap("button: Schedule");
                session.Phone.WaitUntil("Mr Black");

                session.Tap("button: Download schedule");
                var file = Path.Combine(session.DeviceFolder, "Downloads", "ParentsEvening", "Year 9 progress evening_Schedule.pdf");
                Until(() =>
                {
                    // The notes list is locked while it is read, because the app adds to it from
                    // another thread.
                    lock (session.Phone.Notes)
                    {
                        return session.Phone.Notes.Contains("opened file " + file);
                    }
                });
                // The pause lets a second opener record its note before the count is checked.
                Thread.Sleep(500);
                lock (session.Phone.Notes)
                {
                    Assert.Single(session.Phone.Notes, n => n == "opened file " + file);
                }
                // The PDF is read as ASCII, enough to find its header and the plain text of an
                // appointment line.
                var pdf = Encoding.ASCII.GetString(File.ReadAllBytes(file));
                Assert.StartsWith("%PDF", pdf);
                Assert.Contains("17:30 - 17:40: Mr Black about Chloe Parker", pdf);

                ((JArray)Area(session)["meetings"]).Remove(Meeting(session, 2));
                session.Tap("button: Download schedule");
                Assert.Contains("Download failure", session.Phone.WaitUntil("alert:"));
            }
        }

        [Fact]
        public void AStaleGridGetsTheFailMessageAndAClosedEveningSendsTheParentBackToItsGrid()
        {
            using (var session = new Session())
            {
                OpenEvening(session, "Spring parents' evening");
                // Ben's appointment is made elsewhere after the grid was drawn.
                AddBooking(session, 1, Parent, Ben, MrBrown, Day(session, 1).AddHours(17).AddMinutes(30), 10);
                Assert.Contains("CONFIRM BOOKING", TapTile(session, "16:40", 1));
                session.Tap("button: OK");
                Assert.Contains("[ParentsEveningRequestPage]", session.Phone.WaitUntil("Your booking could not be made. Please try again later."));
                // The failed request leaves the booking made elsewhere untouched.
                Assert.Equal("17:30", Start(Booking(session, Ben, MrBrown)));
                session.Do("back");
                session.Phone.WaitUntil("[ParentsEveningMeetingGridPage]");

                // Booking closes a minute ago, so the move to 17:20 is refused. The appointment
                // stays at 16:20, and the reloaded grid marks 17:20 unavailable.
                Meeting(session, 1)["bookingClosesAt"] = DateTime.Now.AddMinutes(-1).ToString(TimeFormat, CultureInfo.InvariantCulture);
                TapTile(session, "17:20");
                Submit(session);
                Assert.Equal("16:20", Start(Booking(session, Amy, MrsGreen)));
                Assert.Equal(BookingAvailability.Unavailable, Slot(session, "17:20"));
            }
        }
    }
}
