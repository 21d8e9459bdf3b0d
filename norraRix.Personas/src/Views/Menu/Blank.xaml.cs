/*
 * Page with no data of its own that runs the same user-page setup and blocks back navigation.
 */
using norraRix.Personas.Extensions;
using Xamarin.Forms;

namespace norraRix.Personas.Views.Menu
{
    public partial class Blank : ContentPage
    {
        public Blank()
        {
            InitializeComponent();
            this.SetupUserPage();
        }

        protected override bool OnBackButtonPressed()
        {
            // True consumes the back press, so the page stays shown.
            return true;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }
    }
}
