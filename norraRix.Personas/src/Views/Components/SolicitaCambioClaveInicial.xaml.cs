/*
 * Shows a modal page where a user must replace an initial password. The constructor keeps the
 * document and the previous password. Every completion event and the change button go through
 * FieldSelecter, which focuses the first empty field or, once all three are filled, runs Ingresar.
 * Ingresar validates locally, checks connectivity, posts the change with the spinner shown, and on
 * success closes the page through CloseMe. The isVisible flag is set on appearing and cleared on
 * closing, and is shared by the back button, the close tap and the success path so the modal is
 * popped once.
 */
using norraRix.Personas.Constants;
using norraRix.Personas.Extensions;
using norraRix.Personas.Helpers;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace norraRix.Personas.Views.Components
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SolicitaCambioClaveInicial : ContentPage
    {
        /// <summary>
        /// Both values come from the constructor: Documento goes into the request body, and PassOld
        /// is what the typed old password must equal.
        /// </summary>
        private string Documento = "";
        private string PassOld = "";
        /// <summary>
        /// True while the page is shown; CloseMe clears it before popping, so a second close
        /// request, such as a back press during the pop, does nothing.
        /// </summary>
        private bool isVisible;

        public SolicitaCambioClaveInicial(string Documento, string ClaveAnterior)
        {
            InitializeComponent();
            this.Documento = Documento;
            this.PassOld = ClaveAnterior;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            isVisible = true;
            // Hides the spinner each time the page appears, so the page always starts idle.
            await Spinner.SpinnerRender(fullStack, false);
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        async Task CloseMe()
        {
            if (isVisible)
            {
                isVisible = false;
                await Navigation.PopModalAsync();
            }
        }

        protected override bool OnBackButtonPressed()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                await CloseMe();
            });
            // Returning true stops the default back navigation, so closing always goes through
            // CloseMe and its isVisible guard, run on the main thread.
            return true;
        }

        async void TapClose(object sender, System.EventArgs e)
        {
            await CloseMe();
        }

        /// <summary>
        /// Checks the fields in the order old, new, confirm; for example, with old and confirm
        /// filled but new empty, focus moves to the new field and nothing is submitted.
        /// </summary>
        void FieldSelecter()
        {
            if (string.IsNullOrWhiteSpace(oClaveEntry.Text))
            {
                oClaveEntry.Focus();
            }
            else if (string.IsNullOrWhiteSpace(nClaveEntry.Text))
            {
                nClaveEntry.Focus();
            }
            else if (string.IsNullOrWhiteSpace(cClaveEntry.Text))
            {
                cClaveEntry.Focus();
            }
            else
            {
                Ingresar();
            }
        }

        async void Ingresar()
        {
            // Focus is removed from every input and the button before any alert or request starts.
            oClaveEntry.Unfocus();
            nClaveEntry.Unfocus();
            cClaveEntry.Unfocus();
            ChgButton.Unfocus();

            var iTools = App.GetApp().iTools;
            var iEncripter = App.GetApp().iEncripter;

            var sVal = "Evaluando";
            // Checks run in a fixed order: strength of the new password, then match with the
            // confirmation, then the old password. The first failure shows its alert and returns,
            // clearing only the fields to retype.
            if (!iTools.ValidarClave(nClaveEntry.Text, out sVal))
            {
                await DisplayAlert("Cambio De Datos", "La Clave no cumple los requerimientos mínimos", "OK");
                nClaveEntry.Text = "";
                cClaveEntry.Text = "";
                return;
            }

            if (nClaveEntry.Text != cClaveEntry.Text)
            {
                await DisplayAlert("Cambio De Datos", "Las claves no coinciden", "OK");
                cClaveEntry.Text = "";
                return;
            }

            if (oClaveEntry.Text != PassOld)
            {
                await DisplayAlert("Cambio De Datos", "La constraseña anterior es incorrecta", "OK");
                oClaveEntry.Text = "";
                return;
            }

            try
            {
                // Connectivity is checked before the spinner is shown, so this early return needs
                // no spinner reset.
                var hayInternet = await App.GetApp().HayInternet();

                if (!hayInternet)
                {
                    await DisplayAlert("Conectividad", "No hay conexion a internet", "OK");
                    return;
                }

                await Spinner.SpinnerRender(fullStack, true);

                //Realizar llamada a la API services
                var apiHelper = App.GetApp().apiHelper;
                // The new password travels only in the PWD header, after passing through
                // iEncripter.XE.
                var header = new Dictionary<string, string>
                {
                    { "Origin", "norraRix" },
                    { "Tipo", "I"},
                    { "PWD", iEncripter.XE(nClaveEntry.Text) }
                };

                // PassOld is used here rather than the typed field; the earlier check guarantees
                // the two are equal.
                var dataRaw = new jalmeRo._Objetos.sValidacion.Master_Tokens(iEncripter.XE(Documento), iEncripter.XE(PassOld), AppConstants.SData, PreferencesHelper.GetApiVersion());

                var response = await apiHelper.PostAsync("sCompletarCert", header, dataRaw);

                // Only status 200 counts as success; any other code is logged together with the
                // response value, and the page stays open for another try.
                var isOk = response.Key == HttpStatusCode.OK;
                if (!isOk)
                {
                    LogHelper.WriteLog($"No actualizó la clave{Environment.NewLine}\tCodigo: {response.Key}{Environment.NewLine}\tMensaje: {response.Value}");
                    await DisplayAlert("Cambio De Datos", "No pudimos actualizar los datos", "OK");
                    await Spinner.SpinnerRender(fullStack, false);
                    return;
                }

                await DisplayAlert("Cambio De Datos", "La clave ha sido cambiada correctamente.", "OK");
                // The spinner is hidden before CloseMe, so the page is idle when it is popped.
                await Spinner.SpinnerRender(fullStack, false);
                await CloseMe();
            }
            catch (System.Exception ex)
            {
                // Any exception from the connectivity check, the request or an alert ends here
                // with the same message as a rejected response, and the page stays open.
                LogHelper.WriteLog($"Cambiar Clave: '{ex.Message}'");
                await DisplayAlert("Cambio De Datos", "No pudimos actualizar los datos", "OK");
                await Spinner.SpinnerRender(fullStack, false);
                return;
            }
        }

        private void New_Completed(object sender, EventArgs e)
        {
            FieldSelecter();
        }

        private void Clave_Completed(object sender, EventArgs e)
        {
            FieldSelecter();
        }

        /// <summary>
        /// The button does not skip the empty-field checks; like the return key on the fields, it
        /// submits only when all three entries have text.
        /// </summary>
        private void ChgData(object sender, EventArgs e)
        {
            FieldSelecter();
        }
    }
}
