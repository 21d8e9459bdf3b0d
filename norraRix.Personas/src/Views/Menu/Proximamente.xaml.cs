/*
 * Content page that builds its XAML layout, applies a shared page setup extension, and blocks the
 * hardware back button.
 */
using norraRix.Personas.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace norraRix.Personas.Views.Menu
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Proximamente : ContentPage
    {
        public Proximamente()
        {
            InitializeComponent();
            // Runs after InitializeComponent, so the XAML-built elements already exist.
            this.SetupUserPage();
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true marks the press as handled, so Xamarin.Forms does not pop this page.
            return true;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }
    }
}
