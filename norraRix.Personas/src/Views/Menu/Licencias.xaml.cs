/*
 * Shows the user's licences on one page, filtered by two radio buttons: all, or only pending. Each
 * time the page appears, SetupLicencias shows the spinner over ControlGrid and fetches the list
 * through the HomePage held as the app's main page. It selects the pending filter when any entry
 * is pending, and SelectLicencias then binds the filtered list and swaps the radio images.
 * Pull-to-refresh repeats the load with force set to true, and tapping a row asks HomePage to show
 * that licence's alert.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using norraRix.Personas.Extensions;
using norraRix.Personas.Helpers;

namespace norraRix.Personas.Views.Menu
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Licencias : ContentPage
	{
        /// <summary>
        /// Shared state: SetupLicencias replaces it and SelectLicencias filters it, so it starts
        /// empty and a filter run before the first load yields no rows.
        /// </summary>
        List<TB.Objects.Licencias> misLicencias = new List<TB.Objects.Licencias>();
        public Licencias ()
		{
			InitializeComponent ();

            Title = "Licencias";
        }

        /// <summary>
        /// Returning true consumes the back press, so the page is not popped this way.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return true;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            await SetupLicencias(force: false);
        }

        /// <summary>
        /// Unbinds the list when leaving; the next OnAppearing loads and binds it again.
        /// </summary>
        protected override void OnDisappearing()
        {
            if (RptTemplate != null)
            {
                RptTemplate.ItemsSource = null;
            }
            
            base.OnDisappearing();
        }

        /// <summary>
        /// force is passed to GetLicencias along with "Todas"; OnAppearing passes false and
        /// pull-to-refresh passes true.
        /// </summary>
        private async Task SetupLicencias(bool force)
        {
            await Spinner.SpinnerRender(ControlGrid);

            misLicencias = await (App.GetApp().MainPage as HomePage).GetLicencias("Todas", force);

            // Matching on ToUpper ignores case, so a state of "Pendiente" also counts as pending
            // and selects that filter.
            if (misLicencias.FindAll(o => o.Estado.ToUpper() == "PENDIENTE").Count == 0)
            {
                // Setting IsChecked raises RadioButton_CheckedChanged, which already calls
                // SelectLicencias; the explicit call below still runs so the list is set even if
                // neither state changed.
                RdoTodas.IsChecked = true;
                RdoPendientes.IsChecked = false;
            }
            else
            {
                RdoTodas.IsChecked = false;
                RdoPendientes.IsChecked = true;
            }

            SelectLicencias();

            await Spinner.SpinnerRender(ControlGrid, false);
        }

        private void SelectLicencias()
        {
            if (RdoPendientes.IsChecked)
            {
                // Pending is set when IsChecked is true; otherwise the all branch runs, even if
                // neither button is checked.
                RptTemplate.ItemsSource = misLicencias.FindAll(o => o.Estado.ToUpper() == "PENDIENTE");

                ImgTodas.Source = ImageSource.FromFile("Images/rdo.png");
                ImgPendientes.Source = ImageSource.FromFile("Images/rdoS.png");
            }
            else
            {
                // The all view still leaves out entries whose Id is null or empty.
                RptTemplate.ItemsSource = misLicencias.FindAll(o => !string.IsNullOrEmpty(o.Id));

                ImgTodas.Source = ImageSource.FromFile("Images/rdoS.png");
                ImgPendientes.Source = ImageSource.FromFile("Images/rdo.png");
            }
        }

        private async void RefreshView_Refreshing(System.Object sender, System.EventArgs e)
        {
            // SetupLicencias also shows and hides the spinner itself, so it is hidden once inside
            // it and again at the end.
            await Spinner.SpinnerRender(ControlGrid);

            Rfh.IsRefreshing = true;

            await SetupLicencias(force: true);

            Rfh.IsRefreshing = false;

            await Spinner.SpinnerRender(ControlGrid, false);
        }

        private void RadioButton_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            SelectLicencias();
        }

        /// <summary>
        /// Tapping the image mirrors checking its button; the explicit call covers a tap on the
        /// filter that is already selected.
        /// </summary>
        private void ImgButton_Todos(System.Object sender, System.EventArgs e)
        {
            RdoTodas.IsChecked = true;
            RdoPendientes.IsChecked = false;

            SelectLicencias();
        }

        private void ImgButton_Pendientes(System.Object sender, System.EventArgs e)
        {
            RdoTodas.IsChecked = false;
            RdoPendientes.IsChecked = true;

            SelectLicencias();
        }

        private async void RptTemplate_ItemTapped(System.Object sender, System.EventArgs args)
        {
            try
            {
                if (RptTemplate.SelectedItem != null)
                {
                    await Spinner.SpinnerRender(ControlGrid);

                    if (RptTemplate.SelectedItem != null)
                    {
                        // The item is read before SelectedItem is cleared, since clearing it first
                        // would leave nothing to pass on.
                        TB.Objects.Licencias o = RptTemplate.SelectedItem as TB.Objects.Licencias;
                        RptTemplate.SelectedItem = null;

                        RptTemplate.Unfocus();

                        await (App.GetApp().MainPage as HomePage).DisplayLicenciaAlert(o);
                    }
                }
            }
            catch (Exception x)
            {
                // Errors are only logged, and finally hides the spinner on every path, including
                // when no row was selected.
                LogHelper.WriteLog("RptTemplate_ItemTapped: '" + x.Message + "'", true, true);
            }
            finally
            {
                await Spinner.SpinnerRender(ControlGrid, false);
            }
        }

        void uTapGestureRecognizer_Tapped(System.Object sender, System.EventArgs e)
        {
            // Replaces the detail view with a new NuevaLicencia page.
            App.SetupDetail(new NuevaLicencia());
        }
    }
}
