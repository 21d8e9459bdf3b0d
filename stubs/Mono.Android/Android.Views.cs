// Stand-in for Android.Views (View, ViewGroup, TextureView and the enums the head uses) and
// Android.Widget (RelativeLayout, TextView, ImageView, ProgressBar). Views keep their state and
// lay out plainly: a child as wide or high as its layout parameters ask (match parent, wrap
// content as measured, or pixels), at the parent's top left, or its bottom for AlignParentBottom.
// Nothing is drawn but a TextureView's bitmap, which the camera fills.
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using SkiaSharp;
using System;
using System.Collections.Generic;

namespace Android.Views
{
    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }

    [Flags]
    public enum GravityFlags { NoGravity = 0, Left = 3, Top = 48, Right = 5, Bottom = 80, CenterHorizontal = 1, CenterVertical = 16, Center = 17, FillHorizontal = 7, FillVertical = 112, Fill = 119, Start = 8388611, End = 8388613 }

    public enum TextAlignment { Inherit = 0, Gravity = 1, TextStart = 2, TextEnd = 3, Center = 4, ViewStart = 5, ViewEnd = 6 }

    public enum MeasureSpecMode { Unspecified = 0, Exactly = 1073741824, AtMost = -2147483648 }

    public enum Keycode { Unknown = 0, Back = 4, Enter = 66, Menu = 82 }

    public enum KeyEventActions { Down = 0, Up = 1 }

    public class KeyEvent
    {
        public KeyEvent(KeyEventActions action, Keycode code)
        {
            Action = action;
            KeyCode = code;
        }

        public KeyEventActions Action { get; }

        public Keycode KeyCode { get; }
    }

    public class View : IDisposable
    {
        private const int ModeMask = unchecked((int)0xC0000000);

        public View(Context context)
        {
            Context = context;
        }

        public Context Context { get; }

        public Resources Resources => Context.Resources;

        public ViewGroup Parent { get; internal set; }

        public ViewGroup.LayoutParams LayoutParameters { get; set; }

        public int Left { get; set; }

        public int Top { get; set; }

        public int Right { get; set; }

        public int Bottom { get; set; }

        public int Width => Right - Left;

        public int Height => Bottom - Top;

        public int MeasuredWidth { get; private set; }

        public int MeasuredHeight { get; private set; }

        public ViewStates Visibility { get; set; }

        public bool Focusable { get; set; }

        public float Rotation { get; set; }

        public TextAlignment TextAlignment { get; set; }

        public PorterDuff.Mode BackgroundTintMode { get; set; }

        public Color? BackgroundColor { get; private set; }

        /// <summary>
        /// Id of the drawable set as background (a Resource.Drawable constant); 0 when none.
        /// </summary>
        public int BackgroundResource { get; private set; }

        public int PaddingLeft { get; private set; }

        public int PaddingTop { get; private set; }

        public int PaddingRight { get; private set; }

        public int PaddingBottom { get; private set; }

        public int MinimumHeight { get; private set; }

        public GravityFlags ForegroundGravity { get; private set; }

        public void SetBackgroundColor(Color color) => BackgroundColor = color;

        public void SetBackgroundResource(int resid) => BackgroundResource = resid;

        public void SetPadding(int left, int top, int right, int bottom)
        {
            PaddingLeft = left;
            PaddingTop = top;
            PaddingRight = right;
            PaddingBottom = bottom;
        }

        public void SetMinimumHeight(int minHeight) => MinimumHeight = minHeight;

        public void SetForegroundGravity(GravityFlags gravity) => ForegroundGravity = gravity;

        public void Measure(int widthMeasureSpec, int heightMeasureSpec) => OnMeasure(widthMeasureSpec, heightMeasureSpec);

        /// <summary>
        /// Takes the size offered: all of it when exact, else the wanted size within the limit.
        /// </summary>
        protected virtual void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            SetMeasuredDimension(Resolve(SuggestedWidth, widthMeasureSpec), Resolve(Math.Max(SuggestedHeight, MinimumHeight), heightMeasureSpec));
        }

        internal virtual int SuggestedWidth => 0;

        internal virtual int SuggestedHeight => 0;

        protected void SetMeasuredDimension(int measuredWidth, int measuredHeight)
        {
            MeasuredWidth = measuredWidth;
            MeasuredHeight = measuredHeight;
        }

        private static int Resolve(int wanted, int spec)
        {
            int size = MeasureSpec.GetSize(spec);
            switch (MeasureSpec.GetMode(spec))
            {
                case MeasureSpecMode.Exactly: return size;
                // Under AtMost this gives the smaller of the wanted size and the limit. Android's
                // default View.onMeasure gives the whole limit, as it does for Exactly.
                case MeasureSpecMode.AtMost: return Math.Min(wanted, size);
                default: return wanted;
            }
        }

        public void Layout(int l, int t, int r, int b)
        {
            bool changed = l != Left || t != Top || r != Right || b != Bottom;
            Left = l;
            Top = t;
            Right = r;
            Bottom = b;
            OnLayout(changed, l, t, r, b);
        }

        protected virtual void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
        }

        public virtual bool OnKeyDown(Keycode keyCode, KeyEvent e) => false;

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        public static class MeasureSpec
        {
            public static int MakeMeasureSpec(int size, MeasureSpecMode mode) => (size & ~ModeMask) | ((int)mode & ModeMask);

            public static int GetSize(int measureSpec) => measureSpec & ~ModeMask;

            public static MeasureSpecMode GetMode(int measureSpec) => (MeasureSpecMode)(measureSpec & ModeMask);
        }
    }

    public class ViewGroup : View
    {
        private readonly List<View> children = new List<View>();

        public ViewGroup(Context context) : base(context)
        {
        }

        public int ChildCount => children.Count;

        public View GetChildAt(int index) => index >= 0 && index < children.Count ? children[index] : null;

        public void AddView(View child)
        {
            if (child.Parent != null)
                throw new InvalidOperationException("The specified child already has a parent.");
            child.Parent = this;
            children.Add(child);
        }

        public void RemoveView(View view)
        {
            if (children.Remove(view))
                view.Parent = null;
        }

        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            base.OnMeasure(widthMeasureSpec, heightMeasureSpec);
            foreach (var child in children)
                child.Measure(ChildSpec(child.LayoutParameters?.Width ?? LayoutParams.WrapContent, MeasuredWidth), ChildSpec(child.LayoutParameters?.Height ?? LayoutParams.WrapContent, MeasuredHeight));
        }

        private static int ChildSpec(int wanted, int available)
        {
            if (wanted == LayoutParams.MatchParent)
                return MeasureSpec.MakeMeasureSpec(available, MeasureSpecMode.Exactly);
            if (wanted == LayoutParams.WrapContent)
                return MeasureSpec.MakeMeasureSpec(available, MeasureSpecMode.AtMost);
            return MeasureSpec.MakeMeasureSpec(wanted, MeasureSpecMode.Exactly);
        }

        /// <summary>
        /// Places each shown child at the top left, at its measured size, or at the bottom when
        /// its parameters ask for it.
        /// </summary>
        protected override void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
            foreach (var child in children)
            {
                if (child.Visibility == ViewStates.Gone)
                    continue;
                int w = child.MeasuredWidth, h = child.MeasuredHeight;
                // Of the rules, only AlignParentBottom is applied. Android's RelativeLayout also
                // applies the others, such as Below, RightOf or CenterInParent.
                int y = child.LayoutParameters is Android.Widget.RelativeLayout.LayoutParams rl && rl.Rules.Contains(Android.Widget.LayoutRules.AlignParentBottom) ? bottom - top - h : 0;
                child.Layout(0, y, w, y + h);
            }
        }

        public class LayoutParams
        {
            public const int MatchParent = -1;
            public const int FillParent = -1;
            public const int WrapContent = -2;

            public LayoutParams(int width, int height)
            {
                Width = width;
                Height = height;
            }

            public int Width { get; set; }

            public int Height { get; set; }
        }
    }

    /// <summary>
    /// Shows a content stream (here, the camera preview). When it is attached to the window its
    /// surface becomes available and its listener is told; when detached, destroyed.
    /// </summary>
    public class TextureView : View
    {
        public TextureView(Context context) : base(context)
        {
        }

        public ISurfaceTextureListener SurfaceTextureListener { get; set; }

        public SurfaceTexture SurfaceTexture { get; private set; }

        public bool IsAvailable => SurfaceTexture != null;

        /// <summary>
        /// What the view shows, at its size; null while its surface is not available. The frame is
        /// read when the bitmap's pixels are first used (asking its size reads nothing), and reading
        /// moves the camera on (see Android.Hardware.Camera).
        /// </summary>
        public Bitmap Bitmap
        {
            get
            {
                if (SurfaceTexture == null || Width <= 0 || Height <= 0)
                    return null;
                var camera = SurfaceTexture.Producer;
                int width = Width, height = Height;
                return new Bitmap(width, height, () =>
                {
                    if (camera != null)
                        return camera.ReadFrame(width, height);
                    var black = new SKBitmap(width, height, SKColorType.Rgba8888, SKAlphaType.Premul);
                    black.Erase(SKColors.Black);
                    return black;
                });
            }
        }

        /// <summary>
        /// Image file the camera shows in this view now; null when no camera draws into it.
        /// </summary>
        internal string PreviewFile => SurfaceTexture?.Producer?.CurrentFrameFile;

        internal void AttachSurface()
        {
            if (SurfaceTexture != null)
                return;
            SurfaceTexture = new SurfaceTexture();
            SurfaceTextureListener?.OnSurfaceTextureAvailable(SurfaceTexture, Width, Height);
        }

        internal void DetachSurface()
        {
            var surface = SurfaceTexture;
            if (surface == null)
                return;
            SurfaceTextureListener?.OnSurfaceTextureDestroyed(surface);
            SurfaceTexture = null;
        }

        public interface ISurfaceTextureListener
        {
            void OnSurfaceTextureAvailable(SurfaceTexture surface, int width, int height);

            bool OnSurfaceTextureDestroyed(SurfaceTexture surface);

            void OnSurfaceTextureSizeChanged(SurfaceTexture surface, int width, int height);

            void OnSurfaceTextureUpdated(SurfaceTexture surface);
        }
    }
}

