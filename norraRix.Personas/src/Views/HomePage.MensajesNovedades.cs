/*
 * Loads the two home-page feeds for the logged-in person: messages from the documents API and news
 * images from S3. GetMensajes serves a persisted message list while it is fresh. Otherwise, when
 * online, it calls the sDocuments endpoint, replaces and persists the list for thirty minutes, and
 * falls back to the stored list when the call fails. S3_GetNovedades lists image objects under the
 * company's Cartelera prefix in S3 and uses a shared default prefix when that finds no images.
 * Page_Appearing runs the page setup steps in a fixed order each time the page appears.
 */
using CarouselView.FormsPlugin.Abstractions;
using Dll.Shared.norraRix.MobileApps.Constants;
using norraRix.Personas.Helpers;
using norraRix.Personas.Models;
using Newtonsoft.Json;
using jalmeRo._Objetos.iSign;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing.Common;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;

namespace norraRix.Personas.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HomePage : MasterDetailPage
    {
        #region Obtener Testimonios
        /// <summary>
        /// Returns messages newest first by DT. Every path, including the catch, returns the
        /// persisted list sorted, so callers get stale or empty data instead of an exception.
        /// </summary>
        public async Task<List<TB.Objects.Mensajes>> GetMensajes(bool forceRefresh = false)
        {
            MensajesPersistedData persistedData = PreferencesHelper.GetPersistedData(typeof(MensajesPersistedData)) as MensajesPersistedData;
            // Missing data, a null list or no expiry are all replaced by an empty list dated a
            // year back, so it counts as expired and the refresh branch runs.
            if ((persistedData == null) || (persistedData.Mensajes == null) || !persistedData.ValidUntil.HasValue)
            {
                persistedData = new MensajesPersistedData() { Mensajes = new List<TB.Objects.Mensajes>() };
                persistedData.ValidUntil = DateTimeConstants.currentArgentinianDateTime().AddYears(-1); // Vencido
            }

            try
            {
                // The cache is used only when it is non-empty, not forced and not expired. An
                // empty cached list always triggers a refresh, even when ValidUntil is in the
                // future.
                if ((persistedData.Mensajes.Count() > 0) && !forceRefresh && persistedData.ValidUntil.HasValue && (persistedData.ValidUntil.Value >= DateTimeConstants.currentArgentinianDateTime()))
                {
                    return persistedData.Mensajes.OrderByDescending(o => o.DT).ToList();
                }
                else
                {
                    // When offline, whatever is stored is returned, possibly empty or expired. The
                    // expiry is left as it is, so the next online call still refreshes.
                    if (!await App.GetApp().HayInternet())
                    {
                        return persistedData.Mensajes.OrderByDescending(o => o.DT).ToList();
                    }
                    else
                    {
                        TB.Tools iTools = App.GetApp().iTools;
                        Dll.Shared.norraRix.MobileApps.Helpers.ApiHelper apiHelper = App.GetApp().apiHelper;
                        var iEncripter = App.GetApp().iEncripter;
                        User user = PreferencesHelper.GetLoginUser();
                        // Header values come from the company's token configuration, with null
                        // strings sent as empty. A null user or config throws here and ends in the
                        // catch.
                        Dictionary<string, string> _headers = new Dictionary<string, string>() {
                            { "Access_Token", user.Empresa.NorraRixConfig.Token.Access_Token ?? "" },
                            { "Refresh_Token", user.Empresa.NorraRixConfig.Token.Refresh_Token ?? "" },
                            { "Product_Id", $"{user.Empresa.NorraRixConfig.Token.Product_Id}" },
                            { "Version", user.Empresa.NorraRixConfig.Token.Version ?? "" },
                            { "Origin", user.Empresa.NorraRixConfig.Token.Origin ?? "" },
                            { "Server", user.Empresa.NorraRixConfig.Token.Server ?? "" } };

                        // Asks for all message types (TNOT=Todas) for the logged-in person's
                        // CDPersona.
                        string _params = $"?CDP={user.CDPersona}&TNOT=Todas";
                        // A new CancellationToken is never cancelled, so only the helper itself
                        // can end the request early. The response pairs the status code with the
                        // body text.
                        var response = await apiHelper.GetAsync($"sDocuments{_params}", _headers, new System.Threading.CancellationToken(), 0);
                        if (response.Key == HttpStatusCode.OK)
                        {
                            var lista = JsonConvert.DeserializeObject<List<Documento_Persona>>(response.Value);

                            // A null or empty result leaves the stored messages and their expiry
                            // untouched, so the next call tries again.
                            if (lista != null && lista.Count > 0)
                            {
                                List<TB.Objects.Mensajes> auxLevel = new List<TB.Objects.Mensajes>();

                                foreach (Documento_Persona l in lista)
                                {
                                    // DTFechaCreacion.Value throws when the date is missing. That
                                    // aborts the whole refresh into the catch, which returns the
                                    // old list. The read flag is true whenever DTLeido has a
                                    // value.
                                    TB.Objects.Mensajes m = new TB.Objects.Mensajes(Convert.ToInt32(l.CDDocumento), l.DTFechaCreacion.Value, l.DSDocumento, l.DSObservacionEstado, l.DTLeido.HasValue);
                                    auxLevel.Add(m);
                                }

                                // The list is replaced as a whole rather than merged. With the
                                // expiry below, a refresh at 10:00 is served from the cache until
                                // 10:30 in the Argentinian clock.
                                persistedData.Mensajes = auxLevel;
                                persistedData.ValidUntil = DateTimeConstants.currentArgentinianDateTime().AddMinutes(30);
                                PreferencesHelper.SetPersistedData(typeof(MensajesPersistedData), persistedData);
                            }
                        }
                        else
                        {
                            // A non-OK status is logged with its code and body, and the stored
                            // list is returned unchanged.
                            LogHelper.WriteLog($"Al Obtener Mensajes{Environment.NewLine}\tCodigo: {response.Key}{Environment.NewLine}\tMensaje: {response.Value}", true);
                        }

                        return persistedData.Mensajes.OrderByDescending(o => o.DT).ToList();
                    }
                }
            }
            catch (Exception e)
            {
                // Also catches failures from deserialization and the date conversion above.
                LogHelper.WriteLog("GetMensajes: '" + e.Message + "'", true);
                return persistedData.Mensajes.OrderByDescending(o => o.DT).ToList();
            }
        }

        #endregion Obtener Testimonios

        #region Subir Documento

        #endregion Subir Documento

        #region Novedades

        /// <summary>
        /// Returns image objects for the news carousel, or an empty list when offline or on any
        /// error. No result is persisted.
        /// </summary>
        private async Task<List<Dll.Shared.norraRix.MobileApps.iRekognition.iS3Manager.s3Obj>> S3_GetNovedades() {
            try {
                if(!await App.GetApp().HayInternet()) {
                    return new List<Dll.Shared.norraRix.MobileApps.iRekognition.iS3Manager.s3Obj>();
                }

                // Bucket name and folder root both come from this keys object built from the
                // internal products identifier.
                NSData.Data keys = new NSData.Data(Dll.Shared.norraRix.MobileApps.Constants.KeyConstants.internalProductsIdentifier);
                User user = PreferencesHelper.GetLoginUser();
                Amazon.S3.AmazonS3Client s3Client = HomePage.GetS3Client();
                List<Dll.Shared.norraRix.MobileApps.iRekognition.iS3Manager.s3Obj> lista = new List<Dll.Shared.norraRix.MobileApps.iRekognition.iS3Manager.s3Obj>();

                // The company folder is keyed by the user's company GuidToken. The default folder
                // uses 0 in its place.
                string _SearchFolder = $"{keys.AWS_Bucket_Folder_iC()}/{user.Empresa.GuidToken}/Cartelera";
                string _DefaultFolder = $"{keys.AWS_Bucket_Folder_iC()}/0/Cartelera";
                var lisObj2 = new Amazon.S3.Model.ListObjectsRequest();

                lisObj2.BucketName = keys.AWS_Bucket_iC();
                lisObj2.Prefix = _SearchFolder;

                Amazon.S3.Model.ListObjectsResponse listResponse;
                // Reads the listing page by page: each response's NextMarker becomes the next
                // request's Marker until IsTruncated is false.
                do {
                    listResponse = await s3Client.ListObjectsAsync(lisObj2);

                    foreach(Amazon.S3.Model.S3Object obj in listResponse.S3Objects) {
                        // Stamps the bucket onto each object before it is wrapped in s3Obj.
                        obj.BucketName = lisObj2.BucketName;
                        // Empty objects are skipped. The extension test compares uppercase forms,
                        // so photo.JPG and photo.jpg both match, while other file types are
                        // dropped.
                        if(obj.Size > 0) {
                            if(
                                obj.Key.ToUpper().EndsWith(".jpg".ToUpper()) ||
                                obj.Key.ToUpper().EndsWith(".jpeg".ToUpper()) ||
                                obj.Key.ToUpper().EndsWith(".gif".ToUpper()) ||
                                obj.Key.ToUpper().EndsWith(".png".ToUpper())
                                ) {
                                var currentDate = DateTimeConstants.currentArgentinianDateTime();
                                // A 14-digit timestamp is added as a query string, so the URL
                                // differs on each listing while pointing to the same object.
                                string date = currentDate.ToString("yyyyMMddHHmmss");

                                // Builds a virtual-hosted style public URL from the bucket and the
                                // object key.
                                Dll.Shared.norraRix.MobileApps.iRekognition.iS3Manager.s3Obj item = new Dll.Shared.norraRix.MobileApps.iRekognition.iS3Manager.s3Obj($"https://{keys.AWS_Bucket_iC()}.s3.amazonaws.com/{obj.Key}?{date}", obj);

                                lista.Add(item);
                            }
                        }
                    }

                    lisObj2.Marker = listResponse.NextMarker;
                } while(listResponse.IsTruncated);

                // The default folder is read only when the company folder yielded no usable image,
                // so the two sets are never mixed.
                if(lista.Count == 0) {
                    var lisObj = new Amazon.S3.Model.ListObjectsRequest();

                    lisObj.BucketName = keys.AWS_Bucket_iC();
                    lisObj.Prefix = _DefaultFolder;

                    // Same paging and filtering as the company folder loop, with its own request
                    // object.
                    do {
                        listResponse = await s3Client.ListObjectsAsync(lisObj);

                        foreach(Amazon.S3.Model.S3Object obj in listResponse.S3Objects) {
                            obj.BucketName = lisObj.BucketName;
                            if(obj.Size > 0) {
                                if(
                                    obj.Key.ToUpper().EndsWith(".jpg".ToUpper()) ||
                                    obj.Key.ToUpper().EndsWith(".jpeg".ToUpper()) ||
                                    obj.Key.ToUpper().EndsWith(".gif".ToUpper()) ||
                                    obj.Key.ToUpper().EndsWith(".png".ToUpper())
                                    ) {
                                    var currentDate = DateTimeConstants.currentArgentinianDateTime();
                                    string date = currentDate.ToString("yyyyMMddHHmmss");

                                    Dll.Shared.norraRix.MobileApps.iRekognition.iS3Manager.s3Obj item = new Dll.Shared.norraRix.MobileApps.iRekognition.iS3Manager.s3Obj($"https://{keys.AWS_Bucket_iC()}.s3.amazonaws.com/{obj.Key}?{date}", obj);

                                    lista.Add(item);
                                }
                            }
                        }

                        lisObj.Marker = listResponse.NextMarker;
                    } while(listResponse.IsTruncated);
                }

                return lista;
            } catch(Exception e) {
                // Any S3 or network failure is logged and turned into an empty list.
                LogHelper.WriteLog("S3_GetNovedades: '" + e.Message + "'", true);
                return new List<Dll.Shared.norraRix.MobileApps.iRekognition.iS3Manager.s3Obj>();
            }
        }

        #endregion Novedades

        #region Eventos

        /// <summary>
        /// Async void event handler: product check and menu load run first, MiniMenuSetup is
        /// awaited, and only then are the two timers started.
        /// </summary>
        private async void Page_Appearing(object sender, EventArgs e) {
            VerificarProductos();
            LoadMenu(false);
            await MiniMenuSetup();
            StartSessionKeeperTimer();
            StartRecognitionTimer();
        }

        #endregion Eventos

        #region Carga de la pagina

        /// <summary>
        /// Treats a blank product id, a JSON empty string ("") or an empty JSON array ([]) as
        /// having no products.
        /// </summary>
        private void VerificarProductos() {
            bool hayProductos = false;

            // Productos Básicos
            if(string.IsNullOrWhiteSpace(Dll.Shared.norraRix.MobileApps.Helpers.ConfigurationHelper.GetProducId()) ||
                "\"\"" == Dll.Shared.norraRix.MobileApps.Helpers.ConfigurationHelper.GetProducId() ||
                "[]" == Dll.Shared.norraRix.MobileApps.Helpers.ConfigurationHelper.GetProducId()
                ) {
                hayProductos = false;
            } else {
                hayProductos = true;
            }
        }

        #endregion Carga de la pagina
    }
}
