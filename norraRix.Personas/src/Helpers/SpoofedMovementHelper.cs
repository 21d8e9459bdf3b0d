/*
 * Stores SpoofedMovement records as encoded JSON files, one per record, in a SPOOFED_MOVS folder
 * under local application data. Save and Update write through FileHelper with up to three retries,
 * and Delete and Clean remove files. GetSpoofedMovements reads, decodes and deserializes every
 * file into pairs keyed by path, sorted by time, and GetDisplaySpoofedMovements maps those into
 * display rows. The file path carried in each pair and row is the handle that Update and Delete
 * take. Failures are logged and reported through return values or empty lists rather than
 * rethrown.
 */
using Dll.Shared.norraRix.MobileApps.Constants;
using Dll.Shared.norraRix.MobileApps.Extensions;
using Dll.Shared.norraRix.MobileApps.Helpers;
using norraRix.Personas.Extensions;
using norraRix.Personas.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace norraRix.Personas.Helpers
{
    public static class SpoofedMovementHelper
    {
        private const string dirName = "SPOOFED_MOVS";

        /// <summary>
        /// A failed write, whether SaveFile returns false or throws, is retried with blocking waits
        /// of 500, 1000 and 1500 ms. That makes at most four attempts before the last error is
        /// logged and false is returned.
        /// </summary>
        public static bool Save(SpoofedMovement spoofedMovement, int qInt = 0)
        {
            try
            {
                // Files are named to the millisecond, so two saves in one second do not overwrite
                // each other. Each retry builds a new name, so a retried save may land under a
                // later timestamp.
                var fileName = $"{DateTimeConstants.currentArgentinianDateTime().ToString("yyyyMMddHHmmssfff")}.json";

                if (!FileHelper.SaveFile(JsonConvert.SerializeObject(spoofedMovement).EncodeString(), dirName, fileName, false, out string savedFileName, Environment.SpecialFolder.LocalApplicationData))
                    throw new ApplicationException($"No se guardo el archivo de tipo '{typeof(SpoofedMovement).Name}': '{fileName}'");

                return true;
            }
            catch (Exception ex)
            {
                if (qInt < 3)
                {
                    qInt++;
                    Task.Delay(500 * qInt).Wait();

                    return Save(spoofedMovement, qInt);
                }

                LogHelper.WriteLog($"Error on '{nameof(SpoofedMovementHelper)}.{nameof(Save)}': {ex.Message}", true, true);

                return false;
            }
        }

        /// <summary>
        /// Same retry scheme as Save, but originalPath is passed where Save passes a new
        /// timestamped name, so no new name is generated.
        /// </summary>
        public static bool Update(string originalPath, SpoofedMovement spoofedMovement, int qInt = 0)
        {
            try
            {
                if (!FileHelper.SaveFile(JsonConvert.SerializeObject(spoofedMovement).EncodeString(), dirName, originalPath, false, out string savedFileName, Environment.SpecialFolder.LocalApplicationData))
                    throw new ApplicationException($"No se guardo el archivo de tipo '{typeof(SpoofedMovement).Name}': '{originalPath}'");

                return true;
            }
            catch (Exception ex)
            {
                if (qInt < 3)
                {
                    qInt++;
                    Task.Delay(500 * qInt).Wait();

                    return Update(originalPath, spoofedMovement, qInt);
                }

                LogHelper.WriteLog($"Error on '{nameof(SpoofedMovementHelper)}.{nameof(Update)}': {ex.Message}", true, true);

                return false;
            }
        }

        /// <summary>
        /// No retries here. An exception is logged and reported as false, so callers looping over
        /// files keep going.
        /// </summary>
        public static bool Delete(string spoofedMovementPath)
        {
            try
            {
                return FileHelper.DeleteFile(spoofedMovementPath);
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog($"Error on '{nameof(SpoofedMovementHelper)}.{nameof(Delete)}': {ex.Message}", true, true);

                return false;
            }
        }

        /// <summary>
        /// Each file is deleted independently, and Delete catches its own errors, so one failing
        /// file does not stop the rest. qDays is passed straight to FileHelper.GetFiles to choose
        /// the files.
        /// </summary>
        public static void Clean(int qDays = -1)
        {
            try
            {
                var files = GetRawMovements(qDays);
                if (files != null && files.Count > 0)
                {
                    foreach (var file in files)
                        Delete(file);
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog($"Error on '{nameof(SpoofedMovementHelper)}.{nameof(Clean)}': {ex.Message}", true, true);
            }
        }

        /// <summary>
        /// Any exception yields an empty list. Clean still guards against a null result from
        /// GetFiles.
        /// </summary>
        public static List<string> GetRawMovements(int qDays = -1)
        {
            try
            {
                return FileHelper.GetFiles(dirName, "json", false, qDays, true, Environment.SpecialFolder.LocalApplicationData);
            }
            catch
            {
                return new List<string>();
            }
        }

        public static List<KeyValuePair<string, SpoofedMovement>> GetSpoofedMovements()
        {
            try
            {
                // Keeps paths that still exist, reads each file and drops empty ones. It then
                // decodes them, reversing EncodeString in Save, drops empty results, and
                // deserializes. A JsonException turns a file into a null value, which the next
                // filter drops, so one corrupt file doesn't empty the list. Sorting is ascending
                // by ServerTime when present, otherwise LocalTime. Other errors, such as a read
                // failure, abort the whole list and end in the logged empty result.
                var list = GetRawMovements()
                    .Where(item => File.Exists(item))
                    .Select(item => new KeyValuePair<string, string>(item, File.ReadAllText(item))).ToList()?
                    .Where(item => !string.IsNullOrEmpty(item.Key) && !string.IsNullOrEmpty(item.Value))
                    .Select(item => new KeyValuePair<string, string>(item.Key, item.Value.DecodeString())).ToList()?
                    .Where(item => !string.IsNullOrEmpty(item.Key) && !string.IsNullOrEmpty(item.Value))
                    .Select(item => { try { return new KeyValuePair<string, SpoofedMovement>(item.Key, JsonConvert.DeserializeObject<SpoofedMovement>(item.Value)); } catch (JsonException) { return new KeyValuePair<string, SpoofedMovement>(item.Key, null); } }).ToList()?
                    .Where(item => !string.IsNullOrEmpty(item.Key) && item.Value != null)
                    .OrderBy(item => item.Value.ServerTime.HasValue ? item.Value.ServerTime.Value : item.Value.LocalTime).ToList();

                if (list != null)
                    return list;

                return new List<KeyValuePair<string, SpoofedMovement>>();
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog($"Error on '{nameof(SpoofedMovementHelper)}.{nameof(GetSpoofedMovements)}': {ex.Message}", true, true);

                return new List<KeyValuePair<string, SpoofedMovement>>();
            }
        }

        /// <summary>
        /// Each row shows the ServerTime or LocalTime as dd/MM/yyyy HH:mm:ss, the configured title,
        /// Causa, the first image's thumbnail or null, the file path, the upload flag and the
        /// SpoofedMovement type. Order follows GetSpoofedMovements. There is no catch here, so each
        /// record needs LoggedUserData.AppConfiguration set.
        /// </summary>
        public static List<DisplayProcessMovement> GetDisplaySpoofedMovements()
        {
            var items = GetSpoofedMovements()
                .Select(item => new DisplayProcessMovement((item.Value.ServerTime.HasValue ? item.Value.ServerTime.Value : item.Value.LocalTime).ToString("dd/MM/yyyy HH:mm:ss"), Color.White,
                                                           item.Value.LoggedUserData.AppConfiguration.DisplayMessageSpoofedMovementTitle, Color.Black,
                                                           item.Value.Causa, Color.Black, item.Value.ImagesFromResult != null && item.Value.ImagesFromResult.Count > 0 ? item.Value.ImagesFromResult[0].Thumbnail : null,
                                                           item.Key, item.Value.ServerTime.HasValue ? item.Value.ServerTime.Value : item.Value.LocalTime, item.Value.HasUploaded, Dll.Shared.norraRix.MobileApps.Models.MovementsType.SpoofedMovement)).ToList()?
                .Where(item => item != null).ToList();

            if (items != null)
                return items;

            return new List<DisplayProcessMovement>();
        }
    }
}
