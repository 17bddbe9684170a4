/*
 * Drives the app end to end through a Session: each test writes basket lines straight into the
 * gateway's state with Line, then taps, types and waits on the phone's screen text, and at the end
 * checks both the screen and the gateway's JSON records. Line returns the JObject it adds to its
 * transaction, so a test can keep it and read back what the app changed, and TransactionOf climbs
 * from such a line to its transaction for its status or billing. OpenBasket, ProceedFromAddress
 * and PayByCard hold the shared checkout steps in the order the app shows them: basket, billing
 * address, payment options, then the processor's card form in the web view. Screen checks match
 * fragments of the rendered text, so the strings here must follow what the pages draw. The xUnit
 * collection attribute keeps these tests from running in parallel with others in the App
 * collection.
 */
using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using BrineNo.Exceptions;
using BrineNo.Gateway;
using BrineNo.RestService;
using BrineNo.Views.Payments;
using Newtonsoft.Json.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace BrineNo.Tests
{
    /// <summary>
    /// The basket and checkout: the basket page and its edits, checking the basket, paying one school or several in
    /// turn, the billing address, the payment options (new card, saved card, regular payment), the processor's page
    /// with its decline and cancel, receipts, and the payment plan service. Each test writes its own basket into the
    /// gateway before the parent logs in: lines at Brinecombe Primary (site 1, paid with options and regular
    /// payments), its Wraparound Care (a VMS organisation whose page is posted) and Saltmarsh Academy (site 2, a
    /// SecureTrading card page). The processor declines unless a test sets state.ProcessorPays.
    /// </summary>
    [Collection("App")]
    public class BasketTests
    {
        /// <summary>
        /// The marker the screen text carries while the processor's page is the current page; tests
        /// wait for it, and the saved-card test checks that it never appears.
        /// </summary>
        private const string CardPage = "[PaymentProcessorPage]";

        /// <summary>
        /// The parent's customer record in the gateway state, used as a live object: the unlinking
        /// test removes entries from its joinedAccounts directly.
        /// </summary>
        private static JObject Customer(Session session) => session.State.FindCustomer(Session.Parent);

        /// <summary>A line in the parent's open basket for the school (or its VMS organisation), as the payments pages add it.</summary>
        private static JObject Line(Session session, int siteID, int? vms, string group, string itemType, int itemID, int accountID, string child, string name, int unitPrice, int quantity = 1)
        {
            // Site 1 lines go to site customer 1001 and every other site to 2001; the payment plan
            // test asks for these same pairs. A vms of null keeps the line in the school's own
            // transaction, and the group name is what checkout shows as the group's heading.
            var transaction = session.State.OpenTransaction(Customer(session), siteID, siteID == 1 ? 1001 : 2001, vms, group);
            // paymentAmount is stored in pence as unitPrice times quantity, so the class photo's
            // 800 × 2 becomes 1600, shown as £16.00. Only product lines are marked purchasable by
            // quantity, and the first test expects a Quantity only on the photo's row.
            var line = new JObject
            {
                ["transactionItemId"] = session.State.NextBasketID("nextTransactionItemID"),
                ["siteId"] = siteID,
                ["name"] = name,
                ["modifierName"] = null,
                ["accountName"] = child,
                ["paymentAmount"] = unitPrice * quantity,
                ["unitPrice"] = unitPrice,
                ["quantity"] = quantity,
                ["purchasableByQuantity"] = itemType == "product",
                ["error"] = null,
                ["itemType"] = itemType,
                ["itemID"] = itemID,
                ["accountID"] = accountID,
                ["modifierOptionID"] = null
            };
            ((JArray)transaction["items"]).Add(line);
            // The returned object stays attached to the transaction's items array, so later reads
            // of quantity or paymentAmount see what the gateway wrote, and TransactionOf can still
            // climb to its transaction.
            return line;
        }

        /// <summary>
        /// Class photo, two at 800 each, 1600 in all, for account 101; it is the only product line
        /// and so the only one with a quantity the basket can change.
        /// </summary>
        private static JObject ClassPhoto(Session session) => Line(session, 1, null, "Brinecombe Primary School", "product", 603, 101, "Amy Parker", "Class photo", 800, 2);

        /// <summary>
        /// Dinner money is a purse top-up of 2000 at site 1 for account 102; the regular payment
        /// test spreads it as £20.00 a month.
        /// </summary>
        private static JObject DinnerMoney(Session session) => Line(session, 1, null, "Brinecombe Primary School", "purse", 301, 102, "Ben Parker", "Dinner money", 2000);

        /// <summary>
        /// Passing vms 9 places this line in a separate transaction at site 1 for the VMS
        /// organisation, which is paid through a posted processor page.
        /// </summary>
        private static JObject Wraparound(Session session) => Line(session, 1, 9, "Brinecombe Wraparound Care", "purse", 311, 101, "Amy Parker", "Wraparound care", 1000);

        /// <summary>
        /// The only site 2 line, 1500 for account 201; tests that need a second school or the
        /// declining card page use it.
        /// </summary>
        private static JObject Canteen(Session session) => Line(session, 2, null, "Saltmarsh Academy", "purse", 351, 201, "Chloe Parker", "Canteen account", 1500);

        private static JObject[] BasketLines(Session session)
        {
            // Flattens the items of every open transaction the gateway holds for the parent; tests
            // read it to see what stays in the basket after edits or checkout.
            return session.State.OpenTransactions(Customer(session)).SelectMany(t => t["items"]).Cast<JObject>().ToArray();
        }

        /// <summary>
        /// A line's nearest JObject ancestor is its transaction (the items array sits between
        /// them). This works only while the line is still in that array, since a detached line has
        /// no ancestors and First would throw.
        /// </summary>
        private static JObject TransactionOf(Session session, JObject line) => line.Ancestors().OfType<JObject>().First();

        /// <summary>From home: a payments page, then the basket on its toolbar.</summary>
        private static string OpenBasket(Session session)
        {
            // Going home first gives the same starting page whatever the previous step left on
            // screen.
            session.Home();
            session.Tap("Balances");
            // The prefix matches the toolbar cart item whichever count its icon name shows, as in
            // cart3.png.
            session.Tap("cart (cart");
            return session.Phone.WaitUntil("[BasketPage]");
        }

        /// <summary>On the billing address page: once the saved address has loaded, Proceed.</summary>
        private static void ProceedFromAddress(Session session)
        {
            // A postcode starting TQ7 on screen shows the saved address has filled the fields;
            // pressing Proceed earlier would find the form incomplete.
            session.Phone.WaitUntil("(Postcode): TQ7");
            session.Tap("button: Proceed to payment");
        }

        /// <summary>Fills in the processor's card form and presses Pay (or the regular payment's button).</summary>
        private static void PayByCard(Session session, string button = "[Pay ")
        {
            // The card fields are inputs in the processor's page, found by the names the web view
            // prints for them; waiting on one means the page has loaded.
            session.Phone.WaitUntil("cardholderName");
            session.Type("cardholderName", "Pat Parker");
            session.Type("cardNumber", "4111 1111 1111 1111");
            // The expiry year is the current year's last two digits plus two, so the typed date
            // stays in the future.
            session.Type("expiryDate", "12/" + (DateTime.UtcNow.Year % 100 + 2));
            session.Type("securityCode", "123");
            // The default "[Pay " matches the start of a submit button's bracketed label as the
            // web view draws it; the regular payment test passes its own button instead.
            session.Tap(button);
        }

        [Fact]
        public void TheBasketListsEachLineWithItsChildAndTheTotalAndTheToolbarBadgeCountsThem()
        {
            using (var session = new Session())
            {
                ClassPhoto(session);
                DinnerMoney(session);
                Canteen(session);
                session.Home();
                // The tap returns the screen text, and the cart icon named cart3.png counts the
                // three lines written above.
                Assert.Contains("cart (cart3.png)", session.Tap("Balances"));
                session.Tap("cart (cart");
                var basket = session.Phone.WaitUntil("[BasketPage]");
                Assert.Contains("Class photo | £16.00 | Quantity: 2 | Amy Parker", basket);
                Assert.Contains("Dinner money | £20.00 | Ben Parker", basket);
                Assert.Contains("Canteen account | £15.00 | Chloe Parker", basket);
                // The total is 1600 + 2000 + 1500 = 5100 pence, shown as £51.00.
                Assert.Contains("£51.00", basket);
            }
        }

        [Fact]
        public void ChangingAQuantityAndRemovingALineAreRecomputedByTheGateway()
        {
            using (var session = new Session())
            {
                var photo = ClassPhoto(session);
                DinnerMoney(session);
                Canteen(session);
                OpenBasket(session);

                session.Tap("Class photo");
                // One more photo makes 3 × 800 = 2400, and the edit shows £24.00 before anything
                // is saved.
                Assert.Contains("£24.00", session.Tap("button: +"));
                session.Tap("button: Update item");
                var basket = session.Phone.WaitUntil("Quantity: 3");
                Assert.Contains("Class photo | £24.00 | Quantity: 3 | Amy Parker", basket);
                // After the update the basket adds up to 2400 + 2000 + 1500 = 5900, or £59.00.
                Assert.Contains("£59.00", basket);
                // The gateway changed the same JObject the test holds, so quantity and amount can
                // be read from it directly.
                Assert.Equal(new[] { 3, 2400 }, new[] { (int)photo["quantity"], (int)photo["paymentAmount"] });

                session.Tap("Dinner money");
                session.Tap("button: Remove item");
                // Removing the 2000 dinner money leaves 5900 − 2000 = 3900, shown as £39.00;
                // waiting on that amount shows the removal has landed.
                basket = session.Phone.WaitUntil("£39.00");
                Assert.DoesNotContain("Dinner money", basket);
                Assert.Equal(new[] { "Class photo", "Canteen account" }, BasketLines(session).Select(l => (string)l["name"]).ToArray());
                session.Do("back");
                // Back on the purse list, the cart icon now counts the two lines left.
                Assert.Contains("cart (cart2.png)", session.Phone.WaitUntil("[PurseListPage]"));
            }
        }

        [Fact]
        public void AnAmountTheGatewayRefusesIsShownAndAClosedEditKeepsTheLineAsItWas()
        {
            using (var session = new Session())
            {
                var canteen = Canteen(session);
                OpenBasket(session);

                // Closing the edit throws away what was typed.
                session.Tap("Canteen account");
                session.Type("entry:", "40");
                // Tapping ⌄ closes the edit, and the row still shows the old £15.00 although 40
                // was typed.
                Assert.Contains("Canteen account | £15.00", session.Tap("⌄"));

                // Above the purse's most at once (£500) the gateway refuses, as when the top-up was added.
                session.Tap("Canteen account");
                session.Type("entry:", "600");
                session.Tap("button: Update item");
                // 600 pounds is above the purse's £500 limit, so the gateway's refusal comes back
                // as this alert.
                session.Phone.WaitUntil("alert: Please enter an amount from £0.01 to £500.00.");
                session.Do("answer OK");
                // The refused update left the gateway's line at its original 1500 pence.
                Assert.Equal(1500, (int)canteen["paymentAmount"]);
                Assert.Contains("Canteen account | £15.00", session.Tap("⌄"));
            }
        }

        [Fact]
        public void CheckingOutABasketWhoseChildWasUnlinkedShowsTheChangeAndReturnsHome()
        {
            using (var session = new Session())
            {
                ClassPhoto(session);
                Canteen(session);
                OpenBasket(session);

                // Amy and Ben (Brinecombe) are unlinked elsewhere; the selected account was Amy.
                foreach (var joined in Customer(session)["joinedAccounts"].Where(j => (int)j["siteID"] == 1).ToList())
                {
                    joined.Remove();
                }

                session.Tap("button: Checkout");
                Assert.Contains("Your basket has changed", session.Phone.WaitUntil("alert: Basket changed"));
                session.Do("answer OK");
                session.Phone.WaitUntil("[RootHomePage]");
                // Only the line whose child is still linked survives the checkout check.
                Assert.Equal("Canteen account", (string)Assert.Single(BasketLines(session))["name"]);
            }
        }

        [Fact]
        public void TwoSchoolsArePaidInTurnAndEachGroupShowsWhetherItFailedOrWasPaid()
        {
            using (var session = new Session())
            {
                var photo = ClassPhoto(session);
                var canteen = Canteen(session);
                OpenBasket(session);
                session.Tap("button: Checkout");
                var groups = session.Phone.WaitUntil("[MultipleCheckoutPage]");
                // Each school is a group of its own with its upper-case name and its own amount;
                // 1600 + 1500 = 3100 makes the £31.00 order total.
                Assert.Contains("BRINECOMBE PRIMARY SCHOOL | £16.00", groups);
                Assert.Contains("SALTMARSH ACADEMY | £15.00", groups);
                Assert.Contains("Order total: £31.00", groups);

                // Saltmarsh's card is declined: the page says so and its group shows it.
                session.Tap("Checkout (2 of 2)");
                ProceedFromAddress(session);
                PayByCard(session);
                session.Phone.WaitUntil("Your card was declined");
                session.Tap("Return to the school");
                groups = session.Phone.WaitUntil("Payment failed");
                Assert.Contains("[MultipleCheckoutPage]", groups);
                // The decline is recorded on the canteen line's transaction as Failed.
                Assert.Equal(TransactionStatuses.Failed, (int)TransactionOf(session, canteen)["statusID"]);

                // Brinecombe is paid with a new card: the last group leads to its receipt.
                session.State.ProcessorPays = true;
                session.Tap("Checkout (1 of 2)");
                ProceedFromAddress(session);
                session.Tap("One-off payment");
                session.Tap("button: Proceed to payment");
                PayByCard(session);
                // The receipt shows the last four digits of the card number typed by PayByCard.
                var receipt = session.Phone.WaitUntil("Paid by: Card ending 1111");
                Assert.Contains("[ReceiptPage]", receipt);
                Assert.Contains("Class photo", receipt);
                Assert.Contains("Quantity: 2", receipt);
                Assert.Equal(TransactionStatuses.Complete, (int)TransactionOf(session, photo)["statusID"]);
                // Neither transaction is still open now, one failed and one complete, so the
                // basket has no lines.
                Assert.Empty(BasketLines(session));
            }
        }

        [Fact]
        public void APaidGroupOfSeveralOffersItsReceipt()
        {
            using (var session = new Session())
            {
                var photo = ClassPhoto(session);
                Canteen(session);
                session.State.ProcessorPays = true;
                OpenBasket(session);
                session.Tap("button: Checkout");
                session.Tap("Checkout (1 of 2)");
                ProceedFromAddress(session);
                session.Tap("One-off payment");
                session.Tap("button: Proceed to payment");
                PayByCard(session);

                // With one of two groups paid, the group page offers that group's receipt and
                // still lists the second group's checkout.
                var groups = session.Phone.WaitUntil("View receipt");
                Assert.Contains("[MultipleCheckoutPage]", groups);
                Assert.Contains("Checkout (2 of 2)", groups);
                session.Tap("View receipt");
                var receipt = session.Phone.WaitUntil("Paid by");
                // The receipt must name the gateway's id for the paid photo's transaction.
                Assert.Contains("Transaction: " + TransactionOf(session, photo)["transactionID"], receipt);
                Assert.Contains("£16.00", receipt);
            }
        }

        [Fact]
        public void TheBillingAddressMustBeCompleteAndIsSavedWhenAsked()
        {
            using (var session = new Session())
            {
                var canteen = Canteen(session);
                OpenBasket(session);
                session.Tap("button: Checkout");
                session.Phone.WaitUntil("(Postcode): TQ7");
                session.Type("Postcode", "XYZ");
                // The Type call returns the screen text, where the cleared first address line and
                // the short postcode leave the button disabled.
                Assert.Contains("Proceed to payment (disabled)", session.Type("Address line 1", ""));

                session.Type("Address line 1", "3 Quay Street");
                session.Type("Postcode", "TQ7 2CD");
                // Find gives the number of the address page's only switch, which is off, and
                // tapping it asks for the address to be saved.
                session.Do($"tap {session.Find("switch: off")}");
                session.Tap("button: Proceed to payment");
                session.Phone.WaitUntil(CardPage);

                // The saved address is kept in the gateway's basket area under user 1.
                var saved = session.State.Area("basket")["addresses"].Cast<JObject>().Single(a => (int)a["userID"] == 1);
                Assert.Contains("3 Quay Street", saved.ToString());
                var billing = TransactionOf(session, canteen)["billing"];
                // The billing details written onto the transaction carry the typed line and
                // postcode, with GB as the country.
                Assert.Equal(new[] { "3 Quay Street", "TQ7 2CD", "GB" }, new[] { (string)billing["addressLine1"], (string)billing["postcode"], (string)billing["country"] });
            }
        }

        [Fact]
        public void ARegularPaymentNeedsItsDetailsAndIsSetUpOnTheProcessorsPage()
        {
            using (var session = new Session())
            {
                var dinner = DinnerMoney(session);
                session.State.ProcessorPays = true;
                OpenBasket(session);
                session.Tap("button: Checkout");
                ProceedFromAddress(session);
                session.Tap("Regular payment");
                session.Tap("button: Proceed to payment");
                // Proceeding with no plan details first stops at the number of payments.
                session.Phone.WaitUntil("Please choose the number of payments.");

                // The number picker starts with nothing chosen, and the interval picker starts at
                // Days.
                session.Do($"pick {session.Find("picker: (none)")} 3");
                session.Do($"pick {session.Find("picker: Days")} Months");
                session.Tap("button: Proceed to payment");
                // With count and interval set, the next missing detail is the reference.
                session.Phone.WaitUntil("Please enter a reference.");
                // The reference is the page's empty entry.
                session.Do($"type {Regex.Match(session.Screen, @"\[(\d+)\] entry:\s*$", RegexOptions.Multiline).Groups[1].Value} Dinner monthly");
                session.Tap("button: Proceed to payment");
                // The processor's page describes the plan as the 2000-pence dinner money once a
                // month for three payments.
                Assert.Contains("£20.00 every month, 3 payments", session.Phone.WaitUntil(CardPage));
                // The regular payment's form has a differently labelled submit button, matched by
                // its full bracketed label.
                PayByCard(session, "[Set up regular payment]");

                Assert.Contains("Your regular payment has been set up.", session.Phone.WaitUntil("alert:"));
                // The newest agreement in the gateway is the one this payment set up.
                var agreement = PayAgreementEndpoints.Agreements(session.State).Cast<JObject>().Last();
                Assert.Equal(new object[] { "recurring", true, 3, "Dinner monthly" }, new object[] { (string)agreement["type"], (bool)agreement["active"], (int)agreement["numPayments"], (string)agreement["customerRef"] });
                // The test expects the basket transaction to end with the Refund status once the
                // agreement is in place.
                Assert.Equal(TransactionStatuses.Refund, (int)TransactionOf(session, dinner)["statusID"]);
            }
        }

        [Fact]
        public void ASavedCardIsChargedWithoutTheProcessorsPageAndShowsTheReceipt()
        {
            using (var session = new Session())
            {
                DinnerMoney(session);
                session.State.ProcessorPays = true;
                OpenBasket(session);
                session.Tap("button: Checkout");
                ProceedFromAddress(session);
                session.Tap("One-off payment");
                // The card ending 4242 is already saved for the parent in the gateway; tapping it
                // picks it in place of a new card.
                session.Tap("VISA ENDING 4242");
                session.Tap("button: Proceed to payment");
                var receipt = session.Phone.WaitUntil("Paid by");
                Assert.Contains("Paid by: Saved card Visa ending 4242", receipt);
                Assert.Contains("Dinner money", receipt);
                // The receipt arrives straight after Proceed, with no processor page in between.
                Assert.DoesNotContain(CardPage, receipt);
            }
        }

        [Fact]
        public void AVmsPaymentIsPostedToTheProcessorAndSavesTheNewCardUnderItsReference()
        {
            using (var session = new Session())
            {
                Wraparound(session);
                session.State.ProcessorPays = true;
                OpenBasket(session);
                session.Tap("button: Checkout");
                ProceedFromAddress(session);
                // The address page has a switch of its own: wait for the card list first.
                session.Phone.WaitUntil("Pay with a new card");
                session.Do($"tap {session.Find("switch: off")}");
                // The reference is the name the new card will be saved under.
                session.Type("Reference", "Wrap card");
                session.Tap("button: Proceed to payment");

                // Posted: the page's address carries none of the Params.
                var page = session.Phone.WaitUntil("This card will be saved as Wrap card.");
                // The page's address is printed between angle brackets and here ends at
                // /processor/pay, so no query string was added to it.
                Assert.Contains("/processor/pay>", page);
                PayByCard(session);
                Assert.Contains("Wraparound care", session.Phone.WaitUntil("Paid by"));
                var card = PayAgreementEndpoints.Agreements(session.State).Cast<JObject>().Single(a => (string)a["customerRef"] == "Wrap card");
                Assert.True((bool)card["active"]);
                // The saved card is recorded against the VMS processor, not the school's.
                Assert.Equal(PayAgreementEndpoints.Vms, (int)card["paymentProcessorID"]);
            }
        }

        [Fact]
        public void ACancelledPaymentReturnsToTheBasketAndADeclinedOneIsShownAsNotPaid()
        {
            using (var session = new Session())
            {
                var canteen = Canteen(session);
                OpenBasket(session);

                // Leaving the page with back asks first; the items stay in the basket.
                session.Tap("button: Checkout");
                ProceedFromAddress(session);
                session.Phone.WaitUntil("cardholderName");
                // Back on the processor page does not leave at once but asks for confirmation.
                session.Do("back");
                session.Phone.WaitUntil("alert: Cancel payment");
                session.Do("answer Yes");
                Assert.Contains("Canteen account | £15.00", session.Phone.WaitUntil("[BasketPage]"));

                // The page's Cancel goes back to the basket too.
                session.Tap("button: Checkout");
                ProceedFromAddress(session);
                session.Phone.WaitUntil("cardholderName");
                session.Tap("[Cancel]");
                Assert.Contains("Canteen account | £15.00", session.Phone.WaitUntil("[BasketPage]"));
                // After two cancellations the transaction is still in the basket status.
                Assert.Equal(TransactionStatuses.Basket, (int)TransactionOf(session, canteen)["statusID"]);

                session.Tap("button: Checkout");
                ProceedFromAddress(session);
                PayByCard(session);
                session.Phone.WaitUntil("Your card was declined and nothing was taken.");
                // This time ProcessorPays is unset, so the card is declined before the return.
                session.Tap("Return to the school");
                Assert.Contains("Payment processing", session.Phone.WaitUntil("alert:"));
                Assert.Contains("[RootHomePage]", session.Screen);
                Assert.Equal(TransactionStatuses.Failed, (int)TransactionOf(session, canteen)["statusID"]);
                // After a decline the line no longer shows as an open basket line.
                Assert.Empty(BasketLines(session));
            }
        }

        [Fact]
        public void BackWhileAPaymentThatReachedTheCompletionPageIsCheckedDoesNotOfferToCancelIt()
        {
            using (var session = new Session())
            {
                Canteen(session);
                OpenBasket(session);
                session.Tap("button: Checkout");
                ProceedFromAddress(session);
                session.Phone.WaitUntil("cardholderName");

                // The processor sends the web view to its completion page while the payment is still pending, so
                // the app checks the status again after a pause; back during the checks leaves it be.
                var page = (PaymentProcessorPage)((FlyoutPage)session.Phone.App.MainPage).Detail.Navigation.NavigationStack.Last();
                var url = session.Url + "/paymentComplete.html";
                // Raising Navigating to the completion page stands in for the processor sending
                // the web view there; it is raised on the main thread, as the app's handlers would
                // expect from a real web view.
                Device.BeginInvokeOnMainThread(() => page.FindByName<WebView>("PaymentsWebView").SendNavigating(
                    new WebNavigatingEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = url }, url)));
                // Lets the app handle the navigation before back is pressed.
                session.Phone.Settle();
                // Do returns the screen after back, which must not ask to cancel the payment.
                Assert.DoesNotContain("Are you sure you want to cancel this payment?", session.Do("back"));
                Assert.Contains("Your payment is being processed", session.Phone.WaitUntil("alert: "));
            }
        }

        /// <summary>The access token the app keeps with the stored credentials (the phone's secure storage).</summary>
        private static string StoredAccessToken => (string)JArray.Parse(SecureStorage.GetAsync("BRINENOKeyStore").Result)[0]["Properties"]["AccessToken"];

        [Fact]
        public async Task ThePaymentPlanIsFetchedWithABearerTokenThatIsRenewedOnceExpired()
        {
            using (var session = new Session())
            {
                // The service has no page: it is called as the program would, once the parent has logged in.
                session.Home();
                // Site 2 with site customer 2001 is the pair Line uses for the parent's site 2
                // transactions.
                Assert.NotNull(await PaymentPlanService.GetPaymentPlanBySiteIdAndSiteCustomerId(2, 2001));
                Assert.Same(Customer(session), session.State.CustomerFromAccessToken(StoredAccessToken));

                // A token that has run out is renewed before the call.
                var store = JArray.Parse(await SecureStorage.GetAsync("BRINENOKeyStore"));
                // A token valid for one second replaces the stored one, and the two-second sleep
                // makes sure it has run out before the next call.
                store[0]["Properties"]["AccessToken"] = session.State.IssueAccessToken(Customer(session), TimeSpan.FromSeconds(1));
                await SecureStorage.SetAsync("BRINENOKeyStore", store.ToString());
                Thread.Sleep(2000);
                Assert.NotNull(await PaymentPlanService.GetPaymentPlanBySiteIdAndSiteCustomerId(1, 1001));
                // The token stored after the call must still resolve to the parent.
                Assert.Same(Customer(session), session.State.CustomerFromAccessToken(StoredAccessToken));

                // Another parent's site customer is refused.
                var e = await Assert.ThrowsAsync<HttpCodeException>(() => PaymentPlanService.GetPaymentPlanBySiteIdAndSiteCustomerId(1, 1002));
                Assert.Equal(HttpStatusCode.Forbidden, e.StatusCode);
            }
        }
    }
}
