// Stand-in for Android.Webkit.CookieManager and CookieSyncManager. The launcher's web views load
// no pages, so the device's cookie store stays empty: removing and flushing have nothing to do.
using System;

namespace Android.Webkit
{
    public class CookieManager
    {
        private CookieManager()
        {
        }

        public static CookieManager Instance { get; } = new CookieManager();

        [Obsolete("deprecated")]
        public void RemoveAllCookie()
        {
        }

        [Obsolete("deprecated")]
        public void RemoveSessionCookie()
        {
        }

        public void Flush()
        {
        }
    }

    [Obsolete("deprecated")]
    public class CookieSyncManager
    {
        private CookieSyncManager()
        {
        }

        public static CookieSyncManager Instance { get; } = new CookieSyncManager();

        public void Sync()
        {
        }
    }
}
