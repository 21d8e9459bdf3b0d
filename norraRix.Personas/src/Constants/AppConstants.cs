/*
 * Holds app-wide constants and small static helpers: product and app names, version, device id and
 * platform read through Xamarin.Essentials and the device-info plugin, an HTML page that frames a
 * URL for a WebView, fixed product identifiers, a default error message, a storage bucket name, a
 * page enum and remote URLs. Nothing here keeps state between calls.
 */
using Plugin.DeviceInfo;
using System;
using Xamarin.Forms;

namespace norraRix.Personas.Constants
{
    static class AppConstants
    {
        public const string productName = "norraRix";
        public const string appName = "Personas";

        /// <summary>
        /// Prefixes the tracked version with "v.", so a current version of 1.2 is shown as "v.1.2".
        /// </summary>
        public static string GetAppVersion() => $"v.{Xamarin.Essentials.VersionTracking.CurrentVersion}";

        public static string GetDeviceSerial() => CrossDeviceInfo.Current.Id.ToUpper();

        /// <summary>
        /// Both sides are uppercased, so the match ignores case, and GetDeviceSerial returns the
        /// same uppercased form. A null or empty serial is rejected before any comparison, so it
        /// never matches.
        /// </summary>
        public static bool VerifyDeviceSerial(string serial)
        {
            if (string.IsNullOrEmpty(serial))
                return false;

            return CrossDeviceInfo.Current.Id.ToUpper() == serial.ToUpper();
        }

        public static string GetDevicePlatform()
        {
            var platform = Xamarin.Essentials.DeviceInfo.Platform;

            // Interpolation turns the DevicePlatform value into its name, for example "Android".
            return $"{platform}";
        }

        public static HtmlWebViewSource GetFramedSource(string url)
        {
            // The html, body and iframe elements each take full size with zero margin, padding and
            // border, so the framed page fills the WebView without gaps.
            return new HtmlWebViewSource 
            { 
                Html = $"<html style='width: 100%;height: 100%;background-color: white; margin: 0px; padding: 0px; border: 0px solid transparent'>" +
                       $"  <body style='width: 100%;height: 100%;background-color: white; margin: 0px; padding: 0px; border: 0px solid transparent'>" +
                       $"      <iframe style='width: 100%;height: 100%;background-color: white; margin: 0px; padding: 0px; border: 0px solid transparent' src='{url}'></iframe>" +
                       $"  </body>" +
                       $"</html>" 
            };
        }

        public static jalmeRo._Tipos.Product_Data SData = (jalmeRo._Tipos.Product_Data)4000;
        public static jalmeRo._Tipos.Product_Data API_Product_Id = (jalmeRo._Tipos.Product_Data)2020;
        public static jalmeRo._Tipos.Product_Data systemInternalIdentifier = jalmeRo._Tipos.Product_Data.iAPI;

        /// <summary>
        /// Two-line message: the first sentence, a platform newline, then the second.
        /// </summary>
        public static string DefaultErrorMsg = $"Alguno de los datos ingresados es incorrecto{Environment.NewLine}Intente nuevamente";

        #region S3

        public static string ireporterjsonBucket = "ireporterjson";

        #endregion

        #region AppPages

        public enum AppPages { Main, Home }

        #endregion

        #region Rutas

        public static string rutaRpt = "https://personas.vendor.example/Operaciones/LoginHorarios";
        public static string rutaViewerPdf = "https://cdn.vendor.example/AppVendorPersonas/nViewerPdf/nViewerPdf.html";

        #endregion
    }
}
