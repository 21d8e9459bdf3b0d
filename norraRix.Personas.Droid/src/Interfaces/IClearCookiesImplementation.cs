/*
 * Wipes the Android WebView's persistent and session cookies and flushes the change, registered as
 * the Xamarin.Forms dependency for the shared cookie-clearing interface.
 */
using System;
using Android.Webkit;
using norraRix.Personas.Interfaces;

[assembly: Xamarin.Forms.Dependency(typeof(norraRix.Personas.Droid.Interfaces.IClearCookiesImplementation))]
namespace norraRix.Personas.Droid.Interfaces
{
    public class IClearCookiesImplementation : IClearCookies
    {
        [Obsolete]
        public void Clear()
        {
            CookieManager.Instance.RemoveAllCookie();
            CookieManager.Instance.RemoveSessionCookie();
            CookieManager.Instance.Flush();
            CookieSyncManager.Instance.Sync();
        }
    }
}
