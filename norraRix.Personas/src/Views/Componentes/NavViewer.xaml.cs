/*
 * Shows the web address passed to the constructor in the page's Nav element, assigning it only
 * once the page appears.
 */
using Xamarin.Forms;

namespace norraRix.Personas.Views.Componentes
{
    public partial class NavViewer : ContentPage
    {
        private string _URL = "about:blank";
        
        public NavViewer(string URL)
        {
            InitializeComponent();
            // The address is stored here and applied later in OnAppearing.
            _URL = URL;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            Nav.Source = _URL;
        }
    }
}
