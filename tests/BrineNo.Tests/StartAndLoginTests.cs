/*
 * Drives the app through a Session from first start to sign-out, checking the text the phone shows
 * for server choice, sign-in messages, registration with a link code, the forgotten-password
 * reset, the home tiles and menu, and what a restart, sign-out or resume does with stored
 * credentials. Each test opens its own Session in a using block, so it is disposed even when an
 * assertion fails. Only the first test passes start: false and starts the phone itself. Several
 * tests also reach into session.State or session.Gateway to read or change the server's data
 * directly while the phone is running.
 */
using System.Linq;
using Xamarin.Essentials;
using Xunit;

namespace BrineNo.Tests
{
    /// <summary>Start, server choice, log in, register, forgotten password, home, menu, sign out.</summary>
    [Collection("App")]
    public class StartAndLoginTests
    {
        [Fact]
        public void AServerThatDoesNotAnswerShowsTheFailedConnectionPopup()
        {
            using (var session = new Session(start: false))
            {
                session.StartPhone();
                // The address typed here is one the test expects to get no answer from, so tapping
                // Select must leave the server selection screen up with the no-connection message
                // rather than moving on.
                session.Type("TYPE YOUR URL HERE", "http://127.0.0.1:1");
                var screen = session.Tap("Select");
                Assert.Contains("No internet connection", screen);
                Assert.Contains("[ServerSelection]", screen);
            }
        }

        [Fact]
        public void LoggingInRefusesEmptyFieldsWarnsBeforeTheLockOutAndOpensHome()
        {
            using (var session = new Session())
            {
                // The first tap opens the sign-in form; the second, with both fields still empty,
                // must produce the prompt to fill them in.
                session.Tap("button: Sign in");
                Assert.Contains("Please enter your email address and password", session.Tap("button: Sign in"));

                session.Type("Email address", Session.Parent);
                // Three wrong passwords in a row give the not-correct message twice and then the
                // warning about 3 failed attempts, and the correct password typed afterwards must
                // still open home, so the warning comes before any lock-out.
                session.Type("Password", "wrong");
                session.Phone.WaitUntil("is not correct");
                session.Type("Password", "wrong");
                session.Phone.WaitUntil("is not correct");
                session.Type("Password", "wrong");
                session.Phone.WaitUntil("3 failed attempts");

                session.Type("Password", Session.Password);
                var home = session.Phone.WaitUntil("[RootHomePage]");
                // Both sides are upper-cased so the greeting matches however it is cased on
                // screen.
                Assert.Contains("Hello Pat".ToUpperInvariant(), home.ToUpperInvariant());
                Assert.Contains("] Trips", home);
            }
        }

        [Fact]
        public void RegisteringWithALinkCodeAsksForVerificationAndOpensHome()
        {
            using (var session = new Session())
            {
                session.Tap("button: Register");
                session.Type("First name", "Nina");
                session.Type("Last name", "Newman");
                session.Type("Email", "nina@example.com");
                session.Type("Password", "short");
                session.Type("Confirm", "short");
                // With the same too-short value in Password and Confirm, Register must stay
                // disabled even once the link code, the last field, is filled in; the password is
                // corrected before tapping Register.
                Assert.Contains("Register (disabled)", session.Type("Link code", "NEWMAN-202"));
                session.Type("Password", "Secret123");
                session.Type("Confirm", "Secret123");
                session.Tap("button: Register");
                // The verification alert must name the email just registered; after OK the app
                // must reach home and the gateway's state must now hold a customer with that
                // email.
                Assert.Contains("nina@example.com", session.Phone.WaitUntil("alert"));
                session.Do("answer OK");
                session.Phone.WaitUntil("[RootHomePage]");
                Assert.NotNull(session.State.FindCustomer("nina@example.com"));
            }
        }

        [Fact]
        public void RegisteringWhileTheServerCannotBeReachedSaysSo()
        {
            using (var session = new Session())
            {
                session.Tap("button: Register");
                session.Type("First name", "Nina");
                session.Type("Last name", "Newman");
                session.Type("Email", "nina@example.com");
                session.Type("Password", "Secret123");
                session.Type("Confirm", "Secret123");
                // The gateway is stopped before the last field is typed, so what the app sends
                // after the link code fails; the page must stay on registration with the server
                // message and the phone must record no errors.
                session.Gateway.StopAsync().Wait();
                session.Type("Link code", "NEWMAN-202");
                session.Phone.WaitUntil("The server could not complete your request.");
                Assert.Contains("[RegisterPage]", session.Screen);
                Assert.Empty(session.Phone.Errors);
            }
        }

        [Fact]
        public void AForgottenPasswordNeedsAValidEmailAndAsksTheGatewayToSendTheReset()
        {
            using (var session = new Session())
            {
                session.Tap("button: Sign in");
                session.Tap("Forgotten your password");
                session.Type("Email", "not-an-email");
                session.Tap("button: Reset");
                // sent is the gateway's list of sent emails, taken once before either reset; the
                // invalid address must leave it empty and the page in place, and the same object
                // is read again after the valid reset to find the parent's address.
                var sent = session.State.Area("user")["sentEmails"];
                Assert.Empty(sent);
                Assert.Contains("[ForgottenPassword]", session.Screen);
                session.Type("Email", Session.Parent);
                session.Tap("button: Reset");
                session.Phone.WaitUntil("alert");
                Assert.Contains(Session.Parent, sent.ToString());
            }
        }

        [Fact]
        public void TheHomeTilesAndMenuOpenTheirPagesAndHelpOnlyOpensTheHelpLink()
        {
            using (var session = new Session())
            {
                session.Home();
                session.Tap("Trips");
                session.Phone.WaitUntil("[TripListPage]");
                session.Do("back");
                session.Phone.WaitUntil("[RootHomePage]");
                session.Menu("Settings");
                session.Phone.WaitUntil("[RootSettingsPage]");
                // Help must not navigate: the last launched link must contain help and the
                // settings page must still be on screen.
                session.Menu("Help");
                Assert.Contains("help", Launcher.Opened.Last().ToString().ToLowerInvariant());
                Assert.Contains("[RootSettingsPage]", session.Screen);
            }
        }

        [Fact]
        public void SigningOutForgetsTheCredentialsAndARestartWithStoredOnesLogsIn()
        {
            using (var session = new Session())
            {
                session.Home();
                // After reaching home once, a restart and choosing the same server must go
                // straight to home, so the stored credentials log in; after Sign out, the same
                // restart must land on the welcome page instead.
                session.Restart();
                session.Type("TYPE YOUR URL HERE", session.Url);
                session.Tap("Select");
                session.Phone.WaitUntil("[RootHomePage]");

                session.Menu("Sign out");
                session.Phone.WaitUntil("[WelcomePage]");
                session.Restart();
                session.Type("TYPE YOUR URL HERE", session.Url);
                session.Tap("Select");
                Assert.Contains("[WelcomePage]", session.Phone.WaitUntil("Register"));
            }
        }

        [Fact]
        public void OnResumeThePingOfASessionTheServerNoLongerAcceptsReturnsToWelcome()
        {
            using (var session = new Session())
            {
                session.Home();
                var customer = session.State.FindCustomer(Session.Parent);
                // Changing the password on the server side and dropping the customer's remember-me
                // keys leaves the phone holding credentials the server no longer accepts, so sleep
                // then resume must send the app back to the welcome page.
                customer["password"] = "ChangedElsewhere1";
                session.State.ForgetRememberMeKeys(customer);
                session.Do("sleep");
                session.Do("resume");
                session.Phone.WaitUntil("[WelcomePage]");
            }
        }
    }
}
