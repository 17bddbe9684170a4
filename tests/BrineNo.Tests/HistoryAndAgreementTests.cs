/*
 * Drives the app through a Session by tapping and typing text on the phone's screen, then waiting
 * for expected text to appear. Each test also reads or edits the gateway's stored customers,
 * transactions and agreements through session.State, to set up a case or to check what the app
 * changed. A screen is plain text with one row per line, and each row starts with a bracketed
 * index. Rows picks those lines out. Find gives an index that "tap N" or "pull N" reuses, and N+1
 * reaches the control just after a row. Gate.Wait keeps gateway replies pending so a test can act
 * mid-load, and Release lets them through.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using BrineNo.Gateway;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrineNo.Tests
{
    /// <summary>Payment history, recurring payment agreements and saved cards.</summary>
    [Collection("App")]
    public class HistoryAndAgreementTests
    {
        [Fact]
        public void HistoryListsEachSchoolPageByPageAndOpensAReceipt()
        {
            using (var session = new Session())
            {
                session.Home();
                session.Menu("History");
                // Ten payments a page: the oldest of the school's 15 come with the second page.
                var screen = session.Phone.WaitUntil("08/01/25 08:15");
                // Dates are dd/MM/yy, so this checks the list runs newest first: 20 November is
                // above 3 November.
                Assert.True(screen.IndexOf("20/11/25 08:10", StringComparison.Ordinal) < screen.IndexOf("03/11/25 07:50", StringComparison.Ordinal));
                Assert.Contains("Refund: Brinecombe Outdoor Centre residential (Ben Parker) | (£60.00)", screen);
                // Every payment row ends with the child's name in brackets, so "Parker)" counts
                // the school's payments. Fifteen means both pages have arrived and no row is
                // duplicated.
                Assert.Equal(15, Rows(screen).Count(r => r.Contains("Parker)")));

                // Lets the paging load settle before the school picker is used.
                session.WaitWhileBusy();
                // The first tap opens the school picker showing the current school, and the second
                // picks the other school.
                session.Tap("BRINECOMBE PRIMARY SCHOOL");
                session.Tap("SALTMARSH ACADEMY");
                screen = session.Phone.WaitUntil("04/09/24 07:55");
                // Only the second school's child appears after the switch: 12 rows, and none from
                // the first school's children.
                Assert.Equal(12, Rows(screen).Count(r => r.Contains("(Chloe Parker)")));
                Assert.DoesNotContain("Amy Parker", screen);

                session.Tap("14/10/25 17:10");
                Assert.Contains("Transaction: 5021", session.Phone.WaitUntil("Paid by"));
                // The next receipt in the carousel is the next payment down the list.
                session.Do("tap 2");
                Assert.Contains("Transaction: 5020", session.Phone.WaitUntil("Transaction: 5020"));

                // A receipt swiped to while the receipts around another are still loading is loaded after them.
                session.State.Gate.Wait();
                session.Do("tap 5");
                session.Do("tap 8");
                session.State.Gate.Release();
                // Transaction 4905 is the receipt reached by the last swipe. It must finish
                // loading even though it was requested behind the held loads.
                Assert.Contains("Paid by", session.Phone.WaitUntil("Transaction: 4905"));
            }
        }

        [Fact]
        public void HistoryOpenedFromABalanceShowsOnlyThatItem()
        {
            using (var session = new Session())
            {
                session.Home();
                session.Tap("Balances");
                session.Tap("Dinner money");
                session.Tap("More details");
                session.Tap("button: Payment history");
                var screen = session.Phone.WaitUntil("08/01/25 08:15");
                Assert.Contains("Filtered by", screen);
                // Keeps only rows with a dd/MM/yy HH:mm stamp, so the filter banner and other rows
                // are not counted.
                var rows = Rows(screen).Where(r => Regex.IsMatch(r, @"\d\d/\d\d/\d\d \d\d:\d\d")).ToList();
                // The balance item has five payments in the seeded data, and none of another item
                // may slip in.
                Assert.Equal(5, rows.Count);
                Assert.All(rows, r => Assert.DoesNotContain("Class photo", r));
                Assert.Contains("02/10/25 21:05 | Dinner money (Amy Parker) | £15.00", screen);
            }
        }

        [Fact]
        public void HistoryOfAnItemWithoutPaymentsSaysSo()
        {
            using (var session = new Session())
            {
                session.Home();
                session.Tap("Trips");
                session.Tap("Beach clean-up");
                session.Tap("More details");
                session.Tap("button: Payment history");
                Assert.Contains("There are no transactions to show.", session.Phone.WaitUntil("no transactions"));
            }
        }

        [Fact]
        public void PullingTheHistoryAddsAPaymentMadeSinceAtTheTop()
        {
            using (var session = new Session())
            {
                session.Home();
                session.Menu("History");
                session.Phone.WaitUntil("08/01/25 08:15");
                // The index of a payment row is used as the target of each pull gesture.
                var row = session.Find("20/11/25 08:10");
                // Any earlier load must finish before the gate is held, so that only the pulls
                // below are pending.
                session.WaitWhileBusy();

                // Pulled again while the first pull's load still waits for the gateway: no second load starts.
                session.State.Gate.Wait();
                session.Do($"pull {row}");
                session.Do($"pull {row}");
                session.Do($"pull {row}");
                // The payment is added after the pulls but before release, so the one pending load
                // reads it from the store.
                var paid = PaidTransaction(session, DateTime.UtcNow.AddMinutes(-1), "Breakfast club", 302, 1800);
                session.State.Gate.Release();
                var screen = session.Phone.WaitUntil("Breakfast club (Amy Parker) | £18.00");
                // The pause gives any extra load time to show. Sixteen rows (15 plus 1) then prove
                // that the new payment was added only once.
                Thread.Sleep(1000);
                screen = session.Screen;
                // Dated at one minute ago, the new payment is the newest, so it must be the first
                // dated row.
                Assert.Contains("Breakfast club (Amy Parker) | £18.00", Rows(screen).First(r => Regex.IsMatch(r, @"\d\d/\d\d/\d\d")));
                Assert.Equal(16, Rows(screen).Count(r => r.Contains("Parker)")));

                session.Tap("£18.00");
                Assert.Contains("Transaction: " + paid, session.Phone.WaitUntil("Paid by"));
            }
        }

        [Fact]
        public void CancellingARecurringPaymentAsksFirstAndTakesItOffTheList()
        {
            using (var session = new Session())
            {
                OpenRecurringPayments(session);
                session.Tap("BREAKFAST CLUB");
                session.Tap("button: Cancel recurring payment");
                session.Phone.WaitUntil("Are you sure");
                session.Do("answer No");
                // Answering No sends nothing to the gateway, so agreement 712 stays active.
                Assert.True((bool)Agreement(session, 712)["active"]);

                session.Tap("button: Cancel recurring payment");
                session.Phone.WaitUntil("Are you sure");
                session.Do("answer Yes");
                session.Phone.WaitUntil("[RecurringPaymentsListPage]");
                // WaitUntilGone waits for the cancelled row to leave the list. Another agreement,
                // the one of 12 payments, must remain.
                Assert.Contains("12 PAYMENTS", WaitUntilGone(session, "BREAKFAST CLUB"));
                Assert.False((bool)Agreement(session, 712)["active"]);
                // Cancelling stores a timestamp string in "cancelled" as well as clearing
                // "active".
                Assert.Equal(JTokenType.String, Agreement(session, 712)["cancelled"].Type);
            }
        }

        [Fact]
        public void ARecurringPaymentCancelledElsewhereFailsWithAnAlertAndLeavesTheList()
        {
            using (var session = new Session())
            {
                OpenRecurringPayments(session);
                session.Tap("BREAKFAST CLUB");
                // Cancelled meanwhile by the school.
                Agreement(session, 712)["active"] = false;
                Agreement(session, 712)["cancelled"] = BasketRules.Now();

                session.Tap("button: Cancel recurring payment");
                session.Phone.WaitUntil("Are you sure");
                session.Do("answer Yes");
                // The gateway refuses to cancel an agreement that is already inactive, and the app
                // reports this in an alert.
                Assert.Contains("could not be cancelled", session.Phone.WaitUntil("alert"));
                session.Do("answer OK");
                session.Phone.WaitUntil("[RecurringPaymentsListPage]");
                // After the alert the list reloads from the gateway, which no longer counts the
                // agreement as active.
                Assert.Contains("12 PAYMENTS", WaitUntilGone(session, "BREAKFAST CLUB"));
            }
        }

        [Fact]
        public void PullingTheRecurringPaymentsShowsAnAgreementSetUpSince()
        {
            using (var session = new Session())
            {
                OpenRecurringPayments(session);
                // The agreement is cloned with a fresh id from the store and a new reference, so
                // the pulled list should gain a second row for the same club.
                var agreement = (JObject)Agreement(session, 712).DeepClone();
                agreement["payAgreementID"] = PayAgreementEndpoints.NextAgreementID(session.State);
                agreement["customerRef"] = "Amy swimming";
                PayAgreementEndpoints.Agreements(session.State).Add(agreement);

                // Pulling on an existing row refreshes the list from the gateway.
                session.Do($"pull {session.Find("12 PAYMENTS")}");
                Assert.Equal(2, Rows(session.Phone.WaitUntil("Repeats until cancelled | BREAKFAST CLUB | BRINECOMBE PRIMARY SCHOOL | £5.00 EVERY WEEK"))
                    .Count(r => r.Contains("BREAKFAST CLUB")));
            }
        }

        [Fact]
        public void DeletingASavedCardAsksFirstAndCancelsItsAgreement()
        {
            using (var session = new Session())
            {
                session.Home();
                session.Menu("Settings");
                session.Tap("Manage recurring payments");
                session.Phone.WaitUntil("FAMILY MASTERCARD");
                // The red cross of the card's row.
                session.Do($"tap {session.Find("FAMILY MASTERCARD") + 1}");
                session.Phone.WaitUntil("Are you sure");
                session.Do("answer Yes");
                var screen = WaitUntilGone(session, "FAMILY MASTERCARD");
                Assert.Contains("VISA ENDING 4242", screen);
                // Only the agreement paid by the deleted card (702) is cancelled. The agreement on
                // the other card (701) stays active.
                Assert.False((bool)Agreement(session, 702)["active"]);
                Assert.True((bool)Agreement(session, 701)["active"]);
            }
        }

        [Fact]
        public void DeletingTheAccountWithAnActiveAgreementOpensTheRecurringPayments()
        {
            using (var session = new Session())
            {
                session.Home();
                session.Menu("Settings");
                session.Tap("Delete account");
                session.Type("Current email", Session.Parent);
                session.Type("Current password", Session.Password);
                // The app counts the parent's active agreements and blocks deletion with an alert.
                Assert.Contains("1 active recurring payment agreement(s)", session.Phone.WaitUntil("alert"));
                session.Do("answer OK");
                // Confirming the alert opens the recurring payments list instead of deleting the
                // account.
                Assert.Contains("[RecurringPaymentsListPage]", session.Phone.WaitUntil("BREAKFAST CLUB"));
                // The customer still exists at the gateway, so no deletion request went through.
                Assert.NotNull(session.State.FindCustomer(Session.Parent));
            }
        }

        /// <summary>
        /// Goes from home to Settings, then Manage recurring payments, then to the agreements tab.
        /// It returns once the breakfast club agreement is listed.
        /// </summary>
        private static void OpenRecurringPayments(Session session)
        {
            session.Home();
            session.Menu("Settings");
            session.Tap("Manage recurring payments");
            session.Phone.WaitUntil("Recurring payments");
            // The second tab.
            session.Do($"tap {session.Find("Saved cards") + 1}");
            session.Phone.WaitUntil("BREAKFAST CLUB");
        }

        /// <summary>
        /// Single throws unless exactly one stored agreement has this id, so clones added by a test
        /// need their own id.
        /// </summary>
        private static JObject Agreement(Session session, int payAgreementID)
        {
            return PayAgreementEndpoints.Agreements(session.State).Cast<JObject>().Single(a => (int)a["payAgreementID"] == payAgreementID);
        }

        /// <summary>A payment of Amy's at the first school, completed at the given time; its id.</summary>
        private static int PaidTransaction(Session session, DateTime paid, string name, int itemID, int amount)
        {
            // The transaction is created for the parent's customer record in the store. Its id
            // comes back on the returned JSON.
            var customer = session.State.FindCustomer(Session.Parent);
            var transaction = session.State.NewTransaction(customer, 1, 1001, null, "Brinecombe Primary School", false);
            ((JArray)transaction["items"]).Add(new JObject
            {
                ["transactionItemId"] = session.State.NextBasketID("nextTransactionItemID"),
                ["siteId"] = 1,
                ["name"] = name,
                ["modifierName"] = null,
                ["accountName"] = "Amy Parker",
                ["paymentAmount"] = amount,
                ["unitPrice"] = amount,
                ["quantity"] = 1,
                ["purchasableByQuantity"] = false,
                ["error"] = null,
                ["itemType"] = "purse",
                ["itemID"] = itemID,
                ["accountID"] = 101,
                ["modifierOptionID"] = null,
                ["vatCode"] = "E",
                ["vatRate"] = 0,
                ["giftAid"] = false
            });
            // Only a completed transaction with a payment date is expected in the history, so both
            // are set here.
            transaction["statusID"] = TransactionStatuses.Complete;
            // The time is formatted as an ISO UTC string. With DateTime.UtcNow minus one minute,
            // it lands after all the seeded payments.
            transaction["paymentDate"] = paid.ToString("yyyy-MM-ddTHH:mm:ssZ");
            transaction["paymentMethod"] = "Card ending 4242";
            // The reference is built from the id, for example id 5100 gives BRN-5100.
            transaction["paymentReference"] = "BRN-" + transaction["transactionID"];
            return (int)transaction["transactionID"];
        }

        /// <summary>
        /// Polls the screen every 100 ms for up to 20 seconds until the text has gone. It then
        /// asserts the text is absent, so a timeout fails the test, and it returns the last screen
        /// read.
        /// </summary>
        private static string WaitUntilGone(Session session, string text)
        {
            var end = DateTime.UtcNow.AddSeconds(20);
            var screen = session.Screen;
            while (screen.Contains(text) && DateTime.UtcNow < end)
            {
                System.Threading.Thread.Sleep(100);
                screen = session.Screen;
            }
            Assert.DoesNotContain(text, screen);
            return screen;
        }

        private static string[] Rows(string screen)
        {
            // A row is any line that starts, after optional spaces, with a bracketed number such
            // as "[3]". Headers and alerts are excluded.
            return screen.Split('\n').Where(l => Regex.IsMatch(l, @"^\s*\[\d+\]")).ToArray();
        }
    }
}
