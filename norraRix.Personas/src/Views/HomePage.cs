/*
 * Serves as the app's master-detail shell: it builds the side menu from the logged-in user's
 * branch permissions, routes menu taps to detail pages through App.SetupDetail, shows modal
 * alerts, and runs the face-capture flow. In that flow, IniciarReconocimiento pushes a camera page
 * whose OnPhotoResult event feeds ProcesarCaptura. ProcesarCaptura filters the images and may
 * check the device location against the branch fence. ValidarCapturaViva then runs the liveness
 * check or queues the movement offline, and ProcesarResultadoCaptura dispatches on the access
 * mode. The exits that end a capture go through FinalizarReconocido, which clears the
 * isRecognizing guard and pops the camera modal. loginUser is shared state read by both the menu
 * and the capture steps.
 */
using Dll.Shared.norraRix.MobileApps.Constants;
using Dll.Shared.norraRix.MobileApps.Models;
using norraRix.Personas.Extensions;
using norraRix.Personas.Helpers;
using norraRix.Personas.Models;
using norraRix.Personas.Views.Components;
using norraRix.Personas.Views.Menu;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using TB.Objects;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Xaml;
using Map = Xamarin.Forms.Maps.Map;
using MenuItem = norraRix.Personas.Models.MenuItem;
using Mensajes = TB.Objects.Mensajes;
using Documentos = TB.Objects.Documentos;
using Licencias = TB.Objects.Licencias;

namespace norraRix.Personas.Views
{
    public partial class HomePage : MasterDetailPage
    {
        /// <summary>
        /// Re-entry guard for the capture flow. It is set in IniciarReconocimiento and cleared only
        /// in FinalizarReconocido, and while it is true a second call returns at once instead of
        /// stacking another camera page.
        /// </summary>
        bool isRecognizing = false;
        /// <summary>
        /// The camera modal currently pushed, with ProcesarCaptura subscribed to it.
        /// FinalizarReconocimiento treats non-null as "a modal is open and must be popped".
        /// </summary>
        Renderers.MyReconocedor cameraPage;
        /// <summary>
        /// Cached from preferences by UpdateLogin. LoadMenu and ProcesarCaptura dereference
        /// Empresa, Sucursal and AppConfiguration on it without null checks, so it must be loaded
        /// before either runs.
        /// </summary>
        private Models.User loginUser;
        /// <summary>
        /// Both timers are stopped and cleaned in OnDisappearing.
        /// </summary>
        Timer SessionKeeperTimer;
        Timer RecognitionTimer;
        ListView MainListView;
        /// <summary>
        /// InitializeComponent must run before SetupPage and the menu code touch page elements.
        /// MiniMenu adds the toolbar item that updateMsgs later finds as the first entry.
        /// </summary>
        internal HomePage()
        {
            InitializeComponent();
            this.SetupPage();
            UpdateLogin();
            MiniMenu();
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true consumes the hardware back button, so it never pops this root page.
            return true;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Stopping the timers here keeps them from firing while the page is off screen.
            StopAndCleanSessionKeeperTimer();
            StopAndCleanRecognitionTimer();
        }
        /// <summary>
        /// Re-reads the stored user. LoadMenu calls this only when passed updatesUser, otherwise it
        /// keeps the cached value.
        /// </summary>
        public void UpdateLogin() { loginUser = PreferencesHelper.GetLoginUser(); }

        /// <summary>
        /// Like the other Display* helpers, this wraps the item in its own modal page and awaits
        /// PushModalAsync, which finishes when the push completes, not when the user closes the
        /// alert.
        /// </summary>
        public async Task DisplayDocumentoAlert(Documentos Msj)
        {
            var alert = new DocumentoAlert(Msj);
            
            await Navigation.PushModalAsync(alert);
        }
        public async Task DisplayMessageAlert(Mensajes Msj)
        {
            var alert = new MensajeAlert(Msj);
            await Navigation.PushModalAsync(alert);
        }
        public async Task DisplayLicenciaAlert(Licencias Lic)
        {
            var alert = new LicenciaAlert(Lic);
            await Navigation.PushModalAsync(alert);
        }

