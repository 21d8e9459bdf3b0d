/*
 * Profile screen that shows the logged-in user's data, profile image and signature image, and
 * opens modal pages to edit them. Each time the page appears, StartUp shows a spinner, reads the
 * stored login user, asks the HomePage (which must be the app's MainPage) for the profile image,
 * certificate and signature settings, and fills the labels. SetImgFirma then chooses between
 * showing the signature image and showing the button that adds one.
 */
using norraRix.Personas.Extensions;
using norraRix.Personas.Helpers;
using System;
using System.IO;
using System.Threading.Tasks;

using Xamarin.Forms;
using Dll.Shared.norraRix.MobileApps.Constants;
using TB.Objects;
using jalmeRo._Objetos;

namespace norraRix.Personas.Views.Menu
{
    public partial class Perfil : ContentPage
    {
        public Perfil()
        {
            InitializeComponent();
            Title = "Mis Datos";
        }

        /// <summary>
        /// Returning true marks the hardware back press as handled, so the back button does not
        /// leave this page.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return true;
        }

        /// <summary>
        /// Runs on every appearance, so the data is reloaded when the page is shown again after an
        /// edit page.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            await StartUp();
        }

        async Task StartUp()
        {
            await Spinner.SpinnerRender(controlGrid, true);

            var LoginUser = PreferencesHelper.GetLoginUser();

            //Traigo imagen de perfil
            string userImage = await (App.GetApp().MainPage as HomePage).GetImageForProfile(true);
            if (!string.IsNullOrEmpty(userImage))
            {
                // The base64 text is decoded inside the stream factory, so decoding happens only
                // when the image needs the stream.
                var uImage = ImageSource.FromStream(() => new MemoryStream(Convert.FromBase64String(userImage)));
                if (uImage != null) { ImgObtained.Source = uImage; }
            }

            //Traigo datos de certificado
            sCertificado c = await (App.GetApp().MainPage as HomePage).GetCertificado(true);
            LblNombre.Text = LoginUser.NombreCompleto;
            // Shows only a masked form of the password, built from its length and an asterisk.
            LblClave.Text = App.GetApp().iTools.Convert_Length(LoginUser.Clave.Length, "*", "");
            LblDocumento.Text = $"{LoginUser.Documento}";
            LblCUIL.Text = LoginUser.CUIL;
            LblMail.Text = c.DSMail;

            await SetImgFirma();

            await Spinner.SpinnerRender(controlGrid, false);

        }
        async Task SetImgFirma()
        {
            // Resets both controls first, so nothing from an earlier appearance stays visible
            // while the settings load.
            BtnMiFirma.IsVisible = false;
            FrmMiFirma.IsVisible = false;
            ImgMiFirma.Source = null;

            ConfiguracionesFirmas config = await (App.GetApp().MainPage as HomePage).getSignatureConfigs(true);
            if (config != null)
            {
                string uri = config.Logo;
                if (!string.IsNullOrEmpty(uri))
                {
                    // Adds a yyyyMMddHHmmss query value, which gives each load its own URL so a
                    // cached older signature image is not reused.
                    string timestamp = DateTimeConstants.currentArgentinianDateTime().ToString("yyyyMMddHHmmss");
                    uri = uri + "?" + timestamp;
                    var imgFirma = ImageSource.FromUri(new Uri(uri));
                    if (imgFirma != null)
                    {
                        FrmMiFirma.IsVisible = true;
                        ImgMiFirma.Source = imgFirma;
                    }
                    else { BtnMiFirma.IsVisible = true; }
                }
                else { BtnMiFirma.IsVisible = true; }
            }
            else { BtnMiFirma.IsVisible = true; }
        }

        /// <summary>
        /// Each handler opens its edit page as a modal over this one.
        /// </summary>
        private async void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            Views.Components.ImageSearch page = new Views.Components.ImageSearch();
            await Navigation.PushModalAsync(page);
        }

        private async void CghMail(object sender, EventArgs e)
        {
            Views.Components.CambiarMail page = new Views.Components.CambiarMail();
            await Navigation.PushModalAsync(page);
        }
        private async void ChgPwd(object sender, EventArgs e)
        {
            Views.Components.CambiarClave page = new Views.Components.CambiarClave();
            await Navigation.PushModalAsync(page);
        }

        private async void ChgSign(object sender, EventArgs e)
        {
            Views.Components.CambiarFirma page = new Views.Components.CambiarFirma();
            await Navigation.PushModalAsync(page);
        }
    }
}
