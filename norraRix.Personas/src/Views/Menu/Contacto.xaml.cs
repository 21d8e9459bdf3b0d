/*
 * Contact page whose tap handlers each hand a fixed web, mail, phone or WhatsApp URI to the
 * platform launcher and show one generic alert if launching throws. The hardware back press is
 * swallowed, so the page cannot be left that way.
 */
using System;
using Xamarin.Forms;

namespace norraRix.Personas.Views.Menu
{
    public partial class Contacto : ContentPage
    {

        public Contacto()
        {
            InitializeComponent();

            // Overrides the Title="norraRix" set in the XAML, since InitializeComponent runs first.
            Title = "Contacto";
        }

        //Sobreescribir para que no se puede volver a página atrás mediante el botón físico
        protected override bool OnBackButtonPressed()
        {
            // Returning true marks the press as handled, so Xamarin.Forms does not pop the page.
            return true;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        /// <summary>
        /// Event handlers must be async void, so an uncaught exception here would not reach any
        /// caller; the try/catch keeps launcher failures on this page.
        /// </summary>
        async void TapWeb(object sender, EventArgs args)
        {
            try
            {
                await Xamarin.Essentials.Launcher.OpenAsync(new Uri("https://www.contact-site.example"));
            }
            catch
            {
                // The bare catch covers any failure, such as no app handling the scheme, and shows
                // no detail.
                await DisplayAlert("UPS!", "No se pudo abrir la opción", "OK");
            }
        }

        async void TapMail(object sender, EventArgs args)
        {
            try
            {
                await Xamarin.Essentials.Launcher.OpenAsync(new Uri("mailto:soporte@contact-site.example"));
            }
            catch
            {
                await DisplayAlert("UPS!", "No se pudo abrir la opción", "OK");
            }
        }

        async void TapTelefono(object sender, EventArgs args)
        {
            try
            {
                await Xamarin.Essentials.Launcher.OpenAsync(new Uri("tel:+541100000001"));
            }
            catch
            {
                await DisplayAlert("UPS!", "No se pudo abrir la opción", "OK");
            }
        }

        async void TapWhatsapp(object sender, EventArgs args)
        {
            try
            {
                // The text query has its spaces encoded as %20, so the chat opens with that
                // message prefilled.
                await Xamarin.Essentials.Launcher.OpenAsync(new Uri("https://wa.me/541100000002?text=Consulta%20desde%20iCheck%20Mobile"));
            }
            catch
            {
                await DisplayAlert("UPS!", "No se pudo abrir la opción", "OK");
            }
        }

    }
}