namespace Android.Widget
{
    using Android.Views;

    public enum LayoutRules { LeftOf = 0, RightOf = 1, Above = 2, Below = 3, AlignParentLeft = 9, AlignParentTop = 10, AlignParentRight = 11, AlignParentBottom = 12, CenterInParent = 13, CenterHorizontal = 14, CenterVertical = 15 }

    public class RelativeLayout : ViewGroup
    {
        public RelativeLayout(Context context) : base(context)
        {
        }

        public new class LayoutParams : ViewGroup.LayoutParams
        {
            public LayoutParams(int w, int h) : base(w, h)
            {
            }

            internal List<LayoutRules> Rules { get; } = new List<LayoutRules>();

            public void AddRule(LayoutRules verb) => Rules.Add(verb);
        }
    }

    public class TextView : View
    {
        public TextView(Context context) : base(context)
        {
        }

        public string Text { get; set; }

        /// <summary>
        /// Text size in scaled pixels.
        /// </summary>
        public float TextSize { get; set; } = 14f;

        public GravityFlags Gravity { get; set; }

        public Color TextColor { get; private set; } = Color.Black;

        public bool AllCaps { get; private set; }

        public bool CursorVisible { get; private set; } = true;

        public int FixedHeight { get; private set; } = -1;

        public void SetTextColor(Color color) => TextColor = color;

