using System;
using System.Globalization;

namespace TB
{
    /// <summary>
    /// Licence check of the toolbox. No licence is issued for this build: ValK refuses every key,
    /// as the licence server would, and every toolbox member behind it returns its fallback.
    /// </summary>
    public class Common
    {
        private readonly string _lps;

        public Common(string lps)
        {
            _lps = lps;
        }

        /// <summary>
        /// Valida la clave de licencia. Siempre la rechaza: no hay licencia emitida.
        /// </summary>
        public bool ValK()
        {
            return false;
        }

        /// <summary>
        /// Cultura de la aplicacion (Argentina).
        /// </summary>
        public static CultureInfo GetGlobalVariables()
        {
            return new CultureInfo("es-AR");
        }

        public void Add_ErrorSistema(string message)
        {
            Console.WriteLine($"{DateTime.UtcNow.AddHours(-3):dd/MM/yyyy HH:mm:ss} - {message}");
        }
    }

    /// <summary>
    /// Tipo de log de archivo; None es el valor que se pasa como cantidad de reintentos inicial.
    /// </summary>
    public static class FileLogType
    {
        public const int None = 0;
    }
}
