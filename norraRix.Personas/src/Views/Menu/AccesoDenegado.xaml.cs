/*
 * Shows a page whose image source string comes from the constructor; the page is its own binding
 * context, so XAML bindings read ImageSource.
 */
using norraRix.Personas.Extensions;
using Xamarin.Forms;

namespace norraRix.Personas.Views.Menu
{
    public partial class AccesoDenegado : ContentPage
    {
        public string ImageSource
        {
            get
            {
                return _imageSource;
            }
            set
            {
                _imageSource = value;
                // Notifies bindings so the shown image updates whenever the source is replaced.
                OnPropertyChanged("ImageSource");
            }
        }

        public AccesoDenegado(string imagen)
        {
            InitializeComponent();

            BindingContext = this;
            this.SetupUserPage();

            ImageSource = imagen;
        }

        private string _imageSource;

        protected override bool OnBackButtonPressed()
        {
            // Returning true marks the back press as handled, so the user cannot leave this page
            // with it.
            return true;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }
    }
}
