/*
 * Serves as the Xamarin.Forms application root. It builds shared service objects from stored
 * preferences and key constants, and keeps a cache of top-level pages keyed by an enum so that
 * switching pages reuses the same instances. It routes detail pages into the Home master-detail
 * page after checking the logged-in user's permissions, and tracks one modal parent at a time so
 * that pushes and pops pair up. It also probes the API healthcheck for connectivity and server
 * time, and starts or stops a log-cleanup timer with the app lifecycle.
 */
using Dll.Shared.norraRix.MobileApps.Constants;
using Dll.Shared.norraRix.MobileApps.Helpers;
using Dll.Shared.norraRix.MobileApps.iRekognition;
using Dll.Shared.norraRix.MobileApps.Models;
using norraRix.Personas.Constants;
using norraRix.Personas.Helpers;
using norraRix.Personas.Models;
using norraRix.Personas.Views;
using norraRix.Personas.Views.Menu;
using PMgr;
using Plugin.DeviceInfo;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using TB;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace norraRix.Personas
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App : Application
    {
        #region Atributos

        /// <summary>
        /// Built once when the type is initialized, so the URLs and endpoints read from preferences
        /// at that moment are the ones this object holds.
        /// </summary>
        internal static ApiConfig apiConfig = new ApiConfig()
        {
            apiServer = PreferencesHelper.GetApiUrl(),
            apiEndpoint = PreferencesHelper.GetApiEndpoint(),
            functionEndpoint = PreferencesHelper.GetApiFunctionEndpoint(),
            timeOutInSeconds = 30,
            tokenTimeOutInMinutes = 5,
            productName = "norraRix",
            functionName = "norraRix.Personas",
            functionVersion = AppConstants.GetAppVersion(),
            PData = ProductData.norraRixLicensesHub
        };

        /// <summary>
        /// Parent page of the modal opened through PushModalAsync; null means none is open, so it
        /// works as a one-slot guard that PopModalAsync clears.
        /// </summary>
        internal Page LastParentedPage;
        internal readonly string validationConnectionString;
        /// <summary>
        /// Static fields are initialized before instance field initializers run, so apiConfig is
        /// already populated here.
        /// </summary>
        internal ApiHelper apiHelper = new ApiHelper(apiConfig);
        internal EncriptionHelper iEncripter = new EncriptionHelper();
        internal iS3Manager s3Manager = new iS3Manager(KeyConstants.aK, KeyConstants.sK, KeyConstants.Reg);
        internal Tools iTools = new Tools(KeyConstants.internalProductsIdentifier);
        internal iRekognitionManager rekognitionManager = new iRekognitionManager(KeyConstants.aK, KeyConstants.sK, KeyConstants.Reg, ComponentsHelper.DeviceRatio());
        internal CleanupHelper.CleanupTimer cleanTimer = new CleanupHelper.CleanupTimer();

        /// <summary>
        /// Cache of created top-level pages; only Main and Home can ever be stored, since
        /// CreateAndAddPage builds no others.
        /// </summary>
        private readonly IDictionary<AppConstants.AppPages, Page> loadedPages;

        #endregion

        #region Contructores

        public App()
        {
            InitializeComponent();

            // The loadedPages dictionary is created before ChangePage runs, because ChangePage
            // reads it to decide whether to build or reuse the page.
            validationConnectionString = ApiHelper.GetConnectionString(KeyConstants.repositoryDomain, KeyConstants.validationCatalog, KeyConstants.validationKey, KeyConstants.validationSecret, 30);
            loadedPages = new Dictionary<AppConstants.AppPages, Page>();
            ChangePage(AppConstants.AppPages.Main);
        }

        #endregion

        #region Metodos publicos

        /// <summary>
        /// Each call also resets the current thread's culture from the global settings; a failure
        /// there is logged and ignored, so the App instance is still returned.
        /// </summary>
        internal static App GetApp()
        {

            try
            {
                CultureInfo ci = Common.GetGlobalVariables();
                Thread.CurrentThread.CurrentCulture = ci;
                Thread.CurrentThread.CurrentUICulture = ci;
            }
            catch (Exception e)
            {
                LogHelper.WriteLog($"Error al setear datos regionales: '{e.Message}'", true, true);
            }

            return (App)Application.Current;
        }

        /// <summary>
        /// The first request for a page builds it, caches it and shows it; later requests show the
        /// cached instance with its state kept.
        /// </summary>
        internal void ChangePage(AppConstants.AppPages page)
        {
            if (!loadedPages.ContainsKey(page))
            {
                CreateAndAddPage(page);
                return;
            }

            if (!loadedPages.TryGetValue(page, out var selectedPage))
            {
                CreateAndAddPage(page);
                return;
            }

            MainPage = selectedPage;
        }
        
        /// <summary>
        /// Returns null while the page has not been created, so SetupDetail,
        /// CreatePageAccesoDenegado and GetDetail rely on Home having been shown at least once
        /// before they dereference it.
        /// </summary>
        private Page GetPageInstance(AppConstants.AppPages page)
        {
            if (!loadedPages.ContainsKey(page))
            {
                return null;
            }

            if (!loadedPages.TryGetValue(page, out var selectedPage))
            {
                return null;
            }

            return selectedPage;
        }

        /// <summary>
        /// Removing Home from the cache forces a new HomePage on the next login, while Main stays
        /// cached and is shown again at once.
        /// </summary>
        public static void Logout()
        {
            InsertedMovementHelper.Clean(-1);
            OfflineMovementHelper.Clean(-1);
            SpoofedMovementHelper.Clean(-1);

            PreferencesHelper.Logout();

            GetApp().loadedPages.Remove(AppConstants.AppPages.Home);
            GetApp().ChangePage(AppConstants.AppPages.Main);
        }

        #endregion

        #region Metodos privados

        /// <summary>
        /// Any page other than Main or Home throws KeyNotFoundException; Add cannot hit a duplicate
        /// because ChangePage calls this only for pages missing from the cache.
        /// </summary>
        private void CreateAndAddPage(AppConstants.AppPages page)
        {
            Page newPage;
            switch (page)
            {
                case AppConstants.AppPages.Main:
                    newPage = new MainPage();
                    break;
                case AppConstants.AppPages.Home:
                    newPage = new HomePage();
                    break;
                default:
                    throw new KeyNotFoundException();
            }
            loadedPages.Add(page, newPage);
            MainPage = newPage;
        }

        #endregion

        /// <summary>
        /// Only Horario and Licencias are gated, by the stored user's flags; every other page type
        /// is allowed.
        /// </summary>
        public static bool TienePermisos(Page pagina)
        {
            var usuario = PreferencesHelper.GetLoginUser();

            switch (pagina)
            {
                case Horario _:
                    return usuario.PuedeVerHorarios;
                case Licencias _:
                    return usuario.PuedePedirLicencias;
                default:
                    return true;
            }
        }

        /// <summary>
        /// A denied page is swapped for the access-denied page instead of being shown; each allowed
        /// call wraps the page in a new NavigationPage, replacing the whole previous detail stack.
        /// </summary>
        public static void SetupDetail(Page pagina)
        {
            if (!TienePermisos(pagina))
            {
                CreatePageAccesoDenegado();
                return;
            }
            App instance = GetApp();
            MasterDetailPage homePage = instance.GetPageInstance(AppConstants.AppPages.Home) as MasterDetailPage;
            NavigationPage navigationPage = new NavigationPage(pagina)
            {
                BarBackgroundColor = Color.FromHex("#3a3a5b"),
                BarTextColor = Color.White,
                BackgroundColor = Color.White
            };
            homePage.Detail = navigationPage;
        }

        /// <summary>
        /// Uses the same bar colors as SetupDetail so the denied screen looks like any other detail
        /// page.
        /// </summary>
        public static void CreatePageAccesoDenegado()
        {
            App instance = GetApp();
            MasterDetailPage homePage = instance.GetPageInstance(AppConstants.AppPages.Home) as MasterDetailPage;
            NavigationPage navigationPage = new NavigationPage(new Personas.Views.Menu.AccesoDenegado("funcionNoHabilitada.png"))
            {
                BarBackgroundColor = Color.FromHex("#3a3a5b"),
                BarTextColor = Color.White,
                BackgroundColor = Color.White
            };
            homePage.Detail = navigationPage;
        }
        
        public static Page GetDetail()
        {
            App instance = GetApp();
            return (instance.GetPageInstance(AppConstants.AppPages.Home) as MasterDetailPage).Detail;
        }

        /// <summary>
        /// Uses its own HttpClient with a 5-second timeout rather than the 30 seconds in apiConfig;
        /// any exception, including a timeout, counts as no connection.
        /// </summary>
        public async Task<bool> HayInternet()
        {
            try
            {
                using var client = new HttpClient
                {
                    BaseAddress = new Uri(PreferencesHelper.GetApiUrl()),
                    Timeout = TimeSpan.FromSeconds(5)
                };
                var response = await client.GetAsync("api/Healthcheck");

                if (response == null) return false;
                return response.IsSuccessStatusCode;
            }
            catch (Exception e)
            {
                LogHelper.WriteLog($"HayInternet: '{e.Message}'", true, true);
                return false;
            }
        }

        /// <summary>
        /// Reads the time from the healthcheck body; every failure path, from a bad status to a
        /// parse failure or an exception, returns null instead of throwing.
        /// </summary>
        public async Task<DateTime?> HorarioArgentinaApi()
        {
            try
            {
                using var client = new HttpClient
                {
                    BaseAddress = new Uri(PreferencesHelper.GetApiUrl()),
                    Timeout = TimeSpan.FromSeconds(5)
                };
                var response = await client.GetAsync("api/Healthcheck");

                if (response == null) return null;
                if (!response.IsSuccessStatusCode) return null;
                string respuesta = await response.Content.ReadAsStringAsync();
                if (string.IsNullOrEmpty(respuesta)) return null;

                // The first and last characters of the body are stripped before parsing, so a body
                // of exactly one character makes Substring throw, which the catch turns into null;
                // the null provider means the current culture set by GetApp applies.
                if (!DateTime.TryParseExact(respuesta.Substring(1, respuesta.Length - 2), "yyyyMMdd HH:mm:ss", null, DateTimeStyles.None, out var nowOnServer))
                {
                    return null;
                }

                // The parsed value is shifted back three hours, so a body time of 15:30:00 returns
                // 12:30:00.
                return nowOnServer.AddHours(-3);
            }
            catch (Exception e)
            {
                LogHelper.WriteLog($"HorarioArgentinaApi: '{e.Message}'", true, true);
                return null;
            }
        }

        public static async Task<bool> IsSoporteLoginValid(Page page)
        {
            // Input is limited to 6 characters on a numeric keyboard; cancelling or leaving it
            // empty returns false without showing an alert.
            string message = await page.DisplayPromptAsync("Validar Clave", "Ingrese la clave de soporte", "OK", "Cancelar", "Clave de 6 numeros", 6, Keyboard.Numeric);
            if (string.IsNullOrEmpty(message))
                return false;

            // Compares the entry with a value generated from the product identifier and the
            // current time, so a code only matches for the time it was generated for.
            bool isValid = message == Generator.GTP4A(KeyConstants.internalProductsIdentifierV2, DateTimeConstants.currentArgentinianDateTime());
            if (!isValid)
                await page.DisplayAlert("Validar Clave", "Clave de soporte invalida", "OK");

            return isValid;
        }

        /// <summary>
        /// The parent is recorded before the optional prompt, so a second push is refused while
        /// validation is pending; a failed validation clears it again.
        /// </summary>
        public static async Task PushModalAsync(Page parentPage, Page pushPage, bool requiresValidation = false)
        {
            App appPage = GetApp();
            if (appPage.LastParentedPage != null)
            {
                LogHelper.WriteLog($"PushModalAsync: 'No se puede empujar una pantalla con otro parent abierto'", true, true);
                return;
            }

            appPage.LastParentedPage = parentPage;
            if (!requiresValidation)
            {
                await appPage.LastParentedPage.Navigation.PushModalAsync(pushPage);
                return;
            }

            bool isValid = await IsSoporteLoginValid(appPage.LastParentedPage);
            if (isValid)
                await appPage.LastParentedPage.Navigation.PushModalAsync(pushPage);
            else
                appPage.LastParentedPage = null;
        }

        /// <summary>
        /// Pops through the recorded parent and then frees the slot; a modal pushed without
        /// PushModalAsync is not tracked here.
        /// </summary>
        public static async Task PopModalAsync()
        {
            App appPage = GetApp();
            if (appPage.LastParentedPage == null)
            {
                LogHelper.WriteLog($"PopModalAsync: 'No se puede remover una pantalla sin un parent abierto'", true, true);
                return;
            }
            await appPage.LastParentedPage.Navigation.PopModalAsync();
            appPage.LastParentedPage = null;
        }

        protected override void OnStart()
        {
            // Falls back to 10 when nobody is logged in, otherwise uses the interval from the
            // user's stored configuration.
            cleanTimer.StartCleanLogTimer(PreferencesHelper.GetLoginUser() == null ? 10 : PreferencesHelper.GetLoginUser().AppConfiguration.CleanLogTimer);
        }

        protected override void OnSleep()
        {
            // Paired with OnResume, which starts the timer again with the same interval rule.
            cleanTimer.StopAndCleanLogTimer();
        }

        protected override void OnResume()
        {
            // Se vuelve a iniciar el timer al regresar a la aplicacion
            cleanTimer.StartCleanLogTimer(PreferencesHelper.GetLoginUser() == null ? 10 : PreferencesHelper.GetLoginUser().AppConfiguration.CleanLogTimer);
        }

        public void SendRecongitionSignal(string payload)
        {
            // The message name must match the one used in SuscribeRecongitionSignal exactly, and
            // the sender type is App.
            MessagingCenter.Send<App, string>(this, "RekognitionMessges", payload);
        }

        public void SuscribeRecongitionSignal(Action<string> messageHandler = null)
        {
            // Subscribes with this App as subscriber and never unsubscribes here; with a null
            // handler, messages are received but ignored.
            MessagingCenter.Subscribe<App, string>(this, "RekognitionMessges", (sender, arg) =>
            {
                if (messageHandler != null)
                {
                    messageHandler(arg);
                }
            });
        }
    }
}
