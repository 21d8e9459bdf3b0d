/*
 * Runs the home page's background work for captures taken without connectivity, plus its news
 * images. Each recognition timer tick runs only while a user is logged in and online. It uploads
 * pending approved and rejected captures to S3, then re-processes stored offline captures.
 * ValidarCapturaVivaOffline repeats the liveness check, and on success ReconocerRostroOffline
 * searches the face in the company's Rekognition collection, records the movement through a stored
 * procedure and saves the capture as approved. GetNovedades serves news images from a persisted
 * cache and refreshes it from S3 when the cache is empty, expired or a refresh is forced.
 */
using Amazon;
using Amazon.Rekognition.Model;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Dll.Shared.norraRix.MobileApps.Constants;
using Dll.Shared.norraRix.MobileApps.Extensions;
using Dll.Shared.norraRix.MobileApps.Helpers;
using Dll.Shared.norraRix.MobileApps.iRekognition;
using Dll.Shared.norraRix.MobileApps.Models;
using norraRix.Personas.Constants;
using norraRix.Personas.Helpers;
using norraRix.Personas.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TB.Objects;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace norraRix.Personas.Views
{
	public partial class HomePage : MasterDetailPage
	{
		/// <summary>
		/// The handler is async void, so it returns to the timer at its first await. Stopping the
		/// timer at the start and restarting it in the finally block keeps ticks from overlapping
		/// while uploads and recognition are still running.
		/// </summary>
		private async void RecognitionTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			try
			{
				if (RecognitionTimer != null)
				{
					RecognitionTimer.Stop();
				}

				UpdateLogin();
				// With no logged user or no connection, the tick does nothing beyond restarting
				// the timer; pending captures stay stored for a later tick.
				if (loginUser != null && await App.GetApp().HayInternet())
				{
					iS3Manager awsS3Manager = App.GetApp().s3Manager;
					// Caps each of the three passes at 10 items per tick, taking the oldest first
					// by server time, or local time when no server time was recorded.
					int topPerProcess = 10;

					// Uploads run concurrently. If any upload throws, Task.WhenAll rethrows, the
					// catch below logs it, and the remaining passes of this tick are skipped.
					await Task.WhenAll(
						InsertedMovementHelper.GetInsertedMovements().Where(item => !item.Value.HasUploaded).OrderBy(item => item.Value.ServerTime ?? item.Value.LocalTime).ToList().Take(topPerProcess).ToList()
							.Select(async movement =>
							{
								string key = await awsS3Manager.SetRekognitionCapture(movement.Value.LoggedUserData.Empresa.DSRazonSocial, movement.Value.LoggedUserData.Sucursal.CDSucursal, MovementsType.INSERTADO, movement.Value.ServerTime ?? movement.Value.LocalTime, Newtonsoft.Json.JsonConvert.SerializeObject(movement));
								// Only an upload that returned a key is marked and persisted as
								// uploaded. A failed upload keeps HasUploaded false, so it is
								// selected again on a later tick.
								if (!string.IsNullOrEmpty(key))
								{
									movement.Value.HasUploaded = true;
									InsertedMovementHelper.Update(movement.Key, movement.Value);
								}
							}).ToList());

					// Same pass as above for rejected captures, stored under
					// MovementsType.RECHAZADO instead of INSERTADO.
					await Task.WhenAll(
						SpoofedMovementHelper.GetSpoofedMovements().Where(item => !item.Value.HasUploaded).OrderBy(item => item.Value.ServerTime ?? item.Value.LocalTime).ToList().Take(topPerProcess).ToList()
							.Select(async movement =>
							{
								string key = await awsS3Manager.SetRekognitionCapture(movement.Value.LoggedUserData.Empresa.DSRazonSocial, movement.Value.LoggedUserData.Sucursal.CDSucursal, MovementsType.RECHAZADO, movement.Value.ServerTime ?? movement.Value.LocalTime, Newtonsoft.Json.JsonConvert.SerializeObject(movement));
								if (!string.IsNullOrEmpty(key))
								{
									movement.Value.HasUploaded = true;
									SpoofedMovementHelper.Update(movement.Key, movement.Value);
								}
							}).ToList());

					// Runs last and filters to captures that require recognition. Any approved or
					// rejected capture it produces is not uploaded in this tick, because the
					// upload passes have already read their lists.
					await Task.WhenAll(
						OfflineMovementHelper.GetOfflineMovements().Where(item => !item.Value.HasUploaded && item.Value.RecognitionAccess == RecognitionAccess.REQUIERE_RECONOCIMIENTO).OrderBy(item => item.Value.ServerTime ?? item.Value.LocalTime).ToList().Take(topPerProcess).ToList()
							.Select(async movement =>
							{
								// Ejecutando el Liveness local
								KeyValuePair<bool, RekognitionResultEventArgs> result = await ValidarCapturaVivaOffline(movement.Key, movement.Value);
								// Recognition runs only when the liveness step returns true in the
								// pair's key; the value then carries the detected face used for
								// the collection search.
								if (result.Key)
								{
									// Ejecutando el Reconocimiento facial trayendo la imagen del S3
									await ReconocerRostroOffline(movement.Key, movement.Value, result.Value);
								}
							}).ToList());
				}
			}
			catch (Exception ex)
			{
				LogHelper.WriteLog($"RecognitionTimerElapsed: '{ex.Message}'", true, true);
			}
			finally
			{
				if (RecognitionTimer != null)
				{
					RecognitionTimer.Start();
				}
			}
		}

		/// <summary>
		/// Returns a pair whose key says whether recognition may proceed and whose value is the
		/// liveness result. It returns false with a default value whenever the capture must not
		/// continue. Without internet, or when an exception is thrown, the offline file is kept so
		/// a later tick retries it. A non-recognition capture, or one that fails liveness, is
		/// deleted from the offline store.
		/// </summary>
		private static async Task<KeyValuePair<bool, RekognitionResultEventArgs>> ValidarCapturaVivaOffline(string filePath, OfflineMovement offlineMovement)
		{
			try
			{
				if (!await App.GetApp().HayInternet())
				{
					LogHelper.WriteLog($"No hay internet para procesar tomas offline", true, true);

					// Saliendo de la operacion
					return new KeyValuePair<bool, RekognitionResultEventArgs>(false, default);
				}

				if (offlineMovement.RecognitionAccess != RecognitionAccess.REQUIERE_RECONOCIMIENTO)
				{
					LogHelper.WriteLog($"No se pueden procesar offline movimientos que no sean de reconocimiento", true, true);
					OfflineMovementHelper.Delete(filePath);

					// Saliendo de la operacion
					return new KeyValuePair<bool, RekognitionResultEventArgs>(false, default);
				}

				LogHelper.WriteLog($"Inicio ValidarCapturaVivaOffline", false, true);

				List<Resultados> IMGSResult = offlineMovement.ImagesFromResult;
				AppConfiguration AppConfig = offlineMovement.LoggedUserData.AppConfiguration;
				Sucursal EmpresaSucursal = offlineMovement.LoggedUserData.Sucursal;
				Dictionary<string, object> Tags = offlineMovement.Tags;
				DateTime? ProcessMovementFecha = offlineMovement.ServerTime;
				DateTime LocalMovementFecha = offlineMovement.LocalTime;

				// Ejecutando Liveness
				LogHelper.WriteLog("Procesando localmente movimiento offline", false, true);
				// Repeats the liveness check on the stored images against the expected expression,
				// using the configuration saved with the capture rather than the current one.
				RekognitionResultEventArgs result = await App.GetApp().rekognitionManager.PerformCheck(IMGSResult, offlineMovement.PhotoResultExpectedExpression, offlineMovement.RecognitionAccess, AppConfig);
				LogHelper.WriteLog("Procesado localmente movimiento offline", false, true);
				// A failed check is saved as a rejected capture with the failure text plus the
				// offline notice, then the offline file is deleted, so it is never retried.
				if (!result.Success)
				{
					LogHelper.WriteLog($"Error al procesar reconocimiento offline: '{result.Result}'.", true, true);

					// Agregando al listado de capturas rechazadas
					SpoofedMovementHelper.Save(new SpoofedMovement(MotivoRechazo.ValidacionDeVidaIncorrecta, result.Result + Environment.NewLine + AppConfig.DisplayMessageOfflineMovementTitle, offlineMovement.LoggedUserData, IMGSResult, Tags, ProcessMovementFecha, LocalMovementFecha));
					OfflineMovementHelper.Delete(filePath);

					// Saliendo de la operacion
					return new KeyValuePair<bool, RekognitionResultEventArgs>(false, default);
				}

				LogHelper.WriteLog($"Exito al procesar reconocimiento offline.", false, true);
				return new KeyValuePair<bool, RekognitionResultEventArgs>(true, result);
			}
			catch (Exception ex)
			{
				LogHelper.WriteLog($"ValidarCapturaVivaOffline: '{ex.Message}'", true, true);
				return new KeyValuePair<bool, RekognitionResultEventArgs>(false, default);
			}
		}

		/// <summary>
		/// Has no try/catch of its own, so an exception here reaches the Task.WhenAll in
		/// RecognitionTimerElapsed. An offline file is deleted only after the capture has been
		/// saved as rejected or approved. Every early return after the insert attempt leaves the
		/// file in place, so the movement stays in the offline list.
		/// </summary>
		private static async Task ReconocerRostroOffline(string filePath, OfflineMovement offlineMovement, RekognitionResultEventArgs rekognitionResult)
		{
			if (!await App.GetApp().HayInternet())
			{
				LogHelper.WriteLog($"No hay internet para reconocer tomas offline", true, true);

				// Saliendo de la operacion
				return;
			}

			ApiHelper apiHelper = App.GetApp().apiHelper;
            User LoggedUser = offlineMovement.LoggedUserData;
            Sucursal EmpresaSucursal = LoggedUser.Sucursal;
            AppConfiguration AppConfig = LoggedUser.AppConfiguration;
            string EmpresaRazonSocial = LoggedUser.Empresa.DSRazonSocial;
            int CDSucursal = EmpresaSucursal.CDSucursal;
			bool PermiteFichar = EmpresaSucursal.PermiteFichar;

			// procesando la fecha del movimiento
			DateTime ProcessMovementFecha = offlineMovement.ServerTime ?? offlineMovement.LocalTime;

			LogHelper.WriteLog($"Iniciando reconocimiento offline", false, true);

			// Extrayendo la cara para el reconocimiento de caras
			iRekognitionManager rekognitionClient = App.GetApp().rekognitionManager;

			// Buscando en Rekognition (AWS) la cara en la coleccion de la empresa
			int? PersonIdReconocido = await rekognitionClient.Collection_Buscar(EmpresaRazonSocial, iRekognitionManager.GetRekognitionImage(new MemoryStream(rekognitionResult.FaceDetail.Resultado.Img)), EmpresaSucursal.ThresholdReconocimiento);
			if (!PersonIdReconocido.HasValue)
			{
				LogHelper.WriteLog($"No reconocido offline", false, true);

				// Agregando al listado de capturas rechazadas
				SpoofedMovementHelper.Save(new SpoofedMovement(MotivoRechazo.ReconocimientoInvalido, AppConfig.ReconocimientoNoReconocido + Environment.NewLine + AppConfig.DisplayMessageOfflineMovementTitle, offlineMovement.LoggedUserData, offlineMovement.ImagesFromResult, offlineMovement.Tags, offlineMovement.ServerTime, offlineMovement.LocalTime));
				OfflineMovementHelper.Delete(filePath);

				// Saliendo de la operacion
				return;
			}

			int nPersonIdReconocido = PersonIdReconocido.Value;
			// A match on a different person than the user logged in at capture time is rejected
			// with the "not enabled" message instead of the "not recognized" one.
			if (nPersonIdReconocido != LoggedUser.PerId)
			{
				LogHelper.WriteLog($"Reconocido offline (PER_ID: '{nPersonIdReconocido}'), pero no es el usuario logeado", true, true);

				// Agregando al listado de capturas rechazadas
				SpoofedMovementHelper.Save(new SpoofedMovement(MotivoRechazo.ReconocimientoInvalido, AppConfig.ReconocimientoNoHabilitado + Environment.NewLine + AppConfig.DisplayMessageOfflineMovementTitle, offlineMovement.LoggedUserData, offlineMovement.ImagesFromResult, offlineMovement.Tags, offlineMovement.ServerTime, offlineMovement.LocalTime));
				OfflineMovementHelper.Delete(filePath);

				// Saliendo de la operacion
				return;
			}

			int nIdPersona = LoggedUser.CDPersona;
            string dsNombres = LoggedUser.Nombre;
            string dsApellidos = LoggedUser.Apellido;
            int docNumber = LoggedUser.Documento;
            string strPersonInfo = $"{dsApellidos}, {dsNombres} [{docNumber}]";
			
			// cdEvent : -2 = repetido
			//			  0 = no registrado
			//			 >0 = el devuelto por el procedimiento almacenado
			string cdEvent = "-1";
			string dsEvent = "Sin Informacion";
			string movFinger = "0";
			string movEvent = "-2";
			string by = "-2";
			string biometricEngine = "'iRekognition'";
			// Doubling each single quote keeps the value inside its quoted literal in the command
			// string built below. Both defaults start from coordinates (0, 0).
			string deviceSerial = $"'{AppConstants.GetDeviceSerial()?.Replace("'", "''")}'";
			string location = $"'{ComponentsHelper.GetCoordinatesString(0, 0)?.Replace("'", "''")}'";

			// Contemplando las coordenadas guardadas en el archivo
			if (offlineMovement.Tags != null && offlineMovement.Tags.Count > 0)
            {
                bool hasLatitude = offlineMovement.Tags.TryGetValue("Latitud", out object oLatitude);
                bool hasLongitude = offlineMovement.Tags.TryGetValue("Longitud", out object oLongitude);
                if (hasLatitude && hasLongitude)
                {
                    bool isLatitudeDouble = double.TryParse($"{oLatitude}", out double nLatitude);
                    bool isLongitudeDouble = double.TryParse($"{oLongitude}", out double nLongitude);
                    // Saved coordinates replace the default only when both parse as numbers and
                    // neither is zero. For example, Latitud "-34.6" with Longitud "0" keeps
                    // location at (0, 0) and the logged user's branch.
                    if (isLatitudeDouble && isLongitudeDouble && nLatitude != 0 && nLongitude != 0)
                    {
                        location = $"'{ComponentsHelper.GetCoordinatesString(nLatitude, nLongitude)?.Replace("'", "''")}'";

						// Obteniendo la Empresa-Sucursal "mas cercana" a la localizacion
						GetNeareastSucursal(LoggedUser, nLatitude, nLongitude, out int idNearestEmpresaSucursal);
						// The branch for the movement becomes the one nearest the saved
						// coordinates. It is applied before the S3 key and the command are built,
						// so both use it.
						CDSucursal = idNearestEmpresaSucursal;
					}
                }
            }
			
			// Obteniendo la ruta de la captura en el S3
			string s3Key = iS3Manager.GetRekognitionCaptureDirectory(LoggedUser.Empresa.DSRazonSocial, CDSucursal, MovementsType.INSERTADO, ProcessMovementFecha);

			// The capture date is formatted as yyyyMMdd HH:mm:ss and quoted. The recognized person
			// id, finger, event, branch and origin values are inserted unquoted, and the remaining
			// text values arrive already quoted and escaped above.
			string insertMovSQLcommand = $"SP_InsertarMovimiento_ONLINE_Certificado '{ProcessMovementFecha:yyyyMMdd HH:mm:ss}', {nPersonIdReconocido}," +
				$" {movFinger}, {movEvent}, {CDSucursal}, {by}, {biometricEngine}, {deviceSerial}, {location}, '{AppConstants.GetAppVersion()?.Replace("'", "''")}', '{s3Key?.Replace("'", "''")}'";

			var resultMovimiento = await apiHelper.GetGenericAsync(LoggedUser.Empresa.NorraRixConfig.ConnectionString, TdcApi.Norrarix_Movimientos, insertMovSQLcommand);
			// Any non-DataTable result is treated as a failed insert.
			if (!(resultMovimiento is DataTable))
			{
				LogHelper.WriteLog($"Reconocido offline (PER_ID: '{nPersonIdReconocido}'), pero no inserto el movimiento", true, true);
				return;
			}
			
			DataTable InsertedData = resultMovimiento as DataTable;
			int n = InsertedData.Rows.Count;
			if (n == 0)
			{
				LogHelper.WriteLog($"Reconocido offline (PER_ID: '{nPersonIdReconocido}'), pero no pudo se pudo obtener el resultado de la insercion del movimiento", true, true);
				return;
			}
			// Exactly one result row is expected. With more rows, the whole table is serialized
			// into the log, and the capture stays offline.
			if (n != 1)
			{
				string json = Newtonsoft.Json.JsonConvert.SerializeObject(InsertedData);

				LogHelper.WriteLog($"Reconocido offline (PER_ID: '{nPersonIdReconocido}'), pero no pudo se pudo validar el resultado de la insercion del movimiento{Environment.NewLine}{json}", true, true);
				return;
			}

			// Reads the result code and event description from the single row, falling back to the
			// defaults set above when a column yields nothing.
			cdEvent = InsertedData.GetFromDB("RESULTADO", cdEvent);
			dsEvent = InsertedData.GetFromDB("DSEvent", dsEvent);

			string strFechaInsert = InsertedData.GetFromDB("GetDateInsertado", "");
			int espera = InsertedData.GetFromDB("CantidadSegundosDiferencia", 0);
			DateTime fecha;
			// The server's insert time replaces the capture time in the messages only when it
			// parses in the exact yyyyMMdd HH:mm:ss format.
			if (!DateTime.TryParseExact(strFechaInsert, "yyyyMMdd HH:mm:ss", null, System.Globalization.DateTimeStyles.None, out fecha))
			{
				fecha = ProcessMovementFecha;
			}

			// A non-numeric code becomes -666. Any value other than -2 or 0, including -666 and
			// the default -1, takes the default branch with the event description as title.
			if (!int.TryParse(cdEvent, out int nEvento))
			{
				nEvento = -666;
			}
			
			string title = offlineMovement.LoggedUserData.AppConfiguration.LivenessProofMessagePopupTitle;
			string message = $"Resultado de reconocimiento correcto";
			switch (nEvento)
			{
				case -2:
					title = AppConfig.ReconocimientoRepetidoTitulo;
					message = GetMessageString(AppConfig.ReconocimientoRepetidoMensaje, dsApellidos, dsNombres, espera, fecha);
					break;
				case 0:
					title = AppConfig.ReconocimientoNoRegistradoTitulo;
					message = GetMessageString(AppConfig.ReconocimientoNoRegistradoMensaje, dsApellidos, dsNombres, espera, fecha);
					break;
				default:
					title = dsEvent;
					message = GetMessageString(AppConfig.ReconocimientoCorrecto, dsApellidos, dsNombres, espera, fecha);
					break;
			}

			// Un movimiento guardado sin tags (ver arriba) recibe aca las suyas
			if (offlineMovement.Tags == null)
				offlineMovement.Tags = new Dictionary<string, object>();
			// Dictionary.Add throws when a key already exists. These keys must therefore be absent
			// from the saved tags, or the exception aborts before the approved capture is saved.
			offlineMovement.Tags.Add("PersonId", $"{nPersonIdReconocido}");
			offlineMovement.Tags.Add("IdPersona", $"{nIdPersona}");
			offlineMovement.Tags.Add("Nombres", dsNombres ?? "");
			offlineMovement.Tags.Add("Apellidos", dsApellidos ?? "");
			offlineMovement.Tags.Add("NumeroDocumento", $"{docNumber}");
			offlineMovement.Tags.Add("IdEvento", cdEvent ?? "");
			offlineMovement.Tags.Add("Evento", dsEvent ?? "");
			offlineMovement.Tags.Add("MovFinger", movFinger ?? "");
			offlineMovement.Tags.Add("MovEvent", movEvent ?? "");
			offlineMovement.Tags.Add("Fecha", strFechaInsert ?? "");
			offlineMovement.Tags.Add("Espera", $"{espera}");
			
			// Agregando al listado de capturas aprobadas
			InsertedMovementHelper.Save(new InsertedMovement(rekognitionResult.FaceDetail.FaceDetail, rekognitionResult.FaceDetail.Resultado.Img, rekognitionResult.FaceDetail.Resultado.Thumbnail, offlineMovement.PhotoResultExpectedExpression, offlineMovement.LoggedUserData, offlineMovement.Tags, offlineMovement.ServerTime, offlineMovement.LocalTime, title, message + Environment.NewLine + AppConfig.DisplayMessageOfflineMovementTitle));
			// Deleting only after the save means a failed save leaves the offline file to be
			// processed again.
			OfflineMovementHelper.Delete(filePath);
		}

		/// <summary>
		/// Builds an S3 client with a 60 second timeout, standard retry mode, up to 15 retries, and
		/// a region and credentials read from the NSData.Data instance.
		/// </summary>
		private static Amazon.S3.AmazonS3Client GetS3Client()
		{
			NSData.Data CurrentData = new NSData.Data(KeyConstants.internalProductsIdentifier);
			AmazonS3Config config = new AmazonS3Config()
			{
				Timeout = TimeSpan.FromSeconds(60),
				RetryMode = RequestRetryMode.Standard,
				MaxErrorRetry = 15,
				RegionEndpoint = RegionEndpoint.GetBySystemName(CurrentData.AWS_sRG_iC())
			};
			// A configured service URL overrides the regional endpoint. Path-style addressing then
			// puts the bucket name in the URL path instead of the host name.
			if (!string.IsNullOrEmpty(KeyConstants.S3ServiceUrl))
			{
				config.ServiceURL = KeyConstants.S3ServiceUrl;
				config.ForcePathStyle = true;
			}
			return new AmazonS3Client(new BasicAWSCredentials(CurrentData.AWS_AK_iC(), CurrentData.AWS_SK_iC()), config);
		}

		/// <summary>
		/// The cached list is returned as is when offline or on error, so callers may receive stale
		/// or empty data.
		/// </summary>
		public async Task<List<ImageSource>> GetNovedades(bool forceRefresh)
		{
			NovedadesPersistedData novedades = PreferencesHelper.GetPersistedData(typeof(NovedadesPersistedData)) as NovedadesPersistedData;
			// A missing or incomplete cache is replaced with an empty list dated a year in the
			// past, which counts as expired.
			if (novedades == null || novedades.Novedades == null || !novedades.ValidUntil.HasValue)
			{
				novedades = new NovedadesPersistedData();
				novedades.Novedades = new List<ImageSource>();
				novedades.ValidUntil = Dll.Shared.norraRix.MobileApps.Constants.DateTimeConstants.currentArgentinianDateTime().AddYears(-1);
			}

			try
			{
				// The cache is served only when it is non-empty, not forced and still valid.
				if (novedades.Novedades.Count() > 0 && !forceRefresh && novedades.ValidUntil >= Dll.Shared.norraRix.MobileApps.Constants.DateTimeConstants.currentArgentinianDateTime())
				{
					return novedades.Novedades;
				}

				if (!await App.GetApp().HayInternet())
				{
					return novedades.Novedades;
				}

				List<iS3Manager.s3Obj> listOfNovedades = await S3_GetNovedades();
				List<ImageSource> listOfImageSources = new List<ImageSource>();

				TB.Tools iTools = App.GetApp().iTools;

				// Leyendo del S3
				NSData.Data currentData = new NSData.Data(Dll.Shared.norraRix.MobileApps.Constants.KeyConstants.internalProductsIdentifier);
				iS3Manager s3 = new iS3Manager(currentData.AWS_AK_iC(), currentData.AWS_SK_iC(), Amazon.RegionEndpoint.GetBySystemName(currentData.AWS_sRG_iC()));
				foreach (iS3Manager.s3Obj s3NovedadTip in listOfNovedades)
				{
					// Streams that come back null are skipped, so the result may hold fewer images
					// than objects listed.
					Stream stream = await s3.ReadStream(s3NovedadTip.Objeto.BucketName, s3NovedadTip.Objeto.Key);
					if (stream != null)
					{
						stream.Position = 0;
						// The bytes are copied once so the ImageSource factory can hand out a
						// fresh MemoryStream each time it is invoked, instead of reusing a stream
						// that has already been read.
						byte[] streamInByte = iTools.StreamToByte(stream);
						ImageSource imgSource = ImageSource.FromStream(() =>
						{
							return new MemoryStream(streamInByte);
						});
						listOfImageSources.Add(imgSource);
					}
				}
				novedades.Novedades = listOfImageSources;

				// Los traigo por 30 minutos
				novedades.ValidUntil = Dll.Shared.norraRix.MobileApps.Constants.DateTimeConstants.currentArgentinianDateTime().AddMinutes(30);
				PreferencesHelper.SetPersistedData(typeof(NovedadesPersistedData), novedades);

				return novedades.Novedades;
			}
			catch (Exception ex)
			{
				LogHelper.WriteLog($"GetNovedades: '{ex.Message}'", true, true);
			}

			// Reached only after an exception. It returns whatever list novedades holds at that
			// moment.
			return novedades.Novedades;
		}
	}
}
