// Stand-in for CarouselView.FormsPlugin.Abstractions.CarouselViewControl: a view that shows the item
// of ItemsSource at Position through ItemTemplate, with the appearance properties the app's XAML
// sets (kept as given; the stand-in screen draws no arrows or indicators).
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using Xamarin.Forms;

namespace CarouselView.FormsPlugin.Abstractions
{
    /// <summary>
    /// This stub defines only Horizontal, while the plugin's orientation also has Vertical, so a
    /// vertical carousel cannot be set up against this stub.
    /// </summary>
    public enum CarouselViewOrientation { Horizontal }

    public enum HorizontalArrowsPosition { Start }

    public enum HorizontalIndicatorsPosition { Start }

    public enum VerticalArrowsPosition { Start }

    public enum VerticalIndicatorsPosition { Start }

    /// <summary>
    /// This stub defines only Square, while the plugin also offers a Circle shape for its
    /// indicators.
    /// </summary>
    public enum IndicatorsShape { Square }

    public class CarouselViewControl : ContentView
    {
        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(CarouselViewControl), null, propertyChanged: OnItemsSourceChanged);

        public static readonly BindableProperty ItemTemplateProperty =
            BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(CarouselViewControl), null, propertyChanged: (b, o, n) => ((CarouselViewControl)b).ShowPosition());

        public static readonly BindableProperty PositionProperty =
            BindableProperty.Create(nameof(Position), typeof(int), typeof(CarouselViewControl), 0, BindingMode.TwoWay, propertyChanged: (b, o, n) => ((CarouselViewControl)b).ShowPosition());

        public static readonly BindableProperty OrientationProperty = Create<CarouselViewOrientation>(nameof(Orientation), CarouselViewOrientation.Horizontal);
        /// <summary>
        /// This is stored but never read: the stub swaps Content at once on every position change,
        /// whereas the plugin can animate the move between pages.
        /// </summary>
        public static readonly BindableProperty AnimateTransitionProperty = Create(nameof(AnimateTransition), true);
        public static readonly BindableProperty ArrowsBackgroundColorProperty = Create(nameof(ArrowsBackgroundColor), Color.Default);
        public static readonly BindableProperty ArrowsParentMarginProperty = Create(nameof(ArrowsParentMargin), 0);
        public static readonly BindableProperty ArrowsSizeProperty = Create(nameof(ArrowsSize), 0);
        public static readonly BindableProperty ArrowsTintColorProperty = Create(nameof(ArrowsTintColor), Color.Default);
        public static readonly BindableProperty ArrowsTransparencyProperty = Create(nameof(ArrowsTransparency), 1f);
        /// <summary>
        /// This is stored but never read, so the stub never advances Position by itself, unlike the
        /// plugin's autoplay.
        /// </summary>
        public static readonly BindableProperty AutoplayIntervalProperty = Create(nameof(AutoplayInterval), 0);
        public static readonly BindableProperty CurrentPageIndicatorTintColorProperty = Create(nameof(CurrentPageIndicatorTintColor), Color.Default);
        public static readonly BindableProperty HorizontalArrowsPositionProperty = Create(nameof(HorizontalArrowsPosition), Abstractions.HorizontalArrowsPosition.Start);
        public static readonly BindableProperty HorizontalIndicatorsPositionProperty = Create(nameof(HorizontalIndicatorsPosition), Abstractions.HorizontalIndicatorsPosition.Start);
        public static readonly BindableProperty IndicatorsShapeProperty = Create(nameof(IndicatorsShape), Abstractions.IndicatorsShape.Square);
        public static readonly BindableProperty IndicatorsTintColorProperty = Create(nameof(IndicatorsTintColor), Color.Default);
        public static readonly BindableProperty InfiniteScrollingProperty = Create(nameof(InfiniteScrolling), false, (b, o, n) => ((CarouselViewControl)b).ShowPosition());
        public static readonly BindableProperty InterPageSpacingProperty = Create(nameof(InterPageSpacing), 0);
        /// <summary>
        /// This is stored but never read, and the stub has no swipe handling at all. Position
        /// changes only through the property or its two-way binding, not by the user swiping
        /// between pages as in the plugin.
        /// </summary>
        public static readonly BindableProperty IsSwipeEnabledProperty = Create(nameof(IsSwipeEnabled), true);
        public static readonly BindableProperty ShowArrowsProperty = Create(nameof(ShowArrows), false);
        public static readonly BindableProperty ShowIndicatorsProperty = Create(nameof(ShowIndicators), false);
        public static readonly BindableProperty VerticalArrowsPositionProperty = Create(nameof(VerticalArrowsPosition), Abstractions.VerticalArrowsPosition.Start);
        public static readonly BindableProperty VerticalIndicatorsPositionProperty = Create(nameof(VerticalIndicatorsPosition), Abstractions.VerticalIndicatorsPosition.Start);

        private static BindableProperty Create<T>(string name, T defaultValue, BindableProperty.BindingPropertyChangedDelegate changed = null)
            => BindableProperty.Create(name, typeof(T), typeof(CarouselViewControl), defaultValue, propertyChanged: changed);

        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public DataTemplate ItemTemplate { get => (DataTemplate)GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }
        public int Position { get => (int)GetValue(PositionProperty); set => SetValue(PositionProperty, value); }

        public CarouselViewOrientation Orientation { get => (CarouselViewOrientation)GetValue(OrientationProperty); set => SetValue(OrientationProperty, value); }
        public bool AnimateTransition { get => (bool)GetValue(AnimateTransitionProperty); set => SetValue(AnimateTransitionProperty, value); }
        public Color ArrowsBackgroundColor { get => (Color)GetValue(ArrowsBackgroundColorProperty); set => SetValue(ArrowsBackgroundColorProperty, value); }
        public int ArrowsParentMargin { get => (int)GetValue(ArrowsParentMarginProperty); set => SetValue(ArrowsParentMarginProperty, value); }
        public int ArrowsSize { get => (int)GetValue(ArrowsSizeProperty); set => SetValue(ArrowsSizeProperty, value); }
        public Color ArrowsTintColor { get => (Color)GetValue(ArrowsTintColorProperty); set => SetValue(ArrowsTintColorProperty, value); }
        public float ArrowsTransparency { get => (float)GetValue(ArrowsTransparencyProperty); set => SetValue(ArrowsTransparencyProperty, value); }
        public int AutoplayInterval { get => (int)GetValue(AutoplayIntervalProperty); set => SetValue(AutoplayIntervalProperty, value); }
        public Color CurrentPageIndicatorTintColor { get => (Color)GetValue(CurrentPageIndicatorTintColorProperty); set => SetValue(CurrentPageIndicatorTintColorProperty, value); }
        public HorizontalArrowsPosition HorizontalArrowsPosition { get => (HorizontalArrowsPosition)GetValue(HorizontalArrowsPositionProperty); set => SetValue(HorizontalArrowsPositionProperty, value); }
        public HorizontalIndicatorsPosition HorizontalIndicatorsPosition { get => (HorizontalIndicatorsPosition)GetValue(HorizontalIndicatorsPositionProperty); set => SetValue(HorizontalIndicatorsPositionProperty, value); }
        public IndicatorsShape IndicatorsShape { get => (IndicatorsShape)GetValue(IndicatorsShapeProperty); set => SetValue(IndicatorsShapeProperty, value); }
        public Color IndicatorsTintColor { get => (Color)GetValue(IndicatorsTintColorProperty); set => SetValue(IndicatorsTintColorProperty, value); }
        public bool InfiniteScrolling { get => (bool)GetValue(InfiniteScrollingProperty); set => SetValue(InfiniteScrollingProperty, value); }
        public int InterPageSpacing { get => (int)GetValue(InterPageSpacingProperty); set => SetValue(InterPageSpacingProperty, value); }
        public bool IsSwipeEnabled { get => (bool)GetValue(IsSwipeEnabledProperty); set => SetValue(IsSwipeEnabledProperty, value); }
        public bool ShowArrows { get => (bool)GetValue(ShowArrowsProperty); set => SetValue(ShowArrowsProperty, value); }
        public bool ShowIndicators { get => (bool)GetValue(ShowIndicatorsProperty); set => SetValue(ShowIndicatorsProperty, value); }
        public VerticalArrowsPosition VerticalArrowsPosition { get => (VerticalArrowsPosition)GetValue(VerticalArrowsPositionProperty); set => SetValue(VerticalArrowsPositionProperty, value); }
        public VerticalIndicatorsPosition VerticalIndicatorsPosition { get => (VerticalIndicatorsPosition)GetValue(VerticalIndicatorsPositionProperty); set => SetValue(VerticalIndicatorsPositionProperty, value); }

        private static void OnItemsSourceChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var carousel = (CarouselViewControl)bindable;
            if (oldValue is INotifyCollectionChanged oldItems)
                oldItems.CollectionChanged -= carousel.OnItemsChanged;
            if (newValue is INotifyCollectionChanged newItems)
                newItems.CollectionChanged += carousel.OnItemsChanged;
            carousel.ShowPosition();
        }

        private void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e) => ShowPosition();

        /// <summary>
        /// Shows the item at Position made from ItemTemplate (the item itself as binding context).
        /// A position past the ends wraps round with InfiniteScrolling and is held at the ends
        /// without it.
        /// </summary>
        private void ShowPosition()
        {
            var items = ItemsSource?.Cast<object>().ToList();
            if (items == null || items.Count == 0 || ItemTemplate == null)
            {
                Content = null;
                return;
            }

            int position = Position;
            int shown = InfiniteScrolling ? ((position % items.Count) + items.Count) % items.Count : System.Math.Max(0, System.Math.Min(position, items.Count - 1));
            if (shown != position)
            {
                Position = shown;
                return;
            }

            var view = (View)ItemTemplate.CreateContent();
            view.BindingContext = items[shown];
            Content = view;
        }
    }
}
