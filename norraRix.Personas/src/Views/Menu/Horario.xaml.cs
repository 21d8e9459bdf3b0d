/*
 * Loads a schedule report into the Nav web view each time the page appears, but only when there is
 * internet. OnAppearing shows the spinner, awaits CargarReporte and then hides the spinner.
 * CargarReporte clears cookies and builds the report URL from the logged-in user's Documento and
 * Clave, each passed through iEncripter.XE and URL-encoded. It then points Nav at that URL,
 * logging and alerting on any failure.
 */
using norraRix.Personas.Constants;
using norraRix.Personas.Extensions;
using norraRix.Personas.Helpers;
using norraRix.Personas.Interfaces;
using System;
using System.Threading.Tasks;
using System.Web;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace norraRix.Personas.Views.Menu
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Horario : ContentPage
    {
    public Horario()
    {
        InitializeComponent();

        Title = "Horarios";
        }

        /// <summary>
        /// Returning true keeps the back button from leaving this page.
        /// </summary>
        protected override bool OnBackButtonPressed() {
            return true;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // Without internet the method returns before the spinner is shown, so Nav keeps
            // whatever it showed before.
            if (!await App.GetApp().HayInternet())
            {
                await DisplayAlert("Ups!", "No hay internet", "OK");
                return;
            }

            await Spinner.SpinnerRender(Nav, true);
            await CargarReporte();
            // CargarReporte catches its own exceptions, so the spinner is still hidden after a
            // failed load.
            await Spinner.SpinnerRender(Nav, false);
        }

        protected async Task CargarReporte()
        {
            try
            {
                // Hiding Nav and blanking it stops the previous report from staying visible while
                // cookies are cleared and the new URL loads.
                Nav.IsVisible = false;
                Nav.Source = "about:blank";
                DependencyService.Get<IClearCookies>().Clear();
                var iTools = App.GetApp().iTools;
                var apiHelper = App.GetApp().apiHelper;
                var iEncripter = App.GetApp().iEncripter;
                var user = Helpers.PreferencesHelper.GetLoginUser();
                var documento = iEncripter.XE(user.Documento.ToString(), Dll.Shared.norraRix.MobileApps.Constants.KeyConstants.internalProductsIdentifierV2);
                var password = iEncripter.XE(user.Clave.ToString(), Dll.Shared.norraRix.MobileApps.Constants.KeyConstants.internalProductsIdentifierV2);

                // URL-encoding keeps characters that are special in a query string from splitting
                // or changing the User and Password values.
                var rutaReporte = AppConstants.rutaRpt + "?User=" + HttpUtility.UrlEncode(documento) + "&Password=" + HttpUtility.UrlEncode(password);

                 Nav.Source = rutaReporte;
                // Nav becomes visible only after its source is set, so on an exception it stays
                // hidden and blank.
                Nav.IsVisible = true;
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("Error al crear reporte de Horarios: " + ex.Message, true, true);
                await DisplayAlert("Ups!", "No se obtuvieron datos para la consulta seleccionada", "OK");
            }
        }
    }
}
