using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using BrineNo.Gateway;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrineNo.Tests
{
    /// <summary>
    /// Alerts: the Unread and All lists (loading, older pages, pull to refresh), reading alerts in the carousel
    /// (marked read on view, mark unread, delete), and the alert settings of each school. Each list test gives the
    /// parent (user 1) alerts of its own in the gateway's "alerts" data: "Notice NN", id 100 + NN, newest last.
    /// </summary>
    [Collection("App")]
    public class AlertTests
    {
        private const int ParentUserID = 1;
        private const int FirstSchool = 1;
        private const int FirstSchoolSiteUser = 11;

        private static JArray Alerts(Session session) => (JArray)session.State.Area("alerts")["alerts"];

        private static JObject Alert(Session session, int number) =>
            Alerts(session).Cast<JObject>().FirstOrDefault(a => (int)a["alertMessageID"] == 100 + number);

        private static JObject NewAlert(int number, bool unread)
        {
            return new JObject
            {
                ["alertMessageID"] = 100 + number,
                ["userID"] = ParentUserID,
                ["messageTitle"] = $"Notice {number:00}",
                ["messageContent"] = $"School notice number {number}.",
                ["dateAndTimeCreated"] = DateTime.Today.AddDays(number - 100).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                ["messageStatus"] = unread ? AlertEndpoints.New : AlertEndpoints.Ignored
            };
        }

        /// <summary>The parent's alerts become Notice 01 to Notice {count}; the numbers given are unread.</summary>
        private static void GiveAlerts(Session session, int count, params int[] unread)
        {
            foreach (var alert in Alerts(session).Where(a => (int)a["userID"] == ParentUserID).ToList())
            {
                alert.Remove();
            }
            for (int number = 1; number <= count; number++)
            {
                Alerts(session).Add(NewAlert(number, unread.Contains(number)));
            }
        }

        /// <summary>The number of the screen item that starts with the text, e.g. a tab, toolbar item or row.</summary>
        private static string Item(string screen, string text)
        {
            var match = Regex.Match(screen, @"\[(\d+)\] " + Regex.Escape(text));
            Assert.True(match.Success, $"\"{text}\" is not on the screen:\n{screen}");
            return match.Groups[1].Value;
        }

        private static string Tap(Session session, string text) => session.Do("tap " + Item(session.Screen, text));

        /// <summary>Waits for what the gateway stores after a call the app makes in the background.</summary>
        private static void Eventually(Func<bool> done)
        {
            var end = DateTime.Now.AddSeconds(20);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "the gateway did not get the change");
                Thread.Sleep(50);
            }
        }

        private static int Status(Session session, int number) => (int)Alert(session, number)["messageStatus"];

        private static string OpenAlerts(Session session)
        {
            session.Home();
            session.Tap("Alerts");
            return session.Phone.WaitUntil("[AlertListPage]");
        }

        private static string Setting(Session session, int id) =>
            (string)session.State.Area("alerts")["messageConfigs"].First(c => (int)c["siteID"] == FirstSchool && (int)c["siteUserID"] == FirstSchoolSiteUser)["settings"][id.ToString()];

        [Fact]
        public void TheUnreadAndAllTabsListTheirAlertsLoadOlderOnesAndPullInNewOnes()
        {
            using (var session = new Session())
            {
                GiveAlerts(session, 25, 3, 24);
                var unread = OpenAlerts(session);
                Assert.Contains("Unread *", unread);
                session.Phone.WaitUntil("Notice 24");
                unread = session.Phone.WaitUntil("Notice 03");
                Assert.DoesNotContain("Notice 25", unread);

                Tap(session, "All");
                // The first page holds 20 (Notice 25 to 06); the end of the list loads the older ones.
                var all = session.Phone.WaitUntil("Notice 01");
                Assert.True(all.IndexOf("Notice 25", StringComparison.Ordinal) < all.IndexOf("Notice 06", StringComparison.Ordinal));
                Assert.True(all.IndexOf("Notice 06", StringComparison.Ordinal) < all.IndexOf("Notice 05", StringComparison.Ordinal));

                Alerts(session).Add(NewAlert(26, true));
                session.Do("pull " + Item(all, "Notice 25"));
                all = session.Phone.WaitUntil("Notice 26");
                Assert.True(all.IndexOf("Notice 26", StringComparison.Ordinal) < all.IndexOf("Notice 25", StringComparison.Ordinal));
                Tap(session, "Unread");
                session.Do("pull " + Item(session.Screen, "Notice 24"));
                session.Phone.WaitUntil("Notice 26");

                Tap(session, "Configure alerts");
                session.Phone.WaitUntil("[AlertConfigPage]");
            }
        }

        [Fact]
        public void AnAlertOnScreenIsMarkedReadAndCanBeMarkedUnreadOrDeletedAfterConfirmation()
        {
            using (var session = new Session())
            {
                // Notice 05 heads the All list, unread: deleting another alert must leave it so.
                GiveAlerts(session, 5, 2, 3, 4, 5);
                OpenAlerts(session);
                Tap(session, "All");
                // The phone's remember-me key has expired: the status change signs in again with the stored credentials.
                session.State.ForgetRememberMeKeys(session.State.FindCustomer(Session.Parent));
                Tap(session, "Notice 04");
                var carousel = session.Phone.WaitUntil("] Mark as unread");
                Assert.Contains("[AlertDetailsPage]", carousel);
                Assert.Contains("School notice number 4.", carousel);
                Assert.Equal(AlertEndpoints.Ignored, Status(session, 4));

                Tap(session, "Next");
                session.Phone.WaitUntil("School notice number 3.");
                session.Phone.WaitUntil("] Mark as unread");
                Assert.Equal(AlertEndpoints.Ignored, Status(session, 3));
                Tap(session, "Mark as unread");
                session.Phone.WaitUntil("] Mark as read");
                Assert.Equal(AlertEndpoints.New, Status(session, 3));

                Tap(session, "Delete");
                Assert.Contains("Are you sure you want to delete this alert?", session.Phone.WaitUntil("alert:"));
                session.Do("answer Cancel");
                Assert.NotNull(Alert(session, 3));
                Tap(session, "Delete");
                session.Phone.WaitUntil("alert:");
                session.Do("answer Delete");
                session.Phone.WaitUntil("School notice number 2.");
                session.Phone.WaitUntil("] Mark as unread");
                Assert.Null(Alert(session, 3));
                Assert.Equal(AlertEndpoints.Ignored, Status(session, 2));
                Assert.Equal(AlertEndpoints.New, Status(session, 5));

                var all = session.Do("back");
                Assert.Contains("Notice 04", all);
                Assert.DoesNotContain("Notice 03", all);
                var unread = Tap(session, "Unread");
                Assert.DoesNotContain("Notice 03", unread);
                Assert.Contains("Notice 05", unread);
            }
        }

        [Fact]
        public void AlertSettingsAreSavedPerSchoolAndBadCriteriaAreRefused()
        {
            using (var session = new Session())
            {
                session.Home();
                session.Menu("Settings");
                session.Phone.WaitUntil("[RootSettingsPage]");
                session.Tap("Configure alerts");
                var screen = session.Phone.WaitUntil("entry: 10.00");
                Assert.Contains("Brinecombe Primary School *", screen);

                session.Type("entry: 10.00", "7.50");
                Eventually(() => Setting(session, 4) == "750");

                // New products: in the app, push, e-mail.
                var lines = screen.Split('\n');
                var newProducts = Array.FindIndex(lines, l => l.Trim() == "New products");
                var email = lines.Skip(newProducts).Where(l => l.Contains("switch: off")).Skip(1).First();
                session.Do("toggle " + Regex.Match(email, @"\[(\d+)\]").Groups[1].Value);
                Eventually(() => Setting(session, 9) == "true");

                // Reminder days must be a whole number above 0; the entry goes back to the saved value.
                session.Type("entry: 1", "0");
                Assert.Contains("entry: 1", session.Type("entry: 1", "2.5"));
                Assert.Equal("1", Setting(session, 17));
                session.Type("entry: 1", "3");
                Eventually(() => Setting(session, 17) == "3");

                // The gateway refuses a threshold below nothing; the saved one comes back.
                session.Type("entry: 7.50", "-3");
                screen = session.Phone.WaitUntil("could not be saved");
                Assert.Contains("entry: 7.50", screen);
                Assert.Equal("750", Setting(session, 4));

                // A school that always shows the balance alert offers no in-app switch for it.
                Tap(session, "Saltmarsh Academy");
                screen = session.Phone.WaitUntil("always shows this alert");
                var balance = screen.Substring(0, screen.IndexOf("New trips", StringComparison.Ordinal));
                Assert.DoesNotContain("In the app", balance);
                Assert.Contains("Push notification", balance);
            }
        }
    }
}
