// Stand-in for Plugin.DeviceInfo's CrossDeviceInfo: the device id is made once and kept in the
// device folder (file "device-id"), so it stays the same across runs.
using Plugin.DeviceInfo.Abstractions;
using StandIn;
using System;
using System.IO;

namespace Plugin.DeviceInfo
{
    public static class CrossDeviceInfo
    {
        private static readonly Lazy<IDeviceInfo> implementation = new Lazy<IDeviceInfo>(() => new DeviceInfoImplementation());

        public static IDeviceInfo Current => implementation.Value;
    }

    internal class DeviceInfoImplementation : IDeviceInfo
    {
        private static readonly object sync = new object();

        public string Id
        {
            get
            {
                lock (sync)
                {
                    var path = Path.Combine(DeviceState.DeviceFolder, "device-id");
                    if (File.Exists(path))
                    {
                        var id = File.ReadAllText(path).Trim();
                        if (id.Length > 0)
                            return id;
                    }
                    var newId = Guid.NewGuid().ToString("N").Substring(0, 16);
                    File.WriteAllText(path, newId);
                    return newId;
                }
            }
        }
    }
}
