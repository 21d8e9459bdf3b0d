/*
 * Modal page that gets a photo from the rear camera or the album, uploads it to S3 under a key
 * built from the logged-in user, and then closes. TapCam and TapFdr each obtain a MediaFile, pass
 * it to ProcessFile, and then call CloseMe. The shared isVisible flag is set only after
 * OnAppearing has initialized the media plugin. CloseMe clears it so the modal pop and the detail
 * swap happen once.
 */
using System;
using System.IO;
using norraRix.Personas.Helpers;
using norraRix.Personas.Models;
using Plugin.Media;
using Plugin.Media.Abstractions;
using System.Threading.Tasks;
using Xamarin.Forms;
using Dll.Shared.norraRix.MobileApps.Constants;
using Dll.Shared.norraRix.MobileApps.iRekognition;
using Amazon;

namespace norraRix.Personas.Views.Components
{
    public partial class ImageSearch : ContentPage
    {
        /// <summary>
        /// True from the end of OnAppearing until CloseMe starts closing; CloseMe acts only while
        /// it is true.
        /// </summary>
        bool isVisible;
        #region Constructor
        public ImageSearch()
        {
            InitializeComponent();
        }
        #endregion

        #region lyfeCycle
        protected async override void OnAppearing()
        {
            base.OnAppearing();
            // Initialize is awaited before isVisible is set, so a close request made while
            // initialization is pending is ignored by CloseMe.
            await CrossMedia.Current.Initialize();
            isVisible = true;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }
        #endregion

        async Task CloseMe()
        {
            if(isVisible)
            {
                // Cleared before the await, so a second CloseMe (for example a tap plus the back
                // button) arriving during PopModalAsync sees false and does nothing.
                isVisible = false;
                await Navigation.PopModalAsync();
                App.SetupDetail(new Menu.Perfil());
            }
        }

        protected override bool OnBackButtonPressed()
        {
            // CloseMe runs on the UI thread once this returns; returning true always suppresses the
            // default back navigation, so the page is only ever closed through CloseMe.
            Device.BeginInvokeOnMainThread(async () => { await CloseMe(); });

            return true;
        }

        #region headerClose
        async void TapClose(object sender, EventArgs e)
        {
            await CloseMe();
        }
        #endregion

        #region camAction
        async void TapCam(object sender, EventArgs e)
        {
            // Both must hold; if the device has no camera or the plugin cannot take photos, the
            // method alerts and stops before TakePhotoAsync.
            if (!CrossMedia.Current.IsCameraAvailable || !CrossMedia.Current.IsTakePhotoSupported)
            {
                LogHelper.WriteLog("TapCam: 'No se puede usar la cámara'", true, true);
                await DisplayAlert("Buscador de Imagenes", "Habilitá el acceso a la cámara para continuar", "OK");
                return;
            }           

            // The timestamp has 14 digits down to the second, so two captures within the same
            // second get the same name.
            var picName = "Profile_" + DateTimeConstants.currentArgentinianDateTime().ToString("yyyyMMddHHmmss") + ".jpg";
            var file = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
            {
                DefaultCamera = CameraDevice.Rear,
                PhotoSize = PhotoSize.Custom,
                CustomPhotoSize = 60,
                CompressionQuality = 50,
                Directory = "my_images",
                Name = picName,
                MaxWidthHeight = 600,
            });

            // TakePhotoAsync yields null when no photo comes back, for example when the user
            // leaves the camera without shooting.
            if (file == null)
            {
                LogHelper.WriteLog("TapCam: 'Captura de la imagen cancelada --> Archivo es NULL'", true, true);
                await DisplayAlert("Buscador de Imagenes", "No seleccionaste ningún archivo", "OK");
                return;
            }

            // CloseMe runs whatever ProcessFile did, so the page also closes after the no-internet
            // or upload-failure alert.
            await ProcessFile(file);

            await CloseMe();
        }
        #endregion

        #region fdrAction
        async void TapFdr(object sender, EventArgs e)
        {
            if (!CrossMedia.Current.IsPickPhotoSupported)
            {
                LogHelper.WriteLog("TapFdr: 'No se puede usar el album'", true, true);
                await DisplayAlert("Buscador de Imagenes", "Habilitá el acceso al album para continuar", "OK");
                return;
            }

            // Same size and compression settings as the camera path; no directory or name is given
            // because the picked file already exists.
            var file = await CrossMedia.Current.PickPhotoAsync(new PickMediaOptions
            {
                PhotoSize = PhotoSize.Custom,
                CustomPhotoSize = 60,
                CompressionQuality = 50,
                MaxWidthHeight = 600
            });
                
            if (file == null)
            {
                LogHelper.WriteLog("TapFdr: 'Busqueda de la imagen cancelada --> Archivo es NULL'", true, true);
                await DisplayAlert("Buscador de Imagenes", "No seleccionaste ningún archivo", "OK");
                return;
            }

            await ProcessFile(file);

            await CloseMe();
        }
        #endregion

        #region procesaImagen
        async Task ProcessFile(MediaFile file)
        {
            if (file == null)
            {
                LogHelper.WriteLog("ProcessFile: 'Procesamiento de la imagen cancelada --> Archivo es NULL'", true, true);
                await DisplayAlert("Procesamiento de Imagenes", "No seleccionaste ningún archivo", "OK");
                return;
            }

            // Checked before the image is read, so nothing is copied into memory while offline.
            if (!await App.GetApp().HayInternet())
            {
                await DisplayAlert("Conectividad", "No hay conexion a internet", "OK");
                return;
            }

            // The whole image is copied into memory so the plugin's stream can be disposed before
            // the upload, then rewound so the upload reads from the first byte.
            var ms = new MemoryStream();
            using (Stream source = file.GetStream())
                source.CopyTo(ms);
            ms.Position = 0;
            ms.Seek(0, SeekOrigin.Begin);

            // Precondition: a logged-in user with Empresa set, since both are dereferenced when
            // building the key.
            var user = PreferencesHelper.GetLoginUser();

            // Keys, region and bucket for S3 all come from this NSData.Data instance built from
            // KeyConstants.internalProductsIdentifier.
            var credentials = new NSData.Data(KeyConstants.internalProductsIdentifier);
            var s3Manager = new iS3Manager(credentials.AWS_AK_iC(), credentials.AWS_SK_iC(), RegionEndpoint.GetBySystemName(credentials.AWS_sRG_iC()));
            // The key is folder/GuidToken/CDPersona/MiFoto.png, fixed per person, so every upload
            // for the same person targets the same object.
            var filePath = string.Format("{0}/{1}/{2}/MiFoto.png", credentials.AWS_Bucket_Folder_iC(), user.Empresa.GuidToken, user.CDPersona);
            // UploadFile reports failure as false; it is only logged and alerted here, and nothing
            // is returned, so callers cannot tell success from failure.
            if (!await s3Manager.UploadFile(credentials.AWS_Bucket_iC(), filePath, ms)) {
                LogHelper.WriteLog($"ProcessFile: Procesamiento de la imagen cancelada --> No subio archivo '{filePath}' a s3", true, true);
                await DisplayAlert("Ups!", "No pudimos guardar la imagen. Aguarda un instante e intentalo nuevamente.", "OK");
            }
        }
        #endregion
    }
}
