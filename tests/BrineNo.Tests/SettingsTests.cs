/*
 * Drives the app's settings screens end to end through a Session, which taps, types and picks on
 * the simulated phone, returns the rendered screen as text and exposes the gateway's data as
 * session.State. Tests read the screen for bracketed page markers such as "[RootSettingsPage]" to
 * know which page is shown, and for "Save (disabled)" to know whether saving is allowed. They then
 * check the gateway's stored customers, addresses and sent e-mails to confirm that a change really
 * arrived. Each test builds its own Session in a using block. The "App" collection stops xUnit
 * from running these tests in parallel with others in that collection.
 */
using System.Linq;
using BrineNo.Resources;
using Newtonsoft.Json.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace BrineNo.Tests
{
    /// <summary>Settings hub, name and address, e-mail, password, account deletion, contact, help and about.</summary>
    [Collection("App")]
    public class SettingsTests
    {
        /// <summary>
        /// A second account known to the gateway. It serves as an address already taken by another
        /// parent, and as a login that can be deleted.
        /// </summary>
        private const string SecondParent = "second.parent@example.com";

        /// <summary>
        /// Opens the side menu's Settings entry, then taps the item. The screen is read straight
        /// after the tap, so callers that need the page's loaded content still wait for it.
        /// </summary>
        private static string OpenSettings(Session session, string item)
        {
            session.Menu("Settings");
            session.Tap(item);
            return session.Screen;
        }

        /// <summary>
        /// Finds the entry for userID in the basket area's "addresses" array and returns its
        /// "address" object. If no entry matches, First throws and the test fails.
        /// </summary>
        private static JObject SavedAddress(Session session, int userID) =>
            (JObject)session.State.Area("basket")["addresses"].First(a => (int)a["userID"] == userID)["address"];

        /// <summary>
        /// Every pair is a menu label and the page marker it must reach. Going back to the root
        /// settings page after each one is needed so that the next label is on screen to tap.
        /// </summary>
        [Fact]
        public void EachSettingsItemOpensItsPage()
        {
            using (var session = new Session())
            {
                session.Home();
                session.Menu("Settings");
                var items = new[]
                {
                    ("Name and address", "[AddressPage]"), ("Change password", "[ChangePasswordPage]"),
                    ("Change email address", "[ChangeEmailAddressPage]"), ("Manage recurring payments", "[SavedCardDetailsPage]"),
                    ("Linked accounts", "[LinkedAccountsPage]"), ("Configure alerts", "[AlertConfigPage]"),
                    ("Delete account", "[DeleteAccountPage]")
                };
                foreach (var (item, page) in items)
                {
                    session.Tap(item);
                    session.Phone.WaitUntil(page);
                    session.Do("back");
                    session.Phone.WaitUntil("[RootSettingsPage]");
                }
            }
        }

        /// <summary>
        /// Type returns the screen after the keystrokes, so validation can be asserted straight
        /// from it.
        /// </summary>
        [Fact]
        public void ABritishPostcodeIsCheckedAndTheNameAndAddressAreSaved()
        {
            using (var session = new Session())
            {
                session.Home();
                OpenSettings(session, "Name and address");
                session.Phone.WaitUntil("12 Harbour Road");
                // With the address's country left as it is, this text fails the British postcode
                // check and Save stays disabled.
                Assert.Contains("Save (disabled)", session.Type("Postcode", "NOT A CODE"));
                session.Type("First name", "Patricia");
                Assert.DoesNotContain("Save (disabled)", session.Type("Postcode", "PL1 2AB"));
                session.Tap("button: Save");
                session.Phone.WaitUntil("[RootSettingsPage]");
                // User ID 1 is the signed-in parent's address entry. The postcode and the first
                // name must both reach the gateway, on the address and the customer record
                // respectively.
                Assert.Equal("PL1 2AB", (string)SavedAddress(session, 1)["postcode"]);
                Assert.Equal("Patricia", (string)session.State.FindCustomer(Session.Parent)["firstName"]);
            }
        }

        [Fact]
        public void TheNameIsRequiredAndOnlyABritishAddressNeedsABritishPostcode()
        {
            using (var session = new Session())
            {
                session.Home();
                OpenSettings(session, "Name and address");
                session.Phone.WaitUntil("12 Harbour Road");
                // An empty first name alone is enough to disable Save, as is an empty last name
                // two steps later.
                Assert.Contains("Save (disabled)", session.Type("First name", ""));
                session.Type("First name", "Pat");
                Assert.Contains("Save (disabled)", session.Type("Last name", ""));
                session.Type("Last name", "Parker");
                // A French postcode is not British, so Save stays disabled until the country is
                // changed. After France is picked, the address saves with country code "FR".
                session.Type("Postcode", "75001");
                Assert.Contains("Save (disabled)", session.Screen);
                Assert.DoesNotContain("Save (disabled)", session.Do($"pick {session.Find("picker (Country)")} France"));
                session.Tap("button: Save");
                session.Phone.WaitUntil("[RootSettingsPage]");
                Assert.Equal("FR", (string)SavedAddress(session, 1)["country"]);
            }
        }

        [Fact]
        public void ChangingTheEmailNeedsThePasswordLogsInWithTheNewAddressAndSendsTheVerification()
        {
            using (var session = new Session())
            {
                const string newEmail = "pat.parker@example.com";
                session.Home();
                OpenSettings(session, "Change email address");
                session.Type("New email address", newEmail);
                session.Type("Confirm", newEmail);
                // With a wrong current password the change is refused and the account still exists
                // under the old address.
                session.Type("Current password", "wrong");
                session.Phone.WaitUntil("because the password is incorrect");
                Assert.NotNull(session.State.FindCustomer(Session.Parent));

                // The right password applies the change: the app logs in again and lands on home,
                // the old address no longer finds a customer, and the app's username becomes the
                // new address.
                session.Type("Current password", Session.Password);
                session.Phone.WaitUntil("[RootHomePage]");
                Assert.Null(session.State.FindCustomer(Session.Parent));
                Assert.Equal(newEmail, GlobalResources.Instance.Username);

                // The JArray is taken before the resend and kept as a live reference, so the Count
                // below also sees the resent mail. Two verification mails are expected: one from
                // the change and one from the resend.
                var sent = (JArray)session.State.Area("user")["sentEmails"];
                OpenSettings(session, "Change email address");
                session.Tap("button: Resend activation email");
                Assert.Contains("sent an email", session.Phone.WaitUntil("alert"));
                session.Do("answer OK");
                Assert.Equal(2, sent.Count(e => (string)e["kind"] == "verification" && (string)e["to"] == newEmail));
            }
        }

        [Fact]
        public void AnAddressOfAnotherParentIsRefusedAndTheLoginStays()
        {
            using (var session = new Session())
            {
                session.Home();
                OpenSettings(session, "Change email address");
                session.Type("New email address", SecondParent);
                session.Type("Confirm", SecondParent);
                session.Type("Current password", Session.Password);
                // The refusal leaves the user on the change page, and both the gateway account and
                // the app's username keep the old address.
                Assert.Contains("[ChangeEmailAddressPage]", session.Phone.WaitUntil("could not be changed"));
                Assert.NotNull(session.State.FindCustomer(Session.Parent));
                Assert.Equal(Session.Parent, GlobalResources.Instance.Username);
            }
        }

        [Fact]
        public void ANewPasswordIsStoredSoARestartStillLogsIn()
        {
            using (var session = new Session())
            {
                session.Home();
                OpenSettings(session, "Change password");
                // A wrong current password with a valid new password gives the refusal message and
                // stores nothing.
                session.Type("Current password", "wrong");
                session.Type("New password", "Harbour2024");
                session.Type("Confirm", "Harbour2024");
                session.Phone.WaitUntil("the current password is incorrect");

                session.Type("Current password", Session.Password);
                session.Tap("button: Save");
                session.Phone.WaitUntil("[RootSettingsPage]");
                Assert.Equal("Harbour2024", (string)session.State.FindCustomer(Session.Parent)["password"]);

                // After a restart the app asks for the server URL again. Reaching home straight
                // after selecting it shows the stored credentials, now holding the new password,
                // still sign in.
                session.Restart();
                session.Type("TYPE YOUR URL HERE", session.Url);
                session.Tap("Select");
                session.Phone.WaitUntil("[RootHomePage]");
            }
        }

        [Fact]
        public void AWeakNewPasswordIsRefusedAndWrongCurrentOnesWarnThenLockTheAccount()
        {
            using (var session = new Session())
            {
                session.Home();
                OpenSettings(session, "Change password");
                session.Type("Current password", "wrong");
                // An all-lowercase password without digits keeps Save disabled even though it
                // matches its confirmation.
                session.Type("New password", "harbour");
                Assert.Contains("Save (disabled)", session.Type("Confirm", "harbour"));

                session.Type("New password", "Harbour2024");
                session.Type("Confirm", "Harbour2024");
                // Each Save with the wrong current password counts one failure. This refusal is
                // the first, and the two taps after it bring the count to 3, which shows the
                // warning.
                session.Phone.WaitUntil("the current password is incorrect");
                session.Tap("button: Save");
                session.Tap("button: Save");
                session.Phone.WaitUntil("3 failed attempts");

                // A sign-in elsewhere clears the count: the next refusal no longer shows the warning.
                Assert.NotNull(session.State.CheckPassword(Session.Parent, Session.Password));
                // After the reset, the count runs from 1 again: this refusal is 1, the next two
                // taps reach 3 and the warning, and two more reach 5, which locks the account.
                session.Tap("button: Save");
                session.Phone.WaitUntil("the current password is incorrect");
                session.Tap("button: Save");
                session.Tap("button: Save");
                session.Phone.WaitUntil("3 failed attempts");
                session.Tap("button: Save");
                session.Tap("button: Save");
                session.Phone.WaitUntil("Your account is locked");
                Assert.True(Gateway.GatewayState.IsLocked(session.State.FindCustomer(Session.Parent)));
                // The lock leaves the stored password unchanged.
                Assert.Equal(Session.Password, (string)session.State.FindCustomer(Session.Parent)["password"]);
            }
        }

        [Fact]
        public void DeletingASecondParentsAccountSignsOutAndItsLoginNoLongerWorks()
        {
            using (var session = new Session())
            {
                // Logs in with the second account instead of the default parent, so the default
                // parent's data is untouched.
                session.LogIn(SecondParent);
                session.Phone.WaitUntil("[RootHomePage]");
                OpenSettings(session, "Delete account");
                session.Type("Current email", SecondParent);
                session.Type("Current password", "wrong");
                session.Phone.WaitUntil("email address or password is incorrect");
                session.Type("Current password", Session.Password);
                // The right password deletes the account, and confirming the alert signs out to
                // the welcome page.
                Assert.Contains("has been deleted", session.Phone.WaitUntil("alert"));
                session.Do("answer OK");
                session.Phone.WaitUntil("[WelcomePage]");
                Assert.Null(session.State.FindCustomer(SecondParent));

                session.LogIn(SecondParent);
                // The deleted address can no longer log in.
                session.Phone.WaitUntil("is not correct");
            }
        }

        [Fact]
        public void DeletingNeedsTheSignedInEmailInAnyCaseAndActiveAgreementsComeFirst()
        {
            using (var session = new Session())
            {
                session.Home();
                OpenSettings(session, "Delete account");
                // An address that belongs to a different account is refused even with the right
                // password.
                session.Type("Current email", SecondParent);
                session.Type("Current password", Session.Password);
                session.Phone.WaitUntil("does not match the account");
                // The signed-in address in different letter case is accepted, so the match ignores
                // case. The account's one active recurring payment then blocks the deletion.
                session.Type("Current email", "Parent@Example.com");
                session.Type("Current password", Session.Password);
                var alert = session.Phone.WaitUntil("alert");
                Assert.Contains("1 active recurring payment", alert);
                Assert.Contains("1 - Brinecombe Primary School", alert);
                // Confirming the alert leads to the recurring payments list rather than deleting,
                // and the customer still exists.
                session.Do("answer OK");
                session.Phone.WaitUntil("[RecurringPaymentsListPage]");
                Assert.NotNull(session.State.FindCustomer(Session.Parent));
            }
        }

        [Fact]
        public void ContactShowsATabPerSchoolWhoseEmailPhoneAndWebsiteOpenThroughTheLauncher()
        {
            using (var session = new Session())
            {
                session.Home();
                session.Menu("Contact");
                var screen = session.Phone.WaitUntil("[ContactPage]");
                Assert.Contains("[1] Brinecombe Primary School", screen);
                Assert.Contains("[2] Saltmarsh Academy", screen);
                // Launcher.Opened holds the URIs the app asked to open, with the newest last.
                session.Tap("EMAIL");
                Assert.Equal("mailto:office@brinecombe-primary.brineno.example", Launcher.Opened.Last().ToString());
                session.Tap("WEB");
                Assert.Equal("https://brinecombe-primary.brineno.example/", Launcher.Opened.Last().ToString());
                // "tap 2" switches to the second school's tab, whose description and phone number
                // replace the first school's.
                session.Do("tap 2");
                session.Phone.WaitUntil("Secondary school, ages 11 to 18");
                session.Tap("PHONE");
                // OriginalString compares the exact text the app built, space included.
                Assert.Equal("tel:01632 960202", Launcher.Opened.Last().OriginalString);
            }
        }

        [Fact]
        public void HelpOpensTheParentInformationLinkAndTheHelpPageOpensALinkInAWebView()
        {
            using (var session = new Session())
            {
                session.Home();
                session.Menu("Help");
                // The Help menu entry opens the parent information link through the launcher
                // rather than a page.
                Assert.Equal("https://help.brineno.example/parent-information", Launcher.Opened.Last().ToString());

                session.Tap("Help.png");
                var screen = session.Phone.WaitUntil("Registering, logging in and linking your children");
                Assert.Contains("What the school app does and how to use it", screen);
                // A topic on the in-app help page opens inside the app's web view, which shows the
                // topic title and its link.
                session.Tap("Registering, logging in");
                screen = session.Phone.WaitUntil("[GenericWebViewPage]");
                Assert.Contains("Getting started", screen);
                Assert.Contains("<https://help.brineno.example/getting-started>", screen);
            }
        }

        [Fact]
        public void AboutShowsTheVersionAndTheGatewaysPrivacyPolicyAndTerms()
        {
            using (var session = new Session())
            {
                session.Home();
                var screen = session.Menu("About");
                // The version is read through the same dependency service that the About page
                // uses.
                Assert.Contains(DependencyService.Get<Interfaces.IAppVersionAndBuildNumber>().GetVersionNumber(), screen);
                session.Tap("Privacy policy");
                // The privacy policy is loaded from the server URL. TrimEnd stops a doubled slash
                // when the URL ends in one.
                Assert.Contains(session.Url.TrimEnd('/') + "/privacyPolicy.html", session.Phone.WaitUntil("does not keep full card numbers"));
                session.Do("back");
                session.Tap("Terms and conditions");
                session.Phone.WaitUntil("Refunds are given by the school");
            }
        }
    }
}