        /// <summary>
        /// This overload takes an icon and an optional async operation handed to the alert. It
        /// differs from the base Page.DisplayAlert with accept and cancel buttons used for logout,
        /// which returns a bool.
        /// </summary>
        public async Task DisplayAlert(string title, string message, string buttonText, Components.Alert.TiposIconos icon, System.Func<Task> asyncOperation = null)
        {
            var alert = new Components.Alert(title, message, buttonText, icon, asyncOperation);
            await Navigation.PushModalAsync(alert);
        }

        /// <summary>
        /// Capture rejections pass FinalizarReconocido here as the operation, the same way as with
        /// the other capture alerts.
        /// </summary>
        async Task DisplayMapAlert(string title, string message, string buttonText, Components.Alert.TiposIconos icon, Map map, System.Func<Task> asyncOperation = null)
        {
            var alert = new MapAlert(title, message, buttonText, icon, map, asyncOperation);
            await Navigation.PushModalAsync(alert, true);
        }

        /// <summary>
        /// Shows the rejected photo bytes next to the movement timestamp. ValidarCapturaViva picks
        /// which image is shown.
        /// </summary>
        public async Task DisplayReconocimientoAlert(System.DateTime datetime, string title, string message, string buttonText, byte[] image, Components.Alert.TiposIconos icon, System.Func<Task> asyncOperation = null)
        {
            var alert = new ReconocimientoAlert(datetime, title, message, buttonText, image, icon, asyncOperation);
            await Navigation.PushModalAsync(alert);
        }

        void MiniMenu()
        {
            // updateMsgs swaps the icon on ToolbarItems[0], so this item must stay first. Adding
            // another toolbar item ahead of it would change which icon gets replaced.
            ToolbarItems.Add(new ToolbarItem
            {
                Text = "Mensajes",
                IconImageSource = "Images/icn_mensajes.png",
                Order = ToolbarItemOrder.Primary,
                Command = new Command(() =>
                {
                    pageTo("Mensajes");
                }),
                Priority = 1
            });
        }
        /// <summary>
        /// Refreshes the message icon once without forcing, then every 300 seconds with forcing on
        /// the main thread. The callback always returns true, so the Device timer keeps repeating
        /// with no stop path here.
        /// </summary>
        async Task MiniMenuSetup()
        {
            await updateMsgs(false);
            Device.StartTimer(System.TimeSpan.FromSeconds(300), () =>
            {
                Device.BeginInvokeOnMainThread(async () =>
                {

                    await updateMsgs(true);
                });
                return true;
            });
        }
        /// <summary>
        /// Returns the alternate icon when at least one message from GetMensajes has Leido false.
        /// For example, 5 messages with 1 unread gives the alternate icon, and 5 read gives the
        /// default one.
        /// </summary>
        public async Task<string> getMsgsIcon(bool forzar)
        {

            if ((await GetMensajes(forzar)).Where(item => item.Leido == false).Count() > 0)
            {
                return "Images/icn_mensajes_r.png";
            }
            return "Images/icn_mensajes.png";
            
        }
        /// <summary>
        /// ToolbarItems is copied to a list before the await. Any exception is logged and
        /// swallowed, which leaves the previous icon in place.
        /// </summary>
        public async Task updateMsgs(bool forzar)
        {
            try
            {
                var toolbarItems =ToolbarItems.ToList();
                if (toolbarItems != null && toolbarItems.Count > 0)
                {
                    string IconSource = await getMsgsIcon(forzar);
                    toolbarItems[0].IconImageSource = ImageSource.FromFile(IconSource);
                }
            }
            catch (System.Exception ex)
            {
                LogHelper.WriteLog($"updateMsgs: '{ex.Message}'");
            }
        }
        /// <summary>
        /// Only the "Mensajes" title is handled. Any other title does nothing.
        /// </summary>
        private void pageTo(string title)
        {
            if (title == "Mensajes")
            {
                App.SetupDetail(new Menu.Mensajes());
            }
        }
        /// <summary>
        /// Rebuilds the whole list each call, so permission changes show up after LoadMenu(true)
        /// refreshes loginUser first.
        /// </summary>
        public void LoadMenu(bool updatesUser = false)
        {
            

            if (updatesUser) UpdateLogin();

            var directItemTitleSize = Device.GetNamedSize(NamedSize.Large, typeof(Label));
            var itemTitleSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
            var subItemTitleSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));

