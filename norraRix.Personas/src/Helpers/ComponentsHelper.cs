/*
 * Static UI and device helpers: permission prompts, a ZXing scanner page that reads only QR codes,
 * screen aspect ratio, a one-shot location lookup, a map centred on the user with an optional
 * fence circle, coordinate text, image thumbnails and a PDF web source chosen per platform. The
 * scanner, location and map methods ask PermissionsHelper for their permissions before touching
 * the device. The location and thumbnail methods log failures through LogHelper and return null
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;

namespace norraRix.Personas.Helpers
{
    public static class ComponentsHelper
    {
        /// <summary>
        /// Each request is awaited in turn, so the prompts come one after another in this order.
        /// </summary>
        public static async Task CheckAllPermissions()
        {
            await PermissionsHelper.CheckPermission<Permissions.Camera>();
            await PermissionsHelper.CheckPermission<Permissions.Flashlight>();
            await PermissionsHelper.CheckPermission<Permissions.LocationWhenInUse>();
            await PermissionsHelper.CheckPermission<Permissions.Maps>();
            await PermissionsHelper.CheckPermission<Permissions.StorageWrite>();
            await PermissionsHelper.CheckPermission<Permissions.StorageRead>();
            await PermissionsHelper.CheckPermission<Permissions.Media>();
            await PermissionsHelper.CheckPermission<Permissions.Photos>();
        }

        public static async Task<ZXingScannerPage> GetQRScanner()
        {
            // Only camera and flashlight are requested because the returned page scans with the
            // camera and offers a flash button.
            await PermissionsHelper.CheckPermission<Permissions.Camera>();
            await PermissionsHelper.CheckPermission<Permissions.Flashlight>();
            


            // TryInverted and TryHarder spend more decode time to read light-on-dark and
            // hard-to-read codes. Frames in the first 1000 ms are not analysed.
            var zXingScan = new ZXingScannerPage(
                new MobileBarcodeScanningOptions
                {
                    PossibleFormats = new List<ZXing.BarcodeFormat>
                            {
                                ZXing.BarcodeFormat.QR_CODE
                            },
                    AutoRotate = false,
                    UseFrontCameraIfAvailable = false,
                    DisableAutofocus = false,
                    TryInverted = true,
                    TryHarder = true,
                    InitialDelayBeforeAnalyzingFrames = 1000
                })
            {
                DefaultOverlayTopText = "Centre el codigo sobre el lector",
                DefaultOverlayBottomText = string.Empty,
                DefaultOverlayShowFlashButton = true
            };

            return zXingScan;
        }

        /// <summary>
        /// Returns the long side over the short side, so the result is at least 1 in either
        /// orientation: a 1080 x 2340 display gives 2340 / 1080 ≈ 2.17. An orientation that is
        /// neither Portrait nor Landscape returns 1.
        /// </summary>
        public static float DeviceRatio()
        {
            var mainDisplayInfo = DeviceDisplay.MainDisplayInfo;
            var orientation = mainDisplayInfo.Orientation;
            var width = mainDisplayInfo.Width;
            var height = mainDisplayInfo.Height;

            if (orientation == DisplayOrientation.Portrait | orientation == DisplayOrientation.Landscape)
            {
                if (width > height)
                {
                    return (float)width / (float)height;
                }
                else
                {
                    return (float)height / (float)width;
                }
            }

            return 1f;
        }
        /// <summary>
        /// The permission request sits outside the try, so an exception from it reaches the caller,
        /// while failures after it return null. A null result from GetLocationAsync falls back to
        /// the last known location, which can itself be null.
        /// </summary>
        public static async Task<Location> GeoLocation(GeolocationAccuracy GLA)
        {
            await PermissionsHelper.CheckPermission<Permissions.LocationWhenInUse>();
            try
            {
                Location location = null;

                var request = new GeolocationRequest(GLA);
                location = await Geolocation.GetLocationAsync(request);
                if (location == null)
                {
                    LogHelper.WriteLog($"Al geolocalizar: no se pudo obtener una ubicación precisa, buscando la Ultima Obtenida", skipStackLevel:true);
                    location = await Geolocation.GetLastKnownLocationAsync();
                }

                return location;
            }
            catch (FeatureNotSupportedException fnsEx)
            {
                LogHelper.WriteLog($"Al geolocalizar: no soportada" + Environment.NewLine + fnsEx.Message, skipStackLevel: true);
                return null;
            }
            catch (FeatureNotEnabledException fneEx)
            {
                LogHelper.WriteLog($"Al geolocalizar: no habilitada" + Environment.NewLine + fneEx.Message, skipStackLevel: true);
                return null;
            }
            catch (PermissionException pEx)
            {
                LogHelper.WriteLog($"Al geolocalizar: faltan permisos" + Environment.NewLine + pEx.Message, skipStackLevel: true);
                return null;
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog($"Al geolocalizar: no controlado" + Environment.NewLine + ex.Message, skipStackLevel: true);
                return null;
            }
        }
        /// <summary>
        /// displayRadio is in metres, and a drawn fence adds its radius: a 100 m view with a 50 m
        /// fence shows 150 m around the user. The view is centred on the current position, not on
        /// the fence.
        /// </summary>
        public static async Task<Map> StartMapWithFence(double displayRadio, double currentLatitude, double currentLongitude, bool showPin, double fenceLatitude, double fenceLongitude, double fenceRadius)
        {
            await PermissionsHelper.CheckPermission<Permissions.Maps>();

            Map map = new Map();

            map.HorizontalOptions = LayoutOptions.FillAndExpand;
            map.VerticalOptions = LayoutOptions.FillAndExpand;
            map.HasScrollEnabled = true;
            map.HasZoomEnabled = true;
            map.MapType = MapType.Street;
            map.Margin = 0;
            map.MinimumHeightRequest = 350;
            map.HeightRequest = 350;
            map.Pins.Clear();
            map.MapElements.Clear();
            

            if (showPin)
            {
                Pin pinCurrentLocation = new Pin();
                pinCurrentLocation.Position = new Position(currentLatitude, currentLongitude);
                pinCurrentLocation.Label = $"Su Ubicación Actual ({ComponentsHelper.GetCoordinatesString(currentLatitude, currentLongitude)})";
                map.Pins.Add(pinCurrentLocation);
            }

            // A latitude or longitude of exactly 0, or a radius of 0 or less, means no fence:
            // nothing is drawn and the view radius stays unchanged.
            if (fenceLatitude != 0 && fenceLongitude != 0 && fenceRadius > 0)
            {
                displayRadio = displayRadio + fenceRadius;
                Circle circle = new Circle
                {
                    Center = new Position(fenceLatitude, fenceLongitude),
                    Radius = Distance.FromMeters(fenceRadius),
                    StrokeColor = Color.FromHex("#88FF0000"),//Red
                    FillColor = Color.FromHex("#88FFC0CB"),
                    StrokeWidth = 5
                };
                map.MapElements.Add(circle);
            }

            map.MoveToRegion(MapSpan.FromCenterAndRadius(new Position(currentLatitude, currentLongitude), Distance.FromMeters(displayRadio)));

            return map;
        }

        /// <summary>
        /// Convert.ToString follows the current culture, so under a comma-decimal culture -34,6 is
        /// turned into -34.6, giving text such as "-34.6, -58.4".
        /// </summary>
        public static string GetCoordinatesString(double latitud = 0, double longitud = 0)
        {
            return string.Format("{0}, {1}", Convert.ToString(latitud).Replace(",", "."), Convert.ToString(longitud).Replace(",", "."));
        }

        /// <summary>
        /// GetThumbnailImage requires this abort callback, and returning false never cancels the
        /// thumbnail.
        /// </summary>
        public static bool ThumbnailCallback()
        {
            return false;
        }

        public static System.Drawing.Image GetReducedImage(int width, int height, System.Drawing.Image resourceImage)
        {
            try
            {
                System.Drawing.Image.GetThumbnailImageAbort myCallback = new System.Drawing.Image.GetThumbnailImageAbort(ThumbnailCallback);

                // The thumbnail takes exactly the given width and height, without keeping the
                // aspect ratio. A null or failing source image is logged in the catch and yields
                // null.
                return resourceImage.GetThumbnailImage(width, height, myCallback, IntPtr.Zero);
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("GetReducedImage: " + Environment.NewLine + ex.Message, skipStackLevel: true);
                return null;
            }
        }

        /// <summary>
        /// On iOS, svd gets a fit and 65% zoom fragment and goes to AppConstants.GetFramedSource.
        /// On Android it becomes the UrlPdf query value of the configured viewer page. Any other
        /// platform gets svd through the implicit string conversion to WebViewSource.
        /// </summary>
        public static WebViewSource LoadPdf(string svd)
        {
            if (Device.RuntimePlatform == Device.iOS)
            {
                svd += "#view=fit&zoom=65";
                return Constants.AppConstants.GetFramedSource(svd);
            }
            else if (Device.RuntimePlatform == Device.Android)
            {
                string ret = $"{Constants.AppConstants.rutaViewerPdf}?UrlPdf={svd}";
                return new UrlWebViewSource()
                {
                    Url = ret
                };
            }

            return svd;
        }
    }
}
