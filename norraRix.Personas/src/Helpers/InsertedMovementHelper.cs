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
	/* INSERTED_MOVS
	 * 
	 * Helper para el uso de archivos al momento de realizar ingresos o egresos. Sirve para tener
	 * guardados los envíos hasta que se determine que fueron exitosos. Para que les pueda servir cuando
	 * fallen algún webservice. También útil cuando estén en zonas sin muy buena conectividad, para ir realizando
	 * los movimientos y cuando tengan mejor o poveedor, que envíen los datos pendientes. */

	public static class InsertedMovementHelper
	{
		/// <summary>
		/// Each movement is one file in this directory; Clean, GetRawMovements and the readers
		/// below all look only here and only at "json" files.
		/// </summary>
		private const string dirName = "INSERTED_MOVS"; // Nombre de directorio donde se guardan los archivos de los movimientos ingresados.

		// Pasa un objeto InsertedMovement a texto (JSON) y lo guarda en un archivo en el directorio de movimientos ingresados.
		public static bool Save(InsertedMovement insertedMovement, int qInt = 0)
		{
			try
			{
				// Genero el nombre del archivo en base a la hora actual, con milisegundos para que dos movimientos del mismo segundo no se pisen. Ej: "20191112010101123.json".
				string filename = DateTimeConstants.currentArgentinianDateTime().ToString("yyyyMMddHHmmssfff") + ".json";

				string newPath;
				// The JSON is encoded before writing, so GetInsertedMovements must call
				// DecodeString before deserializing; a file written without encoding would be
				// dropped by that reader.
				if (!FileHelper.SaveFile((JsonConvert.SerializeObject(insertedMovement)).EncodeString(), dirName, filename, false, out newPath))
					throw new ApplicationException("No se guardo el archivo de tipo 'InsertedMovement': '" + filename + "'");

				return true;
			}
			catch (Exception ex)
			{
                // Up to three retries after the first attempt, waiting 500, 1000 and 1500 ms (3 s
                // in all), blocking the calling thread. Only the final failure is logged, and the
                // method returns false instead of throwing.
                if (qInt < 3)
				{
					qInt++;
					// The filename is rebuilt on each retry, so a retry that succeeds may use a
					// later timestamp than the first attempt.
					Task.Delay(500 * qInt).Wait();
					return Save(insertedMovement, qInt);
				}

				LogHelper.WriteLog("Error on 'InsertedMovementHelper.Save': " + ex.Message, true);
				return false;
			}
		}

		// Edita un archivo ya guardado con una MovementsInserted con los nuevos datos (para cuando haya que llamar a webservces para saber como continúa el proceso).
		public static bool Update(string originalPath, InsertedMovement insertedMovement, int qInt = 0)
		{
			try
			{
				string newPath;
				// originalPath is passed where Save passes a bare filename, together with the same
				// dirName. The file is rewritten in full, not merged, so every field to keep must
				// be on insertedMovement.
				if (!FileHelper.SaveFile((JsonConvert.SerializeObject(insertedMovement)).EncodeString(), dirName, originalPath, false, out newPath))
					throw new ApplicationException("No se guardo el archivo de tipo 'InsertedMovement': '" + originalPath + "'");

				return true;
			}
			catch (Exception ex)
			{
                // Same retry schedule as Save: at most four attempts, with blocking waits of 500,
                // 1000 and 1500 ms.
                if (qInt < 3)
				{
					qInt++;
					Task.Delay(500 * qInt).Wait();
					return Update(originalPath, insertedMovement, qInt);
				}

				LogHelper.WriteLog("Error on 'InsertedMovementHelper.Update': " + ex.Message, true);
				return false;
			}
		}

		// Elimina un archivo ya guardado con una MovementsInserted (ya no sirve cuando el proceso del envío finaliza).
		public static bool Delete(string insertedMovementPath)
		{
			try
			{
				// No retry here; the result of DeleteFile is returned as is, and an exception is
				// logged and turned into false.
				return FileHelper.DeleteFile(insertedMovementPath);
			}
			catch (Exception ex)
			{
				LogHelper.WriteLog("Error on 'InsertedMovementHelper.Delete': " + ex.Message, true);
				return false;
			}
		}

		// Limpia los datos de ingresos y egresos antiguos guardados en archivos.
		public static void Clean(int qDays = -1)
		{
			try
			{
				// Obtengo todos los archivos mayores a la cantidad de días, en el directorio donde se guardan las envíos de ingresos y egresos.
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
				LogHelper.WriteLog("Error on 'InsertedMovementHelper.Clean': " + ex.Message, true);
			}
		}

		/* Obtiene la lista de paths de archivos que corresponden a los múltiples ingresos o egresos enviados y guardados. */
		public static List<string> GetRawMovements(int qDays = -1)
		{
			try
			{
				var rawMovements = FileHelper.GetFiles(dirName, "json", false, qDays);

				return rawMovements;
			}
			catch
			{
				// Any error while listing files gives an empty list, so callers cannot tell "no
				// movements" apart from "directory unreadable".
				return new List<string>();
			}
		}

		/* Obtiene la lista de movimientos ingresados o egresados que hayan en archivos guardados. */
		public static List<KeyValuePair<string, InsertedMovement>> GetInsertedMovements()
		{
			try
			{
				// Files that are missing, empty, undecodable, corrupt or deserialize to null are
				// skipped without a trace. An exception in any other step drops the whole list to
				// empty through the catch below.
				var insertedMovements = GetRawMovements()
										.Where(item => File.Exists(item))
                                        .Select(item => new KeyValuePair<string, string>(item, File.ReadAllText(item)))
                                        .Where(item => (!string.IsNullOrEmpty(item.Key) && !string.IsNullOrEmpty(item.Value)))
										.Select(item => new KeyValuePair<string, string>(item.Key, item.Value.DecodeString()))
										.Where(item => (!string.IsNullOrEmpty(item.Key) && !string.IsNullOrEmpty(item.Value)))
										.Select(item => { try { return new KeyValuePair<string, InsertedMovement>(item.Key, JsonConvert.DeserializeObject<InsertedMovement>(item.Value)); } catch (JsonException) { return new KeyValuePair<string, InsertedMovement>(item.Key, null); } })
										.Where(item => (!string.IsNullOrEmpty(item.Key) && item.Value != null))
										.OrderBy(item => item.Value.ServerTime.HasValue ? item.Value.ServerTime : item.Value.LocalTime).ToList();

				return insertedMovements ?? new List<KeyValuePair<string, InsertedMovement>>();
			}
			catch (Exception ex)
			{
                LogHelper.WriteLog("Error on 'InsertedMovementHelper.GetInsertedMovements': " + ex.Message, true);
				return new List<KeyValuePair<string, InsertedMovement>>();
			}
		}

		/* Obtiene la lista de movimientos transformados a 'DisplayProcessMovement', que es lo que se utiliza para mostrar en pantalla de los movimientos de ingresos y egresos en proceso. */
		public static List<DisplayProcessMovement> GetDisplayInsertedMovements()
		{
			List<DisplayProcessMovement> insertedMovements = GetInsertedMovements()
															.Select(item => new DisplayProcessMovement( // Conversión.
																			(item.Value.ServerTime.HasValue ? item.Value.ServerTime.Value : item.Value.LocalTime).ToString("dd/MM/yyyy HH:mm:ss"),
																			Color.White,
																			item.Value.Titulo,
																			Color.Black,
																			item.Value.Mensaje,
																			Color.Black,
																			(item.Value.Img == null) ? null : item.Value.Thumbnail,
																			item.Key,
																			item.Value.ServerTime.HasValue ? item.Value.ServerTime.Value : item.Value.LocalTime,
																			item.Value.HasUploaded,
                                                                            Dll.Shared.norraRix.MobileApps.Models.MovementsType.Inserted))
															.Where(item => item != null)
															.ToList();

			return insertedMovements ?? new List<DisplayProcessMovement>();
		}
	}
}
