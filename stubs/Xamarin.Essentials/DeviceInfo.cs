// Stand-in for Xamarin.Essentials DeviceInfo, DevicePlatform, DeviceDisplay and VersionTracking:
// plain values of the stand-in device (an Android device whose screen is StandIn.DeviceState's).
using StandIn;
using System.Reflection;

namespace Xamarin.Essentials
{
    public readonly struct DevicePlatform
    {
        private readonly string name;

        private DevicePlatform(string name)
        {
            this.name = name;
        }

        public static DevicePlatform Android { get; } = new DevicePlatform("Android");
        public static DevicePlatform iOS { get; } = new DevicePlatform("iOS");
        public static DevicePlatform macOS { get; } = new DevicePlatform("macOS");
        public static DevicePlatform Tizen { get; } = new DevicePlatform("Tizen");
        public static DevicePlatform UWP { get; } = new DevicePlatform("UWP");

        public override string ToString() => name ?? string.Empty;
    }

    public static class DeviceInfo
    {
        public static string Manufacturer => "StandIn";

        public static string Model => "Dispositivo de prueba";

        public static DevicePlatform Platform => DevicePlatform.Android;
    }

    public enum DisplayOrientation
    {
        Portrait,
        Landscape
    }

    public readonly struct DisplayInfo
    {
        public DisplayInfo(double width, double height, DisplayOrientation orientation)
        {
            Width = width;
            Height = height;
            Orientation = orientation;
        }

        public double Width { get; }

        public double Height { get; }

        public DisplayOrientation Orientation { get; }
    }

    public static class DeviceDisplay
    {
        /// <summary>
        /// The device screen in pixels; portrait when it is taller than wide.
        /// </summary>
        public static DisplayInfo MainDisplayInfo
        {
            get
            {
                int width = DeviceState.ScreenWidth, height = DeviceState.ScreenHeight;
                return new DisplayInfo(width, height, height >= width ? DisplayOrientation.Portrait : DisplayOrientation.Landscape);
            }
        }
    }

    public static class VersionTracking
    {
        /// <summary>
        /// The version of the installed package, here the program that started the app (the
        /// launcher), as major.minor.build.
        /// </summary>
        public static string CurrentVersion => (Assembly.GetEntryAssembly() ?? typeof(VersionTracking).Assembly).GetName().Version.ToString(3);
    }
}
