using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using BrineNo.Gateway;
using BrineNo.Phone;
using BrineNo.Resources;
using BrineNo.RestService;
using BrineNo.ViewModels.Base;
using Microsoft.AspNetCore.Builder;
using Xamarin.Forms;
using Xunit;

namespace BrineNo.Tests
{
    /// <summary>Forms keeps global state, so every test that starts the App runs in this one collection.</summary>
    [CollectionDefinition("App", DisableParallelization = true)]
    public class AppCollection
    {
    }

    /// <summary>
    /// A fresh gateway on a free 127.0.0.1 port and a phone with empty storage running the real App,
    /// started as a user would: the server is chosen on ServerSelection.
    /// </summary>
    public sealed class Session : IDisposable
    {
        public const string Parent = "parent@example.com";
        public const string Password = "Passw0rd!";

        public WebApplication Gateway { get; }
        public GatewayState State { get; }
        public string Url { get; }
        public string DeviceFolder { get; }
        public PhoneHost Phone { get; private set; }

        public Session(bool start = true)
        {
            DeviceFolder = Path.Combine(Path.GetTempPath(), "brineno-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DeviceFolder);
            Environment.SetEnvironmentVariable("BRINENO_DEVICE_DIR", DeviceFolder);
            Gateway = GatewayServer.Start("http://127.0.0.1:0");
            Url = Gateway.Urls.First();
            State = GatewayServer.GetState(Gateway);
            ResetAppState();
            if (start)
            {
                StartPhone();
                Type("TYPE YOUR URL HERE", Url);
                Tap("Select");
                Phone.WaitUntil("Register");
            }
            else
            {
                // The services alone, as the app's own test mode runs them (no proxy, no User-Agent).
                GlobalTestResources.Instance.IsInTestMode = true;
                RequestHandler.setOverrideFullServerLocation(Url);
            }
        }

        /// <summary>The app's static state of an earlier test's run, as a new process would have it.</summary>
        private static void ResetAppState()
        {
            // No page of an earlier run's App still listens to the resources.
            typeof(GlobalResources).GetField("PropertyChanged", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(GlobalResources.Instance, null);
            RequestHandler.ClearRememberMeKey();
            GlobalTestResources.Instance.IsInTestMode = false;
            GlobalResources.Instance.CustomerLoginData = null;
            GlobalResources.Instance.SelectedAccount = null;
            GlobalResources.Instance.SiteInfo.Clear();
            GlobalResources.Instance.ActiveBasket = null;
            GlobalResources.Instance.Username = null;
        }

        public void StartPhone()
        {
            Phone = new PhoneHost();
            Phone.Start();
        }

        /// <summary>Closes the app and starts it again on the same phone storage.</summary>
        public void Restart()
        {
            Phone.Dispose();
            ResetAppState();
            StartPhone();
        }

        public string Screen => Phone.Screen();

        /// <summary>The number of the first screen line holding the text.</summary>
        public int Find(string text)
        {
            var screen = Phone.WaitUntil(text);
            var line = screen.Split('\n').First(l => Regex.IsMatch(l, @"\[\d+\]") && l.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
            return int.Parse(Regex.Match(line, @"\[(\d+)\]").Groups[1].Value);
        }

        public string Tap(string text) => Do($"tap {Find(text)}");

        public string Type(string text, string value) => Do($"type {Find(text)} {value}");

        public string Do(string command)
        {
            Phone.Do(command);
            return Phone.Screen();
        }

        /// <summary>From Welcome: the password's Done key signs in, as on a phone.</summary>
        public string LogIn(string username = Parent, string password = Password)
        {
            Tap("button: Sign in");
            Type("Email address", username);
            return Type("Password", password);
        }

        /// <summary>Logs in with the seeded parent and waits for the home page.</summary>
        public string Home()
        {
            LogIn();
            return Phone.WaitUntil("[RootHomePage]");
        }

        /// <summary>
        /// Lets what the screen started begin, then waits until the view model of the page on top has no load
        /// running (a busy page ignores some taps, such as a list's header).
        /// </summary>
        public void WaitWhileBusy()
        {
            Phone.Settle();
            var page = ((FlyoutPage)Phone.App.MainPage).Detail.Navigation.NavigationStack.Last();
            var end = DateTime.Now.AddSeconds(20);
            while (((BaseViewModel)page.BindingContext).IsBusy)
            {
                Assert.True(DateTime.Now < end, "the page's load did not end");
                Thread.Sleep(100);
            }
        }

        /// <summary>Opens a menu item from the home page's flyout.</summary>
        public string Menu(string item)
        {
            var screen = Phone.Screen();
            var line = screen.Substring(screen.IndexOf("menu:", StringComparison.Ordinal)).Split('\n').First(l => l.Contains("] " + item));
            return Do("tap " + Regex.Match(line, @"\[(\d+)\]").Groups[1].Value);
        }

        public void Dispose()
        {
            Phone?.Dispose();
            Gateway.StopAsync().Wait();
            ResetAppState();
            Environment.SetEnvironmentVariable("BRINENO_DEVICE_DIR", null);
            try
            {
                Directory.Delete(DeviceFolder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
