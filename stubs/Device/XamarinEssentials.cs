// Stands in for Xamarin.Essentials (Preferences, SecureStorage, DeviceInfo, AppInfo, Launcher,
// Connectivity), which off a phone only throws. Preferences and SecureStorage keep their values in
// preferences.json and securestorage.json (see DeviceStore); Launcher records and prints what it opens.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using StandIns;
using Newtonsoft.Json.Linq;

namespace Xamarin.Essentials
{
    public static class Preferences
    {
        private const string FileName = "preferences.json";

        public static bool ContainsKey(string key)
        {
            return DeviceStore.Load(FileName).ContainsKey(key);
        }

        public static string Get(string key, string defaultValue)
        {
            return DeviceStore.Load(FileName).TryGetValue(key, out JToken value) ? value.ToObject<string>() : defaultValue;
        }

        public static int Get(string key, int defaultValue)
        {
            return DeviceStore.Load(FileName).TryGetValue(key, out JToken value) ? value.ToObject<int>() : defaultValue;
        }
    }

    public static class SecureStorage
    {
        private const string FileName = "securestorage.json";

        public static Task<string> GetAsync(string key)
        {
            return Task.FromResult(DeviceStore.Load(FileName).TryGetValue(key, out JToken value) ? value.ToObject<string>() : null);
        }

        public static Task SetAsync(string key, string value)
        {
            lock (DeviceStore.Gate)
            {
                JObject values = DeviceStore.Load(FileName);
                values[key] = value;
                DeviceStore.Save(FileName, values);
            }
            return Task.CompletedTask;
        }
    }

    public static class DeviceInfo
    {
        public static string Name => Environment.MachineName;

        public static string Model => "BrineNo phone stand-in";
    }

    public static class AppInfo
    {
        /// <summary>
        /// The running app's version: that of the assembly holding Application.Current.
        /// </summary>
        public static Version Version =>
            (Xamarin.Forms.Application.Current?.GetType().Assembly ?? Assembly.GetEntryAssembly())?.GetName().Version ?? new Version(1, 0);
    }

    public static class Launcher
    {
        /// <summary>
        /// Every URI opened, in order, for a host or test to read.
        /// </summary>
        public static readonly List<Uri> Opened = new List<Uri>();

        public static Task OpenAsync(Uri uri)
        {
            lock (Opened)
            {
                Opened.Add(uri);
            }
            Console.WriteLine("Launcher: opened " + uri);
            return Task.CompletedTask;
        }
    }

    public enum NetworkAccess
    {
        Internet
    }

    public class ConnectivityChangedEventArgs : EventArgs
    {
        public ConnectivityChangedEventArgs(NetworkAccess access)
        {
            NetworkAccess = access;
        }

        public NetworkAccess NetworkAccess { get; }
    }

    public static class Connectivity
    {
        /// <summary>
        /// The stand-in is always online.
        /// </summary>
        public static NetworkAccess NetworkAccess => NetworkAccess.Internet;

        // Never raised: the stand-in's network does not change.
#pragma warning disable CS0067
        public static event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;
#pragma warning restore CS0067
    }
}