            // Icons are 1.5 times the matching font size. For example, a Medium size of 16 gives
            // 24-unit item icons.
            var iconSize = directItemTitleSize *1.5;
            var itemIconSize = itemTitleSize*1.5;
            var subItemIconSize = subItemTitleSize*1.5;

            var menuItems = new List<MenuItem>();
            // The first two entries are text-only headers (no icon, width 0). The ?? "" shows an
            // empty title when the company name or short name is null.
            MenuItem itemLoginMenuOption = new MenuItem { MenuTitle = loginUser.Empresa.DSRazonSocial ?? "", MenuTitleSize = directItemTitleSize, MenuTitleColor = Color.FromHex("#04C5FD"), MenuIcon = null, MenuIconWidth = 0, MenuIconHeight = iconSize };
            MenuItem itemLoginMenu = new MenuItem { MenuTitle = loginUser.NombreCorto ?? "", MenuTitleSize = subItemTitleSize, MenuTitleColor = Color.FromHex("#ce9570"), MenuIcon = null, MenuIconWidth = 0, MenuIconHeight = subItemIconSize};
            MenuItem itemHome = new MenuItem { MenuTitle = "Inicio", MenuTitleSize = itemTitleSize, MenuTitleColor = Color.FromHex("#ffffff"), MenuIcon = "Images/menu_inicio.png", MenuIconWidth = itemIconSize, MenuIconHeight = itemIconSize};
            MenuItem itemProfile = new MenuItem { MenuTitle = "Mis Datos", MenuTitleSize = itemTitleSize, MenuTitleColor = Color.FromHex("#ffffff"), MenuIcon = "Images/menu_perfil.png", MenuIconWidth = itemIconSize, MenuIconHeight = itemIconSize};
            MenuItem itemEnrolamiento = new MenuItem { MenuTitle = "Enrolamiento", MenuTitleSize = itemTitleSize, MenuTitleColor = Color.FromHex("#ffffff"), MenuIcon = "Images/menu_enrolamiento.png", MenuIconWidth = itemIconSize, MenuIconHeight = itemIconSize};
            MenuItem itemSubirDocumentos = new MenuItem { MenuTitle = "Enviar Documentos", MenuTitleSize = itemTitleSize, MenuTitleColor = Color.FromHex("#ffffff"), MenuIcon = "Images/menu_subir.png", MenuIconWidth = itemIconSize, MenuIconHeight = itemIconSize };
            MenuItem itemMovements = new MenuItem { MenuTitle = "Ultimos Movimientos", MenuTitleSize = itemTitleSize, MenuTitleColor = Color.FromHex("#ffffff"), MenuIcon = "Images/menu_utlimos_movimientos.png", MenuIconWidth = itemIconSize, MenuIconHeight = itemIconSize};
            MenuItem itemDispositivo = new MenuItem { MenuTitle = "Dispositivo", MenuTitleSize = itemTitleSize, MenuTitleColor = Color.FromHex("#ffffff"), MenuIcon = "Images/menu_dispositivo.png", MenuIconWidth = itemIconSize, MenuIconHeight = itemIconSize };
            MenuItem itemContact = new MenuItem { MenuTitle = "Contacto", MenuTitleSize = itemTitleSize, MenuTitleColor = Color.FromHex("#ffffff"), MenuIcon = "Images/menu_contacto.png", MenuIconWidth = itemIconSize, MenuIconHeight = itemIconSize};
            MenuItem itemLogout = new MenuItem { MenuTitle = "Salir", MenuTitleSize = itemTitleSize, MenuTitleColor = Color.FromHex("#ffffff"), MenuIcon = "Images/menu_salir.png", MenuIconWidth = itemIconSize, MenuIconHeight = itemIconSize};

