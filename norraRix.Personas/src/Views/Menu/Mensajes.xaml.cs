using Dll.Shared.norraRix.MobileApps.Helpers;
using norraRix.Personas.Helpers;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace norraRix.Personas.Views.Menu
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Mensajes : ContentPage
    {
        #region variables
        private List<TB.Objects.Mensajes> MisMensajes = new List<TB.Objects.Mensajes>();
        #endregion variables

        #region constructores
        public Mensajes()
        {
            InitializeComponent();

            Title = "Notificaciones";
        }
        #endregion constructores
        #region eventos
        /// <summary>
        /// Returning true consumes the hardware back press, so this page can't be left with the
        /// back button.
        /// </summary>
        protected override bool OnBackButtonPressed() { return true; }
        protected async override void OnAppearing()
        {
            base.OnAppearing();

            await SetupMessages(false);
        }

        protected override void OnDisappearing()
        {
            // Detaching the items source on leave means OnAppearing must rebuild the list every
            // time the page comes back.
            if (RptTemplate != null)
                RptTemplate.ItemsSource = null;

            base.OnDisappearing();
        }
        #endregion eventos

        #region metodos
        /// <summary>
        /// State true hides filters and list and shows the spinner, then waits; false waits first,
        /// then swaps back. The 250 ms delay keeps the spinner visible long enough to be seen.
        /// </summary>
        private async Task Render(bool State, bool awaitsDelay)
        {
            if (!State)
            {
                if (awaitsDelay)
                    await Task.Delay(250);

                Spinner.IsEnabled = false;
                Spinner.IsRunning = false;
                Spinner.IsVisible = false;
                MensajesRefreshFilters.IsVisible = true;
                MensajesRefreshView.IsVisible = true;
            }
            else
            {
                MensajesRefreshFilters.IsVisible = false;
                MensajesRefreshView.IsVisible = false;
                Spinner.IsEnabled = true;
                Spinner.IsRunning = true;
                Spinner.IsVisible = true;

                if (awaitsDelay)
                    await Task.Delay(250);
            }
        }
        private async Task SetupMessages(bool force)
        {
            await Render(true, true);

            // MainPage must be a HomePage, or the cast yields null and the call throws. force true
            // is passed on every refresh and after marking a message read.
            MisMensajes = await (App.GetApp().MainPage as HomePage).GetMensajes(force);
            // The filter defaults to pending when any unread message exists, otherwise to all, so
            // the empty view isn't shown when there is nothing unread.
            if (MisMensajes.FindAll(o => o.Leido == false).Count == 0)
            {
                RdoTodas.IsChecked = true;
                RdoPendientes.IsChecked = false;
            }
            else
            {
                RdoTodas.IsChecked = false;
                RdoPendientes.IsChecked = true;
            }

            // Setting IsChecked above already raises CheckedChanged and calls SelectNots; this
            // call also covers the case where neither value changed.
            SelectNots();

            await Render(false, true);
        }
        private void SelectNots()
        {
            if (RdoPendientes.IsChecked)
            {
                RptTemplate.ItemsSource = MisMensajes.FindAll(o => o.Leido == false);

                ImgTodas.Source = ImageSource.FromFile("Images/rdo.png");
                ImgPendientes.Source = ImageSource.FromFile("Images/rdoS.png");
            }
            else
            {
                // The "all" view only lists messages with Id greater than zero; any with Id zero
                // or less never appear.
                RptTemplate.ItemsSource = MisMensajes.FindAll(o => o.Id > 0);

                ImgTodas.Source = ImageSource.FromFile("Images/rdoS.png");
                ImgPendientes.Source = ImageSource.FromFile("Images/rdo.png");
            }
        }
        #endregion metodos

        #region controles
        /// <summary>
        /// SetupMessages also toggles the spinner, so the spinner is shown and hidden twice per
        /// pull.
        /// </summary>
        private async void RefreshView_Refreshing(object sender, EventArgs e)
        {
            await Render(true, true);

            MensajesRefreshView.IsRefreshing = true;
            await SetupMessages(true);
            MensajesRefreshView.IsRefreshing = false;

            await Render(false, true);
        }
        private void RadioButton_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            SelectNots();
        }
        private void ImgButton_Todos(object sender, EventArgs e)
        {
            RdoTodas.IsChecked = true;
            RdoPendientes.IsChecked = false;

            SelectNots();
        }
        private void ImgButton_Pendientes(object sender, EventArgs e)
        {
            RdoTodas.IsChecked = false;
            RdoPendientes.IsChecked = true;

            SelectNots();
        }
        private async void RptTemplate_ItemTapped(object sender, EventArgs args)
        {
            try
            {
                if (RptTemplate.SelectedItem != null)
                {
                    await Render(true, true);

                    TB.Objects.Mensajes msg = RptTemplate.SelectedItem as TB.Objects.Mensajes;

                    // Clearing the selection lets the same item be tapped again, but it raises
                    // SelectionChanged once more; the null check above makes that second call do
                    // nothing.
                    RptTemplate.SelectedItem = null;
                    RptTemplate.Unfocus();

                    // Only unread messages call the server; read ones just show the alert.
                    if (!msg.Leido)
                    {
                        //Marca mensaje como leido en servidor.
                        ApiHelper apiHelper = App.GetApp().apiHelper;

                        Models.User u = PreferencesHelper.GetLoginUser();
                        Dictionary<string, string> KeysValue = new Dictionary<string, string>()
                    {
                        {"Access_Token",u.Empresa.NorraRixConfig.Token.Access_Token ?? "" },
                        {"Refresh_Token",u.Empresa.NorraRixConfig.Token.Refresh_Token ?? "" },
                        {"Product_Id",String.Format("{0}",(int)u.Empresa.NorraRixConfig.Token.Product_Id) },
                        {"Version", u.Empresa.NorraRixConfig.Token.Version ?? "" },
                        {"Origin",u.Empresa.NorraRixConfig.Token.Origin ?? "" },
                        {"Server",u.Empresa.NorraRixConfig.Token.Server ?? "" }
                    };

                        string url = $"sDocuments?CDP={u.CDPersona}&CDN={msg.Id}";
                        KeyValuePair<HttpStatusCode, string> res = await apiHelper.PostAsync(url, KeysValue, null);

                        // A failed mark-as-read is only logged; the list still reloads and the
                        // message is still shown.
                        if (res.Key != HttpStatusCode.OK)
                            LogHelper.WriteLog($"No marco notificacion '{msg.Id}' como leída{Environment.NewLine}\tCodigo: {res.Key}{Environment.NewLine}\tMensaje: {res.Value}", true, true);

                        await SetupMessages(true);
                    }

                    await (App.GetApp().MainPage as HomePage).DisplayMessageAlert(msg);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a missing login user or token, is logged and the alert
                // is skipped; finally still restores the list.
                LogHelper.WriteLog("RptTemplate_ItemTapped: '" + ex.Message + "'", true, true);
            }
            finally
            {
                await Render(false, true);
            }
        }
        #endregion controles
    }
}
