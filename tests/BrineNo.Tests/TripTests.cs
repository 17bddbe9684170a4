/*
 * Trip tests replace the gateway's site 1 trips with three built by Input, each with one entry for
 * account 101, then drive the trip list, the trip panel and the details page, checking both the
 * screen text and what the gateway stored. Payments, Entry and BasketLines read that stored data
 * directly, so a test can assert on it or change it before the phone's next request. Calls the
 * phone may still be making are waited for with Eventually, and screen changes with
 * Phone.WaitUntil. Input must run before any navigation, because OpenTrip waits for one of Input's
 * trips to appear in the list.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Plugin.Calendars;
using Calendar = Plugin.Calendars.Abstractions.Calendar;
using Xunit;

namespace BrineNo.Tests
{
    /// <summary>
    /// Trips: the list and its panel, details with requirement checkboxes, consent, securing a place, paying towards a
    /// trip, adding it to the calendar, the trip's form and its payment history. Each test writes its own input into
    /// the gateway's "payments" and "forms" data in place of Brinecombe's trips: for Amy Parker (account 101) the free
    /// Lighthouse walk (consent asked, no form, 2 places left), Sailing week at Brine Bay (£150.00, Amy has a place and
    /// has paid £50.00, consent given, three requirement checkboxes, three instalments) and Aquarium visit (£8.00, form
    /// 401 needed before paying).
    /// </summary>
    [Collection("App")]
    public class TripTests
    {
        /// <summary>
        /// Account 101 and the three trip IDs Input creates; Entry and the assertions look records
        /// up by these numbers.
        /// </summary>
        private const int Amy = 101;
        private const int Lighthouse = 561;
        private const int Sailing = 562;
        private const int Aquarium = 563;

        /// <summary>
        /// Tests edit the returned object in place and expect the gateway's later answers to follow
        /// those edits.
        /// </summary>
        private static JObject Payments(Session session) => session.State.Area("payments");

        private static JObject Entry(Session session, int tripID)
        {
            // First throws if the trip or account 101's entry on it is missing, so a test that
            // runs before Input fails here.
            return (JObject)Payments(session)["trips"].First(t => (int)t["tripID"] == tripID)["accounts"].First(a => (int)a["accountID"] == Amy);
        }

        /// <summary>
        /// A date offset from today at midnight in a sortable form without a time zone, so trips
        /// stay in the future whenever the tests run; Day(9) is nine days ahead, and Day(-10) ten
        /// days ago.
        /// </summary>
        private static string Day(int offset) => DateTime.Today.AddDays(offset).ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);

        private static void Input(Session session)
        {
            var trips = (JArray)Payments(session)["trips"];
            // ToList copies the matching trips first, so removing them from the JArray does not
            // disturb the enumeration.
            foreach (var trip in trips.Where(t => (int)t["siteID"] == 1).ToList())
            {
                trip.Remove();
            }

            // common holds the defaults for every trip and amy those for account 101's entry; each
            // trip's JSON puts common first, so a key the trip repeats later, such as
            // consentRequired, replaces the default when Newtonsoft parses it.
            const string common = "siteID: 1, consentRequired: false, consentRequiredForPayment: false, consentText: null, formId: null, formRequiredForPayment: false, formExpiryDate: null, hasMultipleFormsToComplete: false, checkBoxes: [], paymentSchedule: []";
            const string amy = "accountID: 101, onTrip: false, paid: 0, consentGiven: false, consentGivenDate: null, consentNotes: null, formSubmitted: false, checkBoxValues: {}";
            // Doubled braces are literal braces only inside the interpolated strings, which is why
            // each trip closes its accounts array with single or doubled braces depending on which
            // kind of string follows amy.
            trips.Add(JObject.Parse("{" + common + $@", tripID: 561, groupName: 'Day trips', name: 'Lighthouse walk', description: 'A guided walk to Brine Point lighthouse.',
                startDate: '{Day(9)}', endDate: '{Day(9)}', closeDate: '{Day(7)}', price: 0, capacity: 12, otherPlacesTaken: 10, consentRequired: true,
                consentText: 'I agree that my child may walk to the lighthouse.', accounts: [{{" + amy + "}]}"));
            // Prices and instalments are in pence: 15000 is £150.00 and each instalment of 5000 is
            // £50.00, one falling ten days ago and the others in ten and twenty-five days.
            trips.Add(JObject.Parse("{" + common + $@", tripID: 562, groupName: 'Residential trips', name: 'Sailing week at Brine Bay', description: 'Five days of dinghy sailing.',
                startDate: '{Day(40)}', endDate: '{Day(44)}', closeDate: '{Day(30)}', price: 15000, capacity: 20, otherPlacesTaken: 5, consentRequired: true, consentRequiredForPayment: true,
                checkBoxes: [{{checkBoxId: 11, name: 'My child can swim 50 metres', canEdit: true}}, {{checkBoxId: 12, name: 'Wetsuit ordered through school', canEdit: false}}],
                paymentSchedule: [{{paymentDate: '{Day(-10)}', amount: 5000}}, {{paymentDate: '{Day(10)}', amount: 5000}}, {{paymentDate: '{Day(25)}', amount: 5000}}],
                accounts: [{{" + amy + $@"}}]}}"));
            trips.Add(JObject.Parse("{" + common + $@", tripID: 563, groupName: 'Day trips', name: 'Aquarium visit', description: 'A morning at the aquarium.',
                startDate: '{Day(20)}', endDate: '{Day(20)}', closeDate: '{Day(15)}', price: 800, capacity: 30, otherPlacesTaken: 3, consentRequired: true,
                formId: 401, formRequiredForPayment: true, accounts: [{{" + amy + "}]}"));
            // The sailing entry is changed after the add because Entry searches the array the trip
            // is now in: place held, 5000 paid, leaving 15000 - 5000 = 10000 (£100.00) owing,
            // consent given twelve days ago, checkbox 12 ticked and checkbox 11 with no value.
            var sailing = Entry(session, Sailing);
            sailing["onTrip"] = true;
            sailing["paid"] = 5000;
            sailing["consentGiven"] = true;
            sailing["consentGivenDate"] = Day(-12);
            sailing["checkBoxValues"] = new JObject { ["12"] = true };

            // The forms area gets form 401 for account 101 and no submissions, so the Aquarium
            // trip's form is still to be completed.
            var forms = session.State.Area("forms");
            forms["forms"] = new JArray(JObject.Parse(@"{formId: 401, siteID: 1, title: 'Aquarium visit: consent', accountIDs: [101], questions: [
                {name: 'consent', label: 'I give consent', type: 'checkbox', required: true}]}"));
            forms["submissions"] = new JArray();
        }

        private static JObject[] BasketLines(Session session)
        {
            // Every item of every open transaction of the test parent, as JObjects; an empty
            // basket gives an empty array.
            return session.State.OpenTransactions(session.State.FindCustomer(Session.Parent)).SelectMany(t => t["items"]).Cast<JObject>().ToArray();
        }

        /// <summary>Taps the switch shown just above the label.</summary>
        private static string Toggle(Session session, string label)
        {
            // The switch is found from the screen text: the line above the first line containing
            // label must hold a number in square brackets, which is tapped. A label on the first
            // line or not found at all (index 0 or -1) makes lines[index - 1] throw.
            var lines = session.Screen.Split('\n');
            var index = Array.FindIndex(lines, l => l.Contains(label));
            return session.Do("tap " + Regex.Match(lines[index - 1], @"\[(\d+)\]").Groups[1].Value);
        }

        /// <summary>Waits for what the gateway stores after a call the phone may still be making.</summary>
        private static void Eventually(Func<bool> stored)
        {
            // Polls every 100 ms for up to 20 seconds; the assertion fails the test once the
            // deadline has passed with stored() still false.
            var end = DateTime.Now.AddSeconds(20);
            while (!stored())
            {
                Assert.True(DateTime.Now < end, "the gateway did not store it");
                Thread.Sleep(100);
            }
        }

        /// <summary>From home: the Trips tile, then the trip's panel.</summary>
        private static string OpenTrip(Session session, string trip)
        {
            session.Home();
            session.Tap("Trips");
            // Waiting for one of Input's trips makes sure the list has loaded before the tap.
            session.Phone.WaitUntil("Aquarium visit");
            return session.Tap(trip);
        }

        /// <summary>From home: the trip's panel, then More details.</summary>
        private static string OpenDetails(Session session, string trip)
        {
            OpenTrip(session, trip);
            session.Tap("button: More details");
            // The Payment history button marks the details page as loaded.
            return session.Phone.WaitUntil("button: Payment history");
        }

        [Fact]
        public void TheListShowsEligibleAndSecuredTripsAndThePanelOffersWhatEachTripNeeds()
        {
            using (var session = new Session())
            {
                Input(session);
                var panel = OpenTrip(session, "Lighthouse walk");
                // Rows read name, availability, start date, place, consent or form, then price;
                // the lighthouse has 2 of its 12 places left and shows Limited availability, and
                // sailing shows £100.00 to pay, its 15000 price less the 5000 paid.
                Assert.Contains("Lighthouse walk | Limited availability | " + DateTime.Today.AddDays(9).ToString("dd/MM/yyyy") + " | Place not secured | Consent required | Free", panel);
                Assert.Contains("Aquarium visit | " + DateTime.Today.AddDays(20).ToString("dd/MM/yyyy") + " | Place not secured | Form required | Cost | £8.00", panel);
                Assert.Contains("Place secured | Consent provided | To pay | £100.00", panel);
                Assert.Contains("button: Secure place", panel);
                Assert.Contains("button: Provide consent", panel);

                session.Do("back");
                panel = session.Tap("Sailing week");
                // Since the sailing place is already held, its panel shows the amount owing under
                // the title and offers payment but not Secure place.
                Assert.Contains("SAILING WEEK AT BRINE BAY\n  £100.00", panel);
                Assert.Contains("button: Make payment", panel);
                Assert.DoesNotContain("button: Secure place", panel);

                session.Do("back");
                panel = session.Tap("Aquarium visit");
                // The Aquarium trip needs form 401 before payment, so its panel offers the form
                // and no payment button.
                Assert.Contains("The form must be completed before you can pay.", panel);
                Assert.Contains("button: Complete form", panel);
                Assert.DoesNotContain("button: Make payment", panel);
            }
        }

        [Fact]
        public void TogglingARequirementOnTheDetailsPageIsSaved()
        {
            using (var session = new Session())
            {
                Input(session);
                OpenDetails(session, "Sailing week");
                var details = session.Phone.WaitUntil("Trip requirements");
                Assert.Contains("Five days of dinghy sailing.", details);
                Assert.Contains("Payment schedule", details);
                Assert.Contains(DateTime.Today.AddDays(10).ToString("dd/MM/yyyy") + "\n  £50.00", details);
                // Checkbox 12 was ticked by Input and has canEdit false, so it must show on and
                // disabled.
                Assert.Contains("switch: on (disabled)\n  Wetsuit ordered through school", details);

                Toggle(session, "My child can swim");
                // Each toggle is checked both in the gateway's stored value for checkbox 11 and on
                // screen; the second toggle must store false, since a missing value would not
                // equal false.
                Eventually(() => (bool?)Entry(session, Sailing)["checkBoxValues"]["11"] == true);
                session.Phone.WaitUntil("switch: on\n  My child can swim");

                Toggle(session, "My child can swim");
                Eventually(() => (bool?)Entry(session, Sailing)["checkBoxValues"]["11"] == false);
                session.Phone.WaitUntil("switch: off\n  My child can swim");
            }
        }

        [Fact]
        public void ConsentWithNotesIsRecordedAndTheDetailsShowItGiven()
        {
            using (var session = new Session())
            {
                Input(session);
                OpenTrip(session, "Lighthouse walk");
                var consent = session.Tap("button: Provide consent");
                Assert.Contains("I agree that my child may walk to the lighthouse.", consent);
                session.Type("Add a note", "Amy has hay fever");
                session.Tap("button: Provide consent");
                // The phone may still be sending the consent, so the test waits for the gateway to
                // record it before reading the notes.
                Eventually(() => (bool)Entry(session, Lighthouse)["consentGiven"]);

                var entry = Entry(session, Lighthouse);
                Assert.True((bool)entry["consentGiven"]);
                Assert.Equal("Amy has hay fever", (string)entry["consentNotes"]);

                var panel = session.Tap("Lighthouse walk");
                Assert.DoesNotContain("button: Provide consent", panel);
                session.Tap("button: More details");
                // The details page must now show today's date under Consent provided.
                Assert.Contains("Consent provided\n  " + DateTime.Today.ToString("dd/MM/yyyy"), session.Phone.WaitUntil("Consent provided"));
            }
        }

        [Fact]
        public void SecuringAPlaceFromTheDetailsPageShowsItSecuredThereAndInTheList()
        {
            using (var session = new Session())
            {
                Input(session);
                // Consent is given beforehand so the lighthouse needs only a place; Secure place
                // must become Place secured and set onTrip in the gateway.
                Entry(session, Lighthouse)["consentGiven"] = true;
                Entry(session, Lighthouse)["consentGivenDate"] = Day(-1);
                OpenDetails(session, "Lighthouse walk");
                session.Tap("button: Secure place");
                Assert.DoesNotContain("button: Secure place", session.Phone.WaitUntil("button: Place secured"));
                Assert.True((bool)Entry(session, Lighthouse)["onTrip"]);

                session.Do("back");
                Assert.Contains("Lighthouse walk | " + DateTime.Today.AddDays(9).ToString("dd/MM/yyyy") + " | Place secured | Consent provided | Free", session.Phone.WaitUntil("Place secured | Consent provided | Free"));
            }
        }

        [Fact]
        public void ACustomAmountTowardsATripGoesToTheBasketInPence()
        {
            using (var session = new Session())
            {
                Input(session);
                OpenTrip(session, "Sailing week");
                var pay = session.Tap("button: Make payment");
                Assert.Contains("Amount\n  £100.00", pay);
                session.Tap("Pay another amount");
                // The amount field starts at the £100.00 owing and is found by that text; £25.50
                // must reach the basket as 2550 pence for item 562 on account 101.
                session.Type("entry: 100", "25.50");
                session.Tap("button: Add to basket");
                Eventually(() => BasketLines(session).Length == 1);

                var line = Assert.Single(BasketLines(session));
                Assert.Equal(new[] { Sailing, Amy, 2550 }, new[] { (int)line["itemID"], (int)line["accountID"], (int)line["paymentAmount"] });
                session.Tap("cart");
                // The basket must show the trip, the amount in pounds and the child's name on one
                // line.
                Assert.Contains("Sailing week at Brine Bay | £25.50 | Amy Parker", session.Phone.WaitUntil("Order total"));
            }
        }

        [Fact]
        public void AddingATripToTheCalendarTwiceAsksWhichCalendarAndUpdatesOneEvent()
        {
            // A School calendar is added to the shared CrossCalendars lists and events are
            // cleared; the finally block removes and clears them again so other tests in the App
            // collection start without them.
            var school = new Calendar { Name = "School", CanEditEvents = true };
            CrossCalendars.Calendars.Add(school);
            CrossCalendars.Events.Clear();
            try
            {
                using (var session = new Session())
                {
                    Input(session);
                    OpenDetails(session, "Sailing week");
                    // Adding twice must leave a single all-day event from day 40 to day 44 in
                    // School, so the second add updates the first instead of duplicating it, and
                    // nothing may go to a calendar named Calendar.
                    for (int i = 0; i < 2; i++)
                    {
                        session.Tap("Add to calendar");
                        Assert.Contains("School", session.Phone.WaitUntil("Choose a calendar"));
                        session.Do("answer School");
                        session.Phone.WaitUntil("added to your calendar \"School\"");
                        session.Do("answer OK");
                    }

                    var evt = Assert.Single(CrossCalendars.Events["School"]);
                    Assert.Equal(("Sailing week at Brine Bay", DateTime.Today.AddDays(40), DateTime.Today.AddDays(44), true), (evt.Name, evt.Start, evt.End, evt.AllDay));
                    Assert.False(CrossCalendars.Events.ContainsKey("Calendar"));
                }
            }
            finally
            {
                CrossCalendars.Calendars.Remove(school);
                CrossCalendars.Events.Clear();
            }
        }

        [Fact]
        public void TheFormIsSubmittedOnItsWebPageAndASubmittedFormIsRefused()
        {
            using (var session = new Session())
            {
                Input(session);
                OpenDetails(session, "Aquarium visit");

                // A check of the form that fails (the school has taken it down) says so and goes back.
                var forms = session.State.Area("forms")["forms"];
                // The removed forms array is kept so it can be put back by reference once the
                // failure has been checked.
                session.State.Area("forms")["forms"] = new JArray();
                session.Tap("button: Complete form");
                Assert.Contains("The form could not be loaded.", session.Phone.WaitUntil("alert: "));
                session.Do("answer OK");
                session.Phone.WaitUntil("[TripDetailsPage]");
                Assert.Empty(session.Phone.Errors);
                session.State.Area("forms")["forms"] = forms;

                session.Tap("button: Complete form");
                var form = session.Phone.WaitUntil("[Submit]");
                // The web page's address must carry site 1, account 101, form 401, site user 11
                // and an access token.
                Assert.Contains("submit-form?siteId=1&accountId=101&formId=401&siteUserId=11&accessToken=", form);
                session.Tap("I give consent");
                session.Tap("[Submit]");
                session.Phone.WaitUntil("The form has been submitted.");
                // Exactly one submission must be stored, and it must belong to account 101.
                Assert.Equal(Amy, (int)Assert.Single(session.State.Area("forms")["submissions"])["accountID"]);

                session.Do("back");
                session.Tap("button: Complete form");
                // Once submitted, opening the form again is refused by an alert, and the list row
                // must then show Form submitted.
                Assert.Contains("This form has already been submitted.", session.Phone.WaitUntil("alert: "));
                session.Do("answer OK");
                session.Phone.WaitUntil("[TripDetailsPage]");
                session.Do("back");
                Assert.Contains("Aquarium visit | " + DateTime.Today.AddDays(20).ToString("dd/MM/yyyy") + " | Place not secured | Form submitted", session.Phone.WaitUntil("Form submitted"));
            }
        }

        [Fact]
        public void ATripsPaymentHistoryListsOnlyThatTrip()
        {
            using (var session = new Session())
            {
                Input(session);
                // The first stored transaction is copied and rewritten as a single sailing item of
                // 5000 pence with a fixed payment date, so the history must show it as £50.00 with
                // that date in dd/MM/yy HH:mm form.
                var transaction = (JObject)session.State.Transactions.First().DeepClone();
                transaction["transactionID"] = 5901;
                transaction["paymentDate"] = "2026-12-05T09:00:00Z";
                var item = (JObject)transaction["items"][0];
                item["name"] = "Sailing week at Brine Bay";
                item["itemType"] = "trip";
                item["itemID"] = Sailing;
                item["paymentAmount"] = 5000;
                // Replacing items with a new array holding only the edited first item drops any
                // other items copied along with the transaction.
                transaction["items"] = new JArray(item);
                session.State.Transactions.Add(transaction);

                OpenDetails(session, "Sailing week");
                session.Tap("button: Payment history");
                var history = session.Phone.WaitUntil("Sailing week at Brine Bay (Amy Parker)");
                Assert.Contains("SAILING WEEK AT BRINE BAY", history);
                Assert.Contains("05/12/26 09:00 | Sailing week at Brine Bay (Amy Parker) | £50.00", history);
                Assert.DoesNotContain("Dinner money", history);
            }
        }

        [Fact]
        public void AZeroAmountIsRefusedAndOneAboveWhatIsOwingIsWarnedButAdded()
        {
            using (var session = new Session())
            {
                Input(session);
                OpenTrip(session, "Sailing week");
                session.Tap("button: Make payment");
                session.Tap("Pay another amount");
                // Zero is refused with an alert and nothing is added; the field then reads 0,
                // which is how the next Type finds it.
                session.Type("entry: 100", "0");
                session.Tap("button: Add to basket");
                Assert.Contains("Please enter an amount greater than zero.", session.Phone.WaitUntil("alert: "));
                session.Do("answer OK");
                Assert.Empty(BasketLines(session));

                // 120 is above the £100.00 owing, so the app warns but must still add 12000 pence
                // to the basket.
                session.Type("entry: 0", "120");
                session.Tap("button: Add to basket");
                Assert.Contains("£120.00 is more than the £100.00 owing", session.Phone.WaitUntil("alert: "));
                session.Do("answer OK");
                Assert.Equal(12000, (int)Assert.Single(BasketLines(session))["paymentAmount"]);
            }
        }

        [Fact]
        public void ARefusedCheckboxChangeTurnsTheSwitchBackAndOffersARetry()
        {
            using (var session = new Session())
            {
                Input(session);
                OpenDetails(session, "Sailing week");
                // canEdit is set to false after the page has loaded, so the page still offers the
                // switch while the gateway refuses the change; the switch must go back to off and
                // checkbox 11 stay without a value.
                Payments(session)["trips"].First(t => (int)t["tripID"] == Sailing)["checkBoxes"][0]["canEdit"] = false;
                Toggle(session, "My child can swim");
                var screen = session.Phone.WaitUntil("Your change could not be saved");
                Assert.Contains("switch: off\n  My child can swim", screen);
                Assert.Null(Entry(session, Sailing)["checkBoxValues"]["11"]);

                // Once the school allows it again, Retry sends the change that was refused.
                Payments(session)["trips"].First(t => (int)t["tripID"] == Sailing)["checkBoxes"][0]["canEdit"] = true;
                session.Tap("Retry");
                Eventually(() => (bool?)Entry(session, Sailing)["checkBoxValues"]["11"] == true);
                session.Phone.WaitUntil("switch: on\n  My child can swim");
            }
        }

        [Fact]
        public void AFullTripRefusesThePlaceAndKeepsTheSecurePlaceButton()
        {
            using (var session = new Session())
            {
                Input(session);
                OpenTrip(session, "Lighthouse walk");
                // otherPlacesTaken is raised to the capacity of 12 after the panel opened, leaving
                // no places; after the refusal alert, Secure place must still show and onTrip must
                // stay false.
                Payments(session)["trips"].First(t => (int)t["tripID"] == Lighthouse)["otherPlacesTaken"] = 12;
                session.Tap("button: Secure place");
                Assert.Contains("There are no places left on Lighthouse walk.", session.Phone.WaitUntil("alert: "));
                Assert.Contains("button: Secure place", session.Do("answer OK"));
                Assert.False((bool)Entry(session, Lighthouse)["onTrip"]);
            }
        }
    }
}
