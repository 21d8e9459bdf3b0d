using Dll.Shared.norraRix.MobileApps.Constants;
using Dll.Shared.norraRix.MobileApps.Extensions;
using Dll.Shared.norraRix.MobileApps.Helpers;
using norraRix.Personas.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Environment = System.Environment;

namespace norraRix.Personas.Helpers
{
	/* OFFLINE_MOVS
	 * 
	 * Helper para el uso de archivos al momento de realizar ingresos o egresos. Sirve para tener
	 * guardados los envíos hasta que se determine que fueron exitosos. Para que les pueda servir cuando
	 * fallen algún webservice. También útil cuando estén en zonas sin muy buena conectividad, para ir realizando
	 * los movimientos y cuando tengan mejor o poveedor, que envíen los datos pendientes. */

	public static class OfflineMovementHelper
	{
		/// <summary>
		/// Separate from INSERTED_MOVS, so Clean and the readers here never touch inserted
		/// movements and the reverse.
		/// </summary>
		private const string dirName = "OFFLINE_MOVS"; // Nombre de directorio donde se guardan los archivos de los movimientos offline.

		// Pasa un objeto OfflineMovement a texto (JSON) y lo guarda en un archivo en el directorio de movimientos offline.
		public static bool Save(OfflineMovement offlineMovement, int qInt = 0)
		{
			try
			{
				// Genero el nombre del archivo en base a la hora actual, con milisegundos para que dos movimientos del mismo segundo no se pisen. Ej: "20191112010101123.json".
				string filename = DateTimeConstants.currentArgentinianDateTime().ToString("yyyyMMddHHmmssfff") + ".json";

				string newPath;
				// The JSON is encoded, so GetOfflineMovements must decode before deserializing.
				if (!FileHelper.SaveFile((JsonConvert.SerializeObject(offlineMovement)).EncodeString(), dirName, filename, false, out newPath))
					throw new ApplicationException("No se guardo el archivo de tipo 'OfflineMovement': '" + filename + "'");

				return true;
			}
			catch (Exception ex)
			{
                // Up to three retries after the first attempt, waiting 500, 1000 and 1500 ms and
                // blocking the thread. Only the last failure is logged, and the result is false.
                if (qInt < 3)
				{
					qInt++;
					Task.Delay(500 * qInt).Wait();
					return Save(offlineMovement, qInt);
				}

				LogHelper.WriteLog("Error on 'OfflineMovementHelper.Save': " + ex.Message, true);
				return false;
			}
		}

		// Edita un archivo ya guardado con una MovementsOffline con los nuevos datos (para cuando haya que llamar a webservces para saber como continúa el proceso).
		public static bool Update(string originalPath, OfflineMovement offlineMovement, int qInt = 0)
		{
			try
			{
				string newPath;
				// Writes to originalPath inside dirName, replacing the whole content with
				// offlineMovement.
				if (!FileHelper.SaveFile((JsonConvert.SerializeObject(offlineMovement)).EncodeString(), dirName, originalPath, false, out newPath))
					throw new ApplicationException("No se guardo el archivo de tipo 'OfflineMovement': '" + originalPath + "'");

				return true;
			}
			catch (Exception ex)
			{
                // Same blocking retry schedule as Save: at most four attempts.
                if (qInt < 3)
				{
					qInt++;
					Task.Delay(500 * qInt).Wait();
					return Update(originalPath, offlineMovement, qInt);
				}

				LogHelper.WriteLog("Error on 'OfflineMovementHelper.Update': " + ex.Message, true);
				return false;
			}
		}

		// Elimina un archivo ya guardado con una MovementsOffline (ya no sirve cuando el proceso del envío finaliza).
		public static bool Delete(string offlineMovementPath)
		{
			try
			{
				return FileHelper.DeleteFile(offlineMovementPath);
			}
			catch (Exception ex)
			{
				LogHelper.WriteLog("Error on 'OfflineMovementHelper.Delete': " + ex.Message, true);
				return false;
			}
		}

