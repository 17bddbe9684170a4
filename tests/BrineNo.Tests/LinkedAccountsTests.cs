/*
 * Tests linking and unlinking child accounts and switching the active child or school, driving the
 * app's screen through a Session. IsJoined checks the gateway's stored customer record rather than
 * the screen, so each test can tell whether a link or unlink actually reached the gateway. Several
 * tests edit the store between steps (pupils, joined accounts, link codes) to make the gateway
 * refuse or accept a later call. The Gate is held around a school switch so that a stale load is
 * still pending when the new choice is made.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrineNo.Tests
{
    /// <summary>Linked child accounts: list, link by a typed or scanned code, unlink, switch child and school.</summary>
    [Collection("App")]
    public class LinkedAccountsTests
    {
        /// <summary>
        /// Reads the parent's joinedAccounts in the store, so it shows gateway state even while the
        /// screen is stale.
        /// </summary>
        private static bool IsJoined(Session session, int accountID)
        {
            return session.State.FindCustomer(Session.Parent)["joinedAccounts"].Any(j => (int)j["accountID"] == accountID);
        }

        private static void OpenManualLink(Session session)
        {
            session.Tap("button: Link a new account");
            session.Tap("Enter a link code");
        }

        /// <summary>
        /// The scan result is supplied as typed text, then confirmed with the Scan button.
        /// </summary>
        private static void Scan(Session session, string text)
        {
            session.Tap("Scan a QR code");
            session.Type("Scanned text", text);
            session.Tap("button: Scan");
        }

        [Fact]
        public void TheAccountsMenuListsEveryLinkedChildWithItsSchool()
        {
            using (var session = new Session())
            {
                session.Home();
                session.Menu("Accounts");
                var screen = session.Phone.WaitUntil("CHLOE PARKER");
                Assert.Contains("[LinkedAccountsPage]", screen);
                Assert.Contains("AMY PARKER | Brinecombe Primary School", screen);
                Assert.Contains("BEN PARKER | Brinecombe Primary School", screen);
                Assert.Contains("CHLOE PARKER | Saltmarsh Academy", screen);
            }
        }

        [Fact]
        public void ATypedCodeIsLookedUpConfirmedAndLinksTheChildAndAnUnknownOneCanBeRetyped()
        {
            using (var session = new Session())
            {
                session.Home();
                session.Menu("Accounts");
                OpenManualLink(session);
                // The confirm button stays disabled until a code has been typed.
                Assert.Contains("button: Link account (disabled)", session.Screen);
                session.Type("entry (Link code)", "NOPE-999");
                session.Tap("button: Link account");
                var screen = session.Phone.WaitUntil("not valid");
                // A code the gateway does not know leaves the typed text in the entry so it can be
                // corrected.
                Assert.Contains("entry (Link code): NOPE-999", screen);

                session.Type("entry (Link code)", "NEWMAN-202");
                session.Tap("button: Link account");
                screen = session.Phone.WaitUntil("ELLA NEWMAN");
                Assert.Contains("Saltmarsh Academy", screen);
                // Looking up a code only shows the child for confirmation; it does not link the
                // child yet.
                Assert.False(IsJoined(session, 202));

                // The second tap on the same button confirms the link and returns to the list.
                session.Tap("button: Link account");
                screen = session.Phone.WaitUntil("ELLA NEWMAN | Saltmarsh Academy");
                Assert.Contains("[LinkedAccountsPage]", screen);
                Assert.True(IsJoined(session, 202));
            }
        }

        [Fact]
        public void AScannedCodeGoesStraightToConfirmAndLinksTheChild()
        {
            using (var session = new Session())
            {
                session.Home();
                session.Menu("Accounts");
                session.Tap("button: Link a new account");
                // A scan carries the code, school and child's name as JSON, so the app skips the
                // lookup and opens the confirm page directly.
                Scan(session, "{\"LinkCode\":\"OTHER-103\",\"SchoolName\":\"Brinecombe Primary School\",\"FirstName\":\"Dan\",\"LastName\":\"Other\"}");
                Assert.Contains("[LinkAccountPage]", session.Phone.WaitUntil("DAN OTHER"));

                session.Tap("button: Link account");
                session.Phone.WaitUntil("DAN OTHER | Brinecombe Primary School");
                Assert.True(IsJoined(session, 103));
            }
        }

        [Fact]
        public void UnlinkingAChildAsksFirstAndRemovesItAtTheGateway()
        {
            using (var session = new Session())
            {
                session.Home();
                session.Menu("Accounts");
                // The control just after the child's row is that child's unlink button.
                var unlinkBen = "tap " + (session.Find("BEN PARKER") + 1);
                // Do returns the resulting screen, here the confirmation prompt with the child's
                // name.
                Assert.Contains("unlink Ben Parker?", session.Do(unlinkBen));
                session.Do("answer Cancel");
                // Cancel leaves the gateway's joined account in place.
                Assert.True(IsJoined(session, 102));

                session.Do(unlinkBen);
                session.Do("answer Unlink");
                // Once the child is removed, the remaining children are renumbered, so the third
                // child moves up to index 3.
                session.Phone.WaitUntil("3] CHLOE PARKER");
                Assert.DoesNotContain("BEN PARKER", session.Screen);
                Assert.False(IsJoined(session, 102));
            }
        }

        [Fact]
        public void UnlinkingAChildTheGatewayNoLongerJoinsShowsTheUnlinkError()
        {
            using (var session = new Session())
            {
                session.Home();
                session.Menu("Accounts");
                var unlinkBen = "tap " + (session.Find("BEN PARKER") + 1);
                // The join is removed at the gateway first, so the app's unlink request finds
                // nothing to remove.
                session.State.FindCustomer(Session.Parent)["joinedAccounts"].First(j => (int)j["accountID"] == 102).Remove();

                session.Do(unlinkBen);
                session.Do("answer Unlink");
                var screen = session.Phone.WaitUntil("could not be unlinked");
                // The unlink failure is reported without a Retry row.
                Assert.DoesNotContain("] Retry", screen);
            }
        }

        [Fact]
        public void SwitchingChildReloadsTheListsAndIsRememberedAfterARestart()
        {
            using (var session = new Session())
            {
                session.Home();
                session.Tap("Trips");
                session.Tap("AMY PARKER");
                session.Tap("CHLOE PARKER");
                var screen = session.Phone.WaitUntil("Geography field trip");
                // The "(tap)" suffix marks the picker that shows the selected child.
                Assert.Contains("CHLOE PARKER (tap)", screen);
                // The beach trip belongs only to the first child, so its absence shows the list
                // was reloaded for the new child.
                Assert.DoesNotContain("Beach clean-up", screen);
                // The "] " prefix matches the menu row rather than other text that contains the
                // word.
                session.Tap("] Balances");
                session.Phone.WaitUntil("Canteen account");

                // Leaving the app sends it to sleep, which saves Application.Properties.
                session.Phone.Do("quit");
                session.Restart();
                // After a restart the server URL must be entered again before the home page
                // appears.
                session.Type("TYPE YOUR URL HERE", session.Url);
                session.Tap("Select");
                session.Phone.WaitUntil("[RootHomePage]");
                session.Tap("Trips");
                screen = session.Phone.WaitUntil("Geography field trip");
                // The chosen child was saved when the app went to sleep, so Trips opens with that
                // child again.
                Assert.Contains("CHLOE PARKER (tap)", screen);
            }
        }

        [Fact]
        public void SwitchingSchoolOnPaymentHistoryShowsThatSchoolsPayments()
        {
            using (var session = new Session())
            {
                session.Home();
                session.Menu("History");
                session.Phone.WaitUntil("08/01/25 08:15");
                session.WaitWhileBusy();
                session.Tap("BRINECOMBE PRIMARY SCHOOL");
                // The other school is chosen while a load for the first one still waits for the gateway.
                session.State.Gate.Wait();
                session.Do($"pull {session.Find("20/11/25 08:10")}");
                session.Tap("SALTMARSH ACADEMY");
                session.State.Gate.Release();
                var screen = session.Phone.WaitUntil("Canteen account (Chloe Parker)");
                Assert.Contains("SALTMARSH ACADEMY (tap)", screen);
                // Once released, the stale load for the first school must not replace the second
                // school's list.
                Assert.DoesNotContain("Ben Parker", screen);
            }
        }

        [Fact]
        public void AParentWithNoSelectableChildLandsOnTheListAndLinkingOneOpensTheFullMenu()
        {
            using (var session = new Session())
            {
                // Every pupil is made unselectable and marked as left the school. Only account
                // 202, not yet linked, is then re-enabled.
                foreach (JObject pupil in session.State.Area("user")["pupils"])
                {
                    pupil["disabled"] = true;
                    pupil["statusText"] = "Left the school";
                }
                ((JObject)session.State.Area("user")["pupils"].First(p => (int)p["accountID"] == 202))["disabled"] = false;

                session.LogIn();
                var screen = session.Phone.WaitUntil("CHLOE PARKER");
                Assert.Contains("[LinkedAccountsPage]", screen);
                Assert.Contains("Left the school", screen);
                // With no selectable child, the menu has no Home row.
                Assert.DoesNotContain("] Home", screen);

                OpenManualLink(session);
                session.Type("entry (Link code)", "NEWMAN-202");
                session.Tap("button: Link account");
                session.Phone.WaitUntil("ELLA NEWMAN");
                session.Tap("button: Link account");
                // Linking a selectable child brings the Home row back while the app stays on the
                // accounts list.
                screen = session.Phone.WaitUntil("] Home");
                Assert.Contains("[LinkedAccountsPage]", screen);
                Assert.Contains("ELLA NEWMAN | Saltmarsh Academy", screen);
            }
        }

        [Fact]
        public void UnlinkingTheLastChildLeavesOnlyTheListAndItsMenu()
        {
            using (var session = new Session())
            {
                var customer = session.State.FindCustomer(Session.Parent);
                // Every join except account 201 is removed, so only one child is left to unlink.
                foreach (var joined in customer["joinedAccounts"].Where(j => (int)j["accountID"] != 201).ToList())
                {
                    joined.Remove();
                }

                session.Home();
                session.Menu("Accounts");
                // With a single row, the only RedCross control is that child's unlink button.
                session.Tap("RedCross");
                session.Do("answer Unlink");
                var screen = session.Phone.WaitUntil("no linked accounts");
                Assert.DoesNotContain("] Home", screen);
                // With no children left, only the list and Sign out remain in the menu.
                Assert.Contains("] Sign out", screen);
                Assert.Empty(customer["joinedAccounts"]);
            }
        }

        [Fact]
        public void AScannedCodeTheGatewayRefusesShowsTheInvalidCodeLayoutAndTextThatIsNoCodeAnAlert()
        {
            using (var session = new Session())
            {
                session.Home();
                session.Menu("Accounts");
                session.Tap("button: Link a new account");
                // This code belongs to a child who is already linked, so the gateway refuses it at
                // confirmation.
                Scan(session, "{\"LinkCode\":\"PARKER-101\",\"SchoolName\":\"Brinecombe Primary School\",\"FirstName\":\"Amy\",\"LastName\":\"Parker\"}");
                session.Phone.WaitUntil("AMY PARKER");
                session.Tap("button: Link account");
                var screen = session.Phone.WaitUntil("not valid");
                // The invalid-code layout offers no link button.
                Assert.DoesNotContain("button: Link account", screen);

                session.Tap("button: Cancel");
                // Cancel returns to the scanner, where text that does not parse as a link code
                // raises an alert instead.
                session.Type("Scanned text", "not a link code");
                session.Tap("button: Scan");
                Assert.Contains("This QR code is not a valid link code", session.Phone.WaitUntil("alert"));
            }
        }

        [Fact]
        public void ACodeUsedUpAfterItsLookUpShowsTheInvalidCodeLayoutAndCancelReturnsToTheTypedCode()
        {
            using (var session = new Session())
            {
                session.Home();
                session.Menu("Accounts");
                OpenManualLink(session);
                session.Type("entry (Link code)", "NEWMAN-202");
                session.Tap("button: Link account");
                session.Phone.WaitUntil("ELLA NEWMAN");
                // The code is marked as used by another user after the lookup, so the confirmation
                // is refused.
                session.State.Area("user")["linkCodes"].First(c => (string)c["code"] == "NEWMAN-202")["usedByUserID"] = 2;

                session.Tap("button: Link account");
                var screen = session.Phone.WaitUntil("not valid");
                Assert.DoesNotContain("button: Link account", screen);
                Assert.False(IsJoined(session, 202));

                // Tap returns the screen, which is back on the manual entry with the typed code
                // kept and the looked-up child cleared.
                screen = session.Tap("button: Cancel");
                Assert.Contains("entry (Link code): NEWMAN-202", screen);
                Assert.DoesNotContain("ELLA NEWMAN", screen);
            }
        }
    }
}
