/*
 * Shows one message as a modal page with its date, title and text, then looks in Amazon S3 for a
 * PDF attachment named after the message Id and shows it in embedded viewers if one exists.
 * OnAppearing runs StartUp behind a spinner and only then sets isVisible, which CloseMe needs
 * before it pops the page. StartUp stores the attachment URL in fnlDest. The tap handlers use it
 * to swap between the inline viewer (Nav) and the enlarged one (MNav), or to reload both.
 */
using norraRix.Personas.Extensions;
using norraRix.Personas.Helpers;
using norraRix.Personas.Models;
using NSData;
using System;
using System.Threading.Tasks;
using Dll.Shared.norraRix.MobileApps;
using Dll.Shared.norraRix.MobileApps.iRekognition;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace norraRix.Personas.Views.Components
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MensajeAlert : ContentPage
    {
        /// <summary>
        /// Message to display; set by the constructor and read only in StartUp.
        /// </summary>
        public TB.Objects.Mensajes _Msj;
        /// <summary>
        /// Becomes true after StartUp finishes, so close requests made while loading do nothing.
        /// </summary>
        private bool isVisible = false;

        public string fnltTL = "";
        /// <summary>
        /// Public URL of the attachment PDF; stays empty unless StartUp finds a non-empty
        /// attachment.
        /// </summary>
        public string fnlDest = "";
        public MensajeAlert(TB.Objects.Mensajes Msj)
        {
            InitializeComponent();
            _Msj = Msj;
        }
        /// <summary>
        /// The flag is cleared before the pop is awaited, so a second close request during the pop
        /// does not pop again.
        /// </summary>
        async Task CloseMe()
        {
            if (isVisible)
            {
                isVisible = false;
                await Navigation.PopModalAsync();
            }
        }

        /// <summary>
        /// Returning true stops the default back navigation; the page closes through CloseMe on the
        /// main thread instead.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                await CloseMe();
            });

            return true;
        }
        /// <summary>
        /// isVisible is set even when StartUp returns early, so the page can still be closed with
        /// no attachment or no connection.
        /// </summary>
        protected async override void OnAppearing()
        {
            base.OnAppearing();

            await Spinner.SpinnerRender(controlGrid, true);
            await StartUp();
            await Spinner.SpinnerRender(controlGrid, false);

            isVisible = true;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        async void CloseButton_Clicked(object sender, EventArgs e)
        {
            await CloseMe();
        }

        async Task StartUp()
        {
            // Attachment controls start hidden and stay hidden on every early return below.
            MsgLabel_Ver.IsVisible = false;
            MsgLabel_Ampliar.IsVisible = false;
            MsgLabel_RefrescarImg_1.IsVisible = false;
            fNav.IsVisible = false;
            Nav.IsVisible = false;

            User _loginUser = PreferencesHelper.GetLoginUser();

            // Day/month/year on the first line, 24-hour hour:minute on the second.
            MsgLabel_Fecha.Text = _Msj.DT.ToString("dd/MM/yyyy") + Environment.NewLine + _Msj.DT.ToString("HH:mm");
            MsgLabel_Titulo.Text = _Msj.Titulo;
            MsgLabel_Texto.Text = _Msj.Mensaje;

            // With no connection, only the text is shown and the attachment check is skipped.
            if (!await App.GetApp().HayInternet())
            {
                await DisplayAlert("Conectividad", "No pudimos verificar si hay un adjunto, no hay conexion a internet", "OK");
                return;
            }

            //OBTENFO EL STREAM DEL ADJUNTO
            NSData.Data _nsd = new NSData.Data(Dll.Shared.norraRix.MobileApps.Constants.KeyConstants.internalProductsIdentifier);

            // The key is the folder, the user's company name, the second folder, then the message
            // Id with .pdf.
            string adjuntoKey = string.Format(
                "{0}/{1}/{2}/{3}.pdf",
                _nsd.AWS_Bucket_Folder_norraRix(),
                _loginUser.Empresa.DSRazonSocial,
                _nsd.AWS_Bucket_Folder_Nots_norraRix(),
                _Msj.Id);

            iS3Manager _s3Man = new iS3Manager(_nsd.AWS_AK_norraRix(), _nsd.AWS_SK_norraRix(), Amazon.RegionEndpoint.GetBySystemName(_nsd.AWS_sRG_norraRix()));

            var fle = await _s3Man.ReadStream(_nsd.AWS_Bucket_norraRix(), adjuntoKey);

            // A missing or empty attachment is logged, not shown to the user.
            if (fle == null || fle.Length == 0)
            {
                LogHelper.WriteLog("No pudimos obtener el adjunto --> " + adjuntoKey, true, true);
                return;
            }

            MsgLabel_Ver.IsVisible = true;
            MsgLabel_Ampliar.IsVisible = true;
            MsgLabel_RefrescarImg_1.IsVisible = true;
            fNav.IsVisible = true;
            Nav.IsVisible = true;

            // Same path as adjuntoKey under the bucket's public host; the viewers load this URL,
            // not the stream read above.
            string URLP = string.Format(
                "https://{0}.s3.amazonaws.com/{1}/{2}/{3}/{4}.pdf",
                _nsd.AWS_Bucket_norraRix(),
                _nsd.AWS_Bucket_Folder_norraRix(),
                _loginUser.Empresa.DSRazonSocial,
                _nsd.AWS_Bucket_Folder_Nots_norraRix(),
                _Msj.Id);

            await Task.Delay(2000);

            Nav.Source = ComponentsHelper.LoadPdf(URLP);

            // Kept for the tap handlers.
            fnltTL = MsgLabel_Texto.Text;
            fnlDest = URLP;
        }

        /// <summary>
        /// Blanking Nav before loading MNav keeps the PDF loaded in only one viewer at a time.
        /// </summary>
        private void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            controlGrid.IsVisible = false;
            Nav.Source = "about:blank";

            MNav.Source = ComponentsHelper.LoadPdf(fnlDest);
            MaxView.IsVisible = true;
        }

        /// <summary>
        /// Reverses the enlarge step and reloads the PDF into the inline viewer.
        /// </summary>
        private void uTapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            MaxView.IsVisible = false;
            MNav.Source = "about:blank";

            Nav.Source = ComponentsHelper.LoadPdf(fnlDest);
            controlGrid.IsVisible = true;
        }

        /// <summary>
        /// Both viewers are reloaded, including the one currently showing about:blank.
        /// </summary>
        private void TapGestureRecognizer_Tapped_1(object sender, EventArgs e)
        {
            MNav.Reload();
            Nav.Reload();
        }
    }
}
