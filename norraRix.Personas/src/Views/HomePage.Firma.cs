/*
 * Loads the signature layout settings and builds the row template for the menu list. The settings
 * method returns the copy stored in preferences unless a refresh is forced or nothing is stored.
 * Otherwise, when online, it starts from employee defaults, lays a company-level JSON file from S3
 * over them, then a per-person file, and saves the merged result back to preferences. The cell
 * factory binds an icon and a title to property names on each item's binding context, so menu item
 * objects must expose those names.
 */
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
    public partial class HomePage : MasterDetailPage
    {

        /// <summary>
        /// The result is null only when nothing is stored yet and the fetch is skipped or throws;
        /// with forceRefresh true, the stored value is still what comes back on failure.
        /// </summary>
        public async Task<TB.Objects.ConfiguracionesFirmas> getSignatureConfigs(bool forceRefresh = false)
        {
            TB.Objects.ConfiguracionesFirmas configuracionesFirmas;

            configuracionesFirmas = PreferencesHelper.GetConfiguracionesFirmas();
            // A stored value with forceRefresh false returns at once, with no network call.
            if ((configuracionesFirmas != null) && (!forceRefresh))
                return configuracionesFirmas;

            try
            {
                // When offline, the stored value, which may be null, is returned unchanged.
                if (!(await App.GetApp().HayInternet())) { return configuracionesFirmas; }

                // Starting from defaults means that, with neither file present, the defaults are
                // what gets saved.
                TB.Objects.ConfiguracionesFirmas myCF = TB.Objects.ConfiguracionesFirmas.Default_Empleados();
                Models.User myUser = PreferencesHelper.GetLoginUser();

                // Supplies the bucket name, folder paths and region used to build the S3 keys
                // below.
                NSData.Data iData = new NSData.Data(KeyConstants.internalProductsIdentifier);

                Dll.Shared.norraRix.MobileApps.iRekognition.iS3Manager iS3Manager = new Dll.Shared.norraRix.MobileApps.iRekognition.iS3Manager(
                    iData.AWS_AK_norraRix(),
                    iData.AWS_SK_norraRix(),
                    Amazon.RegionEndpoint.GetBySystemName(iData.AWS_sRG_norraRix())
                );

                // The company key uses 0 in the person slot, giving <signs folder>/<upper-cased
                // company name>/0/<parent path>, so it cannot collide with a person's key.
                string ImageName;

                //Las de Empresas
                ImageName = iData.AWS_Bucket_Folder_Signs_norraRix() + "/" +
                    myUser.Empresa.DSRazonSocial.ToUpper() + "/0/" +
                    iData.Ruta_Firma_Empleado_Parent();

                // A null or empty read means the file is absent, and the defaults stay untouched.
                string jsOrg = await iS3Manager.ReadFile(iData.AWS_Bucket_norraRix(), ImageName);

                if (!string.IsNullOrEmpty(jsOrg)) //Si Encontro y Guardo
                {
                    // All fifteen fields are copied over, so a key missing from the JSON
                    // overwrites the default with whatever a freshly constructed object holds.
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

                // This file is read second, so when both files exist the person's values replace
                // the company's.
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

                // It is saved before returning, so later calls without forceRefresh are served
                // from preferences.
                PreferencesHelper.SetConfiguracionesFirmas(myCF);

                configuracionesFirmas = myCF;
            }
            catch (Exception ex)
            {
                // Any read or parse error lands here before the assignment above, so the caller
                // gets the previously stored value.
                LogHelper.WriteLog("Al Obtener Configuracion Firma: '" + ex.Message + "'", true, true);
            }

            return configuracionesFirmas;
        }

        /// <summary>
        /// Each menu row is built in code; every visual value comes from bindings on the item.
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
            // Row, icon and label all bind height to MenuIconHeight, so the row grows to the icon
            // size and the text centres against it.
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
            // Binding both the requested and minimum width keeps the icon from shrinking below
            // MenuIconWidth.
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
            // Text, font size and colour are taken per item, so items can differ in look.
            titulo.SetBinding(Label.TextProperty, "MenuTitle");
            titulo.SetBinding(Label.FontSizeProperty, "MenuTitleSize");
            titulo.SetBinding(Label.TextColorProperty, "MenuTitleColor");
            titulo.SetBinding(VisualElement.HeightRequestProperty, "MenuIconHeight");
            titulo.SetBinding(VisualElement.MinimumHeightRequestProperty, "MenuIconHeight");
            stack.Children.Add(titulo);

            // The stack is wrapped in a ViewCell so a ListView can use it as an item template.
            return new ViewCell { View = stack };
        }
    }
}
