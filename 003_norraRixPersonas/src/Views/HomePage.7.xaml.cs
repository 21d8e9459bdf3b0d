using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

using norraRix.Personas.Helpers;
using norraRix.Personas.Models;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Dll.Shared.norraRix.MobileApps.Constants;
using Xamarin.Forms.PlatformConfiguration;

namespace norraRix.Personas.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HomePage : MasterDetailPage
    {
        async Task<bool> SolicitarJustificaciones(string cdJustificacion, string fechaDesde, string fechaHasta, string dsObservacion)
        {
            // With no connection nothing is sent, and the caller cannot tell this apart from a
            // rejected request.
            if (!(await App.GetApp().HayInternet())) { return false; }

            TB.Tools iTools = App.GetApp().iTools;

            Dll.Shared.norraRix.MobileApps.Helpers.ApiHelper apiHelper = App.GetApp().apiHelper;

            Models.User user = PreferencesHelper.GetLoginUser();
            // Null strings become empty so every key is present in the body. Product_Id is sent as
            // its integer value.
            System.Collections.Generic.Dictionary<string, string> x = new System.Collections.Generic.Dictionary<string, string>
            {
                { "Access_Token", user.Empresa.NorraRixConfig.Token.Access_Token ?? "" },
                { "Refresh_Token", user.Empresa.NorraRixConfig.Token.Refresh_Token ?? "" },
                { "Product_Id", string.Format("{0}", (int)user.Empresa.NorraRixConfig.Token.Product_Id) },
                { "Version", user.Empresa.NorraRixConfig.Token.Version ?? "" },
                { "Origin", user.Empresa.NorraRixConfig.Token.Origin ?? "" },
                { "Server", user.Empresa.NorraRixConfig.Token.Server ?? "" },

                { "CDJustificacion", cdJustificacion ?? "" },
                { "DTFechaDesde", fechaDesde ?? "" },
                { "DTFechaHasta", fechaHasta ?? "" },
                { "Per_ID", string.Format("{0}", user.PerId) },
                { "DSObservacion", dsObservacion ?? "" }
            };

            // The justification is sent before any attachment is uploaded, because the upload path
            // needs ccx.Value. If the PUT fails, no files are uploaded at all.
            var ccx = await apiHelper.PutAsync<object, string>("norraRixJustificaciones", x);

            if (ccx.Key != HttpStatusCode.OK)
            {
                LogHelper.WriteLog(string.Format("Al Solicitar Justificaciones{0}\tCodigo: {1}{0}\tMensaje: {2}", Environment.NewLine, ccx.Key, ccx.Value), true, true);
                return false;
            }

            if (this.ListOfAttachs != null && this.ListOfAttachs.Count > 0)
            {
                NSData.Data iData = new NSData.Data(KeyConstants.internalProductsIdentifier);

                Dll.Shared.norraRix.MobileApps.iRekognition.iS3Manager iS3Manager = new Dll.Shared.norraRix.MobileApps.iRekognition.iS3Manager(
                    iData.AWS_AK_iC(),
                    iData.AWS_SK_iC(),
                    Amazon.RegionEndpoint.GetBySystemName(iData.AWS_sRG_iC())
                );

                int nroCom = 0;
                foreach (TB.Objects.Items4S3 item in this.ListOfAttachs)
                {
                    // Entries with no stream are skipped, and they do not use up a number in the
                    // key sequence.
                    if (item.Str == null) { continue; }

                    System.IO.MemoryStream ms = new System.IO.MemoryStream();

                    if (item.FleDestino.EndsWith("pdf", StringComparison.OrdinalIgnoreCase))
                    {
                        // The attachment stream may have been read earlier, so it is rewound
                        // before copying, or the copy could start mid-stream or be empty.
                        item.Str.Seek(0, SeekOrigin.Begin);
                        item.Str.CopyTo(ms);
                    }
                    else if (
                        item.FleDestino.EndsWith("jpg", StringComparison.OrdinalIgnoreCase) || item.FleDestino.EndsWith("jpeg", StringComparison.OrdinalIgnoreCase) ||
                        item.FleDestino.EndsWith("gif", StringComparison.OrdinalIgnoreCase) || item.FleDestino.EndsWith("png", StringComparison.OrdinalIgnoreCase)
                    )
                    {
                        item.Str.Seek(0, SeekOrigin.Begin);
                        // Images are re-encoded through a base64 round trip by ConvertirImg before
                        // upload, while PDFs are copied byte for byte.
                        var iB64 = await ConvertirImg(iTools.StreamToBAse64(item.Str));
                        ms = new System.IO.MemoryStream(System.Convert.FromBase64String(iB64));
                    }
                    else
                    {
                        // Only names ending in pdf, jpg, jpeg, gif or png, in any case, are
                        // uploaded. The check compares only the end of the name, so it is not tied
                        // to a dot before the extension.
                        ms = null;
                        LogHelper.WriteLog(string.Format("No Subio Adjunto De Solicitud De Justificaciones '{0}'{1}No es pdf o imagen", item.FleDestino, Environment.NewLine), true, true);
                        continue;
                    }

                    // Rewinds the buffer written by CopyTo so the upload reads from the first
                    // byte.
                    ms.Seek(0, SeekOrigin.Begin);
                    // The object key always ends in ".pdf", images included, and its last segment
                    // is nroCom, so keys run 0, 1, 2 only over uploads that succeeded. ccx.Value,
                    // the string the PUT returned, groups the attachments of one request.
                    string ImageName = string.Format("{0}/{1}/{2}/Solicitud_Licencia/{3}/{4}.pdf",
                        iData.AWS_Bucket_Folder_iC(),
                        user.Empresa.GuidToken, user.CDPersona,
                        ccx.Value, nroCom);

                    if (!(await iS3Manager.UploadFile(iData.AWS_Bucket_iC(), ImageName, ms)))
                    {
                        LogHelper.WriteLog(string.Format("No Subio Adjunto De Solicitud De Justificaciones '{0}'{1}Error de S3", item.FleDestino, Environment.NewLine), true, true);
                        continue;
                    }

                    // The counter rises only after a successful upload, so a skipped or failed
                    // attachment leaves no gap in the numbering.
                    nroCom++;
                }

            }

            // Failed or skipped attachments are only logged. The method still returns true once
            // the request itself was accepted.
            return true;
        }

        /// <summary>
        /// Returns the cached signature settings unless forceRefresh is set or nothing is cached.
        /// On refresh, the defaults are overlaid first by the company file and then by the
        /// employee's own file, so employee values win. The merged result is cached.
        /// </summary>
        private async Task<TB.Objects.ConfiguracionesFirmas> GetConfigFirma(bool forceRefresh = false)
        {
            TB.Objects.ConfiguracionesFirmas xx;

            xx = PreferencesHelper.GetConfiguracionesFirmas();
            if ((xx != null) && (!forceRefresh))
                return xx;

            try
            {
                // Offline, this returns whatever is cached, which may be null.
                if (!(await App.GetApp().HayInternet())) { return xx; }

                // The merge starts from Default_Empleados, so if neither file exists, the defaults
                // are what gets stored.
                TB.Objects.ConfiguracionesFirmas myCF = TB.Objects.ConfiguracionesFirmas.Default_Empleados();
                Models.User myUser = PreferencesHelper.GetLoginUser();

                NSData.Data iData = new NSData.Data(KeyConstants.internalProductsIdentifier);

                Dll.Shared.norraRix.MobileApps.iRekognition.iS3Manager iS3Manager = new Dll.Shared.norraRix.MobileApps.iRekognition.iS3Manager(
                    iData.AWS_AK_norraRix(),
                    iData.AWS_SK_norraRix(),
                    Amazon.RegionEndpoint.GetBySystemName(iData.AWS_sRG_norraRix())
                );

                string ImageName;

                //Las de Empresas
                ImageName = iData.AWS_Bucket_Folder_Signs_norraRix() + "/" +
                    myUser.Empresa.DSRazonSocial.ToUpper() + "/0/" +
                    iData.Ruta_Firma_Empleado_Parent();

                string jsOrg = await iS3Manager.ReadFile(iData.AWS_Bucket_norraRix(), ImageName);

                if (!string.IsNullOrEmpty(jsOrg)) //Si Encontro y Guardo
                {
                    // A file that reads as JSON "null" deserializes to null and throws on the copy
                    // below. The catch then skips caching and returns the old value.
                    TB.Objects.ConfiguracionesFirmas newSign = JsonConvert.DeserializeObject<TB.Objects.ConfiguracionesFirmas>(jsOrg);

                    myCF.PosX = newSign.PosX;
                    myCF.PosY = newSign.PosY;
                    myCF.SzeX = newSign.SzeX;
                    myCF.SzeY = newSign.SzeY;
                    myCF.HAlign = newSign.HAlign;
                    myCF.LogoOpacity = newSign.LogoOpacity;
                    myCF.LogoAngle = newSign.LogoAngle;
                    myCF.OffSetX = newSign.OffSetX;
                    myCF.OffSetY = newSign.OffSetY;
                    myCF.FntSze = newSign.FntSze;
                    myCF.Opacity = newSign.Opacity;
                    myCF.VAlign = newSign.VAlign;
                    myCF.TAlign = newSign.TAlign;
                    myCF.Logo = newSign.Logo;
                    myCF.Angle = newSign.Angle;
                }

                //Las del empleado
                ImageName = string.Format("{0}/{1}/{2}/{3}",
                        iData.AWS_Bucket_Folder_Signs_norraRix(),
                        myUser.Empresa.DSRazonSocial.ToUpper(), 
                        myUser.CDPersona,
                        iData.Ruta_Firma_Empleado());

                jsOrg = await iS3Manager.ReadFile(iData.AWS_Bucket_norraRix(), ImageName);

                if (!string.IsNullOrEmpty(jsOrg)) //Si Encontro y Guardo
                {
                    TB.Objects.ConfiguracionesFirmas newSign = JsonConvert.DeserializeObject<TB.Objects.ConfiguracionesFirmas>(jsOrg);

                    myCF.PosX = newSign.PosX;
                    myCF.PosY = newSign.PosY;
                    myCF.SzeX = newSign.SzeX;
                    myCF.SzeY = newSign.SzeY;
                    myCF.HAlign = newSign.HAlign;
                    myCF.LogoOpacity = newSign.LogoOpacity;
                    myCF.LogoAngle = newSign.LogoAngle;
                    myCF.OffSetX = newSign.OffSetX;
                    myCF.OffSetY = newSign.OffSetY;
                    myCF.FntSze = newSign.FntSze;
                    myCF.Opacity = newSign.Opacity;
                    myCF.VAlign = newSign.VAlign;
                    myCF.TAlign = newSign.TAlign;
                    myCF.Logo = newSign.Logo;
                    myCF.Angle = newSign.Angle;
                }

                // The cache is written only after both reads succeed. Any exception leaves the
                // previous cached value in place.
                PreferencesHelper.SetConfiguracionesFirmas(myCF);

                xx = myCF;
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("Al Obtener Configuracion Firma: '" + ex.Message + "'", true, true);
            }

            return xx;
        }

        /// <summary>
        /// Builds one side-menu row. All sizes, the icon and the text come from bindings on the
        /// row's item, so each item must expose MenuIcon, MenuIconWidth, MenuIconHeight, MenuTitle,
        /// MenuTitleSize and MenuTitleColor.
        /// </summary>
        private static ViewCell CrearCeldaMenu()
        {
            StackLayout stack = new StackLayout
            {
                Padding = new Thickness(2, 10),
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Spacing = 20
            };
            // Height and minimum height are both bound to MenuIconHeight, on the row as well as on
            // the icon and the title, so every row is exactly one icon tall.
            stack.SetBinding(VisualElement.HeightRequestProperty, "MenuIconHeight");
            stack.SetBinding(VisualElement.MinimumHeightRequestProperty, "MenuIconHeight");

            Image icono = new Image
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.Center,
                Margin = new Thickness(0, 0),
                Aspect = Aspect.AspectFit
            };
            icono.SetBinding(Image.SourceProperty, "MenuIcon");
            icono.SetBinding(VisualElement.WidthRequestProperty, "MenuIconWidth");
            icono.SetBinding(VisualElement.MinimumWidthRequestProperty, "MenuIconWidth");
            icono.SetBinding(VisualElement.HeightRequestProperty, "MenuIconHeight");
            icono.SetBinding(VisualElement.MinimumHeightRequestProperty, "MenuIconHeight");
            stack.Children.Add(icono);

            Label titulo = new Label
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.Center,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Start,
                Padding = new Thickness(5, 0),
                Margin = new Thickness(0, 0)
            };
            titulo.SetBinding(Label.TextProperty, "MenuTitle");
            titulo.SetBinding(Label.FontSizeProperty, "MenuTitleSize");
            titulo.SetBinding(Label.TextColorProperty, "MenuTitleColor");
            titulo.SetBinding(VisualElement.HeightRequestProperty, "MenuIconHeight");
            titulo.SetBinding(VisualElement.MinimumHeightRequestProperty, "MenuIconHeight");
            stack.Children.Add(titulo);

            return new ViewCell { View = stack };
        }
    }
}
