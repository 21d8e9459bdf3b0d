/*
 * Builds a detail page in code, with two views stacked under a loading spinner: a form-like grid
 * and a full-screen web view. The spinner starts visible and running, and both grids start hidden,
 * so only the spinner shows until visibility is changed elsewhere in the class. The form grid has
 * a coloured header strip, a title row with a small round status frame, a date label, five
 * bold-title/text rows that start hidden, a horizontal attachment list and a back link. The web
 * grid has back and refresh links. Small factory helpers give labels, rows and tappable nav items
 * one shared style.
 */
using norraRix.Personas.Models;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace norraRix.Personas.Views.Components
{
    public partial class LicenciaAlert : ContentPage
    {
        private static readonly Color MainColor = Color.FromRgb(58, 58, 91);

        private ActivityIndicator Spinner;
        private Grid controlGrid;
        private StackLayout StkMin;
        private StackLayout Stck_TT;
        private Label MsgLabel_TT_TT;
        private Label MsgLabel_TT_TX;
        /// <summary>
        /// A 20 by 20 frame in a 40-wide column. CornerRadius 360 on Android and 10 (half the side)
        /// on iOS both round it into a circle.
        /// </summary>
        private Frame MsgImg_Estado;
        private Label MsgLabel_FDFH;
        private StackLayout Stck_SOL;
        private Label MsgLabel_SOL_TT;
        private Label MsgLabel_SOL_TX;
        private StackLayout Stck_OBS;
        private Label MsgLabel_OBS_TT;
        private Label MsgLabel_OBS_TX;
        private StackLayout Stck_RES_FECHA;
        private Label MsgLabel_RES_FECHA_TT;
        private Label MsgLabel_RES_FECHA_TX;
        private StackLayout Stck_RES_USER;
        private Label MsgLabel_RES_USER_TT;
        private Label MsgLabel_RES_USER_TX;
        private StackLayout Stck_RES_OBS;
        private Label MsgLabel_RES_OBS_TT;
        private Label MsgLabel_RES_OBS_TX;
        /// <summary>
        /// A one-row horizontal list, 70 high, that snaps each item to the centre and shows the "No
        /// tenés adjuntos" label when it has no items.
        /// </summary>
        private CollectionView RptTemplate;
        private Label MsgLabel_Volver;
        private Grid MaxView;
        private WebView MNav;
        private Label MsgLabel_Volver2;
        private Label MsgLabel_Refrescar;
        private Image MsgLabel_RefrescarImg;

        /// <summary>
        /// This must run before any of the fields above are read, since they stay null until here.
        /// On platforms other than Android and iOS, the footer row keeps the default star height
        /// and no margin is set, so the footer and the content split the remaining space equally.
        /// </summary>
        private void InitializeComponent()
        {
            Title = "norraRix";
            BackgroundColor = MainColor;

            var mainLayout = new StackLayout
            {
                Padding = new Thickness(0, 0, 0, 0),
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.Transparent
            };

            Spinner = new ActivityIndicator
            {
                IsRunning = true,
                Color = MainColor,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                BackgroundColor = Color.Transparent,
                IsEnabled = true,
                IsVisible = true
            };
            mainLayout.Children.Add(Spinner);

            controlGrid = new Grid
            {
                IsVisible = false,
                RowSpacing = 0,
                ColumnSpacing = 0,
                BackgroundColor = Color.Transparent,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            var footerRow = new RowDefinition();
            if (Device.RuntimePlatform == Device.Android)
                footerRow.Height = 40;
            else if (Device.RuntimePlatform == Device.iOS)
                footerRow.Height = 80;
            controlGrid.RowDefinitions.Add(new RowDefinition { Height = 30 });
            controlGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            controlGrid.RowDefinitions.Add(footerRow);
            controlGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            var headerFrame = new Frame
            {
                BorderColor = MainColor,
                CornerRadius = 0,
                Padding = 0,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = MainColor
            };
            controlGrid.Children.Add(headerFrame, 0, 0);

            StkMin = new StackLayout
            {
                Padding = new Thickness(0, 15, 0, 0),
                Margin = new Thickness(15, 5, 15, 5),
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.Transparent,
                Orientation = StackOrientation.Vertical
            };

            var titleGrid = new Grid
            {
                Margin = new Thickness(0, 0, 0, 5),
                RowSpacing = 0,
                ColumnSpacing = 0,
                BackgroundColor = Color.Transparent,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Start
            };
            titleGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = 40 });

            Stck_TT = new StackLayout
            {
                Padding = new Thickness(0, 0, 0, 0),
                Margin = new Thickness(0, 0, 0, 0),
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.Transparent,
                Orientation = StackOrientation.Horizontal
            };
            MsgLabel_TT_TT = CreateInfoLabel(FontAttributes.Bold, NamedSize.Medium);
            MsgLabel_TT_TX = CreateInfoLabel(FontAttributes.None, NamedSize.Medium);
            Stck_TT.Children.Add(MsgLabel_TT_TT);
            Stck_TT.Children.Add(MsgLabel_TT_TX);
            titleGrid.Children.Add(Stck_TT, 0, 0);

            MsgImg_Estado = new Frame
            {
                HasShadow = false,
                HeightRequest = 20,
                WidthRequest = 20,
                MinimumHeightRequest = 20,
                MinimumWidthRequest = 20,
                BackgroundColor = Color.Transparent,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Margin = 0,
                Padding = 0,
                IsClippedToBounds = true
            };
            if (Device.RuntimePlatform == Device.Android)
                MsgImg_Estado.CornerRadius = 360;
            else if (Device.RuntimePlatform == Device.iOS)
                MsgImg_Estado.CornerRadius = 10;
            titleGrid.Children.Add(MsgImg_Estado, 1, 0);
            StkMin.Children.Add(titleGrid);

            MsgLabel_FDFH = new Label
            {
                Margin = new Thickness(0, 2, 0, 30),
                Text = "",
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                FontAttributes = FontAttributes.None,
                TextColor = Color.Black,
                BackgroundColor = Color.Transparent,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Start
            };
            StkMin.Children.Add(MsgLabel_FDFH);

            MsgLabel_SOL_TT = CreateInfoLabel(FontAttributes.Bold, NamedSize.Small);
            MsgLabel_SOL_TX = CreateInfoLabel(FontAttributes.None, NamedSize.Small);
            Stck_SOL = CreateInfoRow(2, MsgLabel_SOL_TT, MsgLabel_SOL_TX);
            StkMin.Children.Add(Stck_SOL);

            MsgLabel_OBS_TT = CreateInfoLabel(FontAttributes.Bold, NamedSize.Small);
            MsgLabel_OBS_TX = CreateInfoLabel(FontAttributes.None, NamedSize.Small);
            Stck_OBS = CreateInfoRow(2, MsgLabel_OBS_TT, MsgLabel_OBS_TX);
            StkMin.Children.Add(Stck_OBS);

            MsgLabel_RES_FECHA_TT = CreateInfoLabel(FontAttributes.Bold, NamedSize.Small);
            MsgLabel_RES_FECHA_TX = CreateInfoLabel(FontAttributes.None, NamedSize.Small);
            Stck_RES_FECHA = CreateInfoRow(20, MsgLabel_RES_FECHA_TT, MsgLabel_RES_FECHA_TX);
            StkMin.Children.Add(Stck_RES_FECHA);

            MsgLabel_RES_USER_TT = CreateInfoLabel(FontAttributes.Bold, NamedSize.Small);
            MsgLabel_RES_USER_TX = CreateInfoLabel(FontAttributes.None, NamedSize.Small);
            Stck_RES_USER = CreateInfoRow(2, MsgLabel_RES_USER_TT, MsgLabel_RES_USER_TX);
            StkMin.Children.Add(Stck_RES_USER);

            MsgLabel_RES_OBS_TT = CreateInfoLabel(FontAttributes.Bold, NamedSize.Small);
            MsgLabel_RES_OBS_TX = CreateInfoLabel(FontAttributes.None, NamedSize.Small);
            Stck_RES_OBS = CreateInfoRow(2, MsgLabel_RES_OBS_TT, MsgLabel_RES_OBS_TX);
            StkMin.Children.Add(Stck_RES_OBS);

            RptTemplate = new CollectionView
            {
                BackgroundColor = Color.Transparent,
                SelectionMode = SelectionMode.Single,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start,
                VerticalScrollBarVisibility = ScrollBarVisibility.Default,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
                Margin = new Thickness(0, 15, 0, 5),
                HeightRequest = 70,
                MinimumHeightRequest = 70,
                EmptyView = new Label
                {
                    Text = "No tenés adjuntos",
                    TextColor = Color.Black,
                    BackgroundColor = Color.Transparent,
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                    VerticalOptions = LayoutOptions.CenterAndExpand
                },
                ItemsLayout = new GridItemsLayout(ItemsLayoutOrientation.Horizontal)
                {
                    Span = 1,
                    SnapPointsAlignment = SnapPointsAlignment.Center,
                    SnapPointsType = SnapPointsType.Mandatory,
                    VerticalItemSpacing = 10,
                    HorizontalItemSpacing = 10
                },
                ItemTemplate = CrearPlantillaRpt()
            };
            RptTemplate.SelectionChanged += RptTemplate_ItemTapped;
            StkMin.Children.Add(RptTemplate);
            controlGrid.Children.Add(StkMin, 0, 1);

            var footer = new StackLayout
            {
                Padding = new Thickness(0, 0, 0, 0),
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.Transparent,
                Orientation = StackOrientation.Horizontal
            };
            if (Device.RuntimePlatform == Device.Android)
                footer.Margin = new Thickness(25, 5, 25, 5);
            else if (Device.RuntimePlatform == Device.iOS)
                footer.Margin = new Thickness(25, 5, 25, 45);
            footer.Children.Add(CreateNavImage("Images/volver.png", LayoutOptions.Start, CloseButton_Clicked));
            MsgLabel_Volver = CreateNavLabel("Volver", LayoutOptions.StartAndExpand, TextAlignment.Start, CloseButton_Clicked);
            footer.Children.Add(MsgLabel_Volver);
            controlGrid.Children.Add(footer, 0, 2);
            mainLayout.Children.Add(controlGrid);

            MaxView = new Grid
            {
                IsVisible = false,
                RowSpacing = 0,
                ColumnSpacing = 0,
                BackgroundColor = Color.Transparent,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            MaxView.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            MaxView.RowDefinitions.Add(new RowDefinition { Height = 40 });
            MaxView.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            MNav = new WebView
            {
                Margin = new Thickness(0, 0, 0, 0),
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.Transparent,
                Source = new UrlWebViewSource { Url = "about:blank" }
            };
            MaxView.Children.Add(MNav, 0, 0);

            var navFooter = new StackLayout
            {
                Padding = new Thickness(0, 0, 0, 0),
                Margin = new Thickness(25, 5, 25, 5),
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = 25,
                MinimumHeightRequest = 25,
                BackgroundColor = Color.Transparent,
                Orientation = StackOrientation.Horizontal
            };
            navFooter.Children.Add(CreateNavImage("Images/volver.png", LayoutOptions.Start, uTapGestureRecognizer_Tapped));
            MsgLabel_Volver2 = CreateNavLabel("Volver", LayoutOptions.Start, TextAlignment.Start, uTapGestureRecognizer_Tapped);
            navFooter.Children.Add(MsgLabel_Volver2);
            MsgLabel_Refrescar = CreateNavLabel("Refrescar", LayoutOptions.EndAndExpand, TextAlignment.End, TapGestureRecognizer_Tapped_1);
            navFooter.Children.Add(MsgLabel_Refrescar);
            MsgLabel_RefrescarImg = CreateNavImage("Images/actualizar.png", LayoutOptions.End, TapGestureRecognizer_Tapped_1);
            navFooter.Children.Add(MsgLabel_RefrescarImg);
            MaxView.Children.Add(navFooter, 0, 1);
            mainLayout.Children.Add(MaxView);

            Content = new Frame
            {
                BackgroundColor = Color.White,
                CornerRadius = 0,
                BorderColor = Color.Transparent,
                Padding = 0,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Content = mainLayout
            };
        }

        private static Label CreateInfoLabel(FontAttributes attributes, NamedSize size)
        {
            return new Label
            {
                Margin = new Thickness(0, 0, 0, 0),
                Padding = new Thickness(0, 0, 0, 0),
                FontAttributes = attributes,
                Text = "",
                TextColor = Color.Black,
                BackgroundColor = Color.Transparent,
                FontSize = Device.GetNamedSize(size, typeof(Label)),
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Start,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Start
            };
        }

        /// <summary>
        /// Each row starts hidden, with the bold title label placed to the left of its text. The
        /// top margin is 2, except 20 before the resolution-date group.
        /// </summary>
        private static StackLayout CreateInfoRow(double topMargin, Label title, Label text)
        {
            var row = new StackLayout
            {
                Padding = new Thickness(0, 0, 0, 0),
                Margin = new Thickness(0, topMargin, 0, 0),
                IsVisible = false,
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.Transparent,
                Orientation = StackOrientation.Horizontal
            };
            row.Children.Add(title);
            row.Children.Add(text);
            return row;
        }

        private static Image CreateNavImage(string source, LayoutOptions horizontalOptions, System.EventHandler tapped)
        {
            var image = new Image
            {
                Source = source,
                Aspect = Aspect.AspectFit,
                Margin = new Thickness(0, 0, 0, 0),
                HeightRequest = 25,
                WidthRequest = 25,
                MinimumHeightRequest = 25,
                MinimumWidthRequest = 25,
                BackgroundColor = Color.Transparent,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = horizontalOptions
            };
            AddTap(image, tapped);
            return image;
        }

        private static Label CreateNavLabel(string text, LayoutOptions horizontalOptions, TextAlignment textAlignment, System.EventHandler tapped)
        {
            var label = new Label
            {
                Text = text,
                Margin = new Thickness(5, 0, 5, 0),
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = horizontalOptions,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                FontAttributes = FontAttributes.None,
                TextColor = MainColor,
                BackgroundColor = Color.Transparent,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = textAlignment
            };
            AddTap(label, tapped);
            return label;
        }

        /// <summary>
        /// Each call adds its own single-tap recognizer, so an icon and its label both fire the
        /// same handler.
        /// </summary>
        private static void AddTap(View view, System.EventHandler tapped)
        {
            var tap = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
            tap.Tapped += tapped;
            view.GestureRecognizers.Add(tap);
        }
    }
}
