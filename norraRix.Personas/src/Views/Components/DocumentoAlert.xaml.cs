/*
 * Shows one Documentos entry as a modal page where the user can read its PDF and sign it as
 * conforming or disconforming. StartUp fills the labels, reads the PDF from one S3 location and
 * uploads it under a temporary key in another bucket, then points the Nav web view at that copy.
 * It stores the key and URL in fields that EliminarTemporal and the tap handlers read later.
 * SgnBtn_Clicked checks connectivity, the observation text and the certificate loaded in StartUp,
 * then posts the signing fields and refreshes the home page's list. OnDisappearing deletes the
 * temporary copy.
 */
using norraRix.Personas.Extensions;
using norraRix.Personas.Helpers;
using norraRix.Personas.Models;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using TB.Objects;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace norraRix.Personas.Views.Components
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DocumentoAlert : ContentPage
    {
        /// <summary>
        /// Entry passed to the constructor; StartUp reads its title, period, colour, Id and
        /// Documento, and SgnBtn_Clicked sends its Id.
        /// </summary>
        public Documentos _Msj;
        /// <summary>
        /// Stays false until OnAppearing finishes StartUp, so CloseMe ignores close requests made
        /// while loading; the StartUp error paths set it to true first so that their own CloseMe
        /// call does pop the page.
        /// </summary>
        bool isVisible = false;
        /// <summary>
        /// Copy of the observation label text, taken at the end of a successful StartUp.
        /// </summary>
        string fnltTL = "";
        /// <summary>
        /// Public URL of the temporary PDF copy; both tap handlers reload the viewers from it.
        /// </summary>
        string fnlDest = "";
        /// <summary>
        /// Key of the temporary copy; it stays empty unless the upload succeeds, and in that case
        /// EliminarTemporal has nothing to delete.
        /// </summary>
        string svdFle = "";
        /// <summary>
        /// Loaded in StartUp from HomePage.GetCertificado(true); SgnBtn_Clicked checks its
        /// DTFechaVigenciaHasta before signing.
        /// </summary>
        jalmeRo._Objetos.sCertificado myCertificado;

        public DocumentoAlert
            (Documentos Msj)
        {
            InitializeComponent();

            _Msj = Msj;
        }

        /// <summary>
        /// Clears the flag before awaiting the pop, so a second call made while the pop is still
        /// running returns without popping again.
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
        /// boton hardware
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            // The close runs on the UI thread once this returns. The method returns true so the
            // system never performs its own back navigation on top of it.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await CloseMe();
            });


            return true;
        }

        /// <summary>
        /// En la aparicion
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // The spinner covers controlGrid for the whole S3 read and upload.
            await Spinner.SpinnerRender(controlGrid, true);

            await StartUp();

            await Spinner.SpinnerRender(controlGrid, false);

            // Set only after StartUp returns, so the back button and the close button do nothing
            // until the page is ready.
            isVisible = true;
        }

        protected override async void OnDisappearing()
        {
            // Runs when the modal is popped, removing the temporary upload made by StartUp.
            await EliminarTemporal();

            base.OnDisappearing();
        }

        //-------- Botones de Navegación ----------//

        /// <summary>
        /// Click en el boton cerrar
        /// </summary>
        async void CloseButton_Clicked(object sender, EventArgs e) => await CloseMe();




        async Task StartUp()
        {
            // Viewer controls stay hidden until the copy has been uploaded successfully.
            MsgLabel_Ver.IsVisible = false;
            MsgLabel_Ampliar.IsVisible = false;
            MsgLabel_RefrescarImg_1.IsVisible = false;
            fNav.IsVisible = false;
            Nav.IsVisible = false;

            // Casts the main page to HomePage; the certificate is needed later by SgnBtn_Clicked.
            myCertificado = await (App.GetApp().MainPage as HomePage).GetCertificado(true);

            User user = PreferencesHelper.GetLoginUser();

            // Title on the first line, period on the second.
            MsgLabel_Titulo.Text =
                _Msj.Titulo +
                System.Environment.NewLine +
                _Msj.Periodo;

            // _Msj.Img holds a hex colour string that is used as the status marker's background.
            MsgImg_Estado.BackgroundColor =
                Color.FromHex(_Msj.Img);

            

            // When there is no observation, the label keeps the text set in XAML.
            if (false == string.IsNullOrEmpty(_Msj.Documento.DSObservacionEstado))
            {
                MsgLabel_Texto.Text = _Msj.Documento.DSObservacionEstado;
            }

            // Only Estado 2 shows the signing options; for any other value StkOptions keeps its
            // XAML visibility.
            if (_Msj.Estado == 2)
            {
                StkOptions.IsVisible = true;
            }

            // Defaults to conforming; SelectDocs then hides the observation entry and sets the
            // matching images.
            rConforme.IsChecked = true;
            rDisconforme.IsChecked = false;

            SelectDocs();

            // The connectivity check runs after the form is filled but before any S3 call.
            if (!await App.GetApp().HayInternet())
            {
                await DisplayAlert(
                    "Conectividad",
                    "No hay conexion a internet",
                    "OK"
                    );

                isVisible = true;
                await this.CloseMe();
                return;
            }


            // myData supplies the credentials, regions, buckets and folders for all three S3
            // clients in this file.
            NSData.Data myData = new NSData.Data(
                Dll.Shared.norraRix.MobileApps.Constants.KeyConstants.internalProductsIdentifier);

            Dll.Shared.norraRix.MobileApps.iRekognition.iS3Manager myS3client =
                new Dll.Shared.norraRix.MobileApps.iRekognition.iS3Manager(
                myData.AWS_AK_iC(),
                myData.AWS_SK_iC(),
                Amazon.RegionEndpoint.GetBySystemName(myData.AWS_sRG_iC())
            );

            var mybucket = myData.AWS_Bucket_iC();
            var myfolder = myData.AWS_Bucket_Folder_iC();

            // A document with a signed URL is read from the second set of credentials, bucket and
            // folder instead of the first.
            if (!string.IsNullOrEmpty(_Msj.Documento.DSURLFirmado))
            {
                myS3client =
                new Dll.Shared.norraRix.MobileApps.iRekognition.iS3Manager(
                myData.AWS_AK_iS(),
                myData.AWS_SK_iS(),
                Amazon.RegionEndpoint.GetBySystemName(myData.AWS_sRG_iS())
                );

                mybucket = myData.AWS_Bucket_iS();
                myfolder = myData.AWS_Bucket_Folder_iS();
            }


            // Source key, with the Id upper-cased and wrapped in braces: folder "f" with Id "ab12"
            // gives "f/{GuidToken}/{CDPersona}/{AB12}.pdf".
            var TmpFle =
                $"{myfolder}" +
                $"/{user.Empresa.GuidToken}" +
                $"/{user.CDPersona}" +
                $"/{{{_Msj.Id.ToUpper()}}}.pdf"
                ;

            // Destination key, named by a 14-digit timestamp that runs from year to second.
            var TmpDst =
                $"Temp" +
                $"/{user.Empresa.DSRazonSocial}" +
                $"/iCP" +
                $"/{user.CDPersona}" +
                $"/vDocs" +
                $"/{Dll.Shared.norraRix.MobileApps.Constants.DateTimeConstants.currentArgentinianDateTime().ToString("yyyyMMddHHmmss")}.pdf"
                ;

            var myStream = await myS3client.ReadStream(mybucket, TmpFle);

            // A null stream and an empty stream are both treated as a missing attachment.
            if (myStream == null || myStream.Length == 0)
            {
                LogHelper.WriteLog($"No pudimos obtener el adjunto --> {TmpFle}", true);
                await DisplayAlert(
                    "Ups!",
                    "No pudimos obtener el adjunto",
                    "OK"
                    );

                isVisible = true;
                await this.CloseMe();
                return;
            }

            // Third client; it writes the copy, and EliminarTemporal uses the same credentials to
            // delete it.
            Dll.Shared.norraRix.MobileApps.iRekognition.iS3Manager iCClient =
                new Dll.Shared.norraRix.MobileApps.iRekognition.iS3Manager(
                myData.AWS_AK_norraRix(),
                myData.AWS_SK_norraRix(),
                Amazon.RegionEndpoint.GetBySystemName(myData.AWS_sRG_norraRix())
                );

            var RtaDestino = $"{TmpDst}";

            // A failed upload logs both keys and closes the page without showing the viewer.
            if(!await iCClient.UploadFile(myData.AWS_Bucket_norraRix(), RtaDestino, myStream))
            {
                LogHelper.WriteLog($"No pudimos mover el adjunto --> {TmpFle} --> {TmpDst}", true);
                await DisplayAlert(
                    "Ups!",
                    "No pudimos perparar el adjunto",
                    "OK"
                    );

                isVisible = true;
                await this.CloseMe();
                return;
            }

            // Fixed two-second wait after the upload before the viewer controls appear and load
            // the new object.
            await Task.Delay(2000);

            MsgLabel_Ver.IsVisible = true;
            MsgLabel_Ampliar.IsVisible = true;
            MsgLabel_RefrescarImg_1.IsVisible = true;
            fNav.IsVisible = true;
            Nav.IsVisible = true;


            // Virtual-hosted style S3 URL built from the destination bucket and key.
            var myDoc = $"https://{myData.AWS_Bucket_norraRix()}.s3.amazonaws.com/{TmpDst}";

            Nav.Source = ComponentsHelper.LoadPdf(myDoc);

            // Saved only on success, so the tap handlers and cleanup never see a partial result.
            fnltTL = MsgLabel_Texto.Text;
            fnlDest = myDoc;
            svdFle = RtaDestino;
        }


        /// <summary>
        /// Exceptions are caught and logged so that a failed delete cannot escape from the async
        /// void OnDisappearing.
        /// </summary>
        async Task EliminarTemporal()
        {
            try
            {
                if (false == string.IsNullOrEmpty(svdFle))
                {
                    NSData.Data myData = new NSData.Data(
                        Dll.Shared.norraRix.MobileApps.Constants.KeyConstants.internalProductsIdentifier);

                    await new Dll.Shared.norraRix.MobileApps.iRekognition.iS3Manager(
                        myData.AWS_AK_norraRix(),
                        myData.AWS_SK_norraRix(),
                        Amazon.RegionEndpoint.GetBySystemName(myData.AWS_sRG_norraRix())
                        ).DeleteFile(
                        myData.AWS_Bucket_norraRix(),
                        svdFle
                        );
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog($"Al eliminar Temporal: '{ex.Message}'", true);
            }
        }

        void RadioButton_CheckedChanged(object sender, CheckedChangedEventArgs e) => SelectDocs();
        /// <summary>
        /// Mirrors the image buttons onto the radio buttons; changing IsChecked can raise
        /// CheckedChanged, so SelectDocs may run more than once.
        /// </summary>
        void ImgButton_Conforme(object sender, EventArgs e)
        {
            rConforme.IsChecked = true;
            rDisconforme.IsChecked = false;

            SelectDocs();
        }
        void ImgButton_Disconforme(object sender, EventArgs e)
        {
            rConforme.IsChecked = false;
            rDisconforme.IsChecked = true;

            SelectDocs();
        }
        /// <summary>
        /// Clears the observation on every call, so switching between choices discards any text
        /// already typed. The selected option shows rdoS.png and the other shows rdo.png.
        /// </summary>
        void SelectDocs()
        {
            ObservacionEntry.Text = "";
            ObservacionEntry.IsVisible = rDisconforme.IsChecked;

            ImgConforme.Source = rConforme.IsChecked ?
                ImageSource.FromFile("Images/rdoS.png") :
                ImageSource.FromFile("Images/rdo.png");

            ImgDisconforme.Source = rDisconforme.IsChecked ?
                ImageSource.FromFile("Images/rdoS.png") :
                ImageSource.FromFile("Images/rdo.png");
        }

        async void SgnBtn_Clicked(object sender, EventArgs e)
        {
            if (!await App.GetApp().HayInternet())
            {
                await DisplayAlert(
                    "Conectividad",
                    "No hay conexion a internet",
                    "OK"
                    );
                return;
            }

            // A disconforming signature needs an observation of at least 10 characters; for
            // example, 9 characters is rejected.
            if (rDisconforme.IsChecked && ObservacionEntry.Text.Length < 10)
            {
                await DisplayAlert(
                    "Validacion",
                    "Debe ingresar una observacion más detallada",
                    "OK"
                    );
                return;
            }

            try
            {
                // Answering "No" skips everything; the finally block still hides the spinner, even
                // though it was never shown.
                if (await DisplayAlert(
                    "Firma Digital",
                    rDisconforme.IsChecked ?
                    "Desea firmar el documento en disconformidad?" :
                    "Desea firmar el documento en conformidad?",
                    "Si",
                    "No"
                    ))
                {
                    await Spinner.SpinnerRender(controlGrid, true);

                    TB.Tools myTools =
                        App.GetApp().iTools;


                    Dll.Shared.norraRix.MobileApps.Helpers.ApiHelper myAPI =
                        App.GetApp().apiHelper;

                    Dll.Shared.norraRix.MobileApps.Helpers.EncriptionHelper myEncrypter =
                        App.GetApp().iEncripter;

                    User myu = PreferencesHelper.GetLoginUser();


                    // The returns in these checks leave the page open, and the finally block
                    // removes the spinner.
                    if (myCertificado.DTFechaVigenciaHasta == null)
                    {
                        await DisplayAlert(
                        "Validacion",
                        "El certificado no adjudica una vigencia valida",
                        "OK"
                        );
                        return;
                    }

                    // Uses the same clock as the temporary key's timestamp; a certificate is
                    // accepted until that moment passes.
                    if (myCertificado.DTFechaVigenciaHasta.Value < Dll.Shared.norraRix.MobileApps.Constants.DateTimeConstants.currentArgentinianDateTime())
                    {
                        await DisplayAlert(
                        "Validacion",
                        "El certificado se encuentra vencido",
                        "OK"
                        );
                        return;
                    }

                    // Token fields are sent as they are and the rest go through myEncrypter.XE;
                    // every value falls back to "" so the dictionary never holds null.
                    Dictionary<string, string> dic = new Dictionary<string, string>
                    {
                        { "Access_Token",  myu.Empresa.ISignConfig.Token.Access_Token ?? "" },
                        { "Refresh_Token",myu.Empresa.ISignConfig.Token.Refresh_Token ?? "" },
                        { "Product_Id",$"{myu.Empresa.ISignConfig.Token.Product_Id:d}" },
                        { "Version", myu.Empresa.ISignConfig.Token.Version ?? "" },
                        { "Origin", myu.Empresa.ISignConfig.Token.Origin ?? "" },
                        { "Server", myu.Empresa.ISignConfig.Token.Server ?? "" },
                        { "ATE", myEncrypter.XE(myu.Empresa.GuidToken) ?? "" },
                        { "DSE", myEncrypter.XE(myu.Empresa.DSRazonSocial) ?? "" },
                        { "IDT", myEncrypter.XE($"{myu.Documento}") ?? "" },
                        { "CDD", myEncrypter.XE($"{_Msj.Id}") ?? "" },
                        { "CDP", myEncrypter.XE($"{myu.CDPersona}") ?? "" },
                        { "ICC", myEncrypter.XE(rConforme.IsChecked ? "1" : "0") ?? "" },
                        { "DSO", myEncrypter.XE(ObservacionEntry.Text) ?? "" },
                        { "DSN", myEncrypter.XE(myu.NombreCompleto) ?? "" },
                        { "CDC", myEncrypter.XE(myCertificado.CDCertificado) ?? "" },
                        { "DSC", myEncrypter.XE(myCertificado.DSCertificado) ?? "" },
                        { "KEY", myEncrypter.XE(myu.Clave) ?? "" }
                    };

                    // The response pairs a status code (Key) with a message (Value).
                    var rta = await myAPI.PostAsync("sDocumentos", dic);

                    // Only HTTP 200 counts as a successful signature.
                    var okSgn = (rta.Key == HttpStatusCode.OK);

                    if (!okSgn)
                    {
                        LogHelper.WriteLog($"No firmo documento '{_Msj.Id}'" +
                            $"{Environment.NewLine}" +
                            $"\tCodigo: {rta.Key}" +
                            $"{Environment.NewLine}" +
                            $"\tMensaje: {rta.Value}", true
                            );
                    }

                    // The message differs by outcome, but the list refresh and the close happen in
                    // both cases.
                    await DisplayAlert(
                        "Firma Digital",
                        (okSgn ? "Documento firmado correctamente" :
                        $"Ups!" +
                        $"{Environment.NewLine}" +
                        $"Algo ha sucedido y " +
                        $"no pudimos firmar el documento"),
                        "OK");


                        await
                        (App.GetApp().MainPage as HomePage).
                        GetDocumentos("Todos", true);

                    await CloseMe();
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog($"SgnBtn_Clicked: '{ex.Message}'", true);

                await DisplayAlert(
                        "Firma Digital",
                        $"Ups!" +
                        $"{Environment.NewLine}" +
                        $"Algo ha sucedido y " +
                        $"no pudimos firmar el documento",
                        "OK");
            }
            finally
            {
                // Runs on every path, including the early returns inside the try and the exception
                // path.
                await Spinner.SpinnerRender(controlGrid, false);
            }
        }

        /// <summary>
        /// Removes focus from the entry when the user finishes typing.
        /// </summary>
        void ObservacionEntry_Completed(object sender, EventArgs e) => ObservacionEntry.Unfocus();

        /// <summary>
        /// Opens the enlarged viewer: Nav is blanked so the PDF is loaded in only one web view at a
        /// time, then MNav loads fnlDest.
        /// </summary>
        void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            controlGrid.IsVisible = false;
            Nav.Source = "about:blank";
            MNav.Source = ComponentsHelper.LoadPdf(fnlDest);
            MaxView.IsVisible = true;
        }

        /// <summary>
        /// Reverses the enlarged view, blanking MNav and loading the PDF back into Nav.
        /// </summary>
        void uTapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            MaxView.IsVisible = false;
            MNav.Source = "about:blank";
            Nav.Source = ComponentsHelper.LoadPdf(fnlDest);
            controlGrid.IsVisible = true;
        }

        /// <summary>
        /// Reloads both web views, including the one currently showing about:blank.
        /// </summary>
        void TapGestureRecognizer_Tapped_1(object sender, EventArgs e)
        {
            MNav.Reload();
            Nav.Reload();
        }
    }
}
