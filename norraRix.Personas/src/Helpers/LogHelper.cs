using Dll.Shared.norraRix.MobileApps.Constants;
using Dll.Shared.norraRix.MobileApps.Helpers;
using Dll.Shared.norraRix.MobileApps.iRekognition;
using norraRix.Personas.Models;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Environment = System.Environment;

namespace norraRix.Personas.Helpers
{
	/* LDE
	 * 
	 * Helper para guardar logs locales de manera sencilla. 
	 * Cada archivo tiene como nombre 'LDE_yyyyMMddHH.mlde' y dentro de cada archivo va guardando fecha-hora detallada y el texto grabado. */

	public static class LogHelper
	{
        public const string logPrefix = "LDE_";
        public const string logExtension = "mlde";
        public const string logDir = "LDE/";

        // Método simple para grabar logs en archivos.
        // forceShow y forceReport graban aunque la sucursal no registre logs; consoleOut tambien lo muestra por consola;
        // isError lo marca como error; skipStackLevel no agrega nada (el registro no lleva la pila).
        public static void WriteLog(string text, bool isImportant = true, bool useFecha = true, bool forceShow = false, bool forceReport = false, bool consoleOut = false, bool isError = false, bool skipStackLevel = false)
		{
			User userLogged = PreferencesHelper.GetLoginUser();

			try
			{
				// Si se indica mostrar fecha y hora, la antepongo a cada registro.
				if (isError)
					text = "ERROR - " + text;
				if (consoleOut)
					Console.WriteLine(text);
				if (useFecha)
					text = DateTimeConstants.currentArgentinianDateTime().ToString("dd/MM/yyyy HH:mm:ss") + " - " + text;

				// With no logged-in user everything is written. Otherwise important entries follow
				// Sucursal.Log and the rest follow Sucursal.LogDetallado; a user whose Sucursal is
				// null throws here, and the catch below drops the entry.
				if (userLogged == null || forceShow || forceReport || (isImportant ? userLogged.Sucursal.Log : userLogged.Sucursal.LogDetallado))
				{
					// Variables temporales.
					string subLogDir = logDir + DateTimeConstants.currentArgentinianDateTime().ToString("yyyyMMdd");
					string filename = logPrefix + DateTimeConstants.currentArgentinianDateTime().ToString("yyyyMMddHH") + "." + logExtension;

					// Grabo el texto junto con la fecha-hora detallada.
					string newPath;
					// Fourth argument true, unlike the movement helpers that pass false; each
					// entry is a separate call for the same hourly file.
					FileHelper.SaveFile(text, subLogDir, filename, true, out newPath);
				}
			}
			catch (Exception) { }
		}

		// Limpia los logs antiguos.
		public static void CleanLogs(int qDias = -1)
		{
			try
			{
				// Searches logDir with true as the third argument, where the movement helpers pass
				// false; qDias is handed to GetFiles as the age filter.
				var filesToClean = FileHelper.GetFiles(logDir, logExtension, true, qDias);
				if (filesToClean != null && filesToClean.Count() > 0)
				{
					foreach (var file in filesToClean)
						FileHelper.DeleteFile(file);
				}
			}
			catch (Exception) { }
		}

		// Envía los archivos locales de LDE a S3 para revisión
		public static async Task UploadToS3(Empresa empresa, Sucursal sucursal)
		{
			try
			{
				// Picks up logs using 7 as the day argument; the extra false argument changes the
				// selection compared with CleanLogs.
				var logsToSend = FileHelper.GetFiles(logDir, logExtension, true, 7, false);

				if (logsToSend != null && logsToSend.Count() > 0)
				{
					iS3Manager awsS3Manager = (App.GetApp().s3Manager);

					// All uploads start at once. If any one fails, the outer catch ends the method
					// without reporting, and logs are never deleted after upload.
					await Task.WhenAll(logsToSend.Select(async (file) =>
					{
						// Splits the full path at "LDE/"; a path containing that text more than
						// once gives more than two parts and is skipped.
						var split = Regex.Split(file, logDir); 
						if (split.Length == 2)						
						{
							// The rest must be exactly "yyyyMMdd/filename", so a file sitting
							// directly in LDE/ or deeper is skipped. The date folder name becomes
							// the remote date.
							var splitDateFile = Regex.Split(split[1], "/");
							if (splitDateFile.Length == 2)
							{
								var date = splitDateFile[0];
								var filename = splitDateFile[1];
								var content = FileHelper.ReadFile(file);
								await awsS3Manager.StoreRemoteLog(empresa.DSRazonSocial, sucursal.CDSucursal, date, filename, content);
							}
						}
					}));
				}
			}
			catch (Exception) { }
		}
	}
}
