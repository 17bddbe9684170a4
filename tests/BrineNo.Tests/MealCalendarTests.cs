/*
 * Drives the app's meal calendar through a `Session` and checks both the screen text and the
 * gateway's "payments" JSON, which each test edits directly to set up or disturb a case.
 * `Bookings` resets the account's bookings, balance, closures and other bookings.
 * `OpenDinnerMoney` then navigates to the month under test. `Cell`, `WeekIcon` and `Tap` find a
 * tappable line in the screen dump and tap it by its bracketed number, and `Until` or `CellShows`
 * poll until the redraw settles. Tests often change the JSON after a page is drawn, so the
 * gateway's answer differs from what the page offered. `Dispose` clears the copied week, which
 * otherwise outlives the test.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using BrineNo.Gateway;
using BrineNo.Resources;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrineNo.Tests
{
    /// <summary>
    /// The meal calendar: choosing a purse's calendar, months and the key, booking and cancelling sessions,
    /// copying and pasting a week, and the calendar's attachments. Each test makes its own bookings in the
    /// gateway's "payments" data (Amy Parker, account 101; Dinner money, purse 301, sessions L = Lunch 11 and
    /// A = After-school club 12), with days counted in school days from today as the gateway counts them.
    /// </summary>
    [Collection("App")]
    public class MealCalendarTests : IDisposable
    {
        /// <summary>
        /// Account, purse and session IDs as the gateway data numbers them; each helper below
        /// defaults to this account and purse.
        /// </summary>
        private const int Amy = 101;
        private const int DinnerMoney = 301;
        private const int Lunch = 11;
        private const int Club = 12;

        /// <summary>A copied week lives in the app's static resources, as it would for the life of the process.</summary>
        public void Dispose()
        {
            // Calendar 1 is the same calendar `Calendar` reads. Clearing the copied week stops a
            // later test from finding Paste icons left over from a copy made here.
            GlobalResources.Instance.SetCopiedPurseCalendarWeek(1, DinnerMoney, null);
        }

        private static JObject Payments(Session session) => session.State.Area("payments");

        private static JObject PurseAccount(Session session, int purseId = DinnerMoney, int accountId = Amy)
        {
            // Throws if the purse or account is missing, which the last test relies on not
            // happening after it removes a different account.
            return (JObject)Payments(session)["purses"].First(p => (int)p["itemID"] == purseId)["accounts"].First(a => (int)a["accountID"] == accountId);
        }

        private static JObject Calendar(Session session) => (JObject)Payments(session)["calendars"].First(c => (int)c["calendarID"] == 1);

        /// <summary>
        /// Offsets count school days as the gateway does, so the dates the tests book agree with
        /// the cut-offs the gateway applies.
        /// </summary>
        private static DateTime SchoolDay(int offset) => PaymentsEndpoints.SchoolDay(DateTime.Today, offset);

        private static string Date(DateTime day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        private static string Month(DateTime day) => day.ToString("MMMM yyyy", CultureInfo.InvariantCulture);

        /// <summary>The input of a test: Amy's Dinner money bookings, her balance, no closures and nobody else booked.</summary>
        private static void Bookings(Session session, int balance, params (DateTime day, int sessionId, string code)[] bookings)
        {
            JObject account = PurseAccount(session);
            account["balance"] = balance;
            // Replaces the whole bookings array, so any fixture bookings for this account are
            // dropped and only the listed ones exist.
            account["bookings"] = new JArray(bookings.Select(b => new JObject { ["sessionId"] = b.sessionId, ["date"] = Date(b.day), ["code"] = b.code }));
            // Closures and other parents' bookings are emptied too, so no day is closed or full
            // unless a test sets it.
            Calendar(session)["closures"] = new JArray();
            Calendar(session)["otherBookings"] = new JArray();
        }

        private static string Booked(Session session, DateTime day, int sessionId)
        {
            // Returns null when there is no booking for that date and session, which the tests use
            // as "not booked".
            return (string)PurseAccount(session)["bookings"].FirstOrDefault(b => (string)b["date"] == Date(day) && (int)b["sessionId"] == sessionId)?["code"];
        }

        /// <summary>From home: the Calendar tile, the first Dinner money (Amy's), and the month of the day.</summary>
        private static string OpenDinnerMoney(Session session, DateTime month)
        {
            session.Home();
            session.Tap("Calendar");
            session.Phone.WaitUntil("[PurseCalendarSelectionPage]");
            session.Tap("Dinner money");
            var screen = session.Phone.WaitUntil("] Key");
            // Only one tap of the right arrow is made, so this reaches the current month or the
            // next one, not any later month.
            if (month.Month != DateTime.Today.Month)
            {
                session.Tap("ArrowRight.png");
                // Waiting for the month name first, then for the key again, makes the returned
                // screen the redrawn month and not the one before the tap.
                session.Phone.WaitUntil(Month(month));
                screen = session.Phone.WaitUntil("] Key");
            }
            return screen;
        }

        private static string[] Lines(string screen) => screen.Split('\n').Select(l => l.Trim()).ToArray();

        /// <summary>
        /// The screen line of a week's day number: the month's weeks follow the weekday names, each as its day
        /// numbers, then each session's header and its seven day cells.
        /// </summary>
        private static int DayLine(string[] lines, DateTime day)
        {
            // The search starts at the "Sun" header, so it finds the first line equal to the day
            // number after the weekday names, e.g. "14" for the 14th.
            return Array.IndexOf(lines, day.Day.ToString(CultureInfo.InvariantCulture), Array.IndexOf(lines, "Sun"));
        }

        /// <summary>The line of a session's cell on a day, e.g. "[39] H (tap)" (an empty cell is "Grid").</summary>
        private static string Cell(string screen, DateTime day, string session)
        {
            var lines = Lines(screen);
            // The cell is found by searching for the session's header after the day's line, then
            // stepping past it. Monday-first indexing is `(DayOfWeek + 6) % 7`; for a Wednesday
            // that is (3 + 6) % 7 = 2, so the cell is the third line after the header.
            return lines[Array.IndexOf(lines, session, DayLine(lines, day)) + 1 + ((int)day.DayOfWeek + 6) % 7];
        }

        /// <summary>The copy or paste icon of the week holding the day: the line before its day numbers.</summary>
        private static string WeekIcon(string screen, DateTime day)
        {
            var lines = Lines(screen);
            int line = DayLine(lines, day);
            // Day numbers are whole lines of digits, so stepping back over them reaches the line
            // just above the week's first number, which holds the icon.
            while (Regex.IsMatch(lines[line - 1], @"^\d+$"))
            {
                line--;
            }
            return lines[line - 1];
        }

        /// <summary>
        /// Taps by the number inside the brackets; for "[39] H (tap)" this sends "tap 39".
        /// </summary>
        private static string Tap(Session session, string line) => session.Do("tap " + Regex.Match(line, @"\[(\d+)\]").Groups[1].Value);

        private static string Until(Session session, Func<string, bool> shown)
        {
            // Polls every 100 ms for up to 201 reads, about 20 seconds, and throws with the last
            // screen as the message so a failure shows what was on screen.
            for (int tries = 0; ; tries++)
            {
                var screen = session.Screen;
                if (shown(screen))
                {
                    return screen;
                }
                if (tries == 200)
                {
                    throw new TimeoutException(screen);
                }
                Thread.Sleep(100);
            }
        }

        private static string CellShows(Session session, DateTime day, string sessionHeader, string code)
        {
            // Requires the calendar page with its key drawn before reading the cell, since `Cell`
            // would index into a half-drawn screen.
            return Until(session, s => s.Contains("[PurseCalendarPage]") && s.Contains("] Key") && Cell(s, day, sessionHeader).EndsWith("] " + code + " (tap)"));
        }

        /// <summary>Two consecutive school days in one month, far enough ahead for lunch's two-day cut-off.</summary>
        private static (DateTime, DateTime) TwoBookableDays()
        {
            // If school days 3 and 4 fall in different months, the pair moves on by one day so
            // both cells appear on the same month's page.
            return SchoolDay(3).Month == SchoolDay(4).Month ? (SchoolDay(3), SchoolDay(4)) : (SchoolDay(4), SchoolDay(5));
        }

        [Fact]
        public void TheCalendarTileListsEachChildsCalendarsAndTheCalendarShowsItsMonthsAndKey()
        {
            using (var session = new Session())
            {
                session.Home();
                session.Tap("Calendar");
                var screen = session.Phone.WaitUntil("[PurseCalendarSelectionPage]");
                Assert.Contains("BRINECOMBE PRIMARY SCHOOL", screen);
                // Two of each purse name means the selection page lists every calendar separately,
                // not one per purse.
                Assert.Equal(2, Regex.Matches(screen, @"\] Dinner money").Count);
                Assert.Equal(2, Regex.Matches(screen, @"\] Breakfast club").Count);

                session.Tap("Dinner money");
                screen = session.Phone.WaitUntil("] Key");
                Assert.Contains("==== DINNER MONEY ==== [PurseCalendarPage]", screen);
                Assert.Contains("Amy Parker", screen);
                Assert.Contains(Month(DateTime.Today), screen);
                // Only the text after the key's header is searched, so these names must appear in
                // the key rather than elsewhere on the page.
                Assert.Contains("After-school club", screen.Substring(screen.IndexOf("] Key", StringComparison.Ordinal)));
                Assert.Contains("Jacket potato", screen.Substring(screen.IndexOf("] Key", StringComparison.Ordinal)));

                session.Tap("ArrowRight.png");
                session.Phone.WaitUntil(Month(DateTime.Today.AddMonths(1)));
                session.Tap("ArrowLeft.png");
                session.Phone.WaitUntil("] Key");
                // Two taps left from next month land on the month before this one, showing that
                // the arrows go backwards past today.
                session.Tap("ArrowLeft.png");
                Assert.Contains(Month(DateTime.Today.AddMonths(-1)), session.Phone.WaitUntil("] Key"));
            }
        }

        [Fact]
        public void BookingADayChargesThePurseAndADayPastItsCutOffIsNotBooked()
        {
            using (var session = new Session())
            {
                var (first, second) = TwoBookableDays();
                // No bookings and a balance of 1250 give a known starting point for the charge
                // checks below.
                Bookings(session, 1250);
                var screen = OpenDinnerMoney(session, first);

                Tap(session, Cell(screen, first, "L"));
                screen = session.Phone.WaitUntil("Jacket potato - £2.20");
                Assert.Contains(first.ToString("dd MMMM yyyy", CultureInfo.InvariantCulture), screen);
                Assert.Single(Regex.Matches(screen, "Hot meal - £2.50"));
                session.Tap("Hot meal");
                CellShows(session, first, "L", "H");
                Assert.Equal("H", Booked(session, first, Lunch));
                // Hot meal is £2.50, so 1250 − 250 = 1000.
                Assert.Equal(1000, (int)PurseAccount(session)["balance"]);

                Tap(session, Cell(session.Screen, second, "L"));
                session.Phone.WaitUntil("Jacket potato - £2.20");
                // The cut-off is raised only after the choice page is drawn, so the page still
                // offers the choices but the gateway refuses the booking.
                Calendar(session)["sessions"].First(s => (int)s["sessionId"] == Lunch)["cutOffSchoolDays"] = 10;
                session.Tap("Hot meal");
                screen = Until(session, s => s.Contains("[PurseCalendarPage]") && s.Contains("] Key"));
                // An empty cell still shows "Grid", and the unchanged balance shows nothing was
                // charged.
                Assert.EndsWith("] Grid (tap)", Cell(screen, second, "L"));
                Assert.Null(Booked(session, second, Lunch));
                Assert.Equal(1000, (int)PurseAccount(session)["balance"]);
            }
        }

        [Fact]
        public void EachBookingResultShowsItsMessageAndCancellingRefunds()
        {
            using (var session = new Session())
            {
                var (day, other) = TwoBookableDays();
                // A balance of 300 with one V lunch on the other day; the cancel step later
                // refunds that booking.
                Bookings(session, 300, (other, Lunch, "V"));
                // Two other bookings for the club on the day are what make the session full in
                // this data.
                Calendar(session)["otherBookings"] = new JArray(new JObject { ["sessionId"] = Club, ["date"] = Date(day), ["count"] = 2 });
                var screen = OpenDinnerMoney(session, day);

                // Full: the choice page says so, the booking is refused and the calendar comes back.
                Tap(session, Cell(screen, day, "A"));
                Assert.Contains("This session is full.", session.Phone.WaitUntil("After-school club - £4.50"));
                session.Tap("After-school club - £4.50");
                session.Phone.WaitUntil("alert: This session is full. Please choose another.");
                session.Do("answer OK");
                screen = CellShows(session, day, "A", "Grid");

                // Not enough money: the alert names the purse and the choice; the page stays.
                Tap(session, Cell(screen, day, "L"));
                session.Phone.WaitUntil("Jacket potato - £2.20");
                // The balance drops to 100 after the choice page is shown, below the £2.50 of a
                // hot meal, so the app learns of the shortfall only from the gateway.
                PurseAccount(session)["balance"] = 100;
                session.Tap("Hot meal");
                Assert.Contains("There is not enough money in Dinner money for Hot meal.", session.Phone.WaitUntil("alert:"));
                session.Do("answer OK");
                Assert.Contains("[PurseCalendarSessionChoicePage]", session.Screen);

                // Changed elsewhere meanwhile: the conflict alert, then the calendar shows the stored choice.
                ((JArray)PurseAccount(session)["bookings"]).Add(new JObject { ["sessionId"] = Lunch, ["date"] = Date(day), ["code"] = "P" });
                session.Tap("Jacket potato");
                Assert.Contains("changed elsewhere", session.Phone.WaitUntil("alert:"));
                session.Do("answer OK");
                screen = CellShows(session, day, "L", "P");
                // The refused club booking from the first step left no booking, and the conflict
                // charged nothing, so the balance is still 100.
                Assert.Null(Booked(session, day, Club));
                Assert.Equal(100, (int)PurseAccount(session)["balance"]);

                // Cancelling a booking refunds it.
                Tap(session, Cell(screen, other, "L"));
                session.Tap("Cancel the booking");
                CellShows(session, other, "L", "Grid");
                Assert.Null(Booked(session, other, Lunch));
                // Cancelling the V lunch refunds 250: 100 + 250 = 350.
                Assert.Equal(350, (int)PurseAccount(session)["balance"]);
            }
        }

        [Fact]
        public void ACopiedWeekPastedOntoAnotherBooksAndCancelsItsDaysAndChargesTheDifference()
        {
            using (var session = new Session())
            {
                // The first Monday of next month is the copied week and the Monday after it is the
                // target, so both are on the page that one right-arrow tap opens.
                var next = DateTime.Today.AddMonths(1);
                var monday = new DateTime(next.Year, next.Month, 1);
                while (monday.DayOfWeek != DayOfWeek.Monday)
                {
                    monday = monday.AddDays(1);
                }
                var target = monday.AddDays(7);
                // The target week starts with a J lunch on Monday and a club booking on Thursday,
                // so the paste must both change and cancel existing bookings.
                Bookings(session, 1250,
                    (monday, Lunch, "H"), (monday.AddDays(1), Club, "A"), (monday.AddDays(2), Lunch, "V"), (monday.AddDays(4), Lunch, "P"),
                    (target, Lunch, "J"), (target.AddDays(3), Club, "A"));
                var screen = OpenDinnerMoney(session, next);

                Tap(session, WeekIcon(screen, monday));
                // After copying, the target week's icon changes to Paste; polling waits for that
                // redraw.
                screen = Until(session, s => WeekIcon(s, target).Contains("Paste.png"));
                Assert.Contains("to paste the copied week", screen);
                Tap(session, WeekIcon(screen, target));
                screen = CellShows(session, target, "L", "H");

                Assert.EndsWith("] A (tap)", Cell(screen, target.AddDays(1), "A"));
                Assert.EndsWith("] V (tap)", Cell(screen, target.AddDays(2), "L"));
                // Thursday's club booking is cancelled because the copied week has none that day.
                Assert.EndsWith("] Grid (tap)", Cell(screen, target.AddDays(3), "A"));
                Assert.EndsWith("] P (tap)", Cell(screen, target.AddDays(4), "L"));
                Assert.Equal(new[] { "H", null, "V", null, "P" }, Enumerable.Range(0, 5).Select(d => Booked(session, target.AddDays(d), Lunch)));
                Assert.Equal(new[] { null, "A", null, null, null }, Enumerable.Range(0, 5).Select(d => Booked(session, target.AddDays(d), Club)));
                // Terms run Monday to Friday of the target week. Monday's change from J to H costs
                // 30, Tuesday's club 450 and Wednesday's V 250. Thursday's cancelled club refunds
                // 450, and Friday's P adds 0, leaving 970.
                Assert.Equal(1250 - 30 - 450 - 250 + 450 - 0, (int)PurseAccount(session)["balance"]);
            }
        }

        [Fact]
        public void APastedWeekWithAFullSessionBooksTheRestAndSaysWhy()
        {
            using (var session = new Session())
            {
                var next = DateTime.Today.AddMonths(1);
                var monday = new DateTime(next.Year, next.Month, 1);
                while (monday.DayOfWeek != DayOfWeek.Monday)
                {
                    monday = monday.AddDays(1);
                }
                var target = monday.AddDays(7);
                Bookings(session, 1250, (monday, Lunch, "H"), (monday, Club, "A"));
                // Two other bookings fill the club on the target Monday, so that one day of the
                // paste is refused.
                Calendar(session)["otherBookings"] = new JArray(new JObject { ["sessionId"] = Club, ["date"] = Date(target), ["count"] = 2 });
                var screen = OpenDinnerMoney(session, next);

                Tap(session, WeekIcon(screen, monday));
                screen = Until(session, s => WeekIcon(s, target).Contains("Paste.png"));
                Tap(session, WeekIcon(screen, target));
                Assert.Contains("Some days were not booked because the session is full.", session.Phone.WaitUntil("alert:"));
                session.Do("answer OK");
                screen = CellShows(session, target, "L", "H");
                Assert.EndsWith("] Grid (tap)", Cell(screen, target, "A"));
                Assert.Null(Booked(session, target, Club));
                // Only the H lunch is charged: 1250 − 250 = 1000.
                Assert.Equal(1000, (int)PurseAccount(session)["balance"]);
            }
        }

        [Fact]
        public void AnAttachmentIsDownloadedAndOpenedAndAFailedDownloadShowsItsAlert()
        {
            using (var session = new Session())
            {
                OpenDinnerMoney(session, DateTime.Today);
                // Opened a second time: the first attachments page no longer answers to downloads.
                session.Tap("button: ATTACHMENTS");
                session.Phone.WaitUntil("Allergen information");
                session.Do("back");
                session.Tap("button: ATTACHMENTS");
                var screen = session.Phone.WaitUntil("Allergen information");
                Assert.Contains("Lunch menu " + Month(DateTime.Today), screen);
                Assert.Contains("Letter about dinner money", screen);

                session.Tap("Lunch menu");
                Until(session, s => session.Phone.Notes.Any(n => n.StartsWith("opened file ")));
                // The pause gives a second opener time to record its note before the count is
                // checked.
                Thread.Sleep(500);
                var opened = Assert.Single(session.Phone.Notes, n => n.StartsWith("opened file ")).Substring("opened file ".Length);
                // Downloads are saved under the device's Downloads folder, in a subfolder named
                // after the purse.
                Assert.StartsWith(Path.Combine(session.DeviceFolder, "Downloads", "Dinner money"), opened);
                Assert.StartsWith("%PDF", File.ReadAllText(opened));

                ((JArray)Calendar(session)["attachments"]).Remove(Calendar(session)["attachments"].First(a => (string)a["fileName"] == "allergen-information.pdf"));
                session.Tap("Allergen information");
                Assert.Contains("The file could not be downloaded", session.Phone.WaitUntil("alert:"));
                Assert.Single(session.Phone.Notes.Where(n => n.StartsWith("opened file ")));
            }
        }

        [Fact]
        public void OneCalendarOpensStraightAwayAndAPurseWithoutOneShowsItIsUnavailable()
        {
            using (var session = new Session())
            {
                // Purse 302 loses its calendar and account 102 leaves purse 301, so only one
                // calendar is left and the tile opens it straight away.
                Payments(session)["purses"].First(p => (int)p["itemID"] == 302)["calendarID"] = null;
                var purse = Payments(session)["purses"].First(p => (int)p["itemID"] == DinnerMoney);
                purse["accounts"].First(a => (int)a["accountID"] == 102).Remove();
                session.Home();
                session.Tap("Calendar");
                session.Phone.WaitUntil("] Key");
                session.Do("back");
                session.Phone.WaitUntil("[RootHomePage]");

                // Purse 302 gets a calendar again so the tile shows the selection list.
                Payments(session)["purses"].First(p => (int)p["itemID"] == 302)["calendarID"] = 2;
                session.Tap("Calendar");
                session.Phone.WaitUntil("] Breakfast club");
                // Purse 301's calendar is removed after the list is drawn, so tapping it reaches
                // the gateway with no calendar and gets the unavailable message.
                purse["calendarID"] = null;
                session.Tap("Dinner money");
                Assert.Contains("The calendar is not available for your school.", session.Phone.WaitUntil("not available"));
            }
        }
    }
}
