// Phone stand-in: the platform services a phone gives Xamarin.Forms (IPlatformServices, ticker,
// system resources, Application.Properties storage) and the DependencyService interfaces that
// BrineNo's phone project registers (proxy, app version, locale, downloader, file opener).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BrineNo.Interfaces;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace BrineNo.Phone
{
    /// <summary>
    /// What the platform gives Forms: the main thread, timers, sizes and the platform name.
    /// </summary>
    internal class PhonePlatformServices : IPlatformServices
    {
        private readonly PhoneHost host;

        public PhonePlatformServices(PhoneHost host)
        {
            this.host = host;
        }

        public bool IsInvokeRequired => !host.IsMainThread;

        public string RuntimePlatform => Device.Android;

        /// <summary>
        /// The theme is always Light in this stub, whatever the host's setting, where the Android
        /// platform reports the device's current light or dark theme.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => host.Post(action);

        public Ticker CreateTicker() => new PhoneTicker();

        public Assembly[] GetAssemblies()
        {
            // The app's assembly is loaded on first use, so it is loaded here before the list is taken.
            Assembly.Load("BrineNo");
            return AppDomain.CurrentDomain.GetAssemblies();
        }

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            using (var md5 = MD5.Create())
            {
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
            }
        }

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Body: return 16;
                case NamedSize.Caption: return 12;
                case NamedSize.Header: return 96;
                case NamedSize.Title: return 24;
                case NamedSize.Subtitle: return 16;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            var response = await PhoneHost.Http.GetAsync(uri, cancellationToken);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStreamAsync();
        }

        /// <summary>
        /// Xamarin.Forms on Android gives the app's isolated storage here; this stub throws
        /// NotSupportedException, so any code that asks for that storage fails.
        /// </summary>
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("The phone stand-in has no isolated storage.");

        /// <summary>
        /// Unlike Android, which hands the URI to another app to open, this stub only records it
        /// through host.Note.
        /// </summary>
        public void OpenUriAction(Uri uri) => host.Note("opened " + uri);

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ =>
            {
                if (host.Stopped)
                {
                    timer.Dispose();
                    return;
                }
                host.Post(() =>
                {
                    if (!callback())
                    {
                        timer.Dispose();
                    }
                }, false);
            }, null, interval, interval);
        }

        public void QuitApplication() => host.Quit();

        /// <summary>
        /// Native views measure their text: about 8 units a character and 20 a line.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            var text = (view as Label)?.Text ?? (view as Button)?.Text ?? (view as Entry)?.Text ?? string.Empty;
            var width = Math.Max(40, text.Length * 8.0);
            if (!double.IsInfinity(widthConstraint) && widthConstraint > 0)
            {
                width = Math.Min(width, widthConstraint);
            }
            var lines = Math.Max(1, Math.Ceiling(text.Length * 8.0 / Math.Max(width, 1)));
            return new SizeRequest(new Size(width, view is Label ? lines * 20 : 44));
        }
    }

    /// <summary>
    /// Animation clock. Animations are off, as on a phone with animations disabled, so they end at once.
    /// </summary>
    internal class PhoneTicker : Ticker
    {
        private Timer timer;

        public override bool SystemEnabled => false;

        protected override void EnableTimer()
        {
            timer = new Timer(_ => PhoneHost.Current?.Post(() => SendSignals(16), false), null, 16, 16);
        }

        protected override void DisableTimer()
        {
            timer?.Dispose();
            timer = null;
        }
    }

    internal class PhoneDeviceInfo : Xamarin.Forms.Internals.DeviceInfo
    {
        public override Size PixelScreenSize => new Size(PhoneHost.ScreenWidth * 2, PhoneHost.ScreenHeight * 2);

        public override Size ScaledScreenSize => new Size(PhoneHost.ScreenWidth, PhoneHost.ScreenHeight);

        /// <summary>
        /// The scaling factor is fixed at 2 and the screen sizes come from PhoneHost.ScreenWidth
        /// and ScreenHeight, where Android reads them from the display's density and size.
        /// </summary>
        public override double ScalingFactor => 2;
    }

    internal class PhoneSystemResources : ISystemResourcesProvider
    {
        /// <summary>
        /// The Android platform fills this dictionary with the Device.Styles entries (title, body,
        /// caption and the like); this stub gives an empty one, so dynamic resources bound to those
        /// keys stay unset.
        /// </summary>
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    /// <summary>
    /// Application.Properties, kept in properties.xml in the device folder as a phone platform keeps them: by a
    /// DataContractSerializer, so each value keeps its type (an int stays an int).
    /// </summary>
    internal class PhoneProperties : IDeserializer
    {
        private static readonly System.Runtime.Serialization.DataContractSerializer Serializer =
            new System.Runtime.Serialization.DataContractSerializer(typeof(Dictionary<string, object>));

        private readonly string path;

        public PhoneProperties(string folder)
        {
            path = Path.Combine(folder, "properties.xml");
        }

        public Task<IDictionary<string, object>> DeserializePropertiesAsync()
        {
            IDictionary<string, object> properties = new Dictionary<string, object>();
            if (File.Exists(path))
            {
                using (var stream = File.OpenRead(path))
                {
                    properties = (IDictionary<string, object>)Serializer.ReadObject(stream);
                }
            }
            return Task.FromResult(properties);
        }

        public Task SerializePropertiesAsync(IDictionary<string, object> properties)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var stream = File.Create(path))
            {
                Serializer.WriteObject(stream, new Dictionary<string, object>(properties));
            }
            return Task.CompletedTask;
        }
    }

    internal class PhoneProxyInfo : IProxyInfoProvider
    {
        // The phone has no proxy set.
        public WebProxy ProxySettings => null;
    }

    internal class PhoneAppVersion : IAppVersionAndBuildNumber
    {
        private static Version Version => typeof(App).Assembly.GetName().Version;

        public string GetVersionNumber() => $"{Version.Major}.{Version.Minor}.{Version.Build}";

        public string GetBuildNumber() => Version.Revision.ToString();

        public string GetAppId() => typeof(App).Assembly.GetName().Name;
    }

    internal class PhoneLocalize : ILocalize
    {
        public CultureInfo GetCurrentCultureInfo() => CultureInfo.CurrentUICulture;

        public void SetLocale(CultureInfo ci)
        {
            CultureInfo.DefaultThreadCurrentCulture = ci;
            CultureInfo.DefaultThreadCurrentUICulture = ci;
            CultureInfo.CurrentCulture = ci;
            CultureInfo.CurrentUICulture = ci;
        }
    }

    /// <summary>
    /// Downloads a URL into Downloads/{folder} in the device folder and raises OnFileDownloaded.
    /// </summary>
    internal class PhoneDownloader : IDownloader
    {
        private readonly PhoneHost host;
        private long lastId;

        public PhoneDownloader(PhoneHost host)
        {
            this.host = host;
        }

        public event EventHandler<DownloadEventArgs> OnFileDownloaded;

        public async void DownloadFile(string url, string folder, string downloadTitle = "BRINENO Download")
        {
            var id = Interlocked.Increment(ref lastId);
            DownloadEventArgs args;
            host.Busy(1);
            try
            {
                // The app's session goes with the request, as the platform's download request carries it.
                using (var request = new HttpRequestMessage(HttpMethod.Get, url) { Headers = { { "rememberMeKey", BrineNo.RestService.RequestHandler.rememberMeKey } } })
                using (var response = await PhoneHost.Http.SendAsync(request))
                {
                    response.EnsureSuccessStatusCode();
                    var name = response.Content.Headers.ContentDisposition?.FileNameStar?.Trim('"')
                        ?? response.Content.Headers.ContentDisposition?.FileName?.Trim('"');
                    if (string.IsNullOrEmpty(name))
                    {
                        name = Path.GetFileName(Uri.UnescapeDataString(new Uri(url).AbsolutePath));
                    }
                    if (string.IsNullOrEmpty(name))
                    {
                        name = downloadTitle;
                    }
                    var dir = Path.Combine(host.DeviceFolder, "Downloads", folder ?? string.Empty);
                    Directory.CreateDirectory(dir);
                    var path = Path.Combine(dir, string.Concat(name.Split(Path.GetInvalidFileNameChars())));
                    File.WriteAllBytes(path, await response.Content.ReadAsByteArrayAsync());
                    host.Note("downloaded " + downloadTitle + " to " + path);
                    args = new DownloadEventArgs(DownloadEventArgs.DownloadStatus.Success, path, id);
                }
            }
            catch (Exception e)
            {
                host.Note("download of " + url + " failed: " + e.Message);
                args = new DownloadEventArgs(DownloadEventArgs.DownloadStatus.Fail, string.Empty, id);
            }
            finally
            {
                host.Busy(-1);
            }
            OnFileDownloaded?.Invoke(this, args);
        }
    }

    /// <summary>
    /// Opening a file shows which file the phone would open.
    /// </summary>
    internal class PhoneFileOpener : IOpenFile
    {
        private readonly PhoneHost host;

        public PhoneFileOpener(PhoneHost host)
        {
            this.host = host;
        }

        public void OpenFile(string filePath) => host.Note("opened file " + filePath);

        public void OpenFile(long downloadId) => host.Note("opened download " + downloadId);

        public void OpenFile(DownloadEventArgs eventArgs) => OpenFile(eventArgs.FilePath);
    }
}
