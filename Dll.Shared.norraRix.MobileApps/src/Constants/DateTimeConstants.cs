using System;

namespace Dll.Shared.norraRix.MobileApps.Constants
{
    public static class DateTimeConstants
    {
        /// <summary>
        /// Fecha y hora actual de Argentina (UTC-3)
        /// </summary>
        public static DateTime currentArgentinianDateTime()
        {
            return DateTime.UtcNow.AddHours(-3);
        }
    }
}
