/*
 * A page for requesting a leave: the user picks a reason, a date range, optional remarks and up to
 * three attachment slots. The first OnAppearing fetches the reasons through the HomePage set as
 * the app's main page, fills the controls and builds the slot list LOA. Submitting checks the
 * reason and dates, then sends everything to SolicitarJustificacion; on success it reloads the
 * leave list and shows Licencias. Tapping an empty slot opens DocSearch with this page and the
 * slot item, and ReceiveAttach redraws the slots. The spinner is shown before each awaited step
 * and hidden afterwards, except on a successful submit, which replaces the page.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace norraRix.Personas.Views.Menu
{
    public partial class NuevaLicencia : ContentPage
    {
        #region Constructor
        /// <summary>
        /// Set true at the end of SetupSolicitud, so later appearances keep the chosen reason,
        /// dates and attachments instead of rebuilding them.
        /// </summary>
        public bool loaded = false;
        /// <summary>
        /// The three attachment slots, bound to RptTemplate and sent as they are to
        /// SolicitarJustificacion. Attaching and removing change these items in place rather than
        /// replacing them.
        /// </summary>
        List<TB.Objects.Items4S3> LOA;
        public NuevaLicencia()
        {
            InitializeComponent();
            Title = "Solicitar Licencia";
        }
        #endregion

        #region Life Cycle
        /// <summary>
        /// Returning true ignores the hardware back button, so the page is left only through
        /// TapClose or a successful request.
        /// </summary>
        protected override bool OnBackButtonPressed() { return true; }
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            if (!loaded)
                await SetupSolicitud(false);
        }
        protected override void OnDisappearing() { base.OnDisappearing(); }
        #endregion

        async System.Threading.Tasks.Task SetupSolicitud(bool forceRefresh)
        {
            await norraRix.Personas.Extensions.ComponentsExtension.SpinnerRender(Spinner, controlGrid, true, 0);
            var justificaciones = await ((HomePage)App.GetApp().MainPage).GetTipoJustificaciones(forceRefresh);
            CboMotivo.ItemsSource = justificaciones;
            CboMotivo.ItemDisplayBinding = new Binding("DSJustificacion");
            // Starting with no selection makes the submit check fail until the user picks a
            // reason.
            CboMotivo.SelectedIndex = -1;

            // Both pickers allow from January 1 of the current year to January 1 ten years later;
            // for year Y that is Y-01-01 up to (Y+10)-01-01. The default range runs from today to
            // today plus 14 days.
            var minX = new DateTime(Dll.Shared.norraRix.MobileApps.Constants.DateTimeConstants.currentArgentinianDateTime().Year, 1, 1, 0, 0, 0);
            var maxX = new DateTime(Dll.Shared.norraRix.MobileApps.Constants.DateTimeConstants.currentArgentinianDateTime().AddYears(10).Year, 1, 1, 0, 0, 0);
            var dtAs = Dll.Shared.norraRix.MobileApps.Constants.DateTimeConstants.currentArgentinianDateTime();
            var dtHs = Dll.Shared.norraRix.MobileApps.Constants.DateTimeConstants.currentArgentinianDateTime().AddDays(14);
            TxtFechaDesde.MinimumDate = minX;
            TxtFechaDesde.MaximumDate = maxX;
            TxtFechaDesde.Date = dtAs;
            TxtFechaHasta.MinimumDate = minX;
            TxtFechaHasta.MaximumDate = maxX;
            TxtFechaHasta.Date = dtHs;

            LOA = new List<TB.Objects.Items4S3>();
            // Empty slots get ids "1" to "3", blank fields, white background, black text and the
            // empty-slot image; removal in RptTemplate_ItemTapped restores these values.
            for (int i = 0; i < 3; i++)
                LOA.Add(new TB.Objects.Items4S3((i + 1).ToString(), "", "", "", System.Drawing.Color.White, System.Drawing.Color.Black, null, "Images/attEmpty.png"));
            RptTemplate.ItemsSource = LOA;

            loaded = true;
            await norraRix.Personas.Extensions.ComponentsExtension.SpinnerRender(Spinner, controlGrid, false, 0);
        }

        void TxtObservaciones_Completed(object sender, EventArgs e)
        {
            TxtObservaciones.Unfocus();
        }

        async void BtnSolicitar_Clicked(object sender, EventArgs e)
        {
            CboMotivo.Unfocus();
            TxtObservaciones.Unfocus();
            TxtFechaDesde.Unfocus();
            TxtFechaHasta.Unfocus();
            if (CboMotivo.SelectedItem == null)
            {
                await DisplayAlert("Validación", "Debe Seleccionar Un Motivo", "OK");
                return;
            }

            // The sentinel code -1 means a failed cast still ends at the code check below rather
            // than submitting.
            Models.Justificacion o = new Models.Justificacion() { CDJustificacion = -1, DSJustificacion = "Load" };
            try
            {
                o = ((Models.Justificacion)CboMotivo.SelectedItem);
            }
            catch (Exception ex)
            {
                norraRix.Personas.Helpers.LogHelper.WriteLog($"No pudimos obtener el motivo: '{ex.Message}'", true, true);
                o = new Models.Justificacion() { CDJustificacion = -1, DSJustificacion = "Load" };
            }
            // Codes below 1 count as no reason, which covers both the sentinel and a real item
            // with such a code.
            if (o.CDJustificacion < 1)
            {
                await DisplayAlert("Validación", "Debe Seleccionar Un Motivo", "OK");
                return;
            }

            // The time of day is dropped, so a range of a single day passes; only an end before
            // the start is rejected.
            var fDesde = new DateTime(TxtFechaDesde.Date.Year, TxtFechaDesde.Date.Month, TxtFechaDesde.Date.Day, 0, 0, 0);
            var fHasta = new DateTime(TxtFechaHasta.Date.Year, TxtFechaHasta.Date.Month, TxtFechaHasta.Date.Day, 0, 0, 0);
            if (fHasta < fDesde)
            {
                await DisplayAlert("Validación", "Debe Seleccionar Una Fecha Hasta Igual o Superior a la Fecha Desde", "OK");
                return;
            }

            await norraRix.Personas.Extensions.ComponentsExtension.SpinnerRender(Spinner, controlGrid, true, 0);
            // Dates go as yyyyMMdd strings and the reason code as text. LOA goes whole, empty
            // slots included.
            var resSJ = await ((HomePage)App.GetApp().MainPage).SolicitarJustificacion(
                fDesde.ToString("yyyyMMdd"),
                fHasta.ToString("yyyyMMdd"),
                $"{o.CDJustificacion}",
                TxtObservaciones.Text,
                LOA
            );

            // On failure the spinner is hidden and the form is kept, so the user can retry without
            // entering the data again.
            if (!resSJ)
            {
                await DisplayAlert("UPS!", "No pudimos generar la solicitud. Aguarda un instante e intenta nuevamente", "OK");
                await norraRix.Personas.Extensions.ComponentsExtension.SpinnerRender(Spinner, controlGrid, false, 0);
                return;
            }

            // Passing true forces a reload, so the Licencias page shown next includes the new
            // request.
            await ((HomePage)App.GetApp().MainPage).GetLicencias("Todas", true);
            App.SetupDetail(new Licencias());
        }

        /// <summary>
        /// The slot item has already been changed in place in LOA, so this only redraws the list
        /// and hides the spinner that the tap handler left showing.
        /// </summary>
        public async System.Threading.Tasks.Task ReceiveAttach(TB.Objects.Items4S3 updatedItem)
        {
            RefreshAdjuntos(updatedItem);
            await norraRix.Personas.Extensions.ComponentsExtension.SpinnerRender(Spinner, controlGrid, false, 0);
        }

        async void RptTemplate_ItemTapped(object sender, EventArgs e)
        {
            try
            {
                if (RptTemplate.SelectedItem != null)
                {
                    CboMotivo.Unfocus();
                    TxtObservaciones.Unfocus();
                    TxtFechaDesde.Unfocus();
                    TxtFechaHasta.Unfocus();
                    await norraRix.Personas.Extensions.ComponentsExtension.SpinnerRender(Spinner, controlGrid, true, 0);

                    var item = RptTemplate.SelectedItem as TB.Objects.Items4S3;
                    // Clearing the selection after reading it lets the same slot be tapped again.
                    RptTemplate.SelectedItem = null;
                    RptTemplate.Unfocus();
                    string URL = item.URL;

                    // A slot with no URL is empty, so the tap opens the document search; this
                    // branch leaves the spinner showing. A filled slot instead offers to remove
                    // its attachment.
                    if (String.IsNullOrEmpty(URL))
                        await Navigation.PushModalAsync(new norraRix.Personas.Views.Components.DocSearch(this, "SOLICITAR LICENCIA", item, URL));
                    else
                    {
                        var rsp = await DisplayAlert("Confirmación", "Desea eliminar el attach seleccionado?", "Si", "No");
                        if (rsp)
                        {
                            // Removing an attachment puts every field back to the empty-slot
                            // values used in SetupSolicitud, including the original id.
                            item.Id = item.Id_original;
                            item.RtaDestino = "";
                            item.FleDestino = "";
                            item.URL = "";
                            item.Clr = System.Drawing.Color.White;
                            item.FClr = System.Drawing.Color.Black;
                            item.Str = null;
                            item.Img = "Images/attEmpty.png";
                            RefreshAdjuntos(item);
                        }
                        await norraRix.Personas.Extensions.ComponentsExtension.SpinnerRender(Spinner, controlGrid, false, 0);
                    }
                }
            }
            catch (Exception ex)
            {
                norraRix.Personas.Helpers.LogHelper.WriteLog($"RptTemplate_ItemTapped: '{ex.Message}'", true, true);
                await norraRix.Personas.Extensions.ComponentsExtension.SpinnerRender(Spinner, controlGrid, false, 0);
            }
        }

        /// <summary>
        /// The argument is not used. Setting the source to null first makes the view read the same
        /// list instance again, so the changed slot values appear.
        /// </summary>
        void RefreshAdjuntos(TB.Objects.Items4S3 updatedItem)
        {
            RptTemplate.ItemsSource = null;
            RptTemplate.ItemsSource = LOA;
        }

        /// <summary>
        /// Closes without submitting and discards anything entered.
        /// </summary>
        void TapClose(object sender, EventArgs e) { App.SetupDetail(new Licencias()); }

        void TxtFechaDesde_DateSelected(object sender, DateChangedEventArgs e)
        {
            // Removing focus closes the date picker as soon as a date is chosen.
            TxtFechaDesde.Unfocus();
        }

        void TxtFechaHasta_DateSelected(object sender, DateChangedEventArgs e)
        {
            TxtFechaHasta.Unfocus();
        }
    }
}
