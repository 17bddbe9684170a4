// Not a stand-in itself: the file store behind the stand-ins for Xamarin.Essentials' Preferences and
// SecureStorage and Xamarin.Auth's AccountStore, which on a phone keep their values in the platform's
// storage. Here each keeps a JSON file in ~/.brineno/ (or in the folder named by BRINENO_DEVICE_DIR),
// so the values outlive a restart.
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace StandIns
{
    internal static class DeviceStore
    {
        internal static readonly object Gate = new object();

        internal static string PathOf(string fileName)
        {
            string folder = Environment.GetEnvironmentVariable("BRINENO_DEVICE_DIR");

            if (string.IsNullOrEmpty(folder))
            {
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".brineno");
            }

            return Path.Combine(folder, fileName);
        }

        internal static JObject Load(string fileName)
        {
            lock (Gate)
            {
                string path = PathOf(fileName);
                return File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
            }
        }

        internal static void Save(string fileName, JObject values)
        {
            lock (Gate)
            {
                string path = PathOf(fileName);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, values.ToString());
            }
        }
    }
}
