/*
 * Handles the face-recognition step of a clock-in. The captured face is searched in the company's
 * face collection and the match is checked against the logged-in user. A movement is then inserted
 * by sending a stored procedure call through the API helper, and the result is shown in an alert
 * that ends with FinalizarReconocido. When the movement tags carry valid coordinates, the nearest
 * active branch within its own radius replaces the user's branch for that insert. A rejected face
 * is saved as a spoofed movement, an unconfirmed insert as an offline movement, and a success as
 * an inserted movement. Two repeating timers, with periods taken from the user's configuration in
 * seconds, drive session refresh and the handler RecognitionTimerElapsed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using norraRix.Personas.Constants;
using norraRix.Personas.Entities;
using norraRix.Personas.Extensions;
using norraRix.Personas.Helpers;
using norraRix.Personas.Models;
using norraRix.Personas.Views.Components;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Dll.Shared.norraRix.MobileApps.Constants;
using Dll.Shared.norraRix.MobileApps.Extensions;
using Dll.Shared.norraRix.MobileApps.Helpers;
using Dll.Shared.norraRix.MobileApps.iRekognition;
using Amazon.Rekognition.Model;
using Dll.Shared.norraRix.MobileApps.Models;
using Xamarin.Essentials;
using System.Timers;
using System.IO;
using TB.Objects;
using Plugin.DeviceInfo;

namespace norraRix.Personas.Views
{
	public partial class HomePage : MasterDetailPage
	{
        /// <summary>
        /// Picks the branch to record the movement against. cdSucursal is first set to the user's
        /// own branch, so every early return leaves that default and only a branch inside its
        /// accepted radius can replace it.
        /// </summary>
        private static void GetNeareastSucursal(User usuario, double castedLatitud, double castedLongitud, out int cdSucursal)
        {
            var autoDetectable = usuario.Sucursal;
            cdSucursal = autoDetectable.CDSucursal;

            // When the user's branch does not allow auto-detection, the default branch is kept and
            // the location is ignored.
            if (!autoDetectable.PermiteAutoDetectarSucursal)
            {
                LogHelper.WriteLog("No puede detectar sucursales", forceShow: true);
                return;
            }

            // The property pattern fails both for a null list and for an empty one, so both cases
            // keep the default.
            if (!(usuario.Sucursal.SucursalesDetectadas is { Count: > 0 }))
            {
                LogHelper.WriteLog("No hay sucursales para detectar", forceShow: true);
                return;
            }

            LogHelper.WriteLog($"Trae Sucursales Detectables. Me quedo con las que la fecha de alta es menor o igual a Hoy y no tienen fecha Baja", forceShow: true);
            // A branch stays only if it has a start date on or before the current Argentinian time
            // and no end date at all. A branch with any end date, even a future one, is dropped.
            var sucursalesVigentes = usuario.Sucursal.SucursalesDetectadas.Where(x => x.FechaAlta.HasValue == true && x.FechaAlta <= DateTimeConstants.currentArgentinianDateTime() && x.FechaBaja.HasValue == false).ToList();

            if (sucursalesVigentes.Count == 0)
            {
                LogHelper.WriteLog("No hay sucursales vigentes", forceShow: true);
                return;
            }
            LogHelper.WriteLog($"Tiene {sucursalesVigentes.Count} sucursales vigentes. Filtrando solo las que tienen datos de geolocalizacion", forceShow: true);

            // A zero latitude, longitude or precision marks a branch as lacking geolocation data.
            // Such a branch could never be matched, so it is excluded before distances are
            // computed.
            var sucursalesConDatosParaDetectar = sucursalesVigentes.Where(x => x.LatitudHabilitada != 0 && x.LongitudHabilitada != 0 && x.PrecisionGeolocalizacion != 0).ToList();
            if (sucursalesConDatosParaDetectar.Count == 0)
            {
                LogHelper.WriteLog("No hay sucursales con datos de geolocalizacion", forceShow: true);
                return;
            }
            LogHelper.WriteLog($"Tiene {sucursalesConDatosParaDetectar.Count} sucursales con datos de geolocalizacion. Calculando distancias", forceShow: true);

            var sucursales = new List<SucursalesDetectables>();
            foreach (var sucursal in sucursalesConDatosParaDetectar)
            {
                // CalculateDistance returns kilometres. It is converted to metres so it can be
                // compared directly with each branch's precision, e.g. 0.25 km becomes 250 m.
                var distance = Location.CalculateDistance(sucursal.LatitudHabilitada, sucursal.LongitudHabilitada, castedLatitud, castedLongitud, DistanceUnits.Kilometers);
                distance = distance * 1000;

                LogHelper.WriteLog($"Calculando la distancia para la sucursal [{sucursal.CDSucursal}] {sucursal.DSSucursal}: {distance} mts", forceShow: true);

                // Each candidate is wrapped together with its distance in metres, so the range
                // filter and the ordering below need no recalculation.
                sucursales.Add(new SucursalesDetectables(new TB.Objects.Sucursales(sucursal.CDSucursal, sucursal.DSSucursal, sucursal.FechaAlta.HasValue ? sucursal.FechaAlta.Value : DateTimeConstants.currentArgentinianDateTime().AddYears(1), sucursal.FechaBaja, true, true, true, true, sucursal.LatitudHabilitada, sucursal.LongitudHabilitada, sucursal.PrecisionGeolocalizacion), distance));
            }

            LogHelper.WriteLog("Buscando sucursales en un radio aceptable", forceShow: true);
            // The radius check is inclusive and uses each branch's own precision. A branch 250 m
            // away with precision 300 is kept; with precision 200 it is dropped.
            var sucursalesDelRango = sucursales.Where(x => x.Distancia <= x.Sucursales.DSPrecisionGeolocalizacion).ToList();
            if (sucursalesDelRango.Count == 0)
            {
                LogHelper.WriteLog("No hay sucursales en un radio aceptable", forceShow: true);
                return;
            }
            LogHelper.WriteLog($"Tiene {sucursalesDelRango.Count} sucursales en un radio aceptable. Seleccionando la mas cercana", forceShow: true);
            // The sort is ascending by distance, so index 0 is the nearest branch. LINQ OrderBy is
            // stable, so on equal distances the earlier branch in the list wins.
            sucursalesDelRango = sucursalesDelRango.OrderBy(o => o.Distancia).ToList();

            var sucursalMasCercana = sucursalesDelRango[0];
            cdSucursal = sucursalMasCercana.Sucursales.CDSucursal;

            LogHelper.WriteLog($"Selecciono '[{cdSucursal}] {sucursalMasCercana.Sucursales.DSSucursal}'{Environment.NewLine}" +
                $"latitud Actual: {castedLatitud}{Environment.NewLine}" +
                $"longitud Actual: {castedLongitud}{Environment.NewLine}" +
                $"latitud Habilitada: {sucursalMasCercana.Sucursales.DSCoordenada1}{Environment.NewLine}" +
                $"longitud Habilitada: {sucursalMasCercana.Sucursales.DSCoordenada2}{Environment.NewLine}" +
                $"Precision Geolocalizacion: {sucursalMasCercana.Sucursales.DSPrecisionGeolocalizacion}{Environment.NewLine}" +
                $"Distancia: {sucursalMasCercana.Distancia}", forceShow: true);
        }

        /// <summary>
        /// Runs after a photo passes the liveness check. Each failure path saves a local record,
        /// shows an error alert and returns early. Only the success path tags the movement, saves
        /// it as inserted and shows the event-specific alert.
        /// </summary>
        private async Task ReconocerRostro(ProcessingMovement processMovement, PhotoResultExpectedExpression photoResultExpectedExpression, RekognitionResultEventArgs rekognitionResult)
        {
            var apiHelper = App.GetApp().apiHelper;
            var usuario = processMovement.LoggedUserData;
            var sucursalUsuario = usuario.Sucursal;
            var appConfig = usuario.AppConfiguration;
            var usuarioEmpresaRazonSocial = usuario.Empresa.DSRazonSocial;
            var sucursalCdSucursal = sucursalUsuario.CDSucursal;

            // Server time is preferred over device time. This one value feeds the alerts, the S3
            // capture path and the date sent to the stored procedure.
            var processMovementFecha = processMovement.ServerTime.HasValue ? processMovement.ServerTime.Value : processMovement.LocalTime;

            LogHelper.WriteLog("Iniciando reconocimiento", forceShow: true);
            var rekognitionManager = App.GetApp().rekognitionManager;
            var reconocimientoMemoryStream = new MemoryStream(rekognitionResult.FaceDetail.Resultado.Img);
            // The face image bytes are wrapped in a stream and converted into a Rekognition image
            // for the collection search.
            var reconocimiento = iRekognitionManager.GetRekognitionImage(reconocimientoMemoryStream);
            // The search runs in the collection named by the company's business name, using the
            // branch's recognition threshold. A null result means no face met the threshold.
            var perIdReconocido = await rekognitionManager.Collection_Buscar(usuarioEmpresaRazonSocial, reconocimiento, sucursalUsuario.ThresholdReconocimiento);

            // With no match the movement is stored as spoofed with the "not recognised" message.
            // No insert is attempted.
            if (!perIdReconocido.HasValue)
            {
                LogHelper.WriteLog("No reconocido", forceShow: true);

                //Registrar Rechazado por reconocimiento no reconocido
                SpoofedMovementHelper.Save(new SpoofedMovement(MotivoRechazo.ReconocimientoInvalido, appConfig.ReconocimientoNoReconocido, processMovement.LoggedUserData, processMovement.ImagesFromResult, processMovement.Tags, processMovement.ServerTime, processMovement.LocalTime), 0);

                await DisplayReconocimientoAlert(processMovementFecha
                    , processMovement.LoggedUserData.AppConfiguration.LivenessProofMessagePopupTitle
                    , appConfig.ReconocimientoNoReconocido, "Cerrar", rekognitionResult.FaceDetail.Resultado.Img, Alert.TiposIconos.Error, FinalizarReconocido);
                return;
            }

            var perIdReconocidoCasted = perIdReconocido.Value;
            // A face that matches someone other than the logged-in person is rejected and stored
            // as spoofed with the "not enabled" message. It is also force-reported in the log.
            if (perIdReconocidoCasted != usuario.PerId)
            {
                LogHelper.WriteLog($"Reconocido (PER_ID: '{perIdReconocidoCasted}'), pero no es el usuario logeado", forceShow: true, forceReport: true);

                //Registrar Rechazado por reconocimiento reconocido pero no habilitado
                SpoofedMovementHelper.Save(new SpoofedMovement(MotivoRechazo.ReconocimientoInvalido, appConfig.ReconocimientoNoHabilitado, processMovement.LoggedUserData, processMovement.ImagesFromResult, processMovement.Tags, processMovement.ServerTime, processMovement.LocalTime), 0);

                await DisplayReconocimientoAlert(processMovementFecha
                    , processMovement.LoggedUserData.AppConfiguration.LivenessProofMessagePopupTitle
                    , appConfig.ReconocimientoNoHabilitado, "Cerrar", rekognitionResult.FaceDetail.Resultado.Img, Alert.TiposIconos.Error, FinalizarReconocido);
                return;
            }

            var cdPersona = usuario.CDPersona;
            var dsNombres = usuario.Nombre;
            var dsApellidos = usuario.Apellido;
            var docNumber = usuario.Documento;

            //Setear Evento Sin Informacion
            var cdEvent = "-1";
            var dsEvent = "Sin Informacion";
            var movFinger = "0";
            var movEvent = "-2";
            var by = "-2";
            // methodType and master are built already wrapped in single quotes because they are
            // placed unquoted into the SQL text. Single quotes inside the device serial are
            // doubled; a null serial yields two quotes, i.e. an empty literal.
            var methodType = "'iRekognition'";
            var master = "'" + AppConstants.GetDeviceSerial()?.Replace("'", "''") + "'";
            // This coordinate string from ComponentsHelper is used unless the movement tags carry
            // usable coordinates.
            var condCoordenadas = "'" + ComponentsHelper.GetCoordinatesString() + "'";

            if (processMovement.Tags != null && processMovement.Tags.Count > 0)
            {
                processMovement.Tags.TryGetValue("Latitud", out object latitudObject);
                processMovement.Tags.TryGetValue("Longitud", out object longitudObject);

                if (latitudObject != null && longitudObject != null)
                {
                    // The tag values are turned into text and parsed with double.TryParse without
                    // a format provider, so the current culture's decimal separator applies.
                    var isParseLatitudOk = double.TryParse($"{latitudObject}", out double latitudParsed);
                    var isParseLongitudOk = double.TryParse($"{longitudObject}", out double longitudParsed);

                    // Both coordinates must parse and be non-zero; a zero is treated as a missing
                    // reading.
                    if (isParseLatitudOk && isParseLongitudOk && latitudParsed != 0 && longitudParsed != 0)
                    {
                        condCoordenadas = "'" + ComponentsHelper.GetCoordinatesString(latitudParsed, longitudParsed) + "'";
                        // The detected branch replaces the user's branch for both the S3 path and
                        // the stored procedure call. Without auto-detection it equals the user's
                        // branch anyway.
                        GetNeareastSucursal(usuario, latitudParsed, longitudParsed, out int cdSucursalDetectada);
                        sucursalCdSucursal = cdSucursalDetectada;
                    }
                }
            }

            // The capture directory is built from the company, the possibly detected branch, the
            // movement type and the movement date. Its quotes are doubled because it is embedded
            // in a quoted SQL literal.
            var s3Capture = iS3Manager.GetRekognitionCaptureDirectory(usuario.Empresa.DSRazonSocial, sucursalCdSucursal, MovementsType.INSERTADO, processMovementFecha)?.Replace("'", "''");
            // The argument order follows the procedure call as written. The date uses the yyyyMMdd
            // HH:mm:ss format, and the recognised person id is passed rather than anything from
            // the client.
            var sqlStatement = $"SP_InsertarMovimiento_ONLINE_Certificado '{processMovementFecha.ToString("yyyyMMdd HH:mm:ss")}', {perIdReconocidoCasted}, {movFinger}, {movEvent}, {sucursalCdSucursal}, {by}, {methodType}, {master}, {condCoordenadas}, '{AppConstants.GetAppVersion()?.Replace("'", "''")}', '{s3Capture}'";

            var resultado = await apiHelper.GetGenericAsync(usuario.Empresa.NorraRixConfig.ConnectionString, TdcApi.AppMovements, sqlStatement);
            // Any result that is not a DataTable, a null included, counts as a failed insert. The
            // movement is then saved offline with the REQUIERE_RECONOCIMIENTO access so it can be
            // synchronised later.
            if (!(resultado is System.Data.DataTable returnedDataTable))
            {
                LogHelper.WriteLog($"Reconocido (PER_ID: '{perIdReconocidoCasted}'), pero no inserto el movimiento", forceShow: true, forceReport: true);

                //Registrar movimiento para sincronizar posterior
                //Registrar Evento
                OfflineMovementHelper.Save(new OfflineMovement(photoResultExpectedExpression, RecognitionAccess.REQUIERE_RECONOCIMIENTO, processMovement.LoggedUserData, processMovement.ImagesFromResult, processMovement.Tags, processMovement.ServerTime, processMovement.LocalTime), 0);

                await DisplayReconocimientoAlert(processMovementFecha
                    , processMovement.LoggedUserData.AppConfiguration.LivenessProofMessagePopupTitle
                    , appConfig.ReconocimientoNoFinalizado, "Cerrar", rekognitionResult.FaceDetail.Resultado.Img, Alert.TiposIconos.Error, FinalizarReconocido);
                return;
            }

            var list = returnedDataTable;
            var count = list.Rows.Count;
            // An empty table means the outcome of the insert is unknown, so the movement takes the
            // same offline path.
            if (count == 0)
            {
                LogHelper.WriteLog($"Reconocido (PER_ID: '{perIdReconocidoCasted}'), pero no pudo se pudo obtener el resultado de la insercion del movimiento", forceShow: true, forceReport: true);

                //Registrar movimiento para sincronizar posterior
                //Registrar Evento
                OfflineMovementHelper.Save(new OfflineMovement(photoResultExpectedExpression, RecognitionAccess.REQUIERE_RECONOCIMIENTO, processMovement.LoggedUserData, processMovement.ImagesFromResult, processMovement.Tags, processMovement.ServerTime, processMovement.LocalTime), 0);

                await DisplayReconocimientoAlert(processMovementFecha
                    , processMovement.LoggedUserData.AppConfiguration.LivenessProofMessagePopupTitle
                    , appConfig.ReconocimientoNoFinalizado, "Cerrar", rekognitionResult.FaceDetail.Resultado.Img, Alert.TiposIconos.Error, FinalizarReconocido);
                return;
            }

            // Exactly one row is accepted. With more rows the table is serialised to JSON into the
            // log before falling back to offline storage.
            if (count != 1)
            {
                var jsonTable = Newtonsoft.Json.JsonConvert.SerializeObject(list);
                LogHelper.WriteLog($"Reconocido (PER_ID: '{perIdReconocidoCasted}'), pero no pudo se pudo validar el resultado de la insercion del movimiento{Environment.NewLine}{jsonTable}", forceShow: true, forceReport: true);

                //Registrar movimiento para sincronizar posterior
                //Registrar Evento
                OfflineMovementHelper.Save(new OfflineMovement(photoResultExpectedExpression, RecognitionAccess.REQUIERE_RECONOCIMIENTO, processMovement.LoggedUserData, processMovement.ImagesFromResult, processMovement.Tags, processMovement.ServerTime, processMovement.LocalTime), 0);

                await DisplayReconocimientoAlert(processMovementFecha
                    , processMovement.LoggedUserData.AppConfiguration.LivenessProofMessagePopupTitle
                    , appConfig.ReconocimientoNoFinalizado, "Cerrar", rekognitionResult.FaceDetail.Resultado.Img, Alert.TiposIconos.Error, FinalizarReconocido);
                return;
            }

            // The current defaults are passed in, so a missing column leaves "-1" and "Sin
            // Informacion", an empty date string and zero seconds of wait.
            cdEvent = list.GetFromDB("RESULTADO", cdEvent);
            dsEvent = list.GetFromDB("DSEvent", dsEvent);
            var fechaMarcacionStr = list.GetFromDB("GetDateInsertado", "");
            var espera = list.GetFromDB("CantidadSegundosDiferencia", 0);

            // The server date must match yyyyMMdd HH:mm:ss exactly. Otherwise the movement's own
            // date is shown in the message.
            if (!DateTime.TryParseExact(fechaMarcacionStr, "yyyyMMdd HH:mm:ss", null, DateTimeStyles.None, out DateTime fechaMarcacionDetectada))
            {
                fechaMarcacionDetectada = processMovementFecha;
            }

            // A non-numeric RESULTADO becomes -666, which falls into the default branch of the
            // switch and is shown as a success.
            if (!int.TryParse(cdEvent, out int tipoMov))
            {
                tipoMov = -666;
            }

            var reconocimientoTituloAMostrar = processMovement.LoggedUserData.AppConfiguration.LivenessProofMessagePopupTitle;
            var reconocimientoMensajeAMostrar = "Resultado de reconocimiento correcto";
            var reconocimientoTipoIconoAMostrar = Alert.TiposIconos.Ok;
            // -2 is treated as a repeated movement and 0 as not registered, both with an alert
            // icon. 1, 2 and every other value use the server's event description as the title and
            // the success message. For example, RESULTADO "1" with DSEvent "Entrada" shows the
            // title "Entrada" with an OK icon.
            switch (tipoMov)
            {
                case -2:
                    reconocimientoTituloAMostrar = appConfig.ReconocimientoRepetidoTitulo;
                    reconocimientoMensajeAMostrar = GetMessageString(appConfig.ReconocimientoRepetidoMensaje, dsApellidos, dsNombres, espera, fechaMarcacionDetectada);
                    reconocimientoTipoIconoAMostrar = Alert.TiposIconos.Alert;
                    break;
                case 0:
                    reconocimientoTituloAMostrar = appConfig.ReconocimientoNoRegistradoTitulo;
                    reconocimientoMensajeAMostrar = GetMessageString(appConfig.ReconocimientoNoRegistradoMensaje, dsApellidos, dsNombres, espera, fechaMarcacionDetectada);
                    reconocimientoTipoIconoAMostrar = Alert.TiposIconos.Alert;
                    break;
                case 1:
                    reconocimientoTituloAMostrar = dsEvent;
                    reconocimientoMensajeAMostrar = GetMessageString(appConfig.ReconocimientoCorrecto, dsApellidos, dsNombres, espera, fechaMarcacionDetectada);
                    reconocimientoTipoIconoAMostrar = Alert.TiposIconos.Ok;
                    break;
                case 2:
                default:
                    reconocimientoTituloAMostrar = dsEvent;
                    reconocimientoMensajeAMostrar = GetMessageString(appConfig.ReconocimientoCorrecto, dsApellidos, dsNombres, espera, fechaMarcacionDetectada);
                    reconocimientoTipoIconoAMostrar = Alert.TiposIconos.Ok;
                    break;
            }

            // The recognition results are added to the tags before the movement is saved as
            // inserted, so the saved record carries them. Fecha stores the raw server string,
            // which is empty when the column is absent.
            processMovement.Tags.Add("PersonId", $"{perIdReconocidoCasted}");
            processMovement.Tags.Add("IdPersona", $"{cdPersona}");
            processMovement.Tags.Add("Nombres", $"{dsNombres}");
            processMovement.Tags.Add("Apellidos", $"{dsApellidos}");
            processMovement.Tags.Add("NumeroDocumento", $"{docNumber}");
            processMovement.Tags.Add("IdEvento", $"{cdEvent}");
            processMovement.Tags.Add("Evento", $"{dsEvent}");
            processMovement.Tags.Add("MovFinger", $"{movFinger}");
            processMovement.Tags.Add("MovEvent", $"{movEvent}");
            processMovement.Tags.Add("Fecha", $"{fechaMarcacionStr}");
            processMovement.Tags.Add("Espera", $"{espera}");

            //Registrar Movimientos
            //Registrar Evento
            InsertedMovementHelper.Save(new InsertedMovement(rekognitionResult.FaceDetail.FaceDetail, rekognitionResult.FaceDetail.Resultado.Img, rekognitionResult.FaceDetail.Resultado.Thumbnail, photoResultExpectedExpression, processMovement.LoggedUserData, processMovement.Tags, processMovement.ServerTime, processMovement.LocalTime, reconocimientoTituloAMostrar, reconocimientoMensajeAMostrar), 0);

            // The alert is shown only after the inserted movement has been saved locally. It
            // reuses the captured image and closes through FinalizarReconocido, like every other
            // path.
            await DisplayReconocimientoAlert(processMovementFecha
                , reconocimientoTituloAMostrar
                , reconocimientoMensajeAMostrar, "Cerrar", rekognitionResult.FaceDetail.Resultado.Img, reconocimientoTipoIconoAMostrar, FinalizarReconocido);
        }

        /// <summary>
        /// Fills the configured message template by plain text replacement, and the placeholders
        /// are case-sensitive. For example, "[apellido], [nombre]: espere [segundos]s" with "Diaz",
        /// "Ana" and 30 becomes "Diaz, Ana: espere 30s"; [fecha] is written as dd/MM/yyyy HH:mm:ss.
        /// </summary>
        private static string GetMessageString(string mensajeOriginal, string apellido, string nombre, int espera, DateTime fecha)
        {
            return mensajeOriginal
                .Replace("[apellido]", apellido)
                .Replace("[nombre]", nombre)
                .Replace("[fecha]", fecha.ToString("dd/MM/yyyy HH:mm:ss"))
                .Replace("[segundos]", $"{espera}");
        }

        /// <summary>
        /// The configured refresh value is in seconds and the timer expects milliseconds, so 60
        /// becomes 60000. The timer keeps firing until it is stopped, because AutoReset is set.
        /// </summary>
        public void StartSessionKeeperTimer()
        {
            // Any earlier timer is disposed first, so repeated starts never leave two timers
            // calling the handler.
            StopAndCleanSessionKeeperTimer();

            var interval = 1000 * loginUser.AppConfiguration.BackgroundWorkerSessionRefresh;
            SessionKeeperTimer = new Timer(interval);
            SessionKeeperTimer.Elapsed += SessionKeeperTimerElapsed;
            SessionKeeperTimer.AutoReset = true;
            SessionKeeperTimer.Start();
        }
        /// <summary>
        /// The field is set back to null so the Elapsed handler can tell that the timer was cleaned
        /// up while a check was running.
        /// </summary>
        public void StopAndCleanSessionKeeperTimer()
        {
            if (SessionKeeperTimer != null)
            {
                SessionKeeperTimer.Stop();
                SessionKeeperTimer.Close();
                SessionKeeperTimer.Dispose();
                SessionKeeperTimer = null;
            }
        }
        /// <summary>
        /// The timer is stopped while the user check runs, so a slow check cannot overlap with the
        /// next tick.
        /// </summary>
        private async void SessionKeeperTimerElapsed(object sender, ElapsedEventArgs e)
        {
            if (SessionKeeperTimer != null)
            {
                SessionKeeperTimer.Stop();
            }
            // CheckAndUpdateUser runs on the UI thread because System.Timers raises Elapsed on a
            // pool thread.
            await Device.InvokeOnMainThreadAsync(MainPage.CheckAndUpdateUser);
            // The timer restarts only if it was not stopped and cleaned during the check;
            // otherwise the handler just ends.
            if (SessionKeeperTimer != null)
            {
                SessionKeeperTimer.Start();
            }
        }

        /// <summary>
        /// Uses the same pattern as the session timer, but the period comes from the uploader
        /// refresh setting in seconds and ticks go to RecognitionTimerElapsed.
        /// </summary>
        public void StartRecognitionTimer()
        {
            StopAndCleanRecognitionTimer();

            var interval = 1000 * loginUser.AppConfiguration.BackgroundWorkerUploaderRefresh;
            RecognitionTimer = new Timer(interval);
            RecognitionTimer.Elapsed += RecognitionTimerElapsed;
            RecognitionTimer.AutoReset = true;
            RecognitionTimer.Start();
        }
        /// <summary>
        /// Stops, closes, disposes and nulls the recognition timer. Calling it when no timer exists
        /// does nothing.
        /// </summary>
        public void StopAndCleanRecognitionTimer()
        {
            if (RecognitionTimer != null)
            {
                RecognitionTimer.Stop();
                RecognitionTimer.Close();
                RecognitionTimer.Dispose();
                RecognitionTimer = null;
            }
        }
    }
}
