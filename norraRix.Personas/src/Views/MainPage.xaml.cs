/*
 * Implements the sign-in page and the static login pipeline that other screens reuse. When the
 * page appears it checks the stored user, and either clears it, keeps it while offline, or logs in
 * again with the stored credentials. ValidarLogin posts the encrypted credentials, rewrites and
 * unpacks the returned tokens, fetches the login data and branch settings, and builds the User
 * that PreferencesHelper persists. CheckAndUpdateUser runs the same validation for an existing
 * session and then refreshes the home page. Ingresar and LogoutAndStart share the spinner on
 * mainGrid: Ingresar shows it, and only the logout path hides it before the page changes.
 */
using norraRix.Personas.Constants;
using norraRix.Personas.Controls;
using norraRix.Personas.Extensions;
using norraRix.Personas.Helpers;
using norraRix.Personas.Models;
using norraRix.Personas.Views.Components;
using jalmeRo;
using jalmeRo._Objetos;
using jalmeRo._Objetos.sValidacion;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Dll.Shared.norraRix.MobileApps;
using Dll.Shared.norraRix.MobileApps.iRekognition;
using Dll.Shared.norraRix.MobileApps.Constants;
using Dll.Shared.norraRix.MobileApps.Models;
using Dll.Shared.norraRix.MobileApps.Helpers;
using TB;
using static TB.Sql;