            menuItems.Add(itemLoginMenuOption);
            menuItems.Add(itemLoginMenu);
            // Order is the two headers, Inicio, Mis Datos, the optional entries, then Enviar
            // Documentos, Dispositivo and Contacto, with Salir always last.
            menuItems.Add(itemHome);
            menuItems.Add(itemProfile);

            // Enrolamiento appears only when the branch allows enrolment, and Ultimos Movimientos
            // only when it allows clocking in.
            if (loginUser.Sucursal.PermiteEnrolar)
                menuItems.Add(itemEnrolamiento);

            if (loginUser.Sucursal.PermiteFichar)
                menuItems.Add(itemMovements);

            menuItems.Add(itemSubirDocumentos);
            menuItems.Add(itemDispositivo);
            menuItems.Add(itemContact);

            menuItems.Add(itemLogout);
            // MainListView is the list whose taps MainListView_ItemTapped handles.
            MainListView.ItemsSource = menuItems;
        }

        /// <summary>
        /// Dispatches on the MenuTitle text, so every case label must match the titles set in
        /// LoadMenu exactly. Renaming one side alone makes that entry do nothing.
        /// </summary>
        private async void MainListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            var item = e.Item as MenuItem;
            MainListView.Unfocus();

            if (item != null)
            {
                // Closes the drawer before navigating. Header entries match no case, so tapping
                // them only closes the drawer.
                IsPresented = false;
                switch (item.MenuTitle)
                {
                    case "Inicio":
                        App.SetupDetail(new Inicio());
                        break;
                    case "Mis Datos":
                        App.SetupDetail(new Perfil());
                        break;
                    case "Enrolamiento":
                        App.SetupDetail(new Enrolamiento());
                        break;
                    case "Enviar Documentos":
                        App.SetupDetail(new SubirDocumentos());
                        break;
                    case "Ultimos Movimientos":
                        App.SetupDetail(new UltimosMovimientos());
                        break;
                    case "Dispositivo":
                        App.SetupDetail(new Dispositivo());
                        break;
                    case "Contacto":
                        App.SetupDetail(new Contacto());
                        break;
                    case "Salir":
                        // Logs out only when the user picks "Si", which makes the base
                        // DisplayAlert return true.
                        if (await DisplayAlert("Cerrar Sesión", "Confirma que desea cerrar la sesión?", "Si", "No"))
                        {
                            App.Logout();
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Defaults to the probar access mode. Camera and flashlight permissions are checked before
        /// the camera page is built.
        /// </summary>
        public async Task IniciarReconocimiento(PhotoResultExpectedExpression? photoResultExpectedExpression = null, RecognitionAccess recognitionAccess = RecognitionAccess.probar)
        {
            if (isRecognizing)
                return;

            isRecognizing = true;
            await PermissionsHelper.CheckPermission<Permissions.Camera>();
            await PermissionsHelper.CheckPermission<Permissions.Flashlight>();

            LogHelper.WriteLog($"Iniciando Reconocimiento", false);
            // A null expression selects the constructor without one. Otherwise the nullable value
            // is unwrapped and passed in.
            cameraPage = photoResultExpectedExpression == null ? new Renderers.MyReconocedor(recognitionAccess) : new Renderers.MyReconocedor((PhotoResultExpectedExpression)photoResultExpectedExpression, recognitionAccess);
            cameraPage.OnPhotoResult += ProcesarCaptura;
            // The push is unanimated. The subscription made just above is removed in
            // FinalizarReconocimiento.
            await Navigation.PushModalAsync(cameraPage, false);
        }

        /// <summary>
        /// PopModalAsync removes the topmost modal, so this relies on the camera page being on top
        /// when it is called. The null check makes repeated calls harmless.
        /// </summary>
        async Task FinalizarReconocimiento()
        {
            if (cameraPage != null)
            {
                await Navigation.PopModalAsync(false);
                // Unsubscribing after the pop keeps late results from the discarded page from
                // reaching ProcesarCaptura.
                cameraPage.OnPhotoResult -= ProcesarCaptura;
                cameraPage = null;
            }
        }

        /// <summary>
        /// Event handler, hence async void. Exceptions are caught below so a failure still ends the
        /// capture instead of escaping.
        /// </summary>
        private async void ProcesarCaptura(List<Resultados> images, PhotoResultExpectedExpression photoResultExpectedExpression, RecognitionAccess recognitionAccess)
        {
            try
            {
                if (images == null || images.Count == 0)
                {
                    await FinalizarReconocido();
                    return;
                }

                // Drops results whose image bytes are empty. For example, 3 captures with one
                // zero-length image leave 2, and if all are empty the capture ends with nothing
                // processed.
                List<Resultados> imagesFromResult = images.Where(image => image.Img.Length > 0).ToList();
                if (imagesFromResult.Count == 0)
                {
                    await FinalizarReconocido();
                    return;
                }

                var sucursal = loginUser.Sucursal;
                var locationTags = new Dictionary<string, object>();
                // Both the API time and the local Argentine time are recorded. The API value is
                // nullable, and ValidarCapturaViva falls back to the local time when it is
                // missing.
                var horarioArgentinaApi = await App.GetApp().HorarioArgentinaApi();
                var horarioArgentinaLocal = DateTimeConstants.currentArgentinianDateTime();

                if (sucursal.GeolocalizacionHabilitada())
                {
                    LogHelper.WriteLog($"Inicio Geolocalizacion", false);

                    // The branch's ValidarGPS value is cast directly to GeolocationAccuracy and
                    // saved with the fence settings in the tags.
                    var accurracy = (GeolocationAccuracy)sucursal.ValidarGPS;
                    var location = await ComponentsHelper.GeoLocation(accurracy);
                    locationTags.Add("Precision", accurracy);
                    locationTags.Add("LatitudHabilitada", sucursal.LatitudHabilitada);
                    locationTags.Add("LongitudHabilitada", sucursal.LongitudHabilitada);
                    locationTags.Add("PrecisionGeoLocalizacion", sucursal.PrecisionGeoLocalizacion);

                    // A null or mocked location counts as no location. It is rejected only when
                    // the branch has a fence (both coordinates non-zero and a positive radius).
                    // Otherwise the flow continues to liveness without Latitud or Longitud tags.
                    if (location == null || location.IsFromMockProvider)
                    {
                        if (sucursal.LatitudHabilitada != 0 && sucursal.LongitudHabilitada != 0 && sucursal.PrecisionGeoLocalizacion > 0)
                        {
                            SpoofedMovementHelper.Save(new SpoofedMovement(MotivoRechazo.NoOtorgoUbicacion, loginUser.AppConfiguration.PerimetralControlNoLocationMsg, loginUser, imagesFromResult, locationTags, horarioArgentinaApi, horarioArgentinaLocal));
                            // With no usable user position, the 250-unit map is centred on the
                            // branch fence itself.
                            Map map = await ComponentsHelper.StartMapWithFence(250, sucursal.LatitudHabilitada, sucursal.LongitudHabilitada, false, sucursal.LatitudHabilitada, sucursal.LongitudHabilitada, sucursal.PrecisionGeoLocalizacion);
                            await DisplayMapAlert(loginUser.AppConfiguration.LivenessProofMessagePopupTitle, loginUser.AppConfiguration.PerimetralControlNoLocationMsg, "OK", Components.Alert.TiposIconos.Error, map, () => FinalizarReconocido());
                            return;
                        }
                    }
                    else
                    {
                        double latitude = location.Latitude;
                        double longitude = location.Longitude;

                        locationTags.Add("Latitud", $"{latitude}");
                        locationTags.Add("Longitud", $"{longitude}");

                        if (sucursal.LatitudHabilitada != 0 && sucursal.LongitudHabilitada != 0 && sucursal.PrecisionGeoLocalizacion > 0)
                        {
                            // CalculateDistance returns kilometres, and the multiplication turns
                            // that into metres for comparison with the branch radius. For example,
                            // 0.35 km becomes 350 m, so a 200 m radius rejects it.
                            double dif = Xamarin.Essentials.Location.CalculateDistance(sucursal.LatitudHabilitada, sucursal.LongitudHabilitada, location.Latitude, location.Longitude, Xamarin.Essentials.DistanceUnits.Kilometers);
                            dif *= 1000;
                            locationTags.Add("Distancia", dif);

                            if (dif > sucursal.PrecisionGeoLocalizacion)
                            {
                                SpoofedMovementHelper.Save(new SpoofedMovement(MotivoRechazo.FueraAreaPermitida, loginUser.AppConfiguration.PerimetralControlOutsideBoundariesMsg, loginUser, imagesFromResult, locationTags, horarioArgentinaApi, horarioArgentinaLocal));
                                // The map grows with the distance. For 350 m the size is 250 + 350
                                // × 1.5 = 775, centred on the user's position.
                                Map map = await ComponentsHelper.StartMapWithFence(250 + (dif * 1.5), location.Latitude, location.Longitude, true, sucursal.LatitudHabilitada, sucursal.LongitudHabilitada, sucursal.PrecisionGeoLocalizacion);
                                await DisplayMapAlert(loginUser.AppConfiguration.LivenessProofMessagePopupTitle, loginUser.AppConfiguration.PerimetralControlOutsideBoundariesMsg, "OK", Components.Alert.TiposIconos.Error, map, () => FinalizarReconocido());
                                return;
                            }
                        }
                    }
                    LogHelper.WriteLog($"Termino Geolocalizacion", false);
                }

                LogHelper.WriteLog($"Procesando liveness", false);

                var processMovement = new ProcessingMovement(loginUser, imagesFromResult, locationTags, horarioArgentinaApi, horarioArgentinaLocal, false);
                var resultadoLiveness = await ValidarCapturaViva(processMovement, photoResultExpectedExpression, recognitionAccess);
                LogHelper.WriteLog($"Resultado liveness: {(resultadoLiveness.Key ? "Correcto" : "Con errores")}", false);
                // On failure ValidarCapturaViva has already shown its alert or ended the capture,
                // so nothing more is done here.
                if (!resultadoLiveness.Key)
                    return;

                await ProcesarResultadoCaptura(processMovement, photoResultExpectedExpression, resultadoLiveness.Value);
            }
            catch (System.Exception ex)
            {
                LogHelper.WriteLog($"ProcesarCaptura: '{ex.Message}'");
                await FinalizarReconocido();
            }
        }

        private async Task FinalizarReconocido()
        {
            isRecognizing = false;
            await FinalizarReconocimiento();
        }

        /// <summary>
        /// Key reports success. Value carries the recognition result only when Key is true, and it
        /// is null on every failure path.
        /// </summary>
        private async Task<KeyValuePair<bool, RekognitionResultEventArgs>> ValidarCapturaViva(ProcessingMovement processMovement, PhotoResultExpectedExpression photoResultExpectedExpression, RecognitionAccess recognitionAccess)
        {
            try
            {
                // Without internet, the movement is saved for later with its captured data and the
                // 0 argument, and the user is told. The call returns false so no online processing
                // follows.
                if (!await App.GetApp().HayInternet())
                {
                    LogHelper.WriteLog($"No hay internet para procesar tomas", true);
                    OfflineMovementHelper.Save(new OfflineMovement(photoResultExpectedExpression, recognitionAccess, processMovement.LoggedUserData, processMovement.ImagesFromResult, processMovement.Tags, processMovement.ServerTime, processMovement.LocalTime, false), 0);
                    await DisplayAlert(processMovement.LoggedUserData.AppConfiguration.LivenessProofMessagePopupTitle, processMovement.LoggedUserData.AppConfiguration.OfflineMovementSavedMessage, "OK", Components.Alert.TiposIconos.Alert, () => FinalizarReconocido());
                    return new KeyValuePair<bool, RekognitionResultEventArgs>(false, null);
                }

                LogHelper.WriteLog($"Inicio ValidarCapturaViva", false);

                var imagesFromResult = processMovement.ImagesFromResult;
                var appConfiguration = processMovement.LoggedUserData.AppConfiguration;
                var tags = processMovement.Tags;
                var serverTime = processMovement.ServerTime;
                var localTime = processMovement.LocalTime;
                // The alert timestamp prefers the server time and falls back to local time when
                // the API returned none.
                System.DateTime processMovementFecha = processMovement.ServerTime.HasValue ? processMovement.ServerTime.Value : processMovement.LocalTime;

                LogHelper.WriteLog($"Procesando localmente", false);
                // Liveness is checked against the captured images, the expected expression and the
                // access mode, using the user's app configuration.
                RekognitionResultEventArgs rekognitionResult = await App.GetApp().rekognitionManager.PerformCheck(imagesFromResult, photoResultExpectedExpression, recognitionAccess, appConfiguration);
                LogHelper.WriteLog($"Procesado localmente", false);

                if (!rekognitionResult.Success)
                {
                    LogHelper.WriteLog($"Error al procesar reconocimiento: '{rekognitionResult.Result}'.", true);
                    // Every failed check is stored as a rejected movement before any alert is
                    // shown.
                    SpoofedMovementHelper.Save(new SpoofedMovement(MotivoRechazo.ValidacionDeVidaIncorrecta, rekognitionResult.Result, processMovement.LoggedUserData, imagesFromResult, tags, serverTime, localTime));

                    // With no face detail, the alert shows the first captured image, or a plain
                    // alert if the list is empty. Otherwise it shows the image attached to the
                    // detected face.
                    if (rekognitionResult.FaceDetail == null)
                    {
                        if (processMovement.ImagesFromResult != null && processMovement.ImagesFromResult.Count > 0)
                            await DisplayReconocimientoAlert(processMovementFecha, processMovement.LoggedUserData.AppConfiguration.LivenessProofMessagePopupTitle, rekognitionResult.Result, "Cerrar", processMovement.ImagesFromResult[0].Img, Components.Alert.TiposIconos.Error, () => FinalizarReconocido());
                        else
                            await DisplayAlert(processMovement.LoggedUserData.AppConfiguration.LivenessProofMessagePopupTitle, rekognitionResult.Result, "OK", Components.Alert.TiposIconos.Alert, () => FinalizarReconocido());
                    }
                    else
                    {
                        await DisplayReconocimientoAlert(processMovementFecha, processMovement.LoggedUserData.AppConfiguration.LivenessProofMessagePopupTitle, rekognitionResult.Result, "Cerrar", rekognitionResult.FaceDetail.Resultado.Img, Components.Alert.TiposIconos.Error, () => FinalizarReconocido());
                    }
                    return new KeyValuePair<bool, RekognitionResultEventArgs>(false, null);
                }

                LogHelper.WriteLog($"Exito al procesar reconocimiento.", false);
                return new KeyValuePair<bool, RekognitionResultEventArgs>(true, rekognitionResult);
            }
            catch (System.Exception ex)
            {
                // Failures are logged and end the capture, then the call reports false so the
                // caller stops.
                LogHelper.WriteLog($"ValidarCapturaViva: '{ex.Message}'");
                await FinalizarReconocido();
                return new KeyValuePair<bool, RekognitionResultEventArgs>(false, null);
            }
        }

        /// <summary>
        /// Only fichar goes on to face recognition. probar just confirms the test, and empleados
        /// only closes the capture.
        /// </summary>
        private async Task ProcesarResultadoCaptura(ProcessingMovement processMovement, PhotoResultExpectedExpression photoResultExpectedExpression, RekognitionResultEventArgs rekognitionResult)
        {
            // Dispatches on the access mode stored in the recognition result, not on the one
            // passed to IniciarReconocimiento. A value matching no case leaves the capture state
            // unchanged.
            switch (rekognitionResult.RecognitionAccess)
            {
                case RecognitionAccess.probar:
                    await DisplayAlert(processMovement.LoggedUserData.AppConfiguration.LivenessProofMessagePopupTitle, "Resultado de pruebas correcto", "OK", Components.Alert.TiposIconos.Ok, () => FinalizarReconocido());
                    break;
                case RecognitionAccess.fichar:

                    await ReconocerRostro(processMovement, photoResultExpectedExpression, rekognitionResult);

                    break;
                case RecognitionAccess.empleados:
                    await FinalizarReconocido();
                    break;
            }
        }
    }
}
