// Stand-in for Plugin.Media's CrossMedia and its implementation: TakePhotoAsync and PickPhotoAsync
// hand back the file set on the device (StandIn.DeviceState.FileToPick, where FilePicker also
// reads); no file set means the user cancelled.
using Plugin.Media.Abstractions;
using StandIn;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Plugin.Media
{
    public static class CrossMedia
    {
        private static readonly Lazy<IMedia> implementation = new Lazy<IMedia>(() => new MediaImplementation());

        public static IMedia Current => implementation.Value;
    }

    internal class MediaImplementation : IMedia
    {
        // The stand-in device has a camera and a gallery.
        public bool IsCameraAvailable => true;

        public bool IsTakePhotoSupported => true;

        public bool IsPickPhotoSupported => true;

        public Task<bool> Initialize() => Task.FromResult(true);

        /// <summary>
        /// The photo is the file set on the device, stored as the camera would: in
        /// Pictures/&lt;Directory&gt;/&lt;Name&gt; under the device folder.
        /// </summary>
        public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options)
        {
            var source = FileOnDevice();
            if (source == null)
                return Task.FromResult<MediaFile>(null);

            var folder = Path.Combine(DeviceState.DeviceFolder, "Pictures", options?.Directory ?? string.Empty);
            Directory.CreateDirectory(folder);
            var target = Path.Combine(folder, string.IsNullOrEmpty(options?.Name) ? Path.GetFileName(source) : options.Name);
            File.Copy(source, target, true);
            return Task.FromResult(new MediaFile(target));
        }

        public Task<MediaFile> PickPhotoAsync(PickMediaOptions options = null)
        {
            var source = FileOnDevice();
            return Task.FromResult(source == null ? null : new MediaFile(source));
        }

        private static string FileOnDevice()
        {
            var path = DeviceState.FileToPick;
            return string.IsNullOrEmpty(path) || !File.Exists(path) ? null : Path.GetFullPath(path);
        }
    }
}
