/*
 * Runs a face enrollment for the signed-in user: the page opens a camera page as soon as it
 * appears, gets the captured images through an event, runs a liveness check, and then registers
 * the face. Control runs from IniciarEnrolamiento to CameraPage_OnPhotoResult, then
 * ValidarCapturaViva, then EnrolarRostro. The face is first checked for a duplicate and added to
 * the recognition collection, and only then confirmed through a stored-procedure query. Every
 * exit, whether success, rejection or exception, ends in FinalizarEnrolado. It gets there either
 * directly or as the callback handed to the modal alert. That call clears the isEnrolling flag,
 * closes the camera page and returns the app to the start menu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dll.Shared.norraRix.MobileApps.Constants;
using Dll.Shared.norraRix.MobileApps.Helpers;
using Dll.Shared.norraRix.MobileApps.iRekognition;
using Dll.Shared.norraRix.MobileApps.Models;
using norraRix.Personas.Helpers;
using norraRix.Personas.Models;
using norraRix.Personas.Renderers;
using norraRix.Personas.Views.Components;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static norraRix.Personas.Views.Components.Alert;

namespace norraRix.Personas.Views.Menu
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Enrolamiento : ContentPage
    {
        /// <summary>
        /// Read once from preferences in the constructor; every later step uses this snapshot, not
        /// a fresh read.
        /// </summary>
        private readonly User loginUser;
        /// <summary>
        /// Set when a capture starts and cleared only in FinalizarEnrolado, so a second OnAppearing
        /// cannot open a second camera page while one is active.
        /// </summary>
        bool isEnrolling = false;
        /// <summary>
        /// Non-null only while the camera page is open; FinalizarEnrolar uses it to know whether
        /// there is anything to close.
        /// </summary>
        MyReconocedor cameraPage;
        private Persona personaEnrolada;

        public Enrolamiento()
        {
            InitializeComponent();
            loginUser = PreferencesHelper.GetLoginUser();
        }

        // Disable back button
        protected override bool OnBackButtonPressed() { return true; }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // Rebuilt on each appearance from the stored user; the document number is turned into
            // a string by interpolation.
            personaEnrolada = new Models.Persona(loginUser.CDPersona, loginUser.PerId, loginUser.Nombre, loginUser.Apellido, $"{loginUser.Documento}");

            await IniciarEnrolamiento();
        }

        /// <summary>
        /// Pushes a modal Alert and hands it the optional callback. The failure paths below return
        /// without calling FinalizarEnrolado themselves, so they depend on the callback for
        /// cleanup.
        /// </summary>
        public async Task DisplayAlert(string title, string message, string buttonText, TiposIconos icon, Func<Task> asyncOperation = null)
        {
            var alert = new Alert(title, message, buttonText, icon, asyncOperation, true);
            await Navigation.PushModalAsync(alert);
        }

        // ###############################################################================================================
        //  Faceid
        // ###############################################################================================================

        public async Task IniciarEnrolamiento()
        {
            // Returns early while a capture is in progress, so repeated calls do nothing.
            if (isEnrolling)
            {
                return;
            }

            isEnrolling = true;

            // Camera and flashlight permissions are requested before the camera page is built; the
            // results are not inspected here.
            await PermissionsHelper.CheckPermission<Permissions.Camera>();
            await PermissionsHelper.CheckPermission<Permissions.Flashlight>();

            LogHelper.WriteLog("Iniciando Enrolamiento", consoleOut: true);
            var photoResultExpectedExpression = PhotoResultExpectedExpression.NormalResult;
            RecognitionAccess recognitionAccess = RecognitionAccess.Biometric_Person_Enroll;
            // Abrimos camara
            cameraPage = new MyReconocedor(photoResultExpectedExpression: photoResultExpectedExpression, recognitionAccess: recognitionAccess);

            // Subscribed before the page is shown so that no result is missed; FinalizarEnrolar
            // removes this handler again.
            cameraPage.OnPhotoResult += CameraPage_OnPhotoResult;

            await Navigation.PushModalAsync(cameraPage, false);
        }

        /// <summary>
        /// Is an async void event handler, so the try/catch is the only thing that sees its
        /// exceptions; any failure logs the error and closes the flow.
        /// </summary>
        private async void CameraPage_OnPhotoResult(List<Resultados> images, PhotoResultExpectedExpression photoResultExpectedExpression, RecognitionAccess recognitionAccess)
        {
            try
            {
                // An empty or null capture means the user produced nothing, so the flow ends with
                // no alert.
                if (images == null || images.Count == 0)
                {
                    await FinalizarEnrolado();
                    return;
                }

                // Drops zero-length images; if none are left, this is treated the same as an empty
                // capture.
                var imagesFromResult = images.Where(image => image.Img.Length > 0).ToList();
                if (imagesFromResult.Count == 0)
                {
                    await FinalizarEnrolado();
                    return;
                }

                var loggedUser = loginUser;
                var sucursal = loggedUser.Sucursal;

                var locationTags = new Dictionary<string, object>();

                // The server time may be missing; EnrolarRostro falls back to the local time in
                // that case.
                var serverTime = await App.GetApp().HorarioArgentinaApi();
                var localTime = DateTimeConstants.currentArgentinianDateTime();
                LogHelper.WriteLog("Procesando liveness Enrolamiento", consoleOut: true);
                var processMovement = new ProcessingMovement(
                    loggedUserData: loggedUser,
                    imagesFromResult: imagesFromResult,
                    tags: locationTags,
                    serverTime: serverTime,
                    localTime: localTime
                );

                // Key is the pass/fail flag and Value is the recognition result, which
                // EnrolarRostro needs for the face image.
                var validarCapturaViva = await ValidarCapturaViva(processMovement, photoResultExpectedExpression, recognitionAccess);
                LogHelper.WriteLog($"Resultado liveness Enrolamiento: {(validarCapturaViva.Key ? "Correcto" : "Con errores")}", consoleOut: true);

                if (!validarCapturaViva.Key)
                {
                    // No cleanup happens here because ValidarCapturaViva has already either shown
                    // an alert whose callback is FinalizarEnrolado or called it directly.
                    return;
                }

                await EnrolarRostro(processMovement, photoResultExpectedExpression, validarCapturaViva.Value);
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog($"ProcesarCaptura: '{ex.Message}'", isError: true, consoleOut: true);
                await FinalizarEnrolado();
            }
        }

        // Funcion -> PAGE REDIRECTIONS
        private async Task FinalizarEnrolar()
        {
            // This guard makes a second call a no-op, since cameraPage is set to null on the first
            // call.
            if (cameraPage != null)
            {
                // Pops the camera modal before detaching the handler and replacing the detail page
                // with the start menu.
                await Navigation.PopModalAsync(false);
                cameraPage.OnPhotoResult -= CameraPage_OnPhotoResult;
                cameraPage = null;

                App.SetupDetail(new Menu.Inicio());
            }
        }

        private async Task FinalizarEnrolado()
        {
            // The flag is cleared before navigation so that a new enrollment can start if the page
            // appears again.
            isEnrolling = false;

            await FinalizarEnrolar();
        }

        private async Task<KeyValuePair<bool, RekognitionResultEventArgs>> ValidarCapturaViva(ProcessingMovement processMovement, PhotoResultExpectedExpression photoResultExpectedExpression, RecognitionAccess recognitionAccess)
        {
            try
            {
                // Connectivity is checked first; when offline, the user sees the configured
                // offline message and no local analysis runs.
                var hayInternet = await App.GetApp().HayInternet();
                if (!hayInternet)
                {
                    LogHelper.WriteLog($"{processMovement.LoggedUserData.AppConfiguration.OfflineEnrollMessage}", true, true);
                    await DisplayAlert(processMovement.LoggedUserData.AppConfiguration.LivenessProofEnrollMessagePopupTitle, processMovement.LoggedUserData.AppConfiguration.OfflineEnrollMessage, "OK", TiposIconos.Alert, FinalizarEnrolado);
                    return new KeyValuePair<bool, RekognitionResultEventArgs>(false, null);
                }

                LogHelper.WriteLog("Inicio ValidarCapturaViva Enrolamiento", consoleOut: true);

                var imagesFromResult = processMovement.ImagesFromResult;

                var appConfig = processMovement.LoggedUserData.AppConfiguration;
                var sucursal = processMovement.LoggedUserData.Sucursal;
                var tags = processMovement.Tags;
                var serverTime = processMovement.ServerTime;
                var localTime = processMovement.LocalTime;

                LogHelper.WriteLog("Procesando localmente Enrolamiento", consoleOut: true);
                // Runs the liveness and expression check locally on the filtered images, with the
                // enroll access mode chosen in IniciarEnrolamiento.
                RekognitionResultEventArgs rekognitionResult = await App.GetApp().rekognitionManager.PerformCheck(
                    imagesForAnalyzing: imagesFromResult,
                    photoResultExpectedExpression: photoResultExpectedExpression,
                    recognitionAccess: recognitionAccess,
                    appConfig: appConfig
                    );
                LogHelper.WriteLog("Procesado localmente Enrolamiento", consoleOut: true);

                // On a failed check, the result text from the recognition manager is shown to the
                // user as the error message.
                if (!rekognitionResult.Success)
                {
                    LogHelper.WriteLog($"Error al procesar enrolamiento: '{rekognitionResult.Result}'.", isError: true, consoleOut: true);
                    await DisplayAlert(processMovement.LoggedUserData.AppConfiguration.LivenessProofMessagePopupTitle, rekognitionResult.Result, "OK", TiposIconos.Error, FinalizarEnrolado);
                    return new KeyValuePair<bool, RekognitionResultEventArgs>(false, null);
                }

                LogHelper.WriteLog($"Exito al procesar enrolamiento.", consoleOut: true);
                return new KeyValuePair<bool, RekognitionResultEventArgs>(true, rekognitionResult);
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog($"ValidarCapturaViva Enrolamiento: '{ex.Message}'", isError: true, consoleOut: true);
                await FinalizarEnrolado();
                return new KeyValuePair<bool, RekognitionResultEventArgs>(false, null);
            }
        }

        private async Task EnrolarRostro(
            ProcessingMovement processMovement,
            PhotoResultExpectedExpression photoResultExpectedExpression,
            RekognitionResultEventArgs rekognitionResult)
        {
            var apiHelper = App.GetApp().apiHelper;

            var loggedUser = processMovement.LoggedUserData;
            var sucursal = loggedUser.Sucursal;
            var appConfig = loggedUser.AppConfiguration;

            var empresaRazonSocial = loggedUser.Empresa.DSRazonSocial;
            var sucursalId = sucursal.CDSucursal;
            var permiteFicharSucursal = sucursal.PermiteFichar;
            // Prefers the server time and uses the local time only when the server call returned
            // no value.
            var processMovementFecha = processMovement.ServerTime.HasValue ? processMovement.ServerTime.Value : processMovement.LocalTime;

            LogHelper.WriteLog("Iniciando reconocimiento", consoleOut: true);
            var rekognitionManager = App.GetApp().rekognitionManager;
            // Wraps the face bytes taken from the liveness result in a stream, so the image that
            // is registered is the one that passed the check.
            var rekognitionImage = iRekognitionManager.GetRekognitionImage(new System.IO.MemoryStream(rekognitionResult.FaceDetail.Resultado.Img));

            // The duplicate check comes before the add, in the collection keyed by the company
            // name and at the branch's recognition threshold. A face that is already enrolled
            // stops the flow before anything is written.
            if (await rekognitionManager.Collection_Duplicado(empresaRazonSocial, rekognitionImage, personaEnrolada.PER_ID, sucursal.ThresholdReconocimiento))
            {
                LogHelper.WriteLog($"{processMovement.LoggedUserData.AppConfiguration.RepeatedEnrollMessage}. PerId procesado: {personaEnrolada.PER_ID}", isError: true, consoleOut: true);
                await DisplayAlert(processMovement.LoggedUserData.AppConfiguration.LivenessProofEnrollMessagePopupTitle, processMovement.LoggedUserData.AppConfiguration.RepeatedEnrollMessage, "OK", TiposIconos.Alert, FinalizarEnrolado);
                return;
            }

            // Adds the face under the person's PER_ID. A false result stops the flow before the
            // database confirmation.
            if (!await rekognitionManager.Collection_Agregar(empresaRazonSocial, rekognitionImage, personaEnrolada.PER_ID))
            {
                LogHelper.WriteLog($"{processMovement.LoggedUserData.AppConfiguration.NotAddedEnrollMessage}. PerId procesado: {personaEnrolada.PER_ID}", isError: true, consoleOut: true);
                await DisplayAlert(processMovement.LoggedUserData.AppConfiguration.LivenessProofEnrollMessagePopupTitle, processMovement.LoggedUserData.AppConfiguration.NotAddedEnrollMessage, "OK", TiposIconos.Alert, FinalizarEnrolado);
                return;
            }

            // Doubles every single quote so that the id stays inside the quoted argument of the
            // query string.
            var perIdSeguro = $"{personaEnrolada.PER_ID}".Replace("'", "''");
            var query = $"SP_ConfirmarEnrolamientoRostro '{perIdSeguro}'";

            var countResult = await apiHelper.GetGenericAsync(loginUser.Empresa.NorraRixConfig.ConnectionString, Dll.Shared.norraRix.MobileApps.Models.TdcApi.NorraRixMobileApi_Query, query);

            // A result that does not parse as an integer is reported with the offline message, the
            // same as a lost connection.
            if (!int.TryParse($"{countResult}", out int confirmacion))
            {
                LogHelper.WriteLog($"EnrolarRostro: No pudimos conectar a la api", isError: true, consoleOut: true);
                await DisplayAlert(processMovement.LoggedUserData.AppConfiguration.LivenessProofEnrollMessagePopupTitle, processMovement.LoggedUserData.AppConfiguration.OfflineEnrollMessage, "OK", TiposIconos.Alert, FinalizarEnrolado);
                return;
            }

            // Zero or a negative count means the database confirmed nothing, so the enrollment is
            // reported as not confirmed.
            if (confirmacion <= 0)
            {
                LogHelper.WriteLog($"No pudimos confirmar el enrolamiento. PerId procesado: {personaEnrolada.PER_ID}", isError: true, consoleOut: true);
                await DisplayAlert(processMovement.LoggedUserData.AppConfiguration.LivenessProofEnrollMessagePopupTitle, processMovement.LoggedUserData.AppConfiguration.NotConfirmedEnrollMessage, "OK", TiposIconos.Alert, FinalizarEnrolado);
                return;
            }

            // Logs in again to get a fresh user record, then copies Iniciada from the stored user
            // and stamps the update time. It clears PermiteEnrolar and records the face creation
            // time in "yyyyMMdd HH:mm:ss" form before saving the record.
            var validLogin = await MainPage.ValidarLogin($"{loginUser.Documento}", loginUser.Clave);
            validLogin.Key.Iniciada = loginUser.Iniciada;
            validLogin.Key.Actualizada = DateTimeConstants.currentArgentinianDateTime();
            validLogin.Key.Sucursal.PermiteEnrolar = false;
            validLogin.Key.Sucursal.DTFechaCreacionRostro = DateTimeConstants.currentArgentinianDateTime().ToString("yyyyMMdd HH:mm:ss");
            PreferencesHelper.SetLoginUser(validLogin.Key);
            (App.GetApp().MainPage as HomePage).LoadMenu(true);

            // The menu is reloaded and the certificate fetched only after the updated user is
            // saved, so both see the post-enrollment record.
            await (App.GetApp().MainPage as HomePage).GetCertificado(true);

            // The success alert also ends in FinalizarEnrolado, so the success path closes the
            // camera page and returns to the start menu just as the failures do.
            await DisplayAlert(processMovement.LoggedUserData.AppConfiguration.LivenessProofEnrollMessagePopupTitle, processMovement.LoggedUserData.AppConfiguration.SuccededEnrollMessage, "OK", TiposIconos.Ok, FinalizarEnrolado);
            return;
        }
    }
}
