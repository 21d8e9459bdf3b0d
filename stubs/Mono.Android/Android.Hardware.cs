// Stand-in for Android.Hardware.Camera (the legacy camera API the head uses). The camera sees
// the images of the folder set on the device (StandIn.DeviceState.CameraFolder), in name order:
// the preview shows the first one until it is first read, and each read 100 ms or more after the
// last move shows the next one; the last image stays. A frame is read when the pixels of a
// TextureView's bitmap are used (crop, scale, compress), not when only its size is asked. The
// images are what the screen shows, upright: the display orientation is kept but does not turn them.
using Android.Graphics;
using SkiaSharp;
using StandIn;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Android.Hardware
{
    public class Camera
    {
        private static readonly string[] imageExtensions = { ".png", ".jpg", ".jpeg", ".bmp", ".webp", ".gif" };

        private readonly object sync = new object();
        private Parameters parameters;
        private SurfaceTexture texture;
        private List<string> frames = new List<string>();
        private int frame;
        private long lastMove = -1;
        private SKBitmap shown;
        private int shownFrame = -1;
        private bool released;

        private Camera(int cameraId)
        {
            CameraId = cameraId;
            parameters = new Parameters();
        }

        /// <summary>
        /// A back and a front camera, both looking at the same folder.
        /// </summary>
        public static int NumberOfCameras => 2;

        internal int CameraId { get; }

        internal int DisplayOrientation { get; private set; }

        internal bool Previewing { get; private set; }

        public static Camera Open(int cameraId)
        {
            if (cameraId < 0 || cameraId >= NumberOfCameras)
                throw new ArgumentOutOfRangeException(nameof(cameraId), "Unknown camera ID " + cameraId);
            return new Camera(cameraId);
        }

        public Parameters GetParameters()
        {
            CheckNotReleased();
            return parameters.Copy();
        }

        public void SetParameters(Parameters parameters)
        {
            CheckNotReleased();
            this.parameters = parameters.Copy();
        }

        public void SetPreviewTexture(SurfaceTexture surfaceTexture)
        {
            CheckNotReleased();
            if (texture != null && texture.Producer == this)
                texture.Producer = null;
            texture = surfaceTexture;
            if (texture != null && Previewing)
                texture.Producer = this;
        }

        public void SetDisplayOrientation(int degrees)
        {
            CheckNotReleased();
            DisplayOrientation = degrees;
        }

        /// <summary>
        /// Starts drawing frames into the preview texture: the folder is read now.
        /// </summary>
        public void StartPreview()
        {
            CheckNotReleased();
            lock (sync)
            {
                var folder = DeviceState.CameraFolder;
                frames = Directory.Exists(folder)
                    ? Directory.GetFiles(folder).Where(f => imageExtensions.Contains(System.IO.Path.GetExtension(f).ToLowerInvariant())).OrderBy(f => System.IO.Path.GetFileName(f), StringComparer.Ordinal).ToList()
                    : new List<string>();
                frame = 0;
                lastMove = -1;
            }
            Previewing = true;
            if (texture != null)
                texture.Producer = this;
        }

        public void StopPreview()
        {
            CheckNotReleased();
            Previewing = false;
            if (texture != null && texture.Producer == this)
                texture.Producer = null;
        }

        public void Release()
        {
            StopPreview();
            texture = null;
            released = true;
            lock (sync)
            {
                shown?.Dispose();
                shown = null;
            }
        }

        /// <summary>
        /// Path of the image the preview shows now; null when the folder has none.
        /// </summary>
        internal string CurrentFrameFile
        {
            get
            {
                lock (sync)
                    return frames.Count > 0 ? frames[frame] : null;
            }
        }

        /// <summary>
        /// Reads the frame on show (moving on first if 100 ms or more passed since the last move):
        /// a new bitmap of <paramref name="width"/> x <paramref name="height"/> that the image fills,
        /// centred, its overflow cropped; black when the folder has no image.
        /// </summary>
        internal SKBitmap ReadFrame(int width, int height)
        {
            lock (sync)
            {
                var now = Stopwatch.GetTimestamp();
                if (lastMove < 0)
                    lastMove = now;
                else if (frame < frames.Count - 1 && (now - lastMove) * 1000 / Stopwatch.Frequency >= 100)
                {
                    frame++;
                    lastMove = now;
                }
                if (shown == null || shownFrame != frame || shown.Width != width || shown.Height != height)
                {
                    shown?.Dispose();
                    shown = new SKBitmap(width, height, SKColorType.Rgba8888, SKAlphaType.Premul);
                    shownFrame = frame;
                    using (var canvas = new SKCanvas(shown))
                    using (var image = frames.Count > 0 ? SKBitmap.Decode(frames[frame]) : null)
                    {
                        canvas.Clear(SKColors.Black);
                        if (image != null)
                        {
                            float scale = Math.Max((float)width / image.Width, (float)height / image.Height);
                            float w = image.Width * scale, h = image.Height * scale;
                            using (var paint = new SKPaint { FilterQuality = SKFilterQuality.Medium })
                                canvas.DrawBitmap(image, SKRect.Create((width - w) / 2, (height - h) / 2, w, h), paint);
                        }
                    }
                }
                return shown.Copy();
            }
        }

        private void CheckNotReleased()
        {
            if (released)
                throw new InvalidOperationException("Camera is being used after Camera.release() was called");
        }

        public class Size
        {
            internal Size(int width, int height)
            {
                Width = width;
                Height = height;
            }

            public int Width { get; }

            public int Height { get; }
        }

        public class Parameters
        {
            private static readonly int[][] sensorSizes = { new[] { 1920, 1080 }, new[] { 1280, 720 }, new[] { 1440, 1080 }, new[] { 960, 720 }, new[] { 640, 480 }, new[] { 320, 240 } };

            internal Parameters()
            {
                // Landscape sensor sizes, as a phone camera reports them, plus the screen's own.
                var sizes = sensorSizes.Select(s => new Size(s[0], s[1])).ToList();
                int longSide = Math.Max(DeviceState.ScreenWidth, DeviceState.ScreenHeight), shortSide = Math.Min(DeviceState.ScreenWidth, DeviceState.ScreenHeight);
                if (!sizes.Any(s => s.Width == longSide && s.Height == shortSide))
                    sizes.Insert(0, new Size(longSide, shortSide));
                SupportedPreviewSizes = sizes;
                PreviewSize = sizes[0];
            }

            public IList<Size> SupportedPreviewSizes { get; private set; }

            public Size PreviewSize { get; private set; }

            public void SetPreviewSize(int width, int height)
            {
                PreviewSize = new Size(width, height);
            }

            internal Parameters Copy() => new Parameters { SupportedPreviewSizes = SupportedPreviewSizes, PreviewSize = PreviewSize };
        }
    }
}
