/*
 * Shows one leave request as a modal page: it fills labels from the request, then lists the
 * request's PDF attachments and opens a tapped one in an embedded viewer. On appearing, PDFs are
 * read from a folder in one S3 bucket and copied into a temporary folder in a second bucket. The
 * list items point at those copies. When the page disappears, each copy recorded in ListOfAttach
 * is deleted, so that list is the shared record of what must be cleaned up. CloseMe pops the page
 * only after startup has set isVisible.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Amazon;
using Dll.Shared.norraRix.MobileApps.Constants;
using Dll.Shared.norraRix.MobileApps.iRekognition;
using norraRix.Personas.Extensions;
using norraRix.Personas.Helpers;
using norraRix.Personas.Models;
using NSData;
using TB.Objects;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace norraRix.Personas.Views.Components
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LicenciaAlert : ContentPage
    {
        /// <summary>
        /// Besides the request data, Img is read as a hex colour for the status marker and for
        /// every section title.
        /// </summary>
        public Licencias Licencias;
        /// <summary>
        /// Each entry names a copy in the second bucket by folder and file name, and
        /// EliminarTemporal deletes exactly those paths.
        /// </summary>
        public List<ItemsS3> ListOfAttach;
        public string fnltTL = "";
        public string fnlDest = "";
        /// <summary>
        /// Stays false until StartUp and the spinner finish, and is cleared before popping, so
        /// early or repeated close requests cannot pop twice.
        /// </summary>
        bool isVisible;
        public LicenciaAlert(Licencias licencias)
        {
            InitializeComponent();
            Licencias = licencias;
            ListOfAttach = new List<ItemsS3>();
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
            // The pop runs on the main thread once this returns, and returning true stops the
            // platform from also closing the page.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await CloseMe();
            });
            return true;
        }
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // StartUp's early exits are plain returns, so the spinner is still hidden and
            // isVisible still set afterwards.
            await Spinner.SpinnerRender(controlGrid, true, 0);
            await StartUp();
            await Spinner.SpinnerRender(controlGrid, false, 0);
            isVisible = true;
        }
        protected async override void OnDisappearing()
        {
            // Detaches the list from the items before the files they point to are deleted.
            if (RptTemplate != null)
            {
                RptTemplate.ItemsSource = null;
            }
            await EliminarTemporal();
            base.OnDisappearing();
        }
        async void CloseButton_Clicked(object sender, EventArgs e)
        {
            await CloseMe();
        }
        async Task StartUp()
        {
            // With no connection nothing is filled in, and the page keeps its XAML defaults.
            if (!(await App.GetApp().HayInternet()))
            {
                return;
            }
            MsgLabel_TT_TT.Text = "Motivo: ";
            MsgLabel_TT_TX.Text = Licencias.Licencia.DSJustificacion;
            MsgImg_Estado.BackgroundColor = Color.FromHex(Licencias.Img);
            // Both DTFechaDesde and DTFechaHasta are read with .Value, so both must be set. Each
            // is shown as dd/MM/yyyy.
            MsgLabel_FDFH.Text = $"Del {Licencias.Licencia.DTFechaDesde.Value.ToString("dd/MM/yyyy")} al {Licencias.Licencia.DTFechaHasta.Value.ToString("dd/MM/yyyy")}";
            // Each optional row (Stck_*) stays hidden unless its value exists.
            if (Licencias.Licencia.DTFechaSolicito.HasValue)
            {
                MsgLabel_SOL_TT.TextColor = Color.FromHex(Licencias.Img);
                MsgLabel_SOL_TT.Text = "Fecha Solicitud: ";
                MsgLabel_SOL_TX.Text = Licencias.Licencia.DTFechaSolicito.Value.ToString("dd/MM/yyyy");
                Stck_SOL.IsVisible = true;
            }
            if (!string.IsNullOrEmpty(Licencias.Licencia.DSObservacion))
            {
                MsgLabel_OBS_TT.TextColor = Color.FromHex(Licencias.Img);
                MsgLabel_OBS_TT.Text = "Observaciones: ";
                MsgLabel_OBS_TX.Text = Licencias.Licencia.DSObservacion;
                Stck_OBS.IsVisible = true;
            }
            // Comparing the upper-cased state means "Aprobada" also matches. Any other state
            // leaves the three response rows hidden.
            switch (Licencias.Licencia.Estado.ToUpper())
            {
                case "APROBADA":
                    if (Licencias.Licencia.DTFechaAprobo.HasValue)
                    {
                        MsgLabel_RES_FECHA_TT.TextColor = Color.FromHex(Licencias.Img);
                        MsgLabel_RES_FECHA_TT.Text = "Fecha Aprobación: ";
                        MsgLabel_RES_FECHA_TX.Text = Licencias.Licencia.DTFechaAprobo.Value.ToString("dd/MM/yyyy");
                        Stck_RES_FECHA.IsVisible = true;
                    }
                    if (!string.IsNullOrEmpty(Licencias.Licencia.DSUsuario_Aprobo))
                    {
                        MsgLabel_RES_USER_TT.TextColor = Color.FromHex(Licencias.Img);
                        MsgLabel_RES_USER_TT.Text = "Aprobado Por: ";
                        MsgLabel_RES_USER_TX.Text = Licencias.Licencia.DSUsuario_Aprobo;
                        Stck_RES_USER.IsVisible = true;
                    }
                    if (!string.IsNullOrEmpty(Licencias.Licencia.DSObservacionRespuesta))
                    {
                        MsgLabel_RES_OBS_TT.TextColor = Color.FromHex(Licencias.Img);
                        MsgLabel_RES_OBS_TT.Text = "Observacion: ";
                        MsgLabel_RES_OBS_TX.Text = Licencias.Licencia.DSObservacionRespuesta;
                        Stck_RES_OBS.IsVisible = true;
                    }
                    break;
                // Reuses the same three response rows as the approved case, changing only their
                // title text and source fields.
                case "RECHAZADA":
                    if (Licencias.Licencia.DTFechaRechazo.HasValue)
                    {
                        MsgLabel_RES_FECHA_TT.TextColor = Color.FromHex(Licencias.Img);
                        MsgLabel_RES_FECHA_TT.Text = "Fecha Rechazo: ";
                        MsgLabel_RES_FECHA_TX.Text = Licencias.Licencia.DTFechaRechazo.Value.ToString("dd/MM/yyyy");
                        Stck_RES_FECHA.IsVisible = true;
                    }
                    if (!string.IsNullOrEmpty(Licencias.Licencia.DSUsuario_Rechazo))
                    {
                        MsgLabel_RES_USER_TT.TextColor = Color.FromHex(Licencias.Img);
                        MsgLabel_RES_USER_TT.Text = "Rechazado Por: ";
                        MsgLabel_RES_USER_TX.Text = Licencias.Licencia.DSUsuario_Rechazo;
                        Stck_RES_USER.IsVisible = true;
                    }
                    if (!string.IsNullOrEmpty(Licencias.Licencia.DSObservacionRespuesta))
                    {
                        MsgLabel_RES_OBS_TT.TextColor = Color.FromHex(Licencias.Img);
                        MsgLabel_RES_OBS_TT.Text = "Observacion: ";
                        MsgLabel_RES_OBS_TX.Text = Licencias.Licencia.DSObservacionRespuesta;
                        Stck_RES_OBS.IsVisible = true;
                    }
                    break;
                default:
                    break;
            }
            // The source folder is bucket folder/company token/person
            // code/Solicitud_Licencia/request id. For example, person 42 and request 7 end in
            // "/42/Solicitud_Licencia/7".
            User loginUser = PreferencesHelper.GetLoginUser();
            string strEmpresa = loginUser.Empresa.GuidToken;
            string strPersona = $"{loginUser.CDPersona}";
            Data NSD = new Data(KeyConstants.internalProductsIdentifier);
            iS3Manager s3 = new iS3Manager(NSD.AWS_AK_iC(), NSD.AWS_SK_iC(), RegionEndpoint.GetBySystemName(NSD.AWS_sRG_iC()));
            string fldrUrl = string.Format("{0}/{1}/{2}/Solicitud_Licencia/{3}", NSD.AWS_Bucket_Folder_iC(), strEmpresa, strPersona, Licencias.Licencia.CDSolicitud_Justificacion);
            // If nothing comes back, the method returns before the list is reset or bound.
            List<iS3Manager.s3Obj> objs = await s3.GetFolder(NSD.AWS_Bucket_iC(), fldrUrl, "pdf");
            if (objs == null || objs.Count == 0)
            {
                return;
            }
            // Starts a fresh list so only copies made in this run are shown and later deleted.
            ListOfAttach = new List<ItemsS3>();
            if (objs.Count > 0)
            {
                // Copies go through a second manager with its own credentials into a temporary
                // folder keyed by company name and person code.
                iS3Manager s3Attach = new iS3Manager(NSD.AWS_AK_norraRix(), NSD.AWS_SK_norraRix(), RegionEndpoint.GetBySystemName(NSD.AWS_sRG_norraRix()));
                string bucketDestino = NSD.AWS_Bucket_norraRix();
                string licenciasTempFolder = $"Temp/{loginUser.Empresa.DSRazonSocial}/iCP/{strPersona}/vLics";
                // processed numbers only successful copies, so labels and file names stay
                // consecutive (1, 2, 3…) even when some objects fail. errors counts each failure.
                int processed = 1;
                int errors = 0;
                foreach (var obj in objs)
                {
                    System.IO.Stream st = await s3.ReadStream(obj.Objeto.BucketName, obj.Objeto.Key);
                    // An unreadable or empty object is logged and skipped without using up a
                    // number.
                    if (st == null || st.Length == 0)
                    {
                        LogHelper.WriteLog($"No pudimos obtener el adjunto: '{obj.Objeto.BucketName}/{obj.Objeto.Key}'", true, true);
                        errors++;
                        continue;
                    }
                    // The name is the current timestamp plus the index, for example
                    // "…140509_3.pdf" for the third copy made at 14:05:09. The index keeps names
                    // distinct when several copies share the same second.
                    string fleDestino = $"{DateTimeConstants.currentArgentinianDateTime().ToString("yyyyMMddHHmmss") }_{processed}.pdf";
                    string fullPathDestino = $"{licenciasTempFolder}/{fleDestino }";
                    var uploadResult = await s3Attach.UploadFile(bucketDestino, fullPathDestino, st);
                    if (!uploadResult)
                    {
                        LogHelper.WriteLog($"No pudimos copiar el adjunto de '{obj.Objeto.BucketName}/{obj.Objeto.Key}' hasta '{bucketDestino}/{fullPathDestino}'", true, true);
                        errors++;
                        continue;
                    }
                    // The URL points straight at the copied object in the second bucket. The
                    // folder and file name stored in ItemsS3 are recombined later for deletion.
                    string url = $"https://{bucketDestino}.s3.amazonaws.com/{licenciasTempFolder}/{fleDestino}";
                    ListOfAttach.Add(new ItemsS3($"Attach N.{processed.ToString()}", licenciasTempFolder, fleDestino, url, "Images/attPdf.png"));
                    processed++;
                }
            }
            // This is reached only when the source folder returned at least one object, even if
            // every copy failed and the list is empty.
            RptTemplate.ItemsSource = ListOfAttach;
        }
        async Task EliminarTemporal()
        {
            try
            {
                // A null list is replaced so the count check below cannot throw.
                if (ListOfAttach == null)
                {
                    ListOfAttach = new List<ItemsS3>();
                }
                if (ListOfAttach.Count > 0)
                {
                    Data NSD = new Data(KeyConstants.internalProductsIdentifier);
                    iS3Manager s3 = new iS3Manager(NSD.AWS_AK_norraRix(), NSD.AWS_SK_norraRix(), RegionEndpoint.GetBySystemName(NSD.AWS_sRG_norraRix()));
                    foreach (ItemsS3 io in ListOfAttach)
                    {
                        // Deletes one file at a time, using the same folder/name key that the
                        // upload used. An exception stops the remaining deletes and is only
                        // logged.
                        await s3.DeleteFile(NSD.AWS_Bucket_norraRix(), io.RtaDestino + "/" + io.FleDestino);
                    }
                }
                return;
            }
            catch (Exception ex0)
            {
                LogHelper.WriteLog($"Al eliminar Temporal: '{ex0.Message}'", true, true);
            }
        }
        async void RptTemplate_ItemTapped(object sender, EventArgs e)
        {
            try
            {
                if (!(await App.GetApp().HayInternet()))
                {
                    await this.DisplayAlert("Conectividad", "No hay conexion a internet", "OK");
                    return;
                }
                // Clearing the selection right away lets the same item be tapped again.
                if (RptTemplate.SelectedItem != null)
                {
                    ItemsS3 item = RptTemplate.SelectedItem as ItemsS3;
                    RptTemplate.SelectedItem = null;
                    RptTemplate.Unfocus();
                    // Hides the list, waits two seconds, then gives MNav the source that
                    // ComponentsHelper builds from the copy's URL and shows the viewer.
                    controlGrid.IsVisible = false;
                    await Task.Delay(2000);
                    string URL = item.URL;
                    MNav.Source = ComponentsHelper.LoadPdf(URL);
                    MaxView.IsVisible = true;
                }
                return;
            }
            catch (Exception ex0)
            {
                LogHelper.WriteLog($"Al visualizar attach: '{ex0.Message}'", true, true);
            }
        }
        /// <summary>
        /// Closes the viewer: hides MaxView, blanks MNav so the document is unloaded, and shows the
        /// list again.
        /// </summary>
        void uTapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            MaxView.IsVisible = false;
            MNav.Source = "about:blank";
            controlGrid.IsVisible = true;
        }
        /// <summary>
        /// Reloads whatever source MNav currently holds.
        /// </summary>
        void TapGestureRecognizer_Tapped_1(object sender, EventArgs e)
        {
            MNav.Reload();
        }
    }
}
