// Stand-in for Xamarin.Essentials Preferences and SecureStorage: string values kept in JSON files
// in the device folder (preferences.json, securestorage.json).
using Newtonsoft.Json;
using StandIn;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Preferences
    {
        /// <summary>
        /// Kept in a JSON file, not in Android's shared preferences as Xamarin.Essentials does.
        /// </summary>
        private static readonly JsonStore store = new JsonStore("preferences.json");

        public static string Get(string key, string defaultValue) => store.Get(key) ?? defaultValue;

        public static void Set(string key, string value) => store.Set(key, value);

        public static void Remove(string key) => store.Remove(key);

        public static void Clear() => store.Clear();
    }

    public static class SecureStorage
    {
        private static readonly JsonStore store = new JsonStore("securestorage.json");

        // Completed tasks: the app blocks on them (GetResult, Wait).
        public static Task<string> GetAsync(string key) => Task.FromResult(store.Get(key));

        /// <summary>
        /// Values are kept as plain JSON text, not encrypted as in Xamarin.Essentials; a null value
        /// removes the key here, where Essentials throws ArgumentNullException.
        /// </summary>
        public static Task SetAsync(string key, string value)
        {
            store.Set(key, value);
            return Task.CompletedTask;
        }

        public static bool Remove(string key) => store.Remove(key);

        public static void RemoveAll() => store.Clear();
    }

    /// <summary>
    /// A string dictionary in a JSON file of the device folder, read and written on every call so
    /// that what the launcher or another process wrote is seen.
    /// </summary>
    internal class JsonStore
    {
        private static readonly object sync = new object();
        private readonly string fileName;

        internal JsonStore(string fileName)
        {
            this.fileName = fileName;
        }

        private string FilePath => Path.Combine(DeviceState.DeviceFolder, fileName);

        private Dictionary<string, string> Read()
        {
            var path = FilePath;
            if (!File.Exists(path))
                return new Dictionary<string, string>();
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path)) ?? new Dictionary<string, string>();
        }

        private void Write(Dictionary<string, string> values)
        {
            var path = FilePath;
            var temp = path + ".tmp";
            File.WriteAllText(temp, JsonConvert.SerializeObject(values, Formatting.Indented));
            if (File.Exists(path))
                File.Delete(path);
            File.Move(temp, path);
        }

        internal string Get(string key)
        {
            lock (sync)
            {
                return Read().TryGetValue(key, out var value) ? value : null;
            }
        }

        internal void Set(string key, string value)
        {
            lock (sync)
            {
                var values = Read();
                if (value == null)
                    values.Remove(key);
                else
                    values[key] = value;
                Write(values);
            }
        }

        internal bool Remove(string key)
        {
            lock (sync)
            {
                var values = Read();
                if (!values.Remove(key))
                    return false;
                Write(values);
                return true;
            }
        }

        internal void Clear()
        {
            lock (sync)
            {
                Write(new Dictionary<string, string>());
            }
        }
    }
}