		// Limpia los datos de ingresos y egresos antiguos guardados en archivos.
		public static void Clean(int qDays = -1)
		{
			try
			{
				// Obtengo todos los archivos mayores a la cantidad de días, en el directorio donde se guardan los envíos de ingreso o egresos.
				var rawMovements = GetRawMovements(qDays);
				if (rawMovements != null && rawMovements.Count > 0)
				{
					// Vuelta por cada uno de los archivos a eliminar
					foreach (string movement in rawMovements)
						Delete(movement); // Borro el archivo
				}
			}
			catch (Exception ex)
			{
				LogHelper.WriteLog("Error on 'OfflineMovementHelper.Clean': " + ex.Message, true);
			}
		}

		/* Obtiene la lista de paths de archivos que corresponden a los múltiples ingresos o egresos enviados y guardados. */
		public static List<string> GetRawMovements (int qDays = -1)
		{
			try
			{
				return FileHelper.GetFiles(dirName, "json", false, qDays);
			}
			catch
			{
				// A listing error shows up as an empty list, the same as having no offline
				// movements.
				return new List<string>();
			}
		}

		/* Obtiene la lista de movimientos de ingresos o egresos que hayan en archivos guardados. */
		public static List<KeyValuePair<string, OfflineMovement>> GetOfflineMovements()
		{
			try
			{
                // Unreadable, empty or corrupt files are skipped without a trace; any other
                // exception in the chain turns the whole result into an empty list.
                var offlineMovements = GetRawMovements()
										.Where(item => File.Exists(item))
                                        .Select(item => new KeyValuePair<string, string>(item, File.ReadAllText(item)))
                                        .Where(item => (!string.IsNullOrEmpty(item.Key) && !string.IsNullOrEmpty(item.Value)))
										.Select(item => new KeyValuePair<string, string>(item.Key, item.Value.DecodeString()))
										.Where(item => (!string.IsNullOrEmpty(item.Key) && !string.IsNullOrEmpty(item.Value)))
										.Select(item => { try { return new KeyValuePair<string, OfflineMovement>(item.Key, JsonConvert.DeserializeObject<OfflineMovement>(item.Value)); } catch (JsonException) { return new KeyValuePair<string, OfflineMovement>(item.Key, null); } })
										.Where(item => (!string.IsNullOrEmpty(item.Key) && item.Value != null))
										.OrderBy(item => item.Value.ServerTime.HasValue ? item.Value.ServerTime : item.Value.LocalTime).ToList();

				return offlineMovements ?? new List<KeyValuePair<string, OfflineMovement>>();
			}
			catch (Exception ex)
			{
                LogHelper.WriteLog("Error on 'OfflineMovementHelper.GetOfflineMovements': " + ex.Message, true);
				return new List<KeyValuePair<string, OfflineMovement>>();
			}
		}

		/* Obtiene la lista de movimientos transformados a 'DisplayProcessMovement', que es lo que se utiliza para mostrar en pantalla de los movimientos de ingresos y egresos en proceso. */
		public static List<DisplayProcessMovement> GetDisplayOfflineMovements()
		{
			List<DisplayProcessMovement> offlineMovements = GetOfflineMovements()
															.Select(item => new DisplayProcessMovement( // Conversión.
																			(item.Value.ServerTime.HasValue ? item.Value.ServerTime.Value : item.Value.LocalTime).ToString("dd/MM/yyyy HH:mm:ss"),
																			Color.White,
																			item.Value.ServerTime.HasValue ? item.Value.LoggedUserData.AppConfiguration.DisplayMessageCertifiedMovementTitle : item.Value.LoggedUserData.AppConfiguration.DisplayMessageOfflineMovementTitle,
																			Color.Black,
																			item.Value.LoggedUserData.AppConfiguration.DisplayMessageOfflineMessage,
																			Color.Black,
																			(item.Value.ImagesFromResult == null || item.Value.ImagesFromResult.Count == 0) ? null : item.Value.ImagesFromResult[0].Thumbnail,
																			item.Key,
																			item.Value.ServerTime.HasValue ? item.Value.ServerTime.Value : item.Value.LocalTime,
																			item.Value.HasUploaded,
                                                                            Dll.Shared.norraRix.MobileApps.Models.MovementsType.Offline))
															.Where(item => item != null)
															.ToList();

			return offlineMovements ?? new List<DisplayProcessMovement>();
		}
	}
}
