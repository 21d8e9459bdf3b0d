/*
 * Modal page that collects a document number and an email and asks the server to start a password
 * recovery. The entry Completed events and the button all go through FieldSelecter, which submits
 * only once both fields have text. Ingresar then validates the input, checks connectivity, posts
 * both values through iEncripter.XE to the recovery endpoint, shows a message and closes. The
 * isVisible flag, set in OnAppearing, lets CloseMe pop the modal at most once.
 */
using System;
using System.Threading.Tasks;
using norraRix.Personas.Constants;
using norraRix.Personas.Extensions;
using norraRix.Personas.Helpers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace norraRix.Personas.Views.Components
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RecuperarClave : ContentPage
    {
        /// <summary>
        /// Becomes true only after OnAppearing hides the spinner; CloseMe clears it before popping.
        /// </summary>
        private bool isVisible;

        public RecuperarClave()
        {
            InitializeComponent();
        }

        private async Task CloseMe()
        {
            // This guard stops a second pop when, for example, a back press and a close tap both
            // arrive.
            if (isVisible)
            {
                isVisible = false;
                await App.PopModalAsync();
            }
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true consumes the hardware back press, so the page leaves only through
            // CloseMe, which runs on the main thread once the handler returns.
            Device.BeginInvokeOnMainThread(async () => { await CloseMe(); });
            return true;
        }

        private async void TapClose(object sender, EventArgs e)
        {
            await CloseMe();
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            await Spinner.SpinnerRender(controlGrid, false);
            isVisible = true;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

        }

        /// <summary>
        /// Focuses the first empty field, document before email, and calls Ingresar only when both
        /// have non-whitespace text.
        /// </summary>
        private async Task FieldSelecter()
        {
            if (string.IsNullOrWhiteSpace(this.DocumentoEntry.Text))
                this.DocumentoEntry.Focus();
            else if (string.IsNullOrWhiteSpace(this.EmailEntry.Text))
                this.EmailEntry.Focus();
            else
                await Ingresar();
        }

        private async Task Ingresar()
        {
            // Removing focus from the entries and button before the alerts and network call
            // dismisses the keyboard.
            this.DocumentoEntry.Unfocus();
            this.EmailEntry.Unfocus();
            this.ChgButton.Unfocus();


            var Tool = App.GetApp().iTools;

            // The email is checked before the document, and each failure returns before the
            // spinner is shown, so nothing needs resetting.
            if (!Tool.IsValidEmailFormat(EmailEntry.Text))
            {
                await DisplayAlert("Recupero De Clave", "El mail es inválido", "OK");
                return;
            }

            if (!Tool.IsNumeric(DocumentoEntry.Text))
            {
                await DisplayAlert("Recupero De Clave", "El documento es incorrecto", "OK");
                return;
            }

            if (!await App.GetApp().HayInternet())
            {
                await DisplayAlert("Conectividad", "No hay conexion a internet", "OK");
                return;
            }

            try
            {

                await Spinner.SpinnerRender(controlGrid, true);

                var _api = App.GetApp().apiHelper;

                var encHelper = App.GetApp().iEncripter;

                PreferencesHelper.GetLoginUser();

                var _Querys = new System.Collections.Generic.Dictionary<string, string> { { "Tipo", "R" } };

                var recupero = new jalmeRo._Objetos.sValidacion.Master_Tokens
                (
                    encHelper.XE(DocumentoEntry.Text),
                    encHelper.XE(EmailEntry.Text),
                    AppConstants.SData,
                    "1.0.0"
                );

                var result = await _api.PostAsync("sRecuperacion", _Querys, recupero);

                // A non-OK status is only logged: the user sees the same message either way, and
                // the page still closes.
                if (result.Key != System.Net.HttpStatusCode.OK)
                    LogHelper.WriteLog($"No recupero la clave{Environment.NewLine}\tCodigo: {result.Key}{Environment.NewLine}\tMensaje: {result.Value}", true, true);

                // This neutral message is shown on every completed request, whatever the server
                // answered.
                await DisplayAlert("Recupero De Clave", "Si el correo electrónico ingresado coincide con el almacenado en el sistema se enviarán los pasos para reestablecer la cuenta", "OK");

                await CloseMe();

                return;

            }
            catch (Exception Ex)
            {
                // The exception message is logged, and the spinner is hidden again so the user can
                // retry from the still-open page.
                LogHelper.WriteLog($"Recupero De Clave: '{Ex.Message}'", true, true);
                await DisplayAlert("Ups!", "Algo ha sucedido y no pudimos procesar tu solicitud. Intentalo nuevamente", "OK");
                await Spinner.SpinnerRender(controlGrid, false);

            }
        }

        private async void Documento_Completed(object sender, EventArgs e)
        {
            await FieldSelecter();
        }

        private async void Email_Completed(object sender, EventArgs e)
        {
            await FieldSelecter();
        }

        /// <summary>
        /// The button handler uses the same FieldSelecter path as the Completed events, so an empty
        /// field gets focus instead of being submitted.
        /// </summary>
        private async void ChgData(object sender, EventArgs e)
        {
            await FieldSelecter();
        }

    }
}