        public void SetAllCaps(bool allCaps) => AllCaps = allCaps;

        public void SetCursorVisible(bool visible) => CursorVisible = visible;

        public void SetHeight(int pixels) => FixedHeight = pixels;

        /// <summary>
        /// Does nothing in this stub. Android draws the shadow behind the text.
        /// </summary>
        public void SetShadowLayer(float radius, float dx, float dy, Color color)
        {
        }

        internal override int SuggestedWidth => (int)((Text?.Length ?? 0) * TextSize * Resources.DisplayMetrics.Density * 0.55f) + PaddingLeft + PaddingRight;

        internal override int SuggestedHeight => FixedHeight >= 0 ? FixedHeight : (int)(TextSize * Resources.DisplayMetrics.Density * 1.2f) + PaddingTop + PaddingBottom;
    }

    public class ImageView : View
    {
        public enum ScaleType { Matrix, FitXy, FitStart, FitCenter, FitEnd, Center, CenterCrop, CenterInside }

        public ImageView(Context context) : base(context)
        {
        }

        public int MaxHeight { get; private set; } = int.MaxValue;

        public ScaleType ImageScaleType { get; private set; } = ScaleType.FitCenter;

        public void SetMaxHeight(int maxHeight) => MaxHeight = maxHeight;

        public void SetScaleType(ScaleType scaleType) => ImageScaleType = scaleType;

        internal override int SuggestedHeight => Math.Min(MinimumHeight, MaxHeight);
    }

    public class ProgressBar : View
    {
        public ProgressBar(Context context) : base(context)
        {
        }

        public bool Indeterminate { get; set; }

        public Android.Content.Res.ColorStateList IndeterminateTintList { get; set; }

        public PorterDuff.Mode IndeterminateTintMode { get; set; }

        public int MaxHeight { get; set; }

        public int MinHeight { get; set; }
    }
}
