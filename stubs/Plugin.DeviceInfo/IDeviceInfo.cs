// Stand-in for Plugin.DeviceInfo.Abstractions.IDeviceInfo: only the id the app reads.
namespace Plugin.DeviceInfo.Abstractions
{
    public interface IDeviceInfo
    {
        string Id { get; }
    }
}
