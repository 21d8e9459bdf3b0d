// Stand-in for Android.Graphics: Color, PorterDuff, SurfaceTexture and Bitmap, the last one over
// SkiaSharp (crop, scale and JPEG/PNG/WEBP compression do the real work).
using SkiaSharp;
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;

namespace Android.Graphics
{
    public struct Color
    {
        public Color(int r, int g, int b, int a)
        {
            R = (byte)r;
            G = (byte)g;
            B = (byte)b;
            A = (byte)a;
        }

        public byte A { get; }

        public byte R { get; }

        public byte G { get; }

        public byte B { get; }

        public static Color Transparent => new Color(0, 0, 0, 0);

        public static Color White => new Color(255, 255, 255, 255);

        public static Color Black => new Color(0, 0, 0, 255);

        public int ToArgb() => (A << 24) | (R << 16) | (G << 8) | B;

        /// <summary>
        /// Parses "#RRGGBB" or "#AARRGGBB"; anything else is an unknown colour.
        /// </summary>
        public static Color ParseColor(string colorString)
        {
            if (colorString != null && colorString.StartsWith("#") && (colorString.Length == 7 || colorString.Length == 9)
                && uint.TryParse(colorString.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
            {
                if (colorString.Length == 7)
                    value |= 0xFF000000;
                return new Color((int)(value >> 16) & 0xFF, (int)(value >> 8) & 0xFF, (int)value & 0xFF, (int)(value >> 24));
            }
            throw new ArgumentException("Unknown color: " + colorString);
        }

        public override string ToString() => $"#{A:X2}{R:X2}{G:X2}{B:X2}";
    }

    public static class PorterDuff
    {
        public enum Mode { Clear, Src, Dst, SrcOver, DstOver, SrcIn, DstIn, SrcOut, DstOut, SrcAtop, DstAtop, Xor, Darken, Lighten, Multiply, Screen, Add, Overlay }
    }

    /// <summary>
    /// The stream of images a camera preview draws into; a TextureView makes one when its
    /// surface becomes available.
    /// </summary>
    public class SurfaceTexture
    {
        internal SurfaceTexture()
        {
        }

        /// <summary>
        /// The camera drawing into this texture, if any.
        /// </summary>
        internal Android.Hardware.Camera Producer { get; set; }
    }

    public class Bitmap : IDisposable
    {
        public enum CompressFormat { Jpeg, Png, Webp }

        private SKBitmap pixels;
        private Func<SKBitmap> pending;
        private readonly int width;
        private readonly int height;
        private bool recycled;

        internal Bitmap(SKBitmap pixels)
        {
            this.pixels = pixels;
            width = pixels.Width;
            height = pixels.Height;
        }

        /// <summary>
        /// A bitmap whose pixels are taken from <paramref name="source"/> when first used.
        /// </summary>
        internal Bitmap(int width, int height, Func<SKBitmap> source)
        {
            this.width = width;
            this.height = height;
            pending = source;
        }

        public int Width => width;

        public int Height => height;

        public bool IsRecycled => recycled;

        internal SKBitmap Pixels
        {
            get
            {
                if (recycled)
                    throw new InvalidOperationException("Can't use a recycled bitmap");
                if (pixels == null)
                {
                    pixels = pending();
                    pending = null;
                }
                return pixels;
            }
        }

        /// <summary>
        /// The part of <paramref name="source"/> at (x, y) of the given size, which must lie inside it.
        /// </summary>
        public static Bitmap CreateBitmap(Bitmap source, int x, int y, int width, int height)
        {
            var src = source.Pixels;
            if (x < 0 || y < 0)
                throw new ArgumentException("x and y must be >= 0");
            if (width <= 0 || height <= 0)
                throw new ArgumentException("width and height must be > 0");
            if (x + width > src.Width)
                throw new ArgumentException("x + width must be <= bitmap.width()");
            if (y + height > src.Height)
                throw new ArgumentException("y + height must be <= bitmap.height()");
            var crop = new SKBitmap(width, height, src.ColorType, src.AlphaType);
            using (var canvas = new SKCanvas(crop))
                canvas.DrawBitmap(src, SKRect.Create(x, y, width, height), SKRect.Create(0, 0, width, height));
            return new Bitmap(crop);
        }

        /// <summary>
        /// <paramref name="source"/> scaled to the given size, smoothly when <paramref name="filter"/>.
        /// </summary>
        public static Bitmap CreateScaledBitmap(Bitmap source, int dstWidth, int dstHeight, bool filter)
        {
            var src = source.Pixels;
            if (dstWidth <= 0 || dstHeight <= 0)
                throw new ArgumentException("width and height must be > 0");
            var scaled = new SKBitmap(dstWidth, dstHeight, src.ColorType, src.AlphaType);
            src.ScalePixels(scaled, filter ? SKFilterQuality.Medium : SKFilterQuality.None);
            return new Bitmap(scaled);
        }

        /// <summary>
        /// Writes the bitmap to <paramref name="stream"/> in <paramref name="format"/>; quality
        /// 0-100 (ignored by PNG).
        /// </summary>
        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            if (quality < 0 || quality > 100)
                throw new ArgumentException("quality must be 0..100");
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));
            var skFormat = format == CompressFormat.Png ? SKEncodedImageFormat.Png : format == CompressFormat.Webp ? SKEncodedImageFormat.Webp : SKEncodedImageFormat.Jpeg;
            using (var image = SKImage.FromBitmap(Pixels))
            using (var data = image.Encode(skFormat, quality))
            {
                if (data == null)
                    return false;
                data.SaveTo(stream);
            }
            return true;
        }

        public Task<bool> CompressAsync(CompressFormat format, int quality, Stream stream) => Task.Run(() => Compress(format, quality, stream));

        /// <summary>
        /// Frees the pixels; the bitmap can no longer be drawn, cropped or compressed.
        /// </summary>
        public void Recycle()
        {
            pixels?.Dispose();
            pixels = null;
            pending = null;
            recycled = true;
        }

        public void Dispose() => Recycle();
    }
}