namespace norraRix.Personas.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Tap counter for the hidden configuration gesture: Key is the time of the last counted
        /// tap and Value is the number of taps in the current burst; null means no burst is in
        /// progress.
        /// </summary>
        private KeyValuePair<DateTime, int>? configClicks = null;

        internal MainPage()
        {
            InitializeComponent();
            this.SetupPage(AppLbl);
            configClicks = null;
        }

        /// <summary>
        /// Returning true marks the hardware back press as handled, so the user cannot leave the
        /// login page with the back button.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return true;
        }

        /// <summary>
        /// The stored user counts as usable only if every field that later code relies on is
        /// present and positive; otherwise the session is wiped without focusing any input.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();

            User loginUser = PreferencesHelper.GetLoginUser();
            if (loginUser == null || loginUser.Empresa == null || loginUser.Sucursal == null ||
                loginUser.AppConfiguration == null || loginUser.Documento <= 0 ||
                string.IsNullOrEmpty(loginUser.Clave) || loginUser.CDPersona <= 0 || loginUser.PerId <= 0)
            {
                // Passing false leaves focus alone because the page has only just appeared; the
                // fields are still cleared and the spinner is hidden.
                await LogoutAndStart(false);
            }
            else if (!await App.GetApp().HayInternet())
            {
                // Sin internet la sesion guardada sigue; se valida de nuevo cuando vuelva la conexion
                App.GetApp().ChangePage(AppConstants.AppPages.Home);
            }
            else
            {
                // Re-runs the full login with the saved document and password, so the server data
                // and tokens are fresh; if that fails, Ingresar clears the stored session.
                LogHelper.WriteLog("Iniciando sesion previamente iniciada", false);

                await Ingresar(string.Format("{0}", loginUser.Documento), loginUser.Clave, true);
            }
        }

        /// <summary>
        /// Drives the form one field at a time: it focuses the first empty entry, and only when
        /// both entries have text does it start the login. With both fields blank it focuses
        /// DocumentoEntry and returns, so calling it from LogoutAndStart cannot loop back into
        /// Ingresar.
        /// </summary>
        private async Task FieldSelector()
        {
            if (string.IsNullOrWhiteSpace(DocumentoEntry.Text))
            {
                DocumentoEntry.Focus();
            }
            else if (string.IsNullOrWhiteSpace(ClaveEntry.Text))
            {
                ClaveEntry.Focus();
            }
            else
            {
                // Removing focus from every input closes the keyboard before the spinner covers
                // the page.
                DocumentoEntry.Unfocus();
                ClaveEntry.Unfocus();
                BtnIniciar.Unfocus();

                await Ingresar(DocumentoEntry.Text, ClaveEntry.Text, true);
            }
        }

        /// <summary>
        /// Event-handler signature wrapper, so UI events can reuse the same field-selection logic.
        /// </summary>
        private async void FormFieldSelector(object sender, EventArgs e)
        {
            await FieldSelector();
        }

        /// <summary>
        /// Opens the configuration screen after five quick taps. A tap counts toward the burst only
        /// if it comes within 2 seconds of the previous tap, because the timestamp is renewed on
        /// every tap. Taps 1 to 4 raise the count to 4, and a fifth tap within the window opens the
        /// modal and resets the counter. A gap longer than 2 seconds restarts the count at 1.
        /// </summary>
        async void OnTapGestureTapped_VerSerial(object sender, EventArgs args)
        {
            if (!configClicks.HasValue)
            {
                configClicks = new KeyValuePair<DateTime, int>(DateTimeConstants.currentArgentinianDateTime(), 1);
            }
            else
            {
                if ((DateTimeConstants.currentArgentinianDateTime() - configClicks.Value.Key).TotalSeconds > 2)
                {
                    configClicks = new KeyValuePair<DateTime, int>(DateTimeConstants.currentArgentinianDateTime(), 1);
                }
                else
                {
                    if (configClicks.Value.Value < 4)
                    {
                        configClicks = new KeyValuePair<DateTime, int>(DateTimeConstants.currentArgentinianDateTime(), configClicks.Value.Value + 1);
                    }
                    else
                    {
                        // The counter is reset before awaiting the modal, so taps that arrive
                        // while the modal opens start a new burst instead of opening it twice.
                        configClicks = null;
                        await App.PushModalAsync(this, new Views.Menu.Configuracion(), true);
                    }
                }
            }
        }

        /// <summary>
        /// Clears the persisted login and both entries, then hides the spinner that Ingresar
        /// showed. This is the only place in this page where the spinner is turned off.
        /// </summary>
        async Task LogoutAndStart(bool selectStartInput)
        {
            PreferencesHelper.Logout();
            DocumentoEntry.Text = "";
            ClaveEntry.Text = "";

            if (selectStartInput)
            {
                await FieldSelector();
            }

            await Spinner.SpinnerRender(mainGrid, false, 0);
        }

        /// <summary>
        /// Shows the spinner and validates the credentials. It reports any message, then either
        /// persists the user and moves to Home or resets the form. A message and a null user come
        /// together: on a rejected login both branches run, so the message or modal is shown first
        /// and the form is cleared afterwards.
        /// </summary>
        async Task Ingresar(string documento, string clave, bool selectStartInput)
        {
            await Spinner.SpinnerRender(mainGrid, true, 0);

            KeyValuePair<User, string> loggedUsuario = await ValidarLogin(documento, clave);

            if (loggedUsuario.Value != null)
            {
                // ValidarLogin maps HTTP status 451 to the literal text "451", so this string
                // comparison is how the first-time password change is detected. That screen
                // receives the typed document and password.
                if (loggedUsuario.Value.Equals("451"))
                {
                    SolicitaCambioClaveInicial solicitaCambioClaveInicial = new SolicitaCambioClaveInicial(documento, clave);
                    await this.Navigation.PushModalAsync(solicitaCambioClaveInicial);
                }
                else
                {
                    // A null Value skips the alert. This covers the blank-input guards in
                    // ValidarLogin, which return (null, null) and so fail silently.
                    await DisplayAlert("Ups!", loggedUsuario.Value, "OK");
                }
            }

            // Any result without a user, including the 451 case above, resets the form, so the
            // modal opens over an already cleared page.
            if (loggedUsuario.Key == null)
            {
                await LogoutAndStart(selectStartInput);
            }
            else
            {
                PreferencesHelper.SetLoginUser(loggedUsuario.Key);
                App.GetApp().ChangePage(AppConstants.AppPages.Home);
            }
        }


        /// <summary>
        /// Revalidates the stored session against the server and returns false only when the
        /// session was dropped and the app was sent back to Main. A failed validation while offline
        /// returns true and keeps the old stored user untouched, so callers can continue offline.
        /// </summary>
        public static async Task<bool> CheckAndUpdateUser()
        {
            User loginUser = PreferencesHelper.GetLoginUser();

            if (loginUser == null)
            {
                PreferencesHelper.Logout();
                App.GetApp().ChangePage(AppConstants.AppPages.Main);
                return false;
            }

            KeyValuePair<User, string> updatedUser = await ValidarLogin(string.Format("{0}", loginUser.Documento), loginUser.Clave);

            if (updatedUser.Key == null)
            {
                // Failure is treated as a real rejection only when connectivity is confirmed;
                // without internet the cached user stays valid.
                if (await App.GetApp().HayInternet())
                {
                    PreferencesHelper.Logout();
                    App.GetApp().ChangePage(AppConstants.AppPages.Main);
                    return false;
                }

                return true;
            }

            // The original start time is kept from the previous user, because the freshly built
            // User only carries data from the new login; Actualizada records this refresh.
            updatedUser.Key.Iniciada = loginUser.Iniciada;
            updatedUser.Key.Actualizada = DateTimeConstants.currentArgentinianDateTime();

            PreferencesHelper.SetLoginUser(updatedUser.Key);

            // The home page is refreshed only if it is the current root page; otherwise the new
            // data is just persisted and picked up later.
            if (App.GetApp().MainPage is HomePage)
            {
                (App.GetApp().MainPage as HomePage).UpdateLogin();
            }

            if (App.GetApp().MainPage is HomePage)
            {
                (App.GetApp().MainPage as HomePage).LoadMenu(true);
            }

            return true;
        }

        /// <summary>
        /// Rewrites the expiry inside the access token to one year from now and re-encrypts both
        /// tokens. The refresh token is encrypted with the encrypted access token as its key, so it
        /// has to be decrypted with the old access token and re-encrypted with the new one, in that
        /// order. Any malformed input blanks both tokens through the ref parameters.
        /// </summary>
        private static void UpdateValidity(ref string access_Token, ref string refresh_Token)
        {
            if (string.IsNullOrEmpty(access_Token) || string.IsNullOrEmpty(refresh_Token))
            {
                access_Token = "";
                refresh_Token = "";
                return;
            }

            EncriptionHelper iEncripter = App.GetApp().iEncripter;
            string decrypted_AccessToken = iEncripter.XD(access_Token, _Constantes.GetATFT(KeyConstants.internalProductsIdentifier, AppConstants.SData));
            // The key here is the still-encrypted access token, not its decrypted text.
            string decrypted_RefreshToken = iEncripter.XD(refresh_Token, access_Token);

            string[] split = new string[] { "<#>" };

            string[] tokenAccessData = decrypted_AccessToken.Split(split, StringSplitOptions.RemoveEmptyEntries);
            string[] tokenRefreshData = decrypted_RefreshToken.Split(split, StringSplitOptions.RemoveEmptyEntries);

            // Expected layout: the access token has four "<#>"-separated fields (expiry stamp plus
            // three values) and the refresh token has three. RemoveEmptyEntries means an empty
            // field shortens the array and fails this check.
            if (tokenAccessData.Length != 4 || tokenRefreshData.Length != 3)
            {
                access_Token = "";
                refresh_Token = "";
                return;
            }

            // The first field must be a 14-character stamp matching the yyyyMMddHHmmss format
            // written below.
            if (tokenAccessData[0].Length != 14)
            {
                access_Token = "";
                refresh_Token = "";
                return;
            }

            DateTime newVigenciaDatetime = DateTimeConstants.currentArgentinianDateTime().AddYears(1);

            string newVigencia = newVigenciaDatetime.ToString("yyyyMMddHHmmss");
            // Only the expiry is replaced; fields 1 to 3 are written back unchanged and in the
            // same order.
            access_Token = iEncripter.XE(string.Format("{0}<#>{1}<#>{2}<#>{3}", newVigencia, tokenAccessData[1], tokenAccessData[2], tokenAccessData[3]), _Constantes.GetATFT(KeyConstants.internalProductsIdentifier, AppConstants.SData));

            // Uses the newly encrypted access_Token as the key, which keeps the refresh token
            // decryptable against the token that is returned.
            refresh_Token = iEncripter.XE(string.Format("{0}<#>{1}<#>{2}", tokenRefreshData[0], tokenRefreshData[1], tokenRefreshData[2]), access_Token);
        }

        /// <summary>
        /// Accepts the token object in hex-encoded JSON form: it decodes the hex, deserializes a
        /// Return_Tokens and delegates to the object overload. A null or empty decode returns a
        /// RetrievedTokenData with default fields instead of throwing.
        /// </summary>
        private static RetrievedTokenData RetrievedTokenData(string apiToken)
        {
            RetrievedTokenData dataObj = new RetrievedTokenData();

            apiToken = App.GetApp().iTools.FromHexString(apiToken);

            if (apiToken == null)
            {
                apiToken = "";
            }

            if (apiToken != "")
            {
                dataObj = RetrievedTokenData(Newtonsoft.Json.JsonConvert.DeserializeObject<Return_Tokens>(apiToken));
            }

            return dataObj;

        }

        /// <summary>
        /// Decrypts both tokens with the same key chain as UpdateValidity and copies their fields
        /// into a RetrievedTokenData. If the field counts are not 4 and 3, or the stamp is not 14
        /// characters, the default object is returned with no fields set. Access field 0 is the
        /// expiry, 1 to 3 go to EmpresaToken, Identificacion and Password, and the three refresh
        /// fields become sCAT, sUSR and sPWD.
        /// </summary>
        private static RetrievedTokenData RetrievedTokenData(Return_Tokens apiToken)
        {
            RetrievedTokenData dataObj = new RetrievedTokenData();

            if (apiToken != null)
            {
                EncriptionHelper iEncripter = App.GetApp().iEncripter;
                string decrypted_AccessToken = iEncripter.XD(apiToken.Access_Token, _Constantes.GetATFT(KeyConstants.internalProductsIdentifier, AppConstants.SData));
                string decrypted_RefreshToken = iEncripter.XD(apiToken.Refresh_Token, apiToken.Access_Token);

                string[] split = new string[] { "<#>" };

                string[] tokenAccessData = decrypted_AccessToken.Split(split, StringSplitOptions.RemoveEmptyEntries);
                string[] tokenRefreshData = decrypted_RefreshToken.Split(split, StringSplitOptions.RemoveEmptyEntries);

                if (tokenAccessData.Length == 4 && tokenRefreshData.Length == 3)
                {
                    string newVigencia = tokenAccessData[0];
                    if (newVigencia.Length == 14)
                    {
                        // Parses the yyyyMMddHHmmss stamp by position: characters 0-3 are the
                        // year, then two characters each for month, day, hour, minute and second.
                        // A non-digit substring makes Convert.ToInt32 throw, and this method does
                        // not catch it.
                        DateTime oldVigenciaDatetime = new DateTime(
                            Convert.ToInt32(newVigencia.Substring(0, 4)),
                            Convert.ToInt32(newVigencia.Substring(4, 2)),
                            Convert.ToInt32(newVigencia.Substring(6, 2)),
                            Convert.ToInt32(newVigencia.Substring(8, 2)),
                            Convert.ToInt32(newVigencia.Substring(10, 2)),
                            Convert.ToInt32(newVigencia.Substring(12, 2)));

                        // The parsed stamp has an unspecified kind, so ToUniversalTime treats it
                        // as device-local time. The net offset is then -2 hours plus one year.
                        // After UpdateValidity has set the stamp to now plus one year, ValidUntil
                        // ends up about two years after the login.
                        dataObj.ValidUntil = oldVigenciaDatetime.ToUniversalTime().AddHours(-3).AddHours(1).AddYears(1);
                        dataObj.EmpresaToken = tokenAccessData[1];
                        dataObj.Identificacion = tokenAccessData[2];
                        dataObj.Password = tokenAccessData[3];
                        dataObj.sSRV = "";
                        dataObj.sCAT = tokenRefreshData[0];
                        dataObj.sUSR = tokenRefreshData[1];
                        dataObj.sPWD = tokenRefreshData[2];
                        dataObj.AccessToken = apiToken.Access_Token;
                        dataObj.RefreshToken = apiToken.Refresh_Token;
                        dataObj.Server = apiToken.Server;
                        dataObj.Origin = apiToken.Origin;
                        dataObj.Version = apiToken.Version;
                        // The original encrypted tokens and their JSON are kept beside the
                        // decrypted fields, so the token can be sent again as received.
                        dataObj.OriginalToken = Newtonsoft.Json.JsonConvert.SerializeObject(apiToken);
                    }
                }
            }

            return dataObj;

        }

        private static async Task<Sucursal> ObtenerDatosSucursal(string cdPersona, string connectionString, int cdEmpresa, string dsRazonSocial, jalmeRo._Objetos.Validacion.Return_Tokens icToken)
        {
            Tools iTools = App.GetApp().iTools;

            SqlSenderParameters paramCDPersona = new SqlSenderParameters("@CDPersona", SqlDbType.NVarChar, ParameterDirection.Input, 20, cdPersona);
            SqlSenderParameters paramActivarAutoEnrolarRostro = new SqlSenderParameters("@ICHabilitarAutoEnrolarRostro", SqlDbType.NVarChar, ParameterDirection.Output, 1, "");
            SqlSenderParameters paramCDSucursal = new SqlSenderParameters("@CDSucursal", SqlDbType.NVarChar, ParameterDirection.Output, 10, "");
            SqlSenderParameters paramDSSucursal = new SqlSenderParameters("@DSSucursal", SqlDbType.NVarChar, ParameterDirection.Output, 50, "");
            SqlSenderParameters paramActivarLogs = new SqlSenderParameters("@Log", SqlDbType.NVarChar, ParameterDirection.Output, 1, "");
            SqlSenderParameters paramActivarLogsDetallados = new SqlSenderParameters("@LogDetallado", SqlDbType.NVarChar, ParameterDirection.Output, 1, "");
            SqlSenderParameters paramValidarGPS = new SqlSenderParameters("@ICValidarGPS", SqlDbType.NVarChar, ParameterDirection.Output, 2, "");
            SqlSenderParameters paramWiFiHabilitada = new SqlSenderParameters("@Wifi", SqlDbType.NVarChar, ParameterDirection.Output, 50, "");
            SqlSenderParameters paramLatitudHabilitada = new SqlSenderParameters("@Coordenada1", SqlDbType.NVarChar, ParameterDirection.Output, 50, "");
            SqlSenderParameters paramLongitudHabilitada = new SqlSenderParameters("@Coordenada2", SqlDbType.NVarChar, ParameterDirection.Output, 50, "");
            SqlSenderParameters paramPrecisionGPSHabilitada = new SqlSenderParameters("@PrecisionGeolocalizacion", SqlDbType.NVarChar, ParameterDirection.Output, 10, "");
            SqlSenderParameters paramBrilloImagenHabilitada = new SqlSenderParameters("@BrilloImagen", SqlDbType.NVarChar, ParameterDirection.Output, 10, "");
            SqlSenderParameters paramNitidezImagenHabilitada = new SqlSenderParameters("@NitidezImagen", SqlDbType.NVarChar, ParameterDirection.Output, 10, "");
            SqlSenderParameters paramThresholdReconocimiento = new SqlSenderParameters("@DSThresholdReconocimiento", SqlDbType.NVarChar, ParameterDirection.Output, 5, "");
            SqlSenderParameters paramHFichar = new SqlSenderParameters("@ICPermiteFicharDispositivoMovil", SqlDbType.NVarChar, ParameterDirection.Output, 1, "");
            SqlSenderParameters paramLicencias = new SqlSenderParameters("@ICPermiteSolicitarLicencia", SqlDbType.NVarChar, ParameterDirection.Output, 1, "");
            SqlSenderParameters paramPermiteAutoDetectarSucursal = new SqlSenderParameters("@ICPermiteAutoDetectarSucursal", SqlDbType.NVarChar, ParameterDirection.Output, 1, "");
            SqlSenderParameters paramDTFechaCreacionRostro = new SqlSenderParameters("@DTFechaCreacionRostro", SqlDbType.NVarChar, ParameterDirection.Output, 50, "");

            List<SqlSenderParameters> sqlParams = new List<SqlSenderParameters>()
            {
                paramCDPersona,
                paramActivarAutoEnrolarRostro,
                paramCDSucursal,
                paramDSSucursal,
                paramActivarLogs,
                paramActivarLogsDetallados,
                paramValidarGPS,
                paramWiFiHabilitada,
                paramLatitudHabilitada,
                paramLongitudHabilitada,
                paramPrecisionGPSHabilitada,
                paramBrilloImagenHabilitada,
                paramNitidezImagenHabilitada,
                paramThresholdReconocimiento,
                paramHFichar,
                paramLicencias,
                paramPermiteAutoDetectarSucursal,
                paramDTFechaCreacionRostro
            };

            // The whole parameter list is serialized to JSON, encrypted and passed as the single
            // query value LDP, instead of as separate query arguments.
            Dictionary<string, string> querystring = new Dictionary<string, string> { { "LDP", App.GetApp().iEncripter.XE(Newtonsoft.Json.JsonConvert.SerializeObject(sqlParams), "") } };

            string commandText = "SP_DetallesDatosPersona_V4";

            object DataUsuario = await App.GetApp().apiHelper.GetGenericAsync(connectionString, Dll.Shared.norraRix.MobileApps.Models.TdcApi.rwTable, commandText, querystring, default(System.Threading.CancellationToken), TB.FileLogType.None, "Generic?Tipo=1");

            if (string.IsNullOrEmpty(string.Format("{0}", DataUsuario)))
            {
                LogHelper.WriteLog("Al Validar datos de login: No trajo detalle Datos Persona V3", true);
                return null;
            }

            // Parsing to a JToken and back re-serializes the response as clean JSON text, which
            // makes it uniform before it is deserialized into SqlReturnParameters.
            DataUsuario = Newtonsoft.Json.Linq.JToken.Parse(DataUsuario.ToString()).ToString();

            SqlReturnParameters returnParameters = Newtonsoft.Json.JsonConvert.DeserializeObject<SqlReturnParameters>(DataUsuario.ToString());
            List<SqlSenderParameters> Datos = returnParameters.Lister;

            if (Datos == null)
            {
                LogHelper.WriteLog("Al Validar datos de login: No trajo detalle Datos Persona V3", true);
                return null;
            }

            Sucursal sucursal = new Sucursal();
            // Each output is found by name in the returned list. Every lookup except
            // @DTFechaCreacionRostro dereferences the match directly, so the response must contain
            // each of these names.
            SqlSenderParameters datoLog = Datos.FirstOrDefault(obj => obj.Nombre == "@Log");
            sucursal.Log = iTools.ConvertToBoolean(datoLog.Valor.ToString());

            SqlSenderParameters datoLogDetallado = Datos.FirstOrDefault(obj => obj.Nombre == "@LogDetallado");
            sucursal.LogDetallado = iTools.ConvertToBoolean(datoLogDetallado.Valor.ToString());

            SqlSenderParameters datoThresholdReconocimiento = Datos.FirstOrDefault(obj => obj.Nombre == "@DSThresholdReconocimiento");
            // Non-numeric values become "0" before conversion, for example an empty threshold ""
            // gives 0, and the fallback is written back into the returned parameter object.
            if (!iTools.IsNumeric(datoThresholdReconocimiento.Valor.ToString()))
            {
                datoThresholdReconocimiento.Valor = "0";
            }
            sucursal.ThresholdReconocimiento = Convert.ToInt32(datoThresholdReconocimiento.Valor);

            SqlSenderParameters datoCDSucursal = Datos.FirstOrDefault(obj => obj.Nombre == "@CDSucursal");
            if (!iTools.IsNumeric(datoCDSucursal.Valor.ToString()))
            {
                datoCDSucursal.Valor = "0";
            }
            sucursal.CDSucursal = Convert.ToInt32(datoCDSucursal.Valor);

            SqlSenderParameters datoDSSucursal = Datos.FirstOrDefault(obj => obj.Nombre == "@DSSucursal");
            sucursal.DSSucursal = datoDSSucursal.Valor.ToString();

            SqlSenderParameters datoValidarGPS = Datos.FirstOrDefault(obj => obj.Nombre == "@ICValidarGPS");
            // TryParse gives the same fallback as above: anything that does not parse as an int
            // becomes 0.
            sucursal.ValidarGPS = int.TryParse(datoValidarGPS.Valor.ToString(), out int validarGPS) ? validarGPS : 0;

            string paramLatitudHabilitadaValue = Datos.FirstOrDefault(obj => obj.Nombre == "@Coordenada1").Valor.ToString();
            // Coordinates are checked with IsDecimal rather than IsNumeric, so fractional values
            // survive; anything else becomes 0.0.
            if (!iTools.IsDecimal(paramLatitudHabilitadaValue))
            {
                paramLatitudHabilitadaValue = "0";
            }
            sucursal.LatitudHabilitada = Convert.ToDouble(paramLatitudHabilitadaValue);
            string paramLongitudHabilitadaValue = Datos.FirstOrDefault(obj => obj.Nombre == "@Coordenada2").Valor.ToString();
            if (!iTools.IsDecimal(paramLongitudHabilitadaValue))
            {
                paramLongitudHabilitadaValue = "0";
            }
            sucursal.LongitudHabilitada = Convert.ToDouble(paramLongitudHabilitadaValue);

            SqlSenderParameters datoPrecisionGeolocalizacion = Datos.FirstOrDefault(obj => obj.Nombre == "@PrecisionGeolocalizacion");
            if (!iTools.IsNumeric(datoPrecisionGeolocalizacion.Valor.ToString()))
            {
                datoPrecisionGeolocalizacion.Valor = "0";
            }
            sucursal.PrecisionGeoLocalizacion = Convert.ToInt32(datoPrecisionGeolocalizacion.Valor);

            SqlSenderParameters datoAutoEnrolarRostro = Datos.FirstOrDefault(obj => obj.Nombre == "@ICHabilitarAutoEnrolarRostro");
            sucursal.PermiteEnrolar = iTools.ConvertToBoolean(datoAutoEnrolarRostro.Valor.ToString());

            SqlSenderParameters datoPermiteFichar = Datos.FirstOrDefault(obj => obj.Nombre == "@ICPermiteFicharDispositivoMovil");
            sucursal.PermiteFichar = iTools.ConvertToBoolean(datoPermiteFichar.Valor.ToString());

            SqlSenderParameters datoPermiteSolicitarLicencia = Datos.FirstOrDefault(obj => obj.Nombre == "@ICPermiteSolicitarLicencia");
            sucursal.LicenciasHabilitadas = iTools.ConvertToBoolean(datoPermiteSolicitarLicencia.Valor.ToString());

            SqlSenderParameters datoPermiteAutoDetectarSucursal = Datos.FirstOrDefault(obj => obj.Nombre == "@ICPermiteAutoDetectarSucursal");
            sucursal.PermiteAutoDetectarSucursal = iTools.ConvertToBoolean(datoPermiteAutoDetectarSucursal.Valor.ToString());

            // Starts with an empty list so the property is set even when auto-detection is off;
            // the remote list is fetched, with forced persistence, only when the branch allows it.
            sucursal.SucursalesDetectadas = new List<SucursalPersist>();
            if (sucursal.PermiteAutoDetectarSucursal)
            {
                sucursal.SucursalesDetectadas = await GetSucursalesDetectadas(icToken, true);
            }

            SqlSenderParameters datoFechaCreacionRostro = Datos.FirstOrDefault(obj => obj.Nombre == "@DTFechaCreacionRostro");
            // This entry is optional: if it is missing, the creation date is stored as an empty
            // string.
            sucursal.DTFechaCreacionRostro = datoFechaCreacionRostro == null ? string.Empty : datoFechaCreacionRostro.Valor.ToString();

            return sucursal;
        }

        /// <summary>
        /// Fetches the persisted branch list with the login token in the headers; Forzar becomes
        /// the FuerzaPersist query flag. A non-OK status or any exception is logged and returns an
        /// empty list, so branch loading does not abort the login.
        /// </summary>
        private static async Task<List<SucursalPersist>> GetSucursalesDetectadas(jalmeRo._Objetos.Validacion.Return_Tokens icToken, bool Forzar)
        {
            try
            {
                ApiHelper apiHelper = App.GetApp().apiHelper;

                string commandPath = "iC_JSON/Sucursales?FuerzaPersist=" + (Forzar ? "true" : "false");
                // Null token parts are sent as empty header values, and Product_Id is sent as its
                // integer value.
                Dictionary<string, string> headers = new Dictionary<string, string>
                {
                    { "Access_Token", icToken.Access_Token ?? "" },
                    { "Refresh_Token", icToken.Refresh_Token ?? "" },
                    { "Product_Id", string.Format("{0}", (int)icToken.Product_Id) },
                    { "Version", icToken.Version ?? "" },
                    { "Origin", icToken.Origin ?? "" },
                    { "Server", icToken.Server ?? "" }
                };

                KeyValuePair<System.Net.HttpStatusCode, string> response = await apiHelper.GetAsync(commandPath, headers, default(System.Threading.CancellationToken), TB.FileLogType.None);

                if (response.Key != System.Net.HttpStatusCode.OK)
                {
                    LogHelper.WriteLog("No trajo sucursales persistidas" +
                        Environment.NewLine + "\tCodigo: " + response.Key +
                        Environment.NewLine + "\tMensaje: " + response.Value, true);
                    return new List<SucursalPersist>();
                }
                else
                {
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<List<SucursalPersist>>(response.Value);
                }

            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("Error al traer sucursales persistidas" +
                    Environment.NewLine + "\tExcepcion: " + ex.Message, true);
                return new List<SucursalPersist>();
            }
        }

        /// <summary>
        /// Builds the camera, liveness and screen settings from fixed values in this code. Every
        /// successful login gets these defaults; nothing from the server overrides them here.
        /// </summary>
        private static AppConfiguration GetDefaultAppConfiguration()
        {
            return new AppConfiguration
            {
                InitialDelay = 300,
                CameraShots = 6,
                CameraInterval = 350,
                CameraCompressionQuantity = 40,
                CameraMinimumFrames = 3,
                LivenessProofMinimumPhases = 3,
                CameraMaxWidth = 600,
                DSThresholdLiveness = 80,
                PreferCameraFacing = CameraFacing.Front,
                LivenessProofTooCloseValidation = true,
                RecognitionBoundingBoxTooClose = 0.65,
                LivenessProofCountDown = true,
                LivenessProofScreenSearch = true,
                LivenessProofCheckTwoPartExpression = false,
                LivenessProofManyFacesSearch = false,
                MuestraMenuUltimosMovimientos = false,
                PantallaInicioDetallada = false,
                PantallaInicioDetalladaUltimosItems = 0,
                PantallaInicioDetalladaRefresh = 2.5,
                BackgroundWorkerUploaderRefresh = 5,
                BackgroundWorkerSessionRefresh = 300,
                CleanLogTimer = 600,
                NoneExpressionConfig = new ExpressionConfig
                {
                    Available = true,
                    RoundUpValue = 1,
                    Difference = 1
                },
                LookUpDownExpressionConfig = new ExpressionConfig
                {
                    Available = false,
                    RoundUpValue = 1,
                    Difference = 1
                },
                LookLeftRightExpressionConfig = new ExpressionConfig
                {
                    Available = false,
                    RoundUpValue = 1,
                    Difference = 1
                },
                BlinkExpressionConfig = new ExpressionConfig
                {
                    Available = false,
                    RoundUpValue = 1,
                    Difference = 1
                },
                SpellWordExpressionConfig = new ExpressionConfig
                {
                    Available = false,
                    RoundUpValue = 1,
                    Difference = 1
                },
                SmileExpressionConfig = new ExpressionConfig
                {
                    Available = false,
                    RoundUpValue = 1,
                    Difference = 1
                },
                DisplayMessageSpoofedMovementTitle = "Movimiento no registrado",
                NoneExpressionRequest = "Mire al frente y mueva levemente el rostro"
            };
        }

        /// <summary>
        /// Runs the full login. It posts the encrypted document and password, rewrites and decodes
        /// the returned sign tokens, requests the login data with those tokens, builds a second
        /// token pair and connection for the data server, loads the branch settings and makes sure
        /// the face collection exists. The result pairs a User with a message: the user is set only
        /// on success, and the message is null on success and on blank input.
        /// </summary>
        public static async Task<KeyValuePair<User, string>> ValidarLogin(string documento, string clave)
        {
            if (string.IsNullOrWhiteSpace(documento))
            { return new KeyValuePair<User, string>(null, null); }

            if (string.IsNullOrWhiteSpace(clave))
            { return new KeyValuePair<User, string>(null, null); }

            ApiHelper apiHelper = App.GetApp().apiHelper;

            // Connectivity is checked before any encryption or request; callers use this message
            // and the null user to separate offline from rejection.
            if (!await App.GetApp().HayInternet())
            { return new KeyValuePair<User, string>(null, "No hay internet"); }

            EncriptionHelper iEncripter = App.GetApp().iEncripter;
            // Document and password are encrypted with the same derived key before being sent.
            string NDocEncrypted = iEncripter.XE(documento, _Constantes.GetATFT(KeyConstants.internalProductsIdentifier, AppConstants.systemInternalIdentifier));
            string NPEncrypted = iEncripter.XE(clave, _Constantes.GetATFT(KeyConstants.internalProductsIdentifier, AppConstants.systemInternalIdentifier));

            Master_Tokens postData = new Master_Tokens(NDocEncrypted, NPEncrypted, AppConstants.SData, PreferencesHelper.GetApiVersion());
            KeyValuePair<System.Net.HttpStatusCode, string> postResult = await apiHelper.PostAsync("sValidacion", null, postData, default(System.Threading.CancellationToken), TB.FileLogType.None);

            if (postResult.Key != System.Net.HttpStatusCode.OK)
            {
                string errorCause = "";
                string errorMessage = "";

                // Server-specific status codes are mapped to a logged cause and a user message.
                // 450 and 454 both show the default message and differ only by one or two trailing
                // dots. 451 returns the literal "451", which Ingresar treats as the signal for an
                // initial password change.
                switch ((int)postResult.Key)
                {
                    case 450:
                        errorCause = "Usuario Inexistente";
                        errorMessage = AppConstants.DefaultErrorMsg + ".";
                        break;
                    case 451:
                        errorCause = "451";
                        errorMessage = errorCause;
                        break;
                    case 452:
                        errorCause = "Solicito Cambio De Clave";
                        errorMessage = errorCause;
                        break;
                    case 453:
                        errorCause = "Usuario Bloqueado";
                        errorMessage = errorCause;
                        break;
                    case 454:
                        errorCause = "Clave Incorrecta";
                        errorMessage = AppConstants.DefaultErrorMsg + "..";
                        break;
                    default:
                        errorCause = "Indefinida";
                        errorMessage = "Algo inesperado ha pasado" + Environment.NewLine + "Intente nuevamente";
                        break;
                }

                LogHelper.WriteLog("Al validar login" +
                    Environment.NewLine + "\tCausa: " + errorCause +
                    Environment.NewLine + "\tCodigo: " + postResult.Key +
                    Environment.NewLine + "\tMensaje: " + postResult.Value, true);

                return new KeyValuePair<User, string>(null, errorMessage);
            }

            Return_Tokens iSignToken = Newtonsoft.Json.JsonConvert.DeserializeObject<Return_Tokens>(postResult.Value);

            // Only empty-string tokens are rejected here; the rewritten tokens are not checked
            // again after UpdateValidity.
            if (iSignToken.Access_Token == "" || iSignToken.Refresh_Token == "")
            {
                LogHelper.WriteLog("Al validar login" +
                    Environment.NewLine + "\tCausa: No valido el token" +
                    Environment.NewLine + "\tAccess_Token vacio: " + (iSignToken.Access_Token == "") +
                    Environment.NewLine + "\tRefresh_Token vacio: " + (iSignToken.Refresh_Token == ""), true);

                return new KeyValuePair<User, string>(null, AppConstants.DefaultErrorMsg);
            }

            string access_Token = iSignToken.Access_Token;
            string refresh_Token = iSignToken.Refresh_Token;
            // Tokens are rewritten through locals because properties cannot be passed by ref; the
            // results are copied back before the object is serialized.
            UpdateValidity(ref access_Token, ref refresh_Token);
            iSignToken.Access_Token = access_Token;
            iSignToken.Refresh_Token = refresh_Token;
            // The token object is hex-encoded and then decoded again by RetrievedTokenData, so
            // ISignConfig stores the same hex string that was parsed.
            string HexToken = App.GetApp().iTools.ToHexString(Newtonsoft.Json.JsonConvert.SerializeObject(iSignToken));
            RetrievedTokenData RD = RetrievedTokenData(HexToken);

            // The sign repository connection uses the catalog, user and password decrypted from
            // the refresh token.
            string connectionString = ApiHelper.GetConnectionString(KeyConstants.repositoryDomainSign, RD.sCAT, RD.sUSR, RD.sPWD, 30);
            ISignConfiguracion iSignConfig = new ISignConfiguracion
            {
                ConnectionString = connectionString,
                Server = KeyConstants.repositoryDomainSign,
                Catalog = RD.sCAT,
                User = RD.sUSR,
                Password = RD.sPWD,
                Token = iSignToken,
                HexToken = HexToken
            };

            // The rewritten sign tokens authenticate the sDataLogin request, using the same header
            // set as the branch list request.
            Dictionary<string, string> headers = new Dictionary<string, string>
            {
                { "Access_Token", iSignToken.Access_Token ?? "" },
                { "Refresh_Token", iSignToken.Refresh_Token ?? "" },
                { "Product_Id", string.Format("{0}", (int)iSignToken.Product_Id) },
                { "Version", iSignToken.Version ?? "" },
                { "Origin", iSignToken.Origin ?? "" },
                { "Server", iSignToken.Server ?? "" }
            };

            KeyValuePair<System.Net.HttpStatusCode, string> myResp = await apiHelper.GetAsync("sDataLogin", headers, default(System.Threading.CancellationToken), TB.FileLogType.None);

            if (myResp.Key != System.Net.HttpStatusCode.OK)
            {
                LogHelper.WriteLog("Al obtener la data del login" +
                    Environment.NewLine + "\tCodigo: " + myResp.Key +
                    Environment.NewLine + "\tMensaje: " + myResp.Value, true);

                return new KeyValuePair<User, string>(null, AppConstants.DefaultErrorMsg + "...");
            }

            sDataLogin myDataLogin = Newtonsoft.Json.JsonConvert.DeserializeObject<sDataLogin>(myResp.Value);

            // Placeholder names keep the Substring(0, 1) calls below from failing on empty values.
            if (string.IsNullOrEmpty(myDataLogin.DSNOMBRES))
            {
                myDataLogin.DSNOMBRES = "Nombre";
            }
            if (string.IsNullOrEmpty(myDataLogin.DSAPELLIDOS))
            {
                myDataLogin.DSAPELLIDOS = "Apellido";
            }

            // With the placeholders, the three forms are "Apellido, Nombre", "A. Nombre" and "AN".
            string nombreCompleto = string.Format("{0}, {1}", myDataLogin.DSAPELLIDOS, myDataLogin.DSNOMBRES);
            string nombreCorto = string.Format("{0}. {1}", myDataLogin.DSAPELLIDOS.Substring(0, 1), myDataLogin.DSNOMBRES);
            string nombreIniciales = string.Format("{0}{1}", myDataLogin.DSAPELLIDOS.Substring(0, 1), myDataLogin.DSNOMBRES.Substring(0, 1));

            string token_Valid = DateTimeConstants.currentArgentinianDateTime().AddYears(1).ToString("yyyyMMddHHmmss");
            string token_ProductIdentifier = _Constantes.GetATFT(KeyConstants.internalProductsIdentifier, AppConstants.API_Product_Id);

            // EmpresaToken packs a one-year stamp, company name, document and password, encrypted
            // with the product key. Access_Token packs database, user and password and uses
            // EmpresaToken as its key, the same chaining used for the sign tokens.
            string EmpresaToken = iEncripter.XE(string.Format("{0}<#>{1}<#>{2}<#>{3}", token_Valid, myDataLogin.DSRazon_Social, documento, clave), token_ProductIdentifier);
            string Access_Token = iEncripter.XE(string.Format("{0}<#>{1}<#>{2}", myDataLogin.DSBBDD, myDataLogin.nSQL_User(), myDataLogin.nSQL_Pwd()), EmpresaToken);

            jalmeRo._Objetos.Validacion.Return_Tokens loginSignToken = new jalmeRo._Objetos.Validacion.Return_Tokens(EmpresaToken, Access_Token, AppConstants.API_Product_Id, iSignToken.Version, iSignToken.Server, iSignToken.Origin);

            string loginHexToken = App.GetApp().iTools.ToHexString(Newtonsoft.Json.JsonConvert.SerializeObject(iSignToken));
            // Connection to the data repository named by the login data, used for the branch
            // stored procedure and stored in NorraRixConfig.
            string loginConnectionString = ApiHelper.GetConnectionString(KeyConstants.repositoryDomain, myDataLogin.DSBBDD, myDataLogin.nSQL_User(), myDataLogin.nSQL_Pwd(), 30);
            NorraRixConfiguracion norraRixConfig = new NorraRixConfiguracion
            {
                ConnectionString = loginConnectionString,
                Server = KeyConstants.repositoryDomain,
                Catalog = myDataLogin.DSBBDD,
                User = myDataLogin.nSQL_User(),
                Password = myDataLogin.nSQL_Pwd(),
                Telefono = myDataLogin.DSTelefono,
                Token = loginSignToken,
                HexToken = loginHexToken
            };

            // GuidToken comes from the decrypted sign token, while both configurations carry their
            // own connection data; int.Parse throws if CDEmpresa is not an integer.
            Empresa empresa = new Empresa
            {
                CDEmpresa = int.Parse(myDataLogin.CDEmpresa),
                DSRazonSocial = myDataLogin.DSRazon_Social,
                GuidToken = RD.EmpresaToken,
                CantidadSegundosPopup = 5,
                DeviceSerial = AppConstants.GetDeviceSerial(),
                NorraRixConfig = norraRixConfig,
                ISignConfig = iSignConfig,
            };

            Sucursal sucursal = await ObtenerDatosSucursal(myDataLogin.CDPersona, loginConnectionString, int.Parse(myDataLogin.CDEmpresa), myDataLogin.DSRazon_Social, loginSignToken);

            // A branch lookup that returns null fails the whole login with a retry message.
            if (sucursal == null)
            {
                LogHelper.WriteLog("Error al ObtenerDatosSucursal", true);
                return new KeyValuePair<User, string>(null, "No pudimos validar la configuracion para su cuenta" + Environment.NewLine + "Intente nuevamente");
            }

            AppConfiguration appConfiguration = GetDefaultAppConfiguration();

            // Document and password come from the decrypted sign token rather than the typed
            // arguments, and ValidUntil is the expiry derived in RetrievedTokenData.
            User loginUsuario = new User(
                int.Parse(RD.Identificacion),
                RD.Password,
                RD.ValidUntil,
                int.Parse(myDataLogin.CDPersona),
                int.Parse(myDataLogin.PER_ID),
                myDataLogin.DSNOMBRES,
                myDataLogin.DSAPELLIDOS,
                myDataLogin.DSMail,
                myDataLogin.CUIL,
                nombreCompleto,
                nombreCorto,
                nombreIniciales,
                empresa,
                sucursal,
                appConfiguration,
                myDataLogin.PuedePedirLicencias,
                myDataLogin.PuedeVerHorarios,
                myDataLogin.PuedeVerFichadas,
                myDataLogin.MostrarCapacitacion,
                myDataLogin.MostrarFichar);

            iRekognitionManager rekognitionManager = App.GetApp().rekognitionManager;

            // The face collection is keyed by company name and created if it is missing. Whether
            // creation succeeds is only logged, so it does not change the login result.
            if (!await rekognitionManager.Collection_Existe(myDataLogin.DSRazon_Social))
            {
                LogHelper.WriteLog("Al verificar colleción empresa: No existe. Creando", false);

                bool creada = await rekognitionManager.Collection_Crear(myDataLogin.DSRazon_Social);

                LogHelper.WriteLog("Al crear colleción empresa: " + (creada ? "Creo" : "No Creo"), false);
            }

            LogHelper.WriteLog("Al validar login: " + Environment.NewLine + "\tCDPersona: " + loginUsuario.CDPersona, false);

            return new KeyValuePair<User, string>(loginUsuario, null);
        }

        /// <summary>
        /// Opens the password-recovery screen as a modal over this page.
        /// </summary>
        async void RecuperarClave(object sender, EventArgs args)
        {
            await App.PushModalAsync(this, new RecuperarClave(), false);
        }
    }
}
