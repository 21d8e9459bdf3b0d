/*
 * Shows a home carousel that first holds one local image, then after a five-second pause reloads
 * it with news images taken from the main HomePage. A pull-to-refresh runs that fetch again.
 * LoadImages builds a new list on each call and replaces the carousel's source, so earlier items
 * are dropped.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using norraRix.Personas.Extensions;
using norraRix.Personas.Helpers;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace norraRix.Personas.Views.Menu
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Inicio : ContentPage
    {
        public Inicio()
        {
            InitializeComponent();
            this.SetupUserPage();
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true consumes the back press, so the hardware back button does nothing on
            // this page.
            return true;
        }
        
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            await Spinner.SpinnerRender(InicioCarouselRefreshView);
            await LoadImages(true,false);
            MainCarouselView.IsVisible = true;
            await Spinner.SpinnerRender(InicioCarouselRefreshView, false);
            // The first load uses only the local image, so the carousel can appear quickly; news
            // images replace it after this wait.
            await Task.Delay(5000);
            await LoadImages(false, false);
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }
        
        private async Task LoadImages(bool onlyInitial, bool forzar) 
        {
            var nItems = new List<ImageSource>();
            var nHome = ImageSource.FromFile("iHome");
            nItems.Add(nHome);

            if (!onlyInitial)
            { 
                try 
                { 
                    // Any failure is caught and logged, and the carousel then keeps just the home
                    // image; if MainPage is not a HomePage, the null from `as` throws here.
                    var newsImages = await ((App.GetApp().MainPage as HomePage)).GetNovedades(forzar);
                    if (newsImages != null && newsImages.Count > 0)
                    {
                        nItems.AddRange(newsImages);
                    }
                }
                catch (System.Exception e)
                {
                    LogHelper.WriteLog("InicioCarousel.LoadImages: '" + e.Message + "'");
                }
            }
            MainCarouselView.ItemsSource = nItems;
        }
        
        async void RefreshView_Refreshing(object sender, System.EventArgs e)
        {
            await Spinner.SpinnerRender(InicioCarouselRefreshView);
            // Clears the built-in refresh indicator, so only the spinner shows while loading.
            InicioCarouselRefreshView.IsRefreshing = false;
            // Passes true for forzar, unlike the timed reload in OnAppearing, which passes false.
            await LoadImages(false,true);
            InicioCarouselRefreshView.IsRefreshing = false;
            await Spinner.SpinnerRender(InicioCarouselRefreshView, false);
        }
    }
}
