/*
 * Extends the home page with calls to the backend API and to S3. These cover absence
 * justifications, the signing certificate, marking uploaded documents, the profile picture and the
 * signature settings. Most API methods check HayInternet and build token headers from the
 * logged-in user read through PreferencesHelper. On a non-OK status or an exception they log
 * through LogHelper and return a fallback value instead of throwing. The justification list,
 * certificate and profile picture are kept in preferences, so their getters can serve the stored
 * value when offline or when a request fails. SolicitarJustificacion sends the request first and
 * only then uploads its attachments, using ConvertirImg to turn images into PDFs and the server's
 * reply to place them in S3.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using TB.Objects;
using Amazon;
using Dll.Shared.norraRix.MobileApps;
using Dll.Shared.norraRix.MobileApps.Constants;
using Dll.Shared.norraRix.MobileApps.Converters;
using Dll.Shared.norraRix.MobileApps.Helpers;
using Dll.Shared.norraRix.MobileApps.iRekognition;
using norraRix.Personas.Helpers;
using norraRix.Personas.Models;
using Newtonsoft.Json;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

namespace norraRix.Personas.Views
{
    public partial class HomePage : MasterDetailPage
    {
        /// <summary>
        /// Returns the justification types sorted by DSJustificacion, taken from the preferences
        /// cache while it is fresh and from the norraRixJustificaciones endpoint otherwise. Every
        /// fallback exit (offline, non-OK status, exception) returns whatever list is cached, which
        /// can be empty.
        /// </summary>
        public async Task<List<Justificacion>> GetTipoJustificaciones(bool forceRefresh)
        {

            var justificaciones = PreferencesHelper.GetPersistedData(typeof(JustificacionesPersistedData)) as JustificacionesPersistedData;

            // With no usable cached data, an empty list is set up whose ValidUntil lies a year in
            // the past, so the freshness check below fails and a download is tried.
            if (justificaciones == null || justificaciones.Justificaciones == null || justificaciones.ValidUntil == null)
            {
                justificaciones = new JustificacionesPersistedData();

                justificaciones.Justificaciones = new List<Justificacion>();

                justificaciones.ValidUntil = Dll.Shared.norraRix.MobileApps.Constants.DateTimeConstants.currentArgentinianDateTime().AddYears(-1);
            }

            try
            {

                // The cache is served only when it has items, no refresh was asked and ValidUntil
                // is still ahead. For example, data saved at 10:00 is valid until 10:30, so a call
                // at 10:20 returns it and a call at 10:40 goes to the server.
                if (justificaciones.Justificaciones.Count() > 0 && !forceRefresh)
                {
                    if (justificaciones.ValidUntil >= Dll.Shared.norraRix.MobileApps.Constants.DateTimeConstants.currentArgentinianDateTime())
                    {
                        return justificaciones.Justificaciones.OrderBy(o => o.DSJustificacion).ToList();
                    }
                }

                // Offline, the cached list is returned even if it is stale or empty.
                if (!await App.GetApp().HayInternet())
                {
                    return justificaciones.Justificaciones.OrderBy(o => o.DSJustificacion).ToList();
                }

                var iTools = App.GetApp().iTools;
                var apiHelper = App.GetApp().apiHelper;
                var iEncripter = App.GetApp().iEncripter;

                var loginUser = PreferencesHelper.GetLoginUser();

                // Token values come from the company's NorraRixConfig; null strings are sent as
                // empty values, and Product_Id is cast to int before formatting.
                var headers = new Dictionary<string, string>
                {
                    {"Access_Token", loginUser.Empresa.NorraRixConfig.Token.Access_Token ?? "" },
                    {"Refresh_Token", loginUser.Empresa.NorraRixConfig.Token.Refresh_Token ?? "" },
                    {"Product_Id", $"{ (int)loginUser.Empresa.NorraRixConfig.Token.Product_Id}" },
                    {"Version", loginUser.Empresa.NorraRixConfig.Token.Version ?? "" },
                    {"Origin", loginUser.Empresa.NorraRixConfig.Token.Origin ?? "" },
                    {"Server", loginUser.Empresa.NorraRixConfig.Token.Server ?? "" },
                };

                var response = await apiHelper.GetAsync("norraRixJustificaciones", headers);

                if (response.Key != HttpStatusCode.OK)
                {
                    LogHelper.WriteLog($"Al Obtener Justificaciones{Environment.NewLine}\tCodigo: {response.Key}{Environment.NewLine}\tMensaje: {response.Value}");

                    return justificaciones.Justificaciones.OrderBy(o => o.DSJustificacion).ToList();
                }

                var jts = JsonConvert.DeserializeObject<List<Justificacion>>(response.Value, new DecimalToIntConverter());

                // A null or empty reply leaves the old list and its expiry untouched, so earlier
                // data is not replaced by nothing.
                if (jts != null && jts.Count > 0)
                {
                    justificaciones.Justificaciones = jts;

                    // A fresh download stays valid for 30 minutes, measured by the same
                    // Argentinian clock used in the freshness check.
                    justificaciones.ValidUntil = Dll.Shared.norraRix.MobileApps.Constants.DateTimeConstants.currentArgentinianDateTime().AddMinutes(30);

                    PreferencesHelper.SetPersistedData(typeof(JustificacionesPersistedData), justificaciones);
                }

                return justificaciones.Justificaciones.OrderBy(o => o.DSJustificacion).ToList();

            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("GetTipoJustificaciones: '" + ex.Message + "'");

                return justificaciones.Justificaciones.OrderBy(o => o.DSJustificacion).ToList();
            }
        }

        /// <summary>
        /// Sends a justification request with PUT, carrying every field in headers, then uploads
        /// the attachments to S3. Returns false when offline or when the PUT is not OK. Once the
        /// PUT succeeds it returns true even if some attachments fail, since those failures are
        /// only logged. Exceptions are not caught here and reach the caller.
        /// </summary>
        public async Task<bool> SolicitarJustificacion(string fechaDesde, string fechaHasta, string cdJustificacion, string dsObservacion, List<TB.Objects.Items4S3> ListOfAttachs)
        {
            if (!await App.GetApp().HayInternet())
            {
                return false;
            }
            var iTools = App.GetApp().iTools;
            var apiHelper = App.GetApp().apiHelper;
           
            // Assigns the page's loginUser member rather than a local variable, so the freshly
            // read user also replaces the one the page holds.
            loginUser = PreferencesHelper.GetLoginUser();
            
            var headers = new Dictionary<string, string>
            {
                {"Access_Token", loginUser.Empresa.NorraRixConfig.Token.Access_Token ?? "" },
                {"Refresh_Token", loginUser.Empresa.NorraRixConfig.Token.Refresh_Token ?? "" },
                {"Product_Id", $"{ (int)loginUser.Empresa.NorraRixConfig.Token.Product_Id}" },
                {"Version", loginUser.Empresa.NorraRixConfig.Token.Version ?? "" },
                {"Origin", loginUser.Empresa.NorraRixConfig.Token.Origin ?? "" },
                {"Server", loginUser.Empresa.NorraRixConfig.Token.Server ?? "" },

                {"CDJustificacion", cdJustificacion ?? "" },
                {"DTFechaDesde", fechaDesde ?? "" },
                {"DTFechaHasta", fechaHasta ?? "" },
                {"Per_ID", $"{loginUser.PerId}" }
            };

            headers.Add("DSObservacion", dsObservacion ?? "");

            // The body of a successful reply is used below as a folder name in each attachment
            // path.
            var messagesResponse = await apiHelper.PutAsync("norraRixJustificaciones", headers);

            if (messagesResponse.Key != HttpStatusCode.OK)
            {
                LogHelper.WriteLog($"Al Solicitar Justificaciones{Environment.NewLine}\tCodigo: {messagesResponse.Key}{Environment.NewLine}\tMensaje: {messagesResponse.Value}");

                return false;
            }
            if (ListOfAttachs != null && ListOfAttachs.Count > 0)
            {
                // One S3 client is built and reused for all attachments of this request.
                var NSD = new NSData.Data(KeyConstants.internalProductsIdentifier);
                
                var s3 = new iS3Manager(NSD.AWS_AK_iC(), NSD.AWS_SK_iC(), RegionEndpoint.GetBySystemName(NSD.AWS_sRG_iC()));

                // i counts successful uploads only, so stored names stay consecutive. If the
                // second of three uploads fails, the files are 0.pdf and 1.pdf.
                int i = 0;
                
                foreach (var Items4S3 in ListOfAttachs)
                {
                    // Attachments without a stream are skipped without any log entry.
                    if (Items4S3.Str != null)
                    {
                        MemoryStream tmps = new MemoryStream();
                        // The extension check is on FleDestino and ignores case. PDFs are copied
                        // as they are, jpg, jpeg, gif and png go through ConvertirImg, and
                        // anything else is logged and skipped.
                        if (Items4S3.FleDestino.EndsWith("pdf", StringComparison.OrdinalIgnoreCase))
                        {
                            // Rewinds the source so the whole file is copied even if the stream
                            // was read before.
                            Items4S3.Str.Seek(0, SeekOrigin.Begin);
                            Items4S3.Str.CopyTo(tmps);
                        }
                        else if (Items4S3.FleDestino.EndsWith("jpg", StringComparison.OrdinalIgnoreCase)
                            || Items4S3.FleDestino.EndsWith("jpeg", StringComparison.OrdinalIgnoreCase)
                            || Items4S3.FleDestino.EndsWith("gif", StringComparison.OrdinalIgnoreCase)
                            || Items4S3.FleDestino.EndsWith("png", StringComparison.OrdinalIgnoreCase))
                        {
                            Items4S3.Str.Seek(0, SeekOrigin.Begin);
                            // The image is sent as base64 and comes back as a base64 PDF. An empty
                            // result means the conversion failed or the device was offline, and
                            // that attachment is skipped.
                            var b64Img = await ConvertirImg(iTools.StreamToBAse64(Items4S3.Str));
                            if (string.IsNullOrEmpty(b64Img))
                            {
                                LogHelper.WriteLog("No Subio Adjunto De Solicitud De Justificaciones '" + Items4S3.FleDestino + "'" +
                                     Environment.NewLine + "No se convirtio a pdf");
                                continue;
                            }
                            tmps = new MemoryStream(Convert.FromBase64String(b64Img));

                        }
                        else
                        {
                            tmps = null;
                            LogHelper.WriteLog("No Subio Adjunto De Solicitud De Justificaciones '" + Items4S3.FleDestino + "'" +
                                     Environment.NewLine + "No es pdf o imagen");
                            continue;

                        }
                        // CopyTo leaves the copy's position at its end, so it is rewound before
                        // the upload reads it.
                        tmps.Seek(0, SeekOrigin.Begin);
                        // Every attachment gets a .pdf name because images were converted above.
                        // The path combines the bucket folder, the company GuidToken, the person
                        // code, the PUT reply and the upload counter.
                        var path =
                            $"{NSD.AWS_Bucket_Folder_iC()}/{loginUser.Empresa.GuidToken}/{loginUser.CDPersona}/Solicitud_Licencia/{messagesResponse.Value}/{i}.pdf";
                        
                        if (!await s3.UploadFile(NSD.AWS_Bucket_iC(), path, tmps))
                        {
                            LogHelper.WriteLog("No Subio Adjunto De Solicitud De Justificaciones '" + Items4S3.FleDestino + "'" +
                                Environment.NewLine + "Error de S3");
                        }
                        else
                        {
                            i++;
                        }
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Posts a base64 image to the PdfConvert endpoint and returns the reply body, which
        /// SolicitarJustificacion decodes as a base64 PDF. Being offline, a non-OK status or an
        /// exception all yield an empty string, which the caller treats as failure.
        /// </summary>
        public static async Task<string> ConvertirImg(String b64Img)
        {
            try
            {
                if (!await App.GetApp().HayInternet())
                {
                    return string.Empty;
                }

                var iTools = App.GetApp().iTools;
                var apiHelper = App.GetApp().apiHelper;
               
                var loginUser = PreferencesHelper.GetLoginUser();

                var headers = new Dictionary<string, string>
                {
                    {"Access_Token", loginUser.Empresa.NorraRixConfig.Token.Access_Token ?? "" },
                    {"Refresh_Token", loginUser.Empresa.NorraRixConfig.Token.Refresh_Token ?? "" },
                    {"Product_Id", $"{ (int)loginUser.Empresa.NorraRixConfig.Token.Product_Id}" },
                    {"Version", loginUser.Empresa.NorraRixConfig.Token.Version ?? "" },
                    {"Origin", loginUser.Empresa.NorraRixConfig.Token.Origin ?? "" },
                    {"Server", loginUser.Empresa.NorraRixConfig.Token.Server ?? "" },

                 };

                var messagesResponse = await apiHelper.PostAsync("PdfConvert", headers, b64Img);

                if (messagesResponse.Key != HttpStatusCode.OK)
                {
                    LogHelper.WriteLog($"No Convirtio Img a PDF{Environment.NewLine}\tCodigo: {messagesResponse.Key}{Environment.NewLine}\tMensaje: {messagesResponse.Value}");

                    return string.Empty;
                }

                return messagesResponse.Value;

            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("ConvertirImg: '" + ex.Message + "'");

                return "";
            }

        }
        /// <summary>
        /// Returns the signing certificate from preferences unless forceRefresh is set. A forced
        /// call goes straight to the server and never stores its result, so the cached certificate
        /// stays as it was.
        /// </summary>
        public async Task<jalmeRo._Objetos.sCertificado> GetCertificado(bool forceRefresh = false)
        {
            if (forceRefresh)
            {
                return await _GetCertificado();
            }

            var certificado = PreferencesHelper.GetCertificado();

            if (certificado == null)
            {
                certificado = await _GetCertificado();

                // The empty certificate of a failed call is not kept, so the next call asks again
                if (certificado.CDCertificado != null)
                    PreferencesHelper.SetCertificado(certificado);
            }

            return certificado;
        }

        /// <summary>
        /// Fetches the certificate from the sCertificado endpoint using the company's ISignConfig
        /// tokens instead of NorraRixConfig. Its failure paths return a new empty sCertificado
        /// rather than null.
        /// </summary>
        private static async Task<jalmeRo._Objetos.sCertificado> _GetCertificado()
        {
            try
            {
                if (!await App.GetApp().HayInternet())
                {
                    return new jalmeRo._Objetos.sCertificado();
                }

                var iTools = App.GetApp().iTools;
                var apiHelper = App.GetApp().apiHelper;
                var iEncripter = App.GetApp().iEncripter;

                var loginUser = PreferencesHelper.GetLoginUser();

                // Besides the tokens, a PWD header carries the user's Clave passed through
                // iEncripter.XE, with Documento as the second argument.
                var headers = new Dictionary<string, string>
                {
                    {"Access_Token", loginUser.Empresa.ISignConfig.Token.Access_Token ?? "" },
                    {"Refresh_Token", loginUser.Empresa.ISignConfig.Token.Refresh_Token ?? "" },
                    {"Product_Id", $"{ (int)loginUser.Empresa.ISignConfig.Token.Product_Id}" },
                    {"Version", loginUser.Empresa.ISignConfig.Token.Version ?? "" },
                    {"Origin", loginUser.Empresa.ISignConfig.Token.Origin ?? "" },
                    {"Server", loginUser.Empresa.ISignConfig.Token.Server ?? "" },
                    {"PWD", iEncripter.XE(loginUser.Clave, $"{loginUser.Documento}" ) ?? ""  }
                };

                var response = await apiHelper.GetAsync("sCertificado", headers);

                if (response.Key != HttpStatusCode.OK)
                {
                    LogHelper.WriteLog($"Al Obtener Certificado{Environment.NewLine}\tCodigo: {response.Key}{Environment.NewLine}\tMensaje: {response.Value}");

                    return new jalmeRo._Objetos.sCertificado();
                }

                return JsonConvert.DeserializeObject<jalmeRo._Objetos.sCertificado>(response.Value);
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("Al Obtener Certificado: '" + ex.Message + "'");

                return new jalmeRo._Objetos.sCertificado();
            }
        }


        /// <summary>
        /// Tells the server that a document was uploaded for the current person and company,
        /// passing the identifiers in the query string of a POST without a body. Returns true only
        /// for an OK status; being offline, any other status or an exception gives false.
        /// </summary>
        public async Task<bool> MarcarDocumentoSubido(string cdDocumento)
        {
            try
            {
                if (!await App.GetApp().HayInternet())
                {
                    return false;
                }

                var iTools = App.GetApp().iTools;
                var apiHelper = App.GetApp().apiHelper;
              
                var iEncripter = App.GetApp().iEncripter;

                var loginUser = PreferencesHelper.GetLoginUser();

                var headers = new Dictionary<string, string>
                {
                    {"Access_Token", loginUser.Empresa.NorraRixConfig.Token.Access_Token ?? "" },
                    {"Refresh_Token", loginUser.Empresa.NorraRixConfig.Token.Refresh_Token ?? "" },
                    {"Product_Id", $"{ (int)loginUser.Empresa.NorraRixConfig.Token.Product_Id}" },
                    {"Version", loginUser.Empresa.NorraRixConfig.Token.Version ?? "" },
                    {"Origin", loginUser.Empresa.NorraRixConfig.Token.Origin ?? "" },
                    {"Server", loginUser.Empresa.NorraRixConfig.Token.Server ?? "" },
                };

                // For example, cdDocumento 15, CDPersona 7 and a company GuidToken g give
                // ?CDD=15&CDP=7&CDE=g.
                var query = $"?CDD={cdDocumento}&CDP={loginUser.CDPersona}&CDE={loginUser.Empresa.GuidToken}";

                var response = await apiHelper.PostAsync("sDocuments" + query, headers);

                if (response.Key != HttpStatusCode.OK)
                {
                    LogHelper.WriteLog($"No Marco Documento Subido{Environment.NewLine}\tCodigo: {response.Key}{Environment.NewLine}\tMensaje: {response.Value}");

                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("MarcarDocumentoSubido: '" + ex.Message + "'");

                return false;
            }
        }

        /// <summary>
        /// Returns the profile picture as a base64 string. The value kept in preferences is
        /// returned directly unless forceRefresh is set or it is empty. Otherwise MiFoto.png is
        /// read from the person's S3 folder, converted to base64 and stored back in preferences.
        /// </summary>
        public async Task<string> GetImageForProfile(bool forceRefresh)
        {
            var localPath = PreferencesHelper.GetProfileImage();

            if (!string.IsNullOrEmpty(localPath) && !forceRefresh)
            {
                return localPath;
            }
          
            try
            {
                // Offline, the stored value is returned even when a refresh was asked.
                if (!await App.GetApp().HayInternet())
                {
                    return localPath;
                }

                var loginUser = PreferencesHelper.GetLoginUser();

                var NSD = new NSData.Data(KeyConstants.internalProductsIdentifier);

                var s3 = new iS3Manager(NSD.AWS_AK_iC(), NSD.AWS_SK_iC(), RegionEndpoint.GetBySystemName(NSD.AWS_sRG_iC()));
                var filePath = $"{NSD.AWS_Bucket_Folder_iC()}/{loginUser.Empresa.GuidToken}/{loginUser.CDPersona}/MiFoto.png";
                var Stream = await s3.ReadStream(NSD.AWS_Bucket_iC(), filePath);
                // A null or empty stream counts as no picture, so the stored value is kept instead
                // of being replaced by an empty one.
                if (Stream == null || Stream.Length == 0)
                {
                    return localPath;
                }
                
                var response = App.GetApp().iTools.StreamToBAse64(Stream);
               
                PreferencesHelper.SetProfileImage(response);
                
                return response;

               
            }
            catch (Exception ex)
            {
                // On an exception the stored value is returned, which may be null or empty if no
                // picture was ever saved.
                LogHelper.WriteLog("Al Obtener Imagen Perfil: '" + ex.Message + "'");

                return localPath;
            }


        }

        /// <summary>
        /// Uploads a signature image and then a JSON settings file that points to it, both to the
        /// norraRix bucket, and then saves the settings in preferences. Returns false when offline,
        /// when either upload fails or on an exception. If only the JSON upload fails, the new
        /// image is already in S3 while the JSON and preferences keep the old settings.
        /// </summary>
        public async Task<bool> setSignatureConfigs(Stream contents)
        {
            try
            {
                if (!await App.GetApp().HayInternet())
                {
                    return false;
                }
               
                var NSD = new NSData.Data(KeyConstants.internalProductsIdentifier);

                var loginUser = PreferencesHelper.GetLoginUser();

                var s3 = new iS3Manager(NSD.AWS_AK_norraRix(), NSD.AWS_SK_norraRix(), RegionEndpoint.GetBySystemName(NSD.AWS_sRG_norraRix()));

                // The company part of the path is DSRazonSocial in upper case. The image path is
                // the JSON path with .json replaced by .png, so a/b/x.json becomes a/b/x.png.
                var filePathJson = $"{NSD.AWS_Bucket_Folder_Signs_norraRix()}/{loginUser.Empresa.DSRazonSocial.ToUpper()}/{loginUser.CDPersona}/{NSD.Ruta_Firma_Empleado()}";
                var filePath = filePathJson.Replace(".json", ".png") ?? "";
                // Rewinds the caller's stream so the whole image is uploaded even if it was read
                // before.
                contents.Seek(0, SeekOrigin.Begin);

                // The image goes up before the settings, so the URL written into Logo already
                // refers to an uploaded file.
                if (!await s3.UploadFile(NSD.AWS_Bucket_norraRix(), filePath, contents))
                {
                    return false;
                }
                // S3 URL built from the bucket name and the image key.
                var urlImg = "https://" + NSD.AWS_Bucket_norraRix() + ".s3.amazonaws.com/" + filePath;
                // Starts from the employee defaults and copies the position, size, offset, font,
                // alignment, opacity and angle values from the result of
                // getSignatureConfigs(true). Fields that are not copied keep their default values,
                // and Logo is set to the new image URL.
                var firmaConfiguracion = ConfiguracionesFirmas.Default_Empleados();
                var confFirmasPrev = await getSignatureConfigs(true);

                firmaConfiguracion.PosX = confFirmasPrev.PosX;
                firmaConfiguracion.PosY = confFirmasPrev.PosY;
                firmaConfiguracion.SzeX = confFirmasPrev.SzeX;
                firmaConfiguracion.SzeY = confFirmasPrev.SzeY;
                firmaConfiguracion.LogoOpacity = confFirmasPrev.LogoOpacity;
                firmaConfiguracion.LogoAngle = confFirmasPrev.LogoAngle;
                firmaConfiguracion.OffSetX = confFirmasPrev.OffSetX;
                firmaConfiguracion.OffSetY = confFirmasPrev.OffSetY;
                firmaConfiguracion.FntSze = confFirmasPrev.FntSze;
                firmaConfiguracion.VAlign = confFirmasPrev.VAlign;
                firmaConfiguracion.TAlign = confFirmasPrev.TAlign;
                firmaConfiguracion.Opacity = confFirmasPrev.Opacity;
                firmaConfiguracion.Logo = urlImg;
                firmaConfiguracion.Angle = confFirmasPrev.Angle;

                // The serialized settings are uploaded as text with the application/json content
                // type to the key ending in .json.
                var firmaConfiguracionStr = Newtonsoft.Json.JsonConvert.SerializeObject(firmaConfiguracion);

                if (!await s3.UploadFile(NSD.AWS_Bucket_norraRix(), filePathJson, firmaConfiguracionStr, "application/json"))
                {
                    return false;
                }

                // Preferences are updated only after both uploads have succeeded.
                PreferencesHelper.SetConfiguracionesFirmas(firmaConfiguracion);
                
                return true;

            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("Al Guardar Configuracion Firma: '" + ex.Message + "'");

                return false;
            }
        }
    }
}
