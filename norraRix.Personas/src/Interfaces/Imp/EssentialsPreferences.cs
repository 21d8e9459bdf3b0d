/*
 * Two IPreferences implementations over Xamarin.Essentials: one keeps strings in plain app
 * preferences and the other in SecureStorage. Both reject null keys, and Set also rejects null
 * values, with ArgumentNullException before the store is touched.
 */
using System;
using Xamarin.Essentials;

namespace norraRix.Personas.Interfaces.Imp
{
    public class EssentialsPreferences : IPreferences
    {
        public string Get(string key)
        {
            if (key == null)
                throw new ArgumentNullException(nameof(key));
            // A missing key yields null rather than a default.
            return Preferences.Get(key, null);
        }
        public void Set(string key, string value)
        {
            if (key == null)
                throw new ArgumentNullException(nameof(key));
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            Preferences.Set(key, value);
        }
        public void Del(string key)
        {
            if (key == null)
                throw new ArgumentNullException(nameof(key));

            Preferences.Remove(key);
        }
        /// <summary>
        /// Clear in either class removes every entry in its store, including keys written by other
        /// code.
        /// </summary>
        public void Clear()
        {
            Preferences.Clear();
        }
    }

    public class SecureEssentialsPreferences : IPreferences
    {
        public string Get(string key)
        {
            if (key == null)
                throw new ArgumentNullException(nameof(key));
            // The async SecureStorage calls are blocked on synchronously. Wait wraps a failure in
            // AggregateException, while GetResult rethrows it unwrapped.
            return SecureStorage.GetAsync(key).GetAwaiter().GetResult();
        }
        public void Set(string key, string value)
        {
            if (key == null)
                throw new ArgumentNullException(nameof(key));
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            SecureStorage.SetAsync(key, value).Wait();
        }
        public void Del(string key)
        {
            if (key == null)
                throw new ArgumentNullException(nameof(key));

            SecureStorage.Remove(key);
        }
        public void Clear()
        {
            SecureStorage.RemoveAll();
        }
    }
}
