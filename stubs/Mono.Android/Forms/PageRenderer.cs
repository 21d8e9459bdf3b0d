// Stand-in for the renderer side of Xamarin.Forms.Platform.Android: ExportRendererAttribute,
// ElementChangedEventArgs, PageRenderer (an Android view group that stands for a Forms page) and
// ColorExtensions.ToAndroid. The headless Platform makes a page's exported renderer when the page
// is shown, lays it out at the screen size and attaches it, and disposes of it when hidden.
using Android.Content;
using Android.Views;
using System;

namespace Xamarin.Forms
{
    /// <summary>
    /// [assembly: ExportRenderer(typeof(View), typeof(Renderer))]: Forms.Init registers it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target)
        {
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }

        public TElement NewElement { get; }
    }

    public class PageRenderer : ViewGroup, IRegisterable
    {
        public PageRenderer(Context context) : base(context)
        {
        }

        public Page Element { get; private set; }

        public event EventHandler<ElementChangedEventArgs<Page>> ElementChanged;

        public void SetElement(Page element)
        {
            var old = Element;
            Element = element;
            OnElementChanged(new ElementChangedEventArgs<Page>(old, element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<Page> e)
        {
            ElementChanged?.Invoke(this, e);
        }
    }

    public static class ColorExtensions
    {
        public static global::Android.Graphics.Color ToAndroid(this Color self)
        {
            if (self.IsDefault)
                return global::Android.Graphics.Color.Transparent;
            return new global::Android.Graphics.Color((int)Math.Round(self.R * 255), (int)Math.Round(self.G * 255), (int)Math.Round(self.B * 255), (int)Math.Round(self.A * 255));
        }
    }
}
