// Stand-in for Plugin.Media.Abstractions: the interface, options, enums and MediaFile that the app
// uses with CrossMedia.
using System.IO;
using System.Threading.Tasks;

namespace Plugin.Media.Abstractions
{
    public interface IMedia
    {
        bool IsCameraAvailable { get; }

        bool IsTakePhotoSupported { get; }

        bool IsPickPhotoSupported { get; }

        Task<bool> Initialize();

        Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options);

        Task<MediaFile> PickPhotoAsync(PickMediaOptions options = null);
    }

    public enum CameraDevice
    {
        Rear,
        Front
    }

    public enum PhotoSize
    {
        Custom,
        MaxWidthHeight
    }

    public class StoreCameraMediaOptions
    {
        public CameraDevice DefaultCamera { get; set; }

        public string Directory { get; set; }

        public string Name { get; set; }

        public PhotoSize PhotoSize { get; set; }

        public int CustomPhotoSize { get; set; }

        public int CompressionQuality { get; set; }

        public int? MaxWidthHeight { get; set; }
    }

    public class PickMediaOptions
    {
        public PhotoSize PhotoSize { get; set; }

        public int CustomPhotoSize { get; set; }

        public int CompressionQuality { get; set; }

        public int? MaxWidthHeight { get; set; }
    }

    public class MediaFile
    {
        public MediaFile(string path)
        {
            Path = path;
        }

        public string Path { get; }

        /// <summary>
        /// Opens the file at Path anew on each call, whereas the plugin's MediaFile returns the
        /// stream from a getter handed to its constructor.
        /// </summary>
        public Stream GetStream() => File.OpenRead(Path);
    }
}
