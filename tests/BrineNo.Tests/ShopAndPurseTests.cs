/*
 * Exercises the shop and purse screens, writing each test's own products and balances into the
 * gateway's "payments" data before the app reads them. Tests walk the app from home through the
 * Products or Balances tiles, the Quick top-up menu and the purse details page, then assert on the
 * rendered screen text and on what reached the gateway. Money is stored in pence and shown in
 * pounds, so a purse balance of -300 appears as "(£3.00)", and a typed amount of 12.50 reaches the
 * gateway as 1250. Basket lines are read from the parent's open transactions, while a quick top-up
 * must create a separate transaction and leave the basket empty.
 */
using System.Linq;
using System.Text.RegularExpressions;
using BrineNo.Resources;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrineNo.Tests
{
    /// <summary>
    /// Shop items and purses: the product list and adding an item with an option and a quantity, the purse list
    /// and its panel, purse details, topping up a purse, quick top-up, refunds and a purse's payment history.
    /// Each test writes its own input into the gateway's "payments" data: Brinecombe's shop holds two items (a
    /// jumper with two options, one of them sold out, and a recorder that is out of stock), and Amy Parker
    /// (account 101, the first child) owes £3.00 on Breakfast club (purse 302) and has £40.00 in Wraparound care
    /// (purse 311, a VMS purse of which £25.00 can be refunded).
    /// </summary>
    [Collection("App")]
    public class ShopAndPurseTests
    {
        /// <summary>
        /// Account and purse IDs as they exist in the gateway's data, used to find the purse
        /// accounts that Input changes.
        /// </summary>
        private const int Amy = 101;
        private const int BreakfastClub = 302;
        private const int Wraparound = 311;

        private static JObject Payments(Session session) => session.State.Area("payments");

        /// <summary>
        /// Finds the purse by itemID and, within it, the first child's account. First throws if
        /// either is missing.
        /// </summary>
        private static JObject PurseAccount(Session session, int purseId)
        {
            return (JObject)Payments(session)["purses"].First(p => (int)p["itemID"] == purseId)["accounts"].First(a => (int)a["accountID"] == Amy);
        }

        /// <summary>The input: Brinecombe's two shop items (the other school's stay), and Amy's two purses.</summary>
        private static void Input(Session session)
        {
            // Only products for site 1 are replaced. ToList takes the matches before removing,
            // since removing from the JArray while walking it would change the collection being
            // enumerated.
            var products = (JArray)Payments(session)["products"];
            foreach (var product in products.Where(p => (int)p["siteID"] == 1).ToList())
            {
                product.Remove();
            }
            // The product has no stock of its own, so stock is kept on its options. The second
            // option has none left and costs 200 pence more, which the panel shows as "£2.00"
            // beside "Out of stock".
            products.Add(JObject.Parse(@"{productID: 601, siteID: 1, groupName: null, name: 'School jumper', description: 'Navy jumper with the school badge.',
                price: 1500, priceRequired: false, stock: null, lowStockLevel: 3, modifiers: [
                {modifierOptionID: 6011, name: 'Age 5-6', priceDifference: 0, stock: 10},
                {modifierOptionID: 6013, name: 'Age 9-10', priceDifference: 200, stock: 0}]}"));
            // A stock of 0 marks the whole product out of stock, so it offers no Add to basket.
            // The two products give null and empty group names.
            products.Add(JObject.Parse(@"{productID: 602, siteID: 1, groupName: '', name: 'Descant recorder', description: 'For music lessons.',
                price: 650, priceRequired: false, stock: 0, lowStockLevel: 3, modifiers: []}"));

            // Balances are in pence: -300 is a £3.00 debt, 4000 is £40.00, and refundBalance 2500
            // caps refunds at £25.00.
            PurseAccount(session, BreakfastClub)["balance"] = -300;
            PurseAccount(session, Wraparound)["balance"] = 4000;
            PurseAccount(session, Wraparound)["refundBalance"] = 2500;
        }

        /// <summary>
        /// Flattens the items of all the parent's open transactions into one array of basket lines.
        /// </summary>
        private static JObject[] BasketLines(Session session)
        {
            return session.State.OpenTransactions(session.State.FindCustomer(Session.Parent)).SelectMany(t => t["items"]).Cast<JObject>().ToArray();
        }

        /// <summary>From home: the Balances tile, then the purse's panel.</summary>
        private static string OpenPurse(Session session, string purse)
        {
            session.Home();
            session.Tap("Balances");
            session.Phone.WaitUntil(purse);
            // Returns the screen after tapping the purse, which shows its expanded panel.
            return session.Tap(purse);
        }

        /// <summary>From home: the purse's panel, then More details.</summary>
        private static string OpenPurseDetails(Session session, string purse)
        {
            OpenPurse(session, purse);
            session.Tap("button: More details");
            return session.Phone.WaitUntil("[PurseDetailsPage]");
        }

        [Fact]
        public void AShopItemWithAnOptionAndAQuantityOfThreeGoesToTheBasket()
        {
            using (var session = new Session())
            {
                Input(session);
                session.Home();
                session.Tap("Products");
                var list = session.Phone.WaitUntil("Descant recorder");
                Assert.Contains("-- BRINECOMBE PRIMARY SCHOOL --", list);
                Assert.Contains("-- OTHER PRODUCTS --", list);
                Assert.Contains("Descant recorder | Out of stock | £6.50", list);

                // Tapping the product opens its panel with one row per option.
                var panel = session.Tap("School jumper");
                Assert.Contains("AGE 9-10 | Out of stock | £2.00", panel);
                session.Tap("AGE 5-6");
                // Two taps raise the quantity from 1 to 3, and the total becomes 3 × 1500 = 4500
                // pence, shown as £45.00.
                session.Tap("button: +");
                Assert.Contains("£45.00", session.Tap("button: +"));
                session.Tap("button: Add to basket");
                session.Phone.WaitUntil("Descant recorder");

                var line = Assert.Single(BasketLines(session));
                Assert.Equal(new[] { 601, 6011, 3, 4500 }, new[] { (int)line["itemID"], (int)line["modifierOptionID"], (int)line["quantity"], (int)line["paymentAmount"] });
                // The badge shows 1 for one line of quantity 3, so it counts lines rather than
                // items.
                Assert.Equal(1, GlobalResources.Instance.BasketToolbarItem.BadgeValue);
            }
        }

        [Fact]
        public void ThePurseListShowsDebtsInBracketsAndItsPanelOffersDetailsTopUpAndCalendar()
        {
            using (var session = new Session())
            {
                Input(session);
                var panel = OpenPurse(session, "Breakfast club");
                Assert.Contains("Breakfast club | (£3.00)", panel);
                Assert.Contains("Wraparound care | £40.00", panel);
                Assert.Contains("button: More details", panel);
                Assert.Contains("button: Top up balance", panel);
                session.Tap("button: Calendar");
                session.Phone.WaitUntil("[PurseCalendarPage]");
            }
        }

        [Fact]
        public void PurseDetailsShowTheBalanceWhatCanBeRefundedAndTheActions()
        {
            using (var session = new Session())
            {
                Input(session);
                var details = OpenPurseDetails(session, "Wraparound care");
                Assert.Contains("£40.00", details);
                // Removing carriage returns makes the two-line label match on any line-ending
                // style.
                Assert.Contains("Available to refund:\n  £25.00", details.Replace("\r", ""));
                Assert.Contains("button: Top up balance", details);
                Assert.Contains("button: Payment history", details);
                Assert.Contains("button: Request a refund", details);
            }
        }

        [Fact]
        public void ToppingUpAPurseInFullConfirmsAndGoesToTheBasket()
        {
            using (var session = new Session())
            {
                Input(session);
                OpenPurseDetails(session, "Breakfast club");
                var quickPay = session.Tap("button: Top up balance");
                // Topping up in full prefills the debt of 300 pence, which then becomes a basket
                // line of 300.
                Assert.Contains("£3.00", quickPay);
                session.Tap("button: Add to basket");
                session.Phone.WaitUntil("added to your basket");
                session.Tap("button: Go to basket");
                Assert.Contains("Breakfast club | £3.00", session.Phone.WaitUntil("[BasketPage]"));
                var line = Assert.Single(BasketLines(session));
                Assert.Equal(new[] { BreakfastClub, 300 }, new[] { (int)line["itemID"], (int)line["paymentAmount"] });
            }
        }

        [Fact]
        public void QuickTopUpPrefillsTheDebtGoesStraightToCheckoutAndRemembersThePurseAfterARestart()
        {
            using (var session = new Session())
            {
                Input(session);
                session.Home();
                // The child is changed before the first child's purses have arrived: the new child's are loaded.
                session.State.Gate.Wait();
                session.Menu("Quick top-up");
                session.Tap("AMY PARKER");
                session.Tap("CHLOE PARKER");
                session.State.Gate.Release();
                session.Phone.WaitUntil("picker (Choose an account): Canteen account");
                Assert.Empty(session.Phone.Errors);
                session.Tap("CHLOE PARKER");
                session.Tap("AMY PARKER");
                var page = session.Phone.WaitUntil("picker (Choose an account): Breakfast club");
                // Switching back to the first child prefills the entry with its £3.00 debt.
                Assert.Contains("entry: 3", page);
                session.Do($"pick {session.Find("picker")} Wraparound care");
                // Five pounds on the other purse reaches the gateway as 500 pence.
                session.Type("entry:", "5");
                session.Tap("button: Checkout");
                session.Phone.WaitUntil("[CheckoutAddressPage]");
                // Checkout builds its own transaction flagged quickTopup, so the basket stays
                // empty.
                var quick = session.State.Transactions.Cast<JObject>().Single(t => (bool)t["quickTopup"]);
                Assert.Equal(new[] { Wraparound, 500 }, new[] { (int)quick["items"][0]["itemID"], (int)quick["items"][0]["paymentAmount"] });
                Assert.Empty(BasketLines(session));

                // After sleep and restart, the quick top-up page must reopen on the purse chosen
                // last rather than the first one.
                session.Do("sleep");
                session.Restart();
                session.Type("TYPE YOUR URL HERE", session.Url);
                session.Tap("Select");
                session.Phone.WaitUntil("[RootHomePage]");
                session.Menu("Quick top-up");
                session.Phone.WaitUntil("picker (Choose an account): Wraparound care");
            }
        }

        [Fact]
        public void ARefundAboveTheRefundableBalanceIsRefusedAndOneWithinItReachesTheGateway()
        {
            using (var session = new Session())
            {
                Input(session);
                OpenPurseDetails(session, "Wraparound care");
                session.Tap("button: Request a refund");
                // 25.01 is one penny above the 2500-pence refundable balance, so the app refuses
                // it and no request reaches the gateway.
                session.Type("entry:", "25.01");
                session.Tap("button: Request refund");
                Assert.Contains("no more than the balance", session.Phone.WaitUntil("alert:"));
                session.Do("answer OK");
                Assert.Empty(Payments(session)["refundRequests"]);

                // 12.50 reaches the gateway as 1250 pence, and the purse balance drops from 4000
                // to 2750.
                session.Type("entry:", "12.50");
                session.Tap("button: Request refund");
                Assert.Contains("refund request has been sent", session.Phone.WaitUntil("alert:"));
                var request = Assert.Single(Payments(session)["refundRequests"]);
                Assert.Equal(new[] { Wraparound, Amy, 1250 }, new[] { (int)request["itemId"], (int)request["accountId"], (int)request["refundAmount"] });
                Assert.Equal(2750, (int)PurseAccount(session, Wraparound)["balance"]);
            }
        }

        [Fact]
        public void APursesPaymentHistoryListsOnlyThatPursesPayments()
        {
            using (var session = new Session())
            {
                Input(session);
                OpenPurseDetails(session, "Breakfast club");
                session.Tap("button: Payment history");
                var history = session.Phone.WaitUntil("Breakfast club (Amy Parker)");
                Assert.Contains("[PaymentHistoryPage]", history);
                // Payments for other purses, such as dinner money, must not appear in this purse's
                // history.
                Assert.DoesNotContain("Dinner money", history);
            }
        }

        /// <summary>Whether the switch in front of the pay-mode label is on.</summary>
        private static bool Chosen(string screen, string mode)
        {
            // Matches a switch that is on, followed by whitespace and a numbered row with the
            // label. The label goes into the pattern unescaped, so it must hold no regex
            // metacharacters.
            return Regex.IsMatch(screen, @"switch: on\s+\[\d+\] " + mode);
        }

        [Fact]
        public void TappingPayInFullKeepsItChosenAndTappingPayAnotherAmountChoosesThat()
        {
            using (var session = new Session())
            {
                Input(session);
                OpenPurse(session, "Breakfast club");
                Assert.True(Chosen(session.Tap("button: Top up balance"), "Pay in full"));
                // Tapping the chosen mode again must keep it on rather than toggling it off, and
                // this holds for both modes.
                Assert.True(Chosen(session.Tap("Pay in full"), "Pay in full"));
                Assert.True(Chosen(session.Tap("Pay another amount"), "Pay another amount"));
                Assert.True(Chosen(session.Tap("Pay another amount"), "Pay another amount"));
            }
        }

        [Fact]
        public void AShopItemNeedsAnOptionAndStockAndAPriceWhenItAsksForOne()
        {
            using (var session = new Session())
            {
                Input(session);
                ((JArray)Payments(session)["products"]).Add(JObject.Parse(@"{productID: 604, siteID: 1, groupName: '', name: 'Library donation',
                    description: 'Give what you like.', price: 0, priceRequired: true, stock: null, lowStockLevel: 3, modifiers: []}"));
                // The first option gets only two left, so asking for three must be refused with
                // the remaining stock named.
                Payments(session)["products"].First(p => (int)p["productID"] == 601)["modifiers"][0]["stock"] = 2;
                session.Home();
                session.Tap("Products");
                session.Phone.WaitUntil("Library donation");

                session.Tap("School jumper");
                // Adding before any option is chosen raises an alert and adds nothing.
                session.Tap("button: Add to basket");
                Assert.Contains("choose an option", session.Phone.WaitUntil("alert:"));
                session.Do("answer OK");
                // Choosing the sold-out option removes Add to basket from the panel.
                Assert.DoesNotContain("Add to basket", session.Tap("AGE 9-10"));
                session.Tap("AGE 5-6");
                session.Type("entry: 1", "3");
                session.Tap("button: Add to basket");
                Assert.Contains("Only 2 of School jumper (Age 5-6) left in stock", session.Phone.WaitUntil("alert:"));
                session.Do("answer OK");

                session.Tap("Descant recorder");
                // The out-of-stock product offers no Add to basket.
                Assert.DoesNotContain("Add to basket", session.Screen);
                session.Tap("Library donation");
                // Adding without entering a price is refused, and after all these refusals the
                // basket must still be empty.
                session.Tap("button: Add to basket");
                Assert.Contains("price", session.Phone.WaitUntil("alert:"));
                session.Do("answer OK");
                Assert.Empty(BasketLines(session));
            }
        }
    }
}
