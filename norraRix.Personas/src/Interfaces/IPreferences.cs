/*
 * String key-value store contract. PreferencesHelper picks a secure or plain implementation for
 * each call.
 */
namespace norraRix.Personas.Interfaces
{
    public interface IPreferences
    {
        string Get(string key);

        void Set(string key, string value);

        void Del(string key);

        void Clear();
    }
}
