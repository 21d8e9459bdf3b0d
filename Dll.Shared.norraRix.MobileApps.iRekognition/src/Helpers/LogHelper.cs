/*
 * Appends one line of text to an hourly log file through FileHelper.SaveFile, optionally prefixing
 * a UTC-3 timestamp and echoing to the console. Any exception is swallowed, so logging never fails
 * its caller and a failed write is simply lost.
 */
using Dll.Shared.norraRix.MobileApps.Constants;
using Dll.Shared.norraRix.MobileApps.Helpers;
using System;

namespace Dll.Shared.norraRix.MobileApps.iRekognition.Helpers
{
    public static class LogHelper
    {
        public static void WriteLog(string text, bool useFecha = true, bool verbose_Mode = false)
        {
            try
            {
                if (useFecha)
                {
                    text = DateTimeConstants.currentArgentinianDateTime().ToString("dd/MM/yyyy HH:mm:ss") + " - " + text;
                }
                // Files land at
                // DeviceFolder/LocalApplicationData/LDE/yyyyMMdd/LDE_yyyyMMddHH.mlde, which gives
                // one folder per day and one file per hour.
                string directorioLog = "LDE" + "/" + DateTimeConstants.currentArgentinianDateTime().ToString("yyyyMMdd");
                string archivo = "LDE_" + DateTimeConstants.currentArgentinianDateTime().ToString("yyyyMMddHH") + ".mlde";
                if (verbose_Mode)
                {
                    Console.WriteLine(text);
                }
                FileHelper.SaveFile(text, directorioLog, archivo, true, out string _, Environment.SpecialFolder.LocalApplicationData);
            }
            catch (Exception) { }
        }
    }
}
