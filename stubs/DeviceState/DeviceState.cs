// Stand-in for the phone itself: the values the launcher (stubs/Device) sets on the device and
// that the stand-ins of Xamarin.Essentials, Plugin.Media, Plugin.DeviceInfo, SkiaSharp.Views.Forms
// and ZXing.Net.Mobile.Forms read (device folder, GPS position, file to pick, camera folder,
// screen, touches on a canvas).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace StandIn
{
    /// <summary>
    /// What is set on the stand-in device. Nothing here is kept on disk; the stand-ins that must
    /// persist (preferences, secure storage, device id) write their files in <see cref="DeviceFolder"/>.
    /// </summary>
    public static class DeviceState
    {
        /// <summary>
        /// Kinds of touch the screen sends to a canvas.
        /// </summary>
        public enum TouchAction { Pressed, Moved, Released }

        private static readonly object sync = new object();
        private static readonly ConditionalWeakTable<object, Func<long, TouchAction, float, float, bool, bool>> canvases = new ConditionalWeakTable<object, Func<long, TouchAction, float, float, bool, bool>>();
        private static string cameraFolder;

        /// <summary>
        /// The device's own folder: NORRARIX_DEVICE_DIR, or ".norrarix-device" under the user's home
        /// (the same setting as KeyConstants.DeviceFolder). Created when first asked for.
        /// </summary>
        public static string DeviceFolder
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable("NORRARIX_DEVICE_DIR");
                if (string.IsNullOrEmpty(folder))
                    folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".norrarix-device");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        /// <summary>
        /// The GPS position of the device (latitude, longitude); null when the device has no fix.
        /// </summary>
        public static (double Latitude, double Longitude)? Position { get; set; }

        /// <summary>
        /// True when the position comes from a mock-location provider.
        /// </summary>
        public static bool PositionIsMock { get; set; }

        /// <summary>
        /// Full path of the file the user picks in any picker (files, gallery, camera capture);
        /// null means the user cancels.
        /// </summary>
        public static string FileToPick { get; set; }

        /// <summary>
        /// Folder whose images the camera sees, in name order; "camera" under the device folder
        /// unless set.
        /// </summary>
        public static string CameraFolder
        {
            get => cameraFolder ?? Path.Combine(DeviceFolder, "camera");
            set => cameraFolder = value;
        }

        /// <summary>
        /// Screen of the device in pixels (portrait).
        /// </summary>
        public static int ScreenWidth { get; set; } = 1080;
        public static int ScreenHeight { get; set; } = 1920;

        /// <summary>
        /// Called by a canvas when it is created: <paramref name="receiver"/> gets (id, action, x,
        /// y, inContact) and answers whether the canvas handled the touch.
        /// </summary>
        public static void RegisterCanvas(object canvas, Func<long, TouchAction, float, float, bool, bool> receiver)
        {
            lock (sync)
            {
                canvases.Remove(canvas);
                canvases.Add(canvas, receiver);
            }
        }

        /// <summary>
        /// Sends one touch to <paramref name="canvas"/> at (x, y) in canvas pixels. Returns whether
        /// the canvas handled it; false when the object is not a canvas or takes no touches.
        /// </summary>
        public static bool SendTouch(object canvas, long id, TouchAction action, float x, float y, bool inContact = true)
        {
            Func<long, TouchAction, float, float, bool, bool> receiver;
            lock (sync)
            {
                if (canvas == null || !canvases.TryGetValue(canvas, out receiver))
                    return false;
            }
            return receiver(id, action, x, y, inContact);
        }

        /// <summary>
        /// Draws one stroke with finger <paramref name="id"/>: pressed at the first point, moved
        /// through the others, released at the last.
        /// </summary>
        public static void SendStroke(object canvas, long id, IList<(float X, float Y)> points)
        {
            if (points == null || points.Count == 0)
                return;
            SendTouch(canvas, id, TouchAction.Pressed, points[0].X, points[0].Y);
            for (int i = 1; i < points.Count; i++)
                SendTouch(canvas, id, TouchAction.Moved, points[i].X, points[i].Y);
            var last = points[points.Count - 1];
            SendTouch(canvas, id, TouchAction.Released, last.X, last.Y, false);
        }
    }
}
