/*
 * Reads, writes, lists and deletes files under DeviceFolder/<root name>/<folder>. The
 * SpecialFolder value is never resolved to a system path; only its name becomes a subfolder.
 * SaveFile creates missing directories. GetFiles compares last-write times, shifted to UTC-3,
 * against a midnight cutoff.
 */
using Dll.Shared.norraRix.MobileApps.Constants;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Dll.Shared.norraRix.MobileApps.Helpers
{
    /// <summary>
    /// Archivos de la app (logs y movimientos), bajo la carpeta del dispositivo
    /// </summary>
    public static class FileHelper
    {
        private static string GetFolder(string folder, Environment.SpecialFolder root)
        {
            // root.ToString() gives the enum name, so LocalApplicationData becomes a subfolder of
            // that name. A null folder becomes "", which puts files directly under that subfolder.
            return Path.Combine(KeyConstants.DeviceFolder, root.ToString(), folder ?? "");
        }

        /// <summary>
        /// Guarda el texto en la carpeta dada, agregandolo o reemplazando el archivo
        /// </summary>
        public static bool SaveFile(string text, string folder, string fileName, bool append, out string fullPath, Environment.SpecialFolder root = Environment.SpecialFolder.LocalApplicationData)
        {
            fullPath = Path.Combine(GetFolder(folder, root), fileName);
            // Creates every missing parent directory and does nothing if they already exist, so
            // the write below never lacks a folder.
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
            if (append)
            {
                // Append mode adds a newline after each text, so repeated calls give one entry per
                // line. Overwrite mode writes the text as is.
                File.AppendAllText(fullPath, text + Environment.NewLine);
            }
            else
            {
                File.WriteAllText(fullPath, text);
            }
            // A failed write throws from the File call above, so in practice this returns true.
            return File.Exists(fullPath);
        }

        /// <summary>
        /// Archivos con la extension dada, anteriores (o posteriores) a la medianoche de hace qDias dias
        /// </summary>
        public static List<string> GetFiles(string folder, string ext, bool allDirs, long qDias, bool anteriores = true, Environment.SpecialFolder root = Environment.SpecialFolder.LocalApplicationData)
        {
            string path = GetFolder(folder, root);
            if (!Directory.Exists(path))
            {
                // A folder that does not exist yields an empty list rather than an exception.
                return new List<string>();
            }
            // With qDias = 7, the cutoff is midnight seven days ago in UTC-3. anteriores = true
            // keeps files written before it, and false keeps files written at or after it.
            DateTime limite = DateTimeConstants.currentArgentinianDateTime().Date.AddDays(-qDias);
            // The extension is trimmed of leading '*' and '.', so "mlde", ".mlde" and "*.mlde" all
            // search for "*.mlde". Write times are shifted by -3 hours to match the cutoff's
            // clock.
            return Directory.GetFiles(path, "*." + ext.TrimStart('*', '.'), allDirs ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .Where(file => (File.GetLastWriteTimeUtc(file).AddHours(-3) < limite) == anteriores)
                .ToList();
        }

        public static bool DeleteFile(string fullPath)
        {
            File.Delete(fullPath);
            // File.Delete does not throw for an absent file, so a file that was already missing
            // also returns true.
            return !File.Exists(fullPath);
        }

        public static string ReadFile(string fullPath)
        {
            // A missing file reads as "" instead of throwing.
            return File.Exists(fullPath) ? File.ReadAllText(fullPath) : "";
        }
    }
}
