/*
 * Shows the signed-in user's documents with a choice of two filters: pending ones (Estado 2), or
 * all entries that have a non-empty Id. StartUp and the pull-to-refresh handler load the list from
 * the HomePage main page into misDocumentos. SelectDocs reads that list to set the repeater source
 * and swap the radio images. Tapping a document first checks connectivity and refuses a pending
 * document while an older pending one exists. If the document is unread, it posts a read mark to
 * sDocuments and reloads the list, then shows the document through HomePage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dll.Shared.norraRix.MobileApps.Helpers;
using norraRix.Personas.Extensions;
using norraRix.Personas.Helpers;
using norraRix.Personas.Models;
using TB.Objects;
using Xamarin.Forms;

namespace norraRix.Personas.Views.Menu
{
    public partial class Documentos : ContentPage
    {
        /// <summary>
        /// Replaced on each load by StartUp and the refresh handler; SelectDocs and the tap
        /// handler's older-document check both read it.
        /// </summary>
        List<TB.Objects.Documentos> misDocumentos;

        /// <summary>
        /// Returning true reports the back press as handled, so the hardware back button does not
        /// leave this page.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return true;
        }

        /// <summary>
        /// Runs StartUp on every appearance, so the list is reloaded without forcing a refresh and
        /// the filter choice is reset each time.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            await StartUp();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        public Documentos()
        {
            this.InitializeComponent();

            Title = "Documentos";
        }

        private async Task StartUp(bool forceRefresh = false)
        {
            await Spinner.SpinnerRender(controlGrid, true);

            misDocumentos = await (App.GetApp().MainPage as HomePage).GetDocumentos("Todos", forceRefresh);

            // Si todos estan leidos, poner todos los checkboxes
            if (misDocumentos.FindAll(o => o.Estado == 2).Count == 0)
            {
                RdoTodos.IsChecked = true;
                RdoPendientes.IsChecked = false;
            }
            else
            {
                RdoTodos.IsChecked = false;
                RdoPendientes.IsChecked = true;
            }
            // Applies the chosen filter to the newly loaded list before the spinner is hidden.
            SelectDocs();
            await Spinner.SpinnerRender(controlGrid, false);
        }

        private void SelectDocs()
        {
            if (RdoPendientes.IsChecked)
            {
                RptTemplate.ItemsSource = misDocumentos.FindAll(o => o.Estado == 2);
                ImgTodas.Source = ImageSource.FromFile("Images/rdo.png");
                ImgPendientes.Source = ImageSource.FromFile("Images/rdoS.png");
            }
            else
            {
                RptTemplate.ItemsSource = misDocumentos.FindAll(o => !String.IsNullOrEmpty(o.Id));
                ImgTodas.Source = ImageSource.FromFile("Images/rdoS.png");
                ImgPendientes.Source = ImageSource.FromFile("Images/rdo.png");                
            }
        }

        /// <summary>
        /// Unlike StartUp, this keeps whichever radio button is already checked and only re-filters
        /// the reloaded list.
        /// </summary>
        private async void RefreshView_Refreshing(object sender, EventArgs e)
        {
            await Spinner.SpinnerRender(controlGrid, true);
            Rfh.IsRefreshing = true;
            misDocumentos = await (App.GetApp().MainPage as HomePage).GetDocumentos(forceRefresh: true);
            SelectDocs();
            // Ends the pull-to-refresh indicator once the new list is bound.
            Rfh.IsRefreshing = false;
            await Spinner.SpinnerRender(controlGrid, false);
        }

        private void RadioButton_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            // Re-filters the list whenever either radio button's checked state changes.
            SelectDocs();
        }

        /// <summary>
        /// SelectionChanged fires on every selection. SelectedItem is cleared at the end, so the
        /// same document can be tapped again; that clearing raises it with SelectedItem null, and
        /// the guard does nothing.
        /// </summary>
        private async void RptTemplate_ItemTapped(object sender, EventArgs args)
        {
            try
            {
                if (RptTemplate.SelectedItem != null)
                {
                    await Spinner.SpinnerRender(controlGrid, true);

                    // Returning here still runs the finally block, so the selection is cleared and
                    // the spinner is hidden.
                    if (!await App.GetApp().HayInternet())
                    {
                        await DisplayAlert("Conectividad", "No hay conexion a internet", "OK");
                        return;
                    }

                    var item = RptTemplate.SelectedItem as TB.Objects.Documentos;
                    if (item.Estado == 2)
                    {
                        // Blocks opening a pending document while another pending one was created
                        // before it. Documents with no creation date on either side are never
                        // counted as older, and equal dates do not block each other.
                        var anterior = misDocumentos.Where(
                            doc =>
                                doc.Id != item.Id && doc.Estado == 2 &&
                                ((doc.Documento.DTFechaCreacion.HasValue && item.Documento.DTFechaCreacion.HasValue) &&
                                 doc.Documento.DTFechaCreacion <
                                 item.Documento.DTFechaCreacion)).FirstOrDefault();
                        if (anterior != null)
                        {
                            await DisplayAlert("Validacion",
                                String.Format(
                                    "Tenes documentos anteriores sin firmar, por favor firmalos para visualizar este."),
                                "OK");
                            return;
                        }
                    }

                    // Only documents with no DTLeido value are marked as read. Null token strings
                    // are sent as empty header values.
                    if (!item.Documento.DTLeido.HasValue)
                    {
                        var iTools = App.GetApp().iTools;
                        var apiHelper = App.GetApp().apiHelper;
                        var iEncripter = App.GetApp().iEncripter;

                        var loginUser = PreferencesHelper.GetLoginUser();

                        Dictionary<string, string> headers = new Dictionary<string, string>()
                        {
                            { "Access_Token", loginUser.Empresa.NorraRixConfig.Token.Access_Token ?? "" },
                            { "Refresh_Token", loginUser.Empresa.NorraRixConfig.Token.Refresh_Token ?? "" },
                            {
                                "Product_Id",
                                string.Format("{0}", (int)loginUser.Empresa.NorraRixConfig.Token.Product_Id)
                            },
                            { "Version", loginUser.Empresa.NorraRixConfig.Token.Version ?? "" },
                            { "Origin", loginUser.Empresa.NorraRixConfig.Token.Origin ?? "" },
                            { "Server", loginUser.Empresa.NorraRixConfig.Token.Server ?? "" }
                        };
                        // CDD is the document Id, CDP the person, CDE the company GuidToken, and
                        // DTS the current time as a 14-digit yyyyMMddHHmmss value.
                        string action = string.Format("?CDD={0}&CDP={1}&CDE={2}&DTS={3}", item.Id, loginUser.CDPersona,
                            loginUser.Empresa.GuidToken,
                            Dll.Shared.norraRix.MobileApps.Constants.DateTimeConstants
                                .currentArgentinianDateTime().ToString("yyyyMMddHHmmss"));
                        var result = await apiHelper.PostAsync("sDocuments" + action, headers, null);
                        // A non-OK status is only logged, and the code goes on to reload and
                        // display the document anyway.
                        if (result.Key != System.Net.HttpStatusCode.OK)
                        {
                            LogHelper.WriteLog(
                                string.Format("No marco documento '{0}' como leído{1}\tCodigo: {2}{3}\tMensaje: {4}", item.Id,
                                    Environment.NewLine, result.Key, Environment.NewLine, result.Value),
                                true, true);
                        }
                        // Forces a server reload, which replaces misDocumentos and resets the
                        // filter; item still refers to the object fetched before the reload.
                        await StartUp(true);
                    }

                    // Visualizar documento
                    await (App.GetApp().MainPage as HomePage).DisplayDocumentoAlert(item);

                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, and the user sees no alert.
                LogHelper.WriteLog("RptTemplate_ItemTapped: '" + ex.Message + "'", true, true);
            }
            finally
            {
                RptTemplate.SelectedItem = null;
                // Runs on every exit path, including the early returns for no connection and an
                // older pending document.
                await Spinner.SpinnerRender(controlGrid, false);
            }
        }

        private void ImgButton_Todos(object sender, EventArgs e)
        {
            RdoTodos.IsChecked = true;
            RdoPendientes.IsChecked = false;
            SelectDocs();
        }

        private void ImgButton_Pendientes(object sender, EventArgs e)
        {
            RdoTodos.IsChecked = false;
            RdoPendientes.IsChecked = true;
            SelectDocs();
        }
    }
}
