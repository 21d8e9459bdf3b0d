// Stand-in for Xamarin.Essentials FilePicker and MediaPicker: both hand back the file set on the
// device (StandIn.DeviceState.FileToPick); no file set means the user cancelled.
using StandIn;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public class FilePickerFileType
    {
        private readonly IDictionary<DevicePlatform, IEnumerable<string>> fileTypes;

        public FilePickerFileType(IDictionary<DevicePlatform, IEnumerable<string>> fileTypes)
        {
            this.fileTypes = fileTypes;
        }
    }

    public class PickOptions
    {
        public string PickerTitle { get; set; }

        public FilePickerFileType FileTypes { get; set; }
    }

    public class MediaPickerOptions
    {
        public string Title { get; set; }
    }

    public class FileBase
    {
        public FileBase(string fullPath)
        {
            FullPath = fullPath;
            FileName = Path.GetFileName(fullPath);
        }

        public string FullPath { get; }

        public string FileName { get; }

        public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(FullPath));
    }

    public class FileResult : FileBase
    {
        public FileResult(string fullPath) : base(fullPath) { }

        /// <summary>
        /// The file set on the device, or null when none is set or it does not exist.
        /// </summary>
        internal static FileResult FromDevice()
        {
            var path = DeviceState.FileToPick;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return null;
            return new FileResult(Path.GetFullPath(path));
        }
    }

    public static class FilePicker
    {
        public static Task<FileResult> PickAsync(PickOptions options = null) => Task.FromResult(FileResult.FromDevice());
    }

    public static class MediaPicker
    {
        public static Task<FileResult> CapturePhotoAsync(MediaPickerOptions options = null) => Task.FromResult(FileResult.FromDevice());
    }
}
