// Phone stand-in: the host a phone platform would be for BrineNo. It runs the main-thread loop,
// does the platform's part for Xamarin.Forms (platform services, IsPlatformEnabled, appearing,
// layout, alerts), starts the real App and takes the commands of its text screen.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using BrineNo.Interfaces;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace BrineNo.Phone
{
    /// <summary>
    /// Runs BrineNo as a phone would. Start() starts the app on the phone's own main thread;
    /// Screen() gives the current page as text; Do(command) acts on it like a user.
    /// </summary>
    public partial class PhoneHost : IDisposable
    {
        /// <summary>
        /// Pages are laid out to this fixed width and the height below, whereas on a phone the
        /// renderers use the size of the device's own screen.
        /// </summary>
        internal const double ScreenWidth = 411;
        internal const double ScreenHeight = 731;

        internal static PhoneHost Current;
        internal static readonly HttpClient Http = new HttpClient();

        private readonly Func<Application> createApp;
        private readonly BlockingCollection<(Action action, bool work)> queue = new BlockingCollection<(Action, bool)>();
        private readonly List<object> dialogs = new List<object>();
        private List<Page> shownPages = new List<Page>();
        private Thread mainThread;
        private volatile bool stopped;
        private volatile bool dirty = true;
        private long lastWork;
        private int busy;
        private string lastScreen;
        private Task quitting;

        public PhoneHost(Func<Application> createApp = null)
        {
            this.createApp = createApp ?? (() => new BrineNo.App());
            DeviceFolder = Environment.GetEnvironmentVariable("BRINENO_DEVICE_DIR")
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".brineno");
        }

        public Application App { get; private set; }

        /// <summary>Folder of the phone's storage (Application.Properties, downloads).</summary>
        public string DeviceFolder { get; }

        /// <summary>When set, every new screen and phone message is written here.</summary>
        public TextWriter Output { get; set; }

        public bool HasQuit { get; private set; }

        /// <summary>Exceptions the app left unhandled on the main thread (a phone would crash).</summary>
        public List<Exception> Errors { get; } = new List<Exception>();

        /// <summary>What the phone did outside the app: opened files and links, downloads.</summary>
        public List<string> Notes { get; } = new List<string>();

        internal bool IsMainThread => Thread.CurrentThread == mainThread;

        internal bool Stopped => stopped;

        private static long Now => Environment.TickCount64;

        public void Start()
        {
            Current = this;
            mainThread = new Thread(Loop) { IsBackground = true, Name = "phone main thread" };
            mainThread.Start();
            Invoke(() =>
            {
                Device.PlatformServices = new PhonePlatformServices(this);
                Device.Info = new PhoneDeviceInfo();
                Device.SetIdiom(TargetIdiom.Phone);
                Ticker.SetDefault(new PhoneTicker());
                DependencyService.Register<ISystemResourcesProvider, PhoneSystemResources>();
                DependencyService.RegisterSingleton<IDeserializer>(new PhoneProperties(DeviceFolder));
                DependencyService.RegisterSingleton<IProxyInfoProvider>(new PhoneProxyInfo());
                DependencyService.RegisterSingleton<IAppVersionAndBuildNumber>(new PhoneAppVersion());
                DependencyService.RegisterSingleton<ILocalize>(new PhoneLocalize());
                DependencyService.RegisterSingleton<IDownloader>(new PhoneDownloader(this));
                DependencyService.RegisterSingleton<IOpenFile>(new PhoneFileOpener(this));
                MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, args) => ShowDialog(args));
                MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, (page, args) => ShowDialog(args));

                App = createApp();
                App.DescendantAdded += (sender, e) => Enable(e.Element);
                App.ModalPushed += (sender, e) => EnableTree(e.Modal);
                App.PropertyChanged += (sender, e) =>
                {
                    if (e.PropertyName == nameof(Application.MainPage) && App.MainPage != null)
                    {
                        EnableTree(App.MainPage);
                    }
                };
                App.SendStart();
            });
            Settle();
        }

        /// <summary>The current screen as text, with a number for each thing that can be used.</summary>
        public string Screen() => Invoke(Render);

        /// <summary>
        /// Runs one command (tap N, type N text, pick N choice, toggle N, pull N, back, answer BUTTON,
        /// wait TEXT, sleep, resume, quit) and waits until the phone is quiet again.
        /// </summary>
        public void Do(string command)
        {
            command = command.Trim();
            if (command.StartsWith("wait ", StringComparison.OrdinalIgnoreCase))
            {
                WaitUntil(command.Substring(5).Trim());
                return;
            }
            Invoke(() => Execute(command));
            Settle();
        }

        /// <summary>Waits until the screen shows the text; returns that screen, or throws with the last one.</summary>
        public string WaitUntil(string text, TimeSpan? timeout = null)
        {
            var end = Now + (long)(timeout ?? TimeSpan.FromSeconds(20)).TotalMilliseconds;
            while (true)
            {
                var screen = Screen();
                if (screen.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return screen;
                }
                if (Now > end)
                {
                    throw new TimeoutException($"\"{text}\" did not appear on the phone's screen:\n{screen}");
                }
                Thread.Sleep(100);
            }
        }

        /// <summary>Waits until nothing has run or changed for half a second (at most 15 seconds).</summary>
        public void Settle()
        {
            var end = Now + 15000;
            while (!stopped && Now < end)
            {
                if (queue.Count == 0 && !dirty && Volatile.Read(ref busy) == 0 && Now - Interlocked.Read(ref lastWork) >= 500)
                {
                    return;
                }
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            quitting?.Wait(5000);
            stopped = true;
            if (mainThread != null && !IsMainThread)
            {
                mainThread.Join(5000);
            }
            MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName);
            if (Current == this)
            {
                Current = null;
            }
        }

        internal void Post(Action action, bool work = true)
        {
            if (!stopped)
            {
                queue.Add((action, work));
            }
        }

        internal void Invoke(Action action) => Invoke<object>(() =>
        {
            action();
            return null;
        });

        internal T Invoke<T>(Func<T> func)
        {
            if (IsMainThread)
            {
                return func();
            }
            if (stopped)
            {
                throw new InvalidOperationException("the phone is off");
            }
            T result = default;
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(() =>
                {
                    try
                    {
                        result = func();
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                if (!done.Wait(TimeSpan.FromSeconds(60)))
                {
                    throw new TimeoutException("The phone's main thread did not answer.");
                }
            }
            if (error != null)
            {
                ExceptionDispatchInfo.Capture(error).Throw();
            }
            return result;
        }

        internal void Busy(int delta)
        {
            Interlocked.Add(ref busy, delta);
            Interlocked.Exchange(ref lastWork, Now);
            dirty = true;
        }

        internal void Note(string text)
        {
            lock (Notes)
            {
                Notes.Add(text);
            }
            Output?.WriteLine("phone: " + text);
        }

        /// <summary>
        /// Leaving the app: it goes to sleep (which saves Application.Properties), then the phone stops.
        /// </summary>
        internal void Quit()
        {
            if (!HasQuit)
            {
                HasQuit = true;
                quitting = (App?.SendSleepAsync() ?? Task.CompletedTask).ContinueWith(_ => stopped = true, TaskScheduler.Default);
            }
        }

        /// <summary>
        /// The main thread: runs what was posted to it; when idle, does the platform's part and
        /// shows the screen if it changed.
        /// </summary>
        private void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new MainLoopContext(this));
            while (!stopped)
            {
                if (queue.TryTake(out var item, 20))
                {
                    if (item.work)
                    {
                        Interlocked.Exchange(ref lastWork, Now);
                    }
                    dirty = true;
                    Run(item.action);
                }
                else if (dirty)
                {
                    dirty = false;
                    Run(Refresh);
                }
            }
        }

        private void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Crash(e);
            }
        }

        private void Crash(Exception e)
        {
            Errors.Add(e);
            Console.Error.WriteLine("phone: unhandled exception in the app: " + e);
        }

        private void Refresh()
        {
            if (App == null || stopped)
            {
                return;
            }
            if (PlatformPass())
            {
                dirty = true;
                return;
            }
            var screen = Render();
            if (screen != lastScreen)
            {
                lastScreen = screen;
                Interlocked.Exchange(ref lastWork, Now);
                Output?.WriteLine(screen);
            }
        }

        /// <summary>
        /// What a phone's renderers do: every element gets IsPlatformEnabled, the pages being
        /// shown get the screen's size, and pages that come into or go out of view get
        /// Appearing/Disappearing. Returns true when it ran app code.
        /// </summary>
        private bool PlatformPass()
        {
            var main = App.MainPage;
            if (main == null)
            {
                return false;
            }
            EnableTree(main);
            var modals = main.Navigation.ModalStack;
            foreach (var modal in modals)
            {
                EnableTree(modal);
            }
            var top = modals.LastOrDefault() ?? main;
            var pages = new List<Page>();
            Showing(top, pages);

            var changed = false;
            foreach (var page in shownPages.AsEnumerable().Reverse().Where(p => !pages.Contains(p)).ToList())
            {
                page.SendDisappearing();
                changed = true;
            }
            var appearing = pages.Where(p => !shownPages.Contains(p)).ToList();
            shownPages = pages;
            if (appearing.Count > 0)
            {
                try
                {
                    top.Layout(new Rectangle(0, 0, ScreenWidth, ScreenHeight));
                    top.ForceLayout();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("phone: layout failed: " + e.Message);
                }
            }
            foreach (var page in appearing)
            {
                page.SendAppearing();
                changed = true;
            }
            return changed;
        }

        private static void Showing(Page page, List<Page> pages)
        {
            pages.Add(page);
            switch (page)
            {
                case FlyoutPage flyout:
                    var flyoutBounds = new Rectangle(0, 0, ScreenWidth * 0.8, ScreenHeight);
                    var detailBounds = new Rectangle(0, 0, ScreenWidth, ScreenHeight);
                    if (flyout.FlyoutBounds != flyoutBounds || flyout.DetailBounds != detailBounds)
                    {
                        flyout.FlyoutBounds = flyoutBounds;
                        flyout.DetailBounds = detailBounds;
                    }
                    if (flyout.Flyout != null)
                    {
                        Showing(flyout.Flyout, pages);
                    }
                    if (flyout.Detail != null)
                    {
                        Showing(flyout.Detail, pages);
                    }
                    break;
                case IPageContainer<Page> container when container.CurrentPage != null:
                    Showing(container.CurrentPage, pages);
                    break;
            }
        }

        private static void Enable(Element element)
        {
            if (element is VisualElement visual && !visual.IsPlatformEnabled)
            {
                visual.IsPlatformEnabled = true;
                if (element is IScrollViewController scroll)
                {
                    // A scroll view's renderer scrolls where asked and reports it done, which ends ScrollToAsync.
                    scroll.ScrollToRequested += (sender, e) =>
                    {
                        // The position is set at once even when e.ShouldAnimate asks for an
                        // animated scroll, which a phone's scroll renderer would animate.
                        scroll.SetScrolledPosition(e.ScrollX, e.ScrollY);
                        scroll.SendScrollFinished();
                    };
                }
            }
        }

        private void EnableTree(Element element)
        {
            Enable(element);
            if (element is WebView web)
            {
                LoadWeb(web);
            }
            foreach (var child in ((IElementController)element).LogicalChildren.ToList())
            {
                EnableTree(child);
            }
        }

        private void ShowDialog(object args)
        {
            lock (dialogs)
            {
                dialogs.Add(args);
            }
            dirty = true;
        }

        private void Execute(string command)
        {
            var parts = command.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            var verb = parts.Length > 0 ? parts[0].ToLowerInvariant() : string.Empty;
            var rest = parts.Length > 1 ? parts[1].Trim() : string.Empty;
            var numberAndText = rest.Split(new[] { ' ' }, 2);
            switch (verb)
            {
                case "tap":
                case "toggle":
                case "pull":
                    Act(verb, rest, null);
                    break;
                case "type":
                case "pick":
                    Act(verb, numberAndText[0], numberAndText.Length > 1 ? numberAndText[1] : string.Empty);
                    break;
                case "back":
                    Run(Back);
                    break;
                case "answer":
                    Answer(rest);
                    break;
                case "sleep":
                    Run(App.SendSleep);
                    break;
                case "resume":
                    Run(App.SendResume);
                    break;
                case "quit":
                    Quit();
                    break;
                default:
                    throw new ArgumentException($"unknown command \"{command}\" (tap N, type N text, pick N choice, toggle N, pull N, back, answer BUTTON, wait TEXT, sleep, resume, quit)");
            }
        }

        /// <summary>
        /// The phone's back button: it closes an open dialog, else goes to the top page.
        /// </summary>
        private void Back()
        {
            var dialog = dialogs.LastOrDefault();
            if (dialog != null)
            {
                dialogs.Remove(dialog);
                (dialog as AlertArguments)?.SetResult(false);
                (dialog as ActionSheetArguments)?.SetResult(null);
                return;
            }
            var main = App.MainPage;
            var modal = main?.Navigation.ModalStack.LastOrDefault();
            if (modal != null)
            {
                if (!modal.SendBackButtonPressed())
                {
                    _ = main.Navigation.PopModalAsync();
                }
            }
            else if (main != null && !main.SendBackButtonPressed())
            {
                Note("back on the first page: the phone would leave the app");
            }
        }

        private void Answer(string button)
        {
            var dialog = dialogs.LastOrDefault() ?? throw new InvalidOperationException("no alert or action sheet is showing");
            bool Same(string choice) => choice != null && string.Equals(choice.Trim(), button, StringComparison.OrdinalIgnoreCase);
            if (dialog is AlertArguments alert && (Same(alert.Accept) || Same(alert.Cancel)))
            {
                dialogs.Remove(dialog);
                alert.SetResult(Same(alert.Accept));
            }
            else if (dialog is ActionSheetArguments sheet && new[] { sheet.Destruction, sheet.Cancel }.Concat(sheet.Buttons ?? new string[0]).FirstOrDefault(Same) is string choice)
            {
                dialogs.Remove(dialog);
                sheet.SetResult(choice);
            }
            else
            {
                throw new ArgumentException($"the dialog has no button \"{button}\"");
            }
        }

        private class MainLoopContext : SynchronizationContext
        {
            private readonly PhoneHost host;

            public MainLoopContext(PhoneHost host)
            {
                this.host = host;
            }

            public override void Post(SendOrPostCallback d, object state) => host.Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state) => host.Invoke(() => d(state));

            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
