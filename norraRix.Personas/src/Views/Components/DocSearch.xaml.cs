/*
 * Lets the user attach one file to a parent page's attachment entry, either a camera photo, a
 * gallery image or a PDF from the file picker. Each picker handler clears the shared
 * FLoc/FName/FExt/Strm fields, checks permissions, then fills those fields from the chosen file
 * and calls FinalizarProceso. FinalizarProceso decides from the file name's ending how the
 * Items4S3 entry is filled in, hands the result to the parent page chosen by the page title, and
 * closes this modal page. Closing without a file (back button or close tap) goes through CloseMe
 * instead. CloseMe resets the entry to its empty state before notifying the parent the same way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Xamarin.Essentials;
using Color = System.Drawing.Color;
using Dll.Shared.norraRix.MobileApps.Constants;
using norraRix.Personas.Helpers;
using norraRix.Personas.Extensions;

namespace norraRix.Personas.Views.Components
{
    public partial class DocSearch : ContentPage
    {
        /// <summary>
        /// Parent page. It is cast to NuevaLicencia or SubirDocumentos depending on _title, so the
        /// title and the parent's type must match.
        /// </summary>
        Page _prnt;
        /// <summary>
        /// Attachment entry that is changed in place, both when a file is picked and when the page
        /// is closed without one.
        /// </summary>
        TB.Objects.Items4S3 _item;
        /// <summary>
        /// Chooses the branch in CloseMe and FinalizarProceso. It is compared upper-cased, so
        /// letter case in the caller's title does not matter.
        /// </summary>
        String _title;
        String _svd;
        /// <summary>
        /// Set in OnAppearing and cleared by CloseMe, so a second close request does nothing once
        /// the first has started.
        /// </summary>
        bool isVisible;

        /// <summary>
        /// Shared between the three picker handlers and FinalizarProceso. Each handler clears them
        /// first so values from an earlier pick are not reused.
        /// </summary>
        String FLoc;
        String FName;
        String FExt;
        Stream Strm;

        /// <summary>
        /// Only stores its arguments. Media setup and the spinner happen in OnAppearing.
        /// </summary>
        public DocSearch(Page prnt, String title, TB.Objects.Items4S3 item, String svd)
        {
            InitializeComponent();
            this._prnt = prnt;
            this._title = title;
            this._item = item;
            this._svd = svd;
        }

        private async Task CloseMe()
        {
            // Stops a back press and a close tap from both resetting the entry and popping the
            // page twice.
            if (!this.isVisible)
                return;

            try
            {
                this.isVisible = false;

                // Restores the entry's empty state, with the same values as the else branch of
                // FinalizarProceso, so closing without a file clears any earlier attachment.
                this._item.Id = this._item.Id_original;
                this._item.RtaDestino = "";
                this._item.FleDestino = "";
                this._item.URL = "";
                this._item.Clr = Color.White;
                this._item.FClr = Color.Black;
                this._item.Str = null;
                this._item.Img = "Images/attEmpty.png";
                switch (this._title.ToUpper())
                {
                    case "SOLICITAR LICENCIA":
                        await (this._prnt as norraRix.Personas.Views.Menu.NuevaLicencia).ReceiveAttach(this._item);
                        break;
                    case "ENVIAR DOCUMENTOS":
                        // For this title the parent receives _svd rather than the entry; the
                        // entry's reset is only visible through the shared object.
                        await (this._prnt as norraRix.Personas.Views.Menu.SubirDocumentos).ReceiveAttach(this._svd);
                        break;
                    default:
                        break;
                }
            }
            finally
            {
                // In finally so the modal page is popped even if the parent's ReceiveAttach
                // throws; that exception still propagates afterwards.
                await Navigation.PopModalAsync();
            }
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true cancels the default back navigation. CloseMe then does its own reset
            // and pop on the main thread.
            Device.BeginInvokeOnMainThread(async () => { await this.CloseMe(); });
            return true;
        }

        async void TapClose(object sender, EventArgs e)
        {
            await this.CloseMe();
        }

        protected async override void OnAppearing()
        {
            base.OnAppearing();
            // Plugin.Media must be initialized before TapCam and TapFdr query IsCameraAvailable or
            // IsPickPhotoSupported.
            await CrossMedia.Current.Initialize();
            this.isVisible = true;
            // Hides the spinner when the page first shows.
            await this.Spinner.SpinnerRender(this.controlGrid, false);
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        async void TapCam(object sender, EventArgs e)
        {
            FLoc = "";
            FName = "";
            FExt = "";
            Strm = null;

            // Permissions are requested one after another; the results are not checked here, and
            // the camera availability test below is what stops the flow.
            await PermissionsHelper.CheckPermission<Permissions.Media>();
            await PermissionsHelper.CheckPermission<Permissions.Photos>();
            await PermissionsHelper.CheckPermission<Permissions.StorageRead>();
            await PermissionsHelper.CheckPermission<Permissions.StorageWrite>();
            await PermissionsHelper.CheckPermission<Permissions.Camera>();
            await PermissionsHelper.CheckPermission<Permissions.Flashlight>();

            try
            {
                if (!CrossMedia.Current.IsCameraAvailable || !CrossMedia.Current.IsTakePhotoSupported)
                {
                    LogHelper.WriteLog($"TapCam: 'No se puede usar la cámara'", true, true);
                    await DisplayAlert("Buscador de Imagenes", "Habilitá el acceso a la cámara para continuar", "OK");
                    return;
                }

                await this.Spinner.SpinnerRender(this.controlGrid, true);
                // File name built from "Cam_" plus a 14-digit local timestamp down to the second,
                // so two captures within the same second get the same name.
                var FSave = "Cam_" + DateTimeConstants.currentArgentinianDateTime().ToString("yyyyMMddHHmmss") + ".jpg";
                // Front camera by default. With PhotoSize.MaxWidthHeight the larger side is scaled
                // to at most 600 pixels, and JPEG quality is 50.
                var file = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
                {
                    DefaultCamera = CameraDevice.Front,
                    Directory = "my_images",
                    Name = FSave,
                    PhotoSize = PhotoSize.MaxWidthHeight,
                    CustomPhotoSize = 60,
                    MaxWidthHeight = 600,
                    CompressionQuality = 50
                });
                // The spinner stays on while the camera is open and is hidden before the result is
                // checked, so a cancelled capture does not leave it showing.
                await this.Spinner.SpinnerRender(this.controlGrid, false);

                if (file == null)
                {
                    LogHelper.WriteLog($"TapCam: 'Captura de la imagen cancelada --> Archivo es NULL'", true, true);
                    await DisplayAlert("Buscador de Imagenes", "No seleccionaste ningún archivo", "OK");
                    return;
                }

                this.FLoc = file.Path;
                // Keeps the text after the last '/'. For "/data/my_images/Cam_x.jpg", LastIndexOf
                // gives the final slash, Substring gives "/Cam_x.jpg", and Substring(1) gives
                // "Cam_x.jpg". A path with no '/' makes LastIndexOf return -1, Substring(-1)
                // throws, and the catch below handles it.
                this.FName = this.FLoc.Substring(this.FLoc.ToUpper().LastIndexOf('/')).Substring(1);
                // Same step on the name: "Cam_x.jpg" becomes ".jpg", then "jpg". A name without a
                // dot throws and ends in the catch.
                this.FExt = this.FName.Substring(this.FName.ToUpper().LastIndexOf('.')).Substring(1);
                this.Strm = new MemoryStream();
                // Copies the image into a MemoryStream because the source stream is disposed by
                // the using block. The copy is what the entry keeps.
                using (Stream source = file.GetStream())
                    source.CopyTo(this.Strm);
                // Rewinds the copy so whoever reads the entry's stream starts at the first byte.
                this.Strm.Position = 0;
                await this.FinalizarProceso();
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog($"TapCam: '{ex.Message}'", true, true);
                // The exception may happen while the spinner is showing, so it is hidden here
                // before the alert.
                await this.Spinner.SpinnerRender(this.controlGrid, false);
                await DisplayAlert("Buscador de Imagenes", "No seleccionaste ningún archivo", "OK");
                return;
            }
        }

        async void TapFdr(object sender, EventArgs e)
        {
            FLoc = "";
            FName = "";
            FExt = "";
            Strm = null;

            await PermissionsHelper.CheckPermission<Permissions.Media>();
            await PermissionsHelper.CheckPermission<Permissions.Photos>();
            await PermissionsHelper.CheckPermission<Permissions.StorageRead>();
            await PermissionsHelper.CheckPermission<Permissions.StorageWrite>();

            try
            {
                // Only checks that picking is supported. The camera is not needed for this path,
                // so fewer permissions are requested above.
                if (!CrossMedia.Current.IsPickPhotoSupported)
                {
                    LogHelper.WriteLog($"TapFdr: 'No se puede usar el album'", true, true);
                    await DisplayAlert("Buscador de Imagenes", "Habilitá el acceso al album para continuar", "OK");
                    return;
                }

                await this.Spinner.SpinnerRender(this.controlGrid, true);
                // Uses the same resize and compression settings as the camera path, so picked
                // images are capped at 600 pixels on their larger side.
                var file = await CrossMedia.Current.PickPhotoAsync(new PickMediaOptions
                {
                    PhotoSize = PhotoSize.MaxWidthHeight,
                    CustomPhotoSize = 60,
                    MaxWidthHeight = 600,
                    CompressionQuality = 50
                });
                await this.Spinner.SpinnerRender(this.controlGrid, false);

                if (file == null)
                {
                    LogHelper.WriteLog($"TapFdr: 'Busqueda de la imagen cancelada --> Archivo es NULL'", true, true);
                    await DisplayAlert("Buscador de Imagenes", "No seleccionaste ningún archivo", "OK");
                    return;
                }

                this.FLoc = file.Path;
                // Same name and extension extraction as in TapCam; see the worked example there.
                this.FName = this.FLoc.Substring(this.FLoc.ToUpper().LastIndexOf('/')).Substring(1);
                this.FExt = this.FName.Substring(this.FName.ToUpper().LastIndexOf('.')).Substring(1);
                this.Strm = new MemoryStream();
                using (Stream source = file.GetStream())
                    source.CopyTo(this.Strm);
                this.Strm.Position = 0;
                await this.FinalizarProceso();
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog($"TapFdr: '{ex.Message}'", true, true);
                await this.Spinner.SpinnerRender(this.controlGrid, false);
                await DisplayAlert("Buscador de Imagenes", "No seleccionaste ningún archivo", "OK");
                return;
            }
        }

        async void TapPDF(object sender, EventArgs e)
        {
            FLoc = "";
            FName = "";
            FExt = "";
            Strm = null;

            await PermissionsHelper.CheckPermission<Permissions.Media>();
            await PermissionsHelper.CheckPermission<Permissions.Photos>();
            await PermissionsHelper.CheckPermission<Permissions.StorageRead>();
            await PermissionsHelper.CheckPermission<Permissions.StorageWrite>();

            try
            {
                // Each platform identifies PDF in its own way: iOS and macOS use a uniform type
                // identifier, Android a MIME type, and UWP and Tizen a file extension.
                var customFileType = new FilePickerFileType(
                    new Dictionary<DevicePlatform, IEnumerable<String>>
                    {
                        { DevicePlatform.iOS, new[] {"com.adobe.pdf"} },
                        { DevicePlatform.Android, new[] {"application/pdf"} },
                        { DevicePlatform.UWP, new[] {".pdf"} },
                        { DevicePlatform.Tizen, new[] {".pdf"} },
                        { DevicePlatform.macOS, new[] {"com.adobe.pdf" } },
                    });
                var options = new PickOptions
                {
                    PickerTitle = "Buscar Archivo PDF",
                    FileTypes = customFileType,
                };

                await this.Spinner.SpinnerRender(this.controlGrid, true);
                var result = await FilePicker.PickAsync(options);
                await this.Spinner.SpinnerRender(this.controlGrid, false);

                if (result == null)
                {
                    LogHelper.WriteLog($"TapPDF: 'Busqueda de PDF cancelada --> Archivo es NULL'", true, true);
                    await DisplayAlert("Buscador de Archivos", "No seleccionaste ningún archivo", "OK");
                    return;
                }

                // FilePicker gives the file name directly, so only the extension has to be cut out
                // of it.
                this.FLoc = result.FullPath;
                this.FName = result.FileName;
                this.FExt = this.FName.Substring(this.FName.ToUpper().LastIndexOf('.')).Substring(1);
                // The picker's stream is kept as it is, without copying, unlike the image paths.
                this.Strm = await result.OpenReadAsync();
                this.Strm.Position = 0;
                await this.FinalizarProceso();
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog($"TapPDF: '{ex.Message}'", true, true);
                await this.Spinner.SpinnerRender(this.controlGrid, false);
                await DisplayAlert("Buscador de Archivos", "No seleccionaste ningún archivo", "OK");
                return;
            }
        }
        /// <summary>
        /// Shows the spinner, fills in the entry according to the file ending, notifies the parent
        /// for the current title, then pops this page. If the title matches neither case, the entry
        /// is left unchanged and the page is only popped.
        /// </summary>
        private async Task FinalizarProceso()
        {
            await this.Spinner.SpinnerRender(this.controlGrid, true);
            switch (this._title.ToUpper())
            {
                case "SOLICITAR LICENCIA":
                    // The type is decided by the end of FName, tested case-insensitively, and not
                    // by FExt. PDF takes precedence over the image endings.
                    if (this.FName.EndsWith("pdf", StringComparison.OrdinalIgnoreCase))
                    {
                        // Id is the name without its extension and dot. For "Cam_x.jpg", the
                        // length is 9 and the extension length is 3, so Substring(0, 5) gives
                        // "Cam_x".
                        this._item.Id = this.FName.Substring(0, this.FName.Length - this.FExt.Length - 1);
                        this._item.RtaDestino = this.FLoc;
                        this._item.FleDestino = this.FName;
                        // URL holds the bare extension, for example "pdf" or "jpg", and not a
                        // location.
                        this._item.URL = this.FExt;
                        this._item.Clr = Color.FromArgb(0xb4, 0xe3, 0x36, 0x36);
                        this._item.FClr = Color.White;
                        this._item.Str = this.Strm;
                        this._item.Img = "Images/attPdf.png";
                    }
                    else if (this.FName.EndsWith("jpg", StringComparison.OrdinalIgnoreCase) || this.FName.EndsWith("jpeg", StringComparison.OrdinalIgnoreCase) || this.FName.EndsWith("gif", StringComparison.OrdinalIgnoreCase) || this.FName.EndsWith("png", StringComparison.OrdinalIgnoreCase))
                    {
                        this._item.Id = this.FName.Substring(0, this.FName.Length - this.FExt.Length - 1);
                        this._item.RtaDestino = this.FLoc;
                        this._item.FleDestino = this.FName;
                        this._item.URL = this.FExt;
                        this._item.Clr = Color.FromArgb(0xb4, 0x3a, 0x3a, 0x5b);
                        this._item.FClr = Color.White;
                        this._item.Str = this.Strm;
                        this._item.Img = "Images/attImg.png";
                    }
                    else
                    {
                        this._item.Id = this._item.Id_original;
                        this._item.RtaDestino = "";
                        this._item.FleDestino = "";
                        this._item.URL = "";
                        this._item.Clr = Color.White;
                        this._item.FClr = Color.Black;
                        this._item.Str = null;
                        this._item.Img = "Images/attEmpty.png";
                    }
                    // The parent is notified after the entry is updated, so it sees the new
                    // values.
                    await (this._prnt as norraRix.Personas.Views.Menu.NuevaLicencia).ReceiveAttach(this._item);
                    break;
                // Same classification as the branch above. Only the parent call after it differs.
                case "ENVIAR DOCUMENTOS":
                    if (this.FName.EndsWith("pdf", StringComparison.OrdinalIgnoreCase))
                    {
                        this._item.Id = this.FName.Substring(0, this.FName.Length - this.FExt.Length - 1);
                        this._item.RtaDestino = this.FLoc;
                        this._item.FleDestino = this.FName;
                        this._item.URL = this.FExt;
                        this._item.Clr = Color.FromArgb(0xb4, 0xe3, 0x36, 0x36);
                        this._item.FClr = Color.White;
                        this._item.Str = this.Strm;
                        this._item.Img = "Images/attPdf.png";
                    }
                    else if (this.FName.EndsWith("jpg", StringComparison.OrdinalIgnoreCase) || this.FName.EndsWith("jpeg", StringComparison.OrdinalIgnoreCase) || this.FName.EndsWith("gif", StringComparison.OrdinalIgnoreCase) || this.FName.EndsWith("png", StringComparison.OrdinalIgnoreCase))
                    {
                        this._item.Id = this.FName.Substring(0, this.FName.Length - this.FExt.Length - 1);
                        this._item.RtaDestino = this.FLoc;
                        this._item.FleDestino = this.FName;
                        this._item.URL = this.FExt;
                        this._item.Clr = Color.FromArgb(0xb4, 0x3a, 0x3a, 0x5b);
                        this._item.FClr = Color.White;
                        this._item.Str = this.Strm;
                        this._item.Img = "Images/attImg.png";
                    }
                    else
                    {
                        this._item.Id = this._item.Id_original;
                        this._item.RtaDestino = "";
                        this._item.FleDestino = "";
                        this._item.URL = "";
                        this._item.Clr = Color.White;
                        this._item.FClr = Color.Black;
                        this._item.Str = null;
                        this._item.Img = "Images/attEmpty.png";
                    }
                    // This parent receives _svd; the updated entry is not passed to it directly.
                    await (this._prnt as norraRix.Personas.Views.Menu.SubirDocumentos).ReceiveAttach(this._svd);
                    break;
                default:
                    break;
            }
            // Pops the page without clearing isVisible or going through CloseMe, so the entry
            // keeps the values set above.
            await Navigation.PopModalAsync();
        }
    }
}
