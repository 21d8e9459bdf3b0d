using StandIn.Device;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

namespace norraRix.Tests
{
    /// <summary>
    /// The app's tests share one device (the app, Xamarin.Forms and the device folder are process-wide), so they run one at a time.
    /// </summary>
    [CollectionDefinition("Device", DisableParallelization = true)]
    public class DeviceCollection
    {
    }

    /// <summary>
    /// Starts the app as the launcher does, on a device whose folder is private to this test run and whose ApiUrl
    /// preference points at the API stand-in that the test command starts (NORRARIX_API_PORT, default 5080).
    /// </summary>
    public static class TestDevice
    {
        [ModuleInitializer]
        internal static void Init()
        {
            Environment.SetEnvironmentVariable("NORRARIX_DEVICE_DIR", Path.Combine(Path.GetTempPath(), "norrarix-tests-" + Guid.NewGuid().ToString("N")));
        }

        /// <summary>
        /// A freshly installed app (no stored session) or, with fresh false, the app started again on the same device.
        /// </summary>
        public static Launcher Start(bool fresh = true)
        {
            if (fresh)
            {
                Xamarin.Essentials.SecureStorage.RemoveAll();
                Xamarin.Essentials.Preferences.Clear();
            }
            Xamarin.Essentials.Preferences.Set("ApiUrl", $"http://127.0.0.1:{Environment.GetEnvironmentVariable("NORRARIX_API_PORT") ?? "5080"}/");
            var launcher = new Launcher();
            launcher.Start();
            return launcher;
        }

        /// <summary>
        /// Types the document and password on the login page and taps Ingresar; returns the screen.
        /// </summary>
        public static string LogIn(this Launcher launcher, string documento, string clave)
        {
            launcher.Execute($"type DocumentoEntry {documento}");
            launcher.Execute($"type ClaveEntry {clave}");
            return launcher.Execute("tap BtnIniciar");
        }
    }
}
