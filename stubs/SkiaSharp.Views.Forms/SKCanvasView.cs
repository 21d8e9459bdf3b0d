// Stand-in for SkiaSharp.Views.Forms.SKCanvasView: a Xamarin.Forms view that paints through a real
// SKSurface of its size and takes the touches the device sends (StandIn.DeviceState.SendTouch).
using StandIn;
using System;
using Xamarin.Forms;

namespace SkiaSharp.Views.Forms
{
    public class SKCanvasView : View
    {
        public static readonly BindableProperty EnableTouchEventsProperty =
            BindableProperty.Create(nameof(EnableTouchEvents), typeof(bool), typeof(SKCanvasView), false);

        private SKSurface surface;
        private SKImageInfo surfaceInfo;

        public SKCanvasView()
        {
            DeviceState.RegisterCanvas(this, OnDeviceTouch);
        }

        public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;

        public event EventHandler<SKTouchEventArgs> Touch;

        public bool EnableTouchEvents
        {
            get => (bool)GetValue(EnableTouchEventsProperty);
            set => SetValue(EnableTouchEventsProperty, value);
        }

        /// <summary>
        /// Size of the drawing surface in pixels: the laid-out size of the view, else its size
        /// request, else the device screen.
        /// </summary>
        public SKSize CanvasSize
        {
            get
            {
                double width = Width > 0 ? Width : WidthRequest > 0 ? WidthRequest : DeviceState.ScreenWidth;
                double height = Height > 0 ? Height : HeightRequest > 0 ? HeightRequest : DeviceState.ScreenHeight;
                return new SKSize((float)Math.Round(width), (float)Math.Round(height));
            }
        }

        /// <summary>
        /// Repaints: raises PaintSurface with the surface, made anew when the size changed.
        /// </summary>
        public void InvalidateSurface()
        {
            // Paints at once on the calling thread, unlike SkiaSharp, where InvalidateSurface only
            // asks the native view to redraw later.
            var size = CanvasSize;
            var info = new SKImageInfo((int)size.Width, (int)size.Height, SKImageInfo.PlatformColorType, SKAlphaType.Premul);
            if (surface == null || surfaceInfo.Width != info.Width || surfaceInfo.Height != info.Height)
            {
                surface?.Dispose();
                surface = SKSurface.Create(info);
                surfaceInfo = info;
            }
            PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(surface));
            surface.Canvas.Flush();
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            if (width > 0 && height > 0)
                InvalidateSurface();
        }

        private bool OnDeviceTouch(long id, DeviceState.TouchAction action, float x, float y, bool inContact)
        {
            if (!EnableTouchEvents)
                return false;
            var args = new SKTouchEventArgs(id, (SKTouchAction)Enum.Parse(typeof(SKTouchAction), action.ToString()), new SKPoint(x, y), inContact);
            Touch?.Invoke(this, args);
            return args.Handled;
        }
    }

    public class SKPaintSurfaceEventArgs : EventArgs
    {
        /// <summary>
        /// Carries only the surface; SkiaSharp's SKPaintSurfaceEventArgs also gives the
        /// SKImageInfo.
        /// </summary>
        public SKPaintSurfaceEventArgs(SKSurface surface)
        {
            Surface = surface;
        }

        public SKSurface Surface { get; }
    }

    /// <summary>
    /// Only three actions here; SkiaSharp's SKTouchAction also has Entered, Cancelled, Exited and
    /// WheelChanged.
    /// </summary>
    public enum SKTouchAction
    {
        Pressed,
        Moved,
        Released
    }

    public class SKTouchEventArgs : EventArgs
    {
        public SKTouchEventArgs(long id, SKTouchAction type, SKPoint location, bool inContact)
        {
            Id = id;
            ActionType = type;
            Location = location;
            InContact = inContact;
        }

        public long Id { get; }

        public SKTouchAction ActionType { get; }

        public SKPoint Location { get; }

        public bool InContact { get; }

        public bool Handled { get; set; }
    }
}
