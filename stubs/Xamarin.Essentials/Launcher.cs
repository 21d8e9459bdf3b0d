// Stand-in for Xamarin.Essentials Launcher: the stand-in device has no other apps, so it prints the
// address it would open.
using System;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Launcher
    {
        public static Task OpenAsync(Uri uri)
        {
            if (uri == null)
                throw new ArgumentNullException(nameof(uri));
            Console.WriteLine($"[Launcher] abrir {uri.OriginalString}");
            return Task.CompletedTask;
        }
    }
}
