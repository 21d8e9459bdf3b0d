// Stand-in for Xamarin.Forms.Forms (Xamarin.Forms.Platform.Android): Init sets Xamarin.Forms up
// without a real platform. The thread that calls it (the one running the activity) becomes the
// main thread: its SynchronizationContext takes BeginInvokeOnMainThread and the timers. It also
// gives the system resources, the stand-in screen (StandIn.DeviceState), the named font sizes,
// registers the renderers and dependencies that the loaded assemblies export, and makes the
// activity's headless Platform, which shows the alerts, action sheets and prompts.
using Android.Content;
using Android.OS;
using StandIn;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms
{
    /// <summary>
    /// Init ties Xamarin.Forms to the thread that calls it. It captures that thread and its
    /// SynchronizationContext once and hands them to the platform services, the ticker and the
    /// activity's Platform, so posted actions, timers and animation ticks all run on that one
    /// thread. The screen size comes from DeviceState divided by a fixed density, while the theme,
    /// idiom, colors and font sizes are fixed values.
    /// </summary>
    public static class Forms
    {
        public static bool IsInitialized { get; private set; }

        public static void Init(Context activity, Bundle bundle)
        {
            // Unlike Xamarin.Forms, which posts to Android's main looper, this stub needs a
            // SynchronizationContext on the calling thread and throws without one.
            var main = SynchronizationContext.Current
                ?? throw new InvalidOperationException("Forms.Init must run on the main thread, which has a SynchronizationContext.");
            var services = new PlatformServices(main, activity);
            Device.PlatformServices = services;
            Device.Info = new ScreenInfo();
            // The idiom is always Phone in this stub, whereas Xamarin.Forms chooses it from the
            // device's configuration.
            Device.SetIdiom(TargetIdiom.Phone);
            Ticker.SetDefault(services.CreateTicker());
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
            if (activity is FormsAppCompatActivity formsActivity)
                formsActivity.Platform = new Platform.Android.Platform(formsActivity, main);
            IsInitialized = true;
        }

        private sealed class PlatformServices : IPlatformServices
        {
            private static readonly HttpClient http = new HttpClient();
            private static readonly HashSet<Timer> timers = new HashSet<Timer>();

            private readonly SynchronizationContext main;
            private readonly Context activity;
            private readonly Thread mainThread = Thread.CurrentThread;

            public PlatformServices(SynchronizationContext main, Context activity)
            {
                this.main = main;
                this.activity = activity;
            }

            public bool IsInvokeRequired => Thread.CurrentThread != mainThread;

            /// <summary>
            /// This is always Light here, whereas Xamarin.Forms reads the night mode from the
            /// configuration.
            /// </summary>
            public OSAppTheme RequestedTheme => OSAppTheme.Light;

            public string RuntimePlatform => Device.Android;

            public void BeginInvokeOnMainThread(Action action) => main.Post(_ => action(), null);

            public Ticker CreateTicker() => new MainThreadTicker(main);

            public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

            public string GetHash(string input) => GetMD5Hash(input);

            public string GetMD5Hash(string input)
            {
                using (var md5 = MD5.Create())
                {
                    var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(input));
                    var text = new StringBuilder();
                    foreach (var b in hash)
                        text.Append(b.ToString("x2"));
                    return text.ToString();
                }
            }

            /// <summary>
            /// Android's sizes, in scaled pixels.
            /// </summary>
            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
            {
                switch (size)
                {
                    case NamedSize.Micro: return 10;
                    case NamedSize.Small: return 14;
                    case NamedSize.Medium: return 17;
                    case NamedSize.Large: return 22;
                    case NamedSize.Body: return 16;
                    case NamedSize.Caption: return 12;
                    case NamedSize.Header: return 96;
                    case NamedSize.Title: return 24;
                    case NamedSize.Subtitle: return 16;
                    default: return 14;
                }
            }

            /// <summary>
            /// Every name gives Color.Default in this stub, whereas Xamarin.Forms looks the name up
            /// among Android's color resources.
            /// </summary>
            public Color GetNamedColor(string name) => Color.Default;

            public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
            {
                var response = await http.GetAsync(uri, cancellationToken).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            }

            public IIsolatedStorageFile GetUserStoreForApplication() => new IsolatedStorageFile(Path.Combine(DeviceState.DeviceFolder, "IsolatedStorage"));

            /// <summary>
            /// This stub only logs the link, whereas Xamarin.Forms starts an activity to view it.
            /// </summary>
            public void OpenUriAction(Uri uri) => Console.WriteLine("(open " + uri + ")");

            /// <summary>
            /// Calls <paramref name="callback"/> on the main thread every <paramref name="interval"/>
            /// while it returns true.
            /// </summary>
            public void StartTimer(TimeSpan interval, Func<bool> callback)
            {
                Timer timer = null;
                timer = new Timer(_ => main.Post(__ =>
                {
                    bool again;
                    try
                    {
                        again = callback();
                    }
                    catch
                    {
                        Stop(timer);
                        throw;
                    }
                    if (again)
                        timer.Change(interval, Timeout.InfiniteTimeSpan);
                    else
                        Stop(timer);
                }, null));
                lock (timers)
                    timers.Add(timer);
                timer.Change(interval, Timeout.InfiniteTimeSpan);
            }

            private static void Stop(Timer timer)
            {
                lock (timers)
                    timers.Remove(timer);
                timer.Dispose();
            }

            public void QuitApplication() => (activity as Android.App.Activity)?.Finish();

            /// <summary>
            /// No native views measure here: text takes about half its font size per character.
            /// </summary>
            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
            {
                string text = (view as Label)?.Text ?? (view as Button)?.Text ?? (view as InputView)?.Text ?? "";
                double fontSize = (view as Label)?.FontSize ?? (view as Button)?.FontSize ?? 14;
                double width = Math.Min(widthConstraint, Math.Max(text.Length, 1) * fontSize * 0.55);
                return new SizeRequest(new Size(width, fontSize * 1.2 + 8));
            }
        }

        /// <summary>
        /// Animations are switched off on the stand-in phone (as in its developer options), so they
        /// end at once; were they on, this would tick every 16 ms on the main thread.
        /// </summary>
        private sealed class MainThreadTicker : Ticker
        {
            private readonly SynchronizationContext main;
            private Timer timer;

            public MainThreadTicker(SynchronizationContext main)
            {
                this.main = main;
            }

            public override bool SystemEnabled => false;

            protected override void EnableTimer()
            {
                timer = new Timer(_ => main.Post(__ => SendSignals(16), null), null, 16, 16);
            }

            protected override void DisableTimer()
            {
                timer?.Dispose();
                timer = null;
            }
        }

        private sealed class SystemResourcesProvider : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }

        /// <summary>
        /// The app's isolated storage (Xamarin.Forms keeps its image cache there): a folder in the
        /// device folder.
        /// </summary>
        private sealed class IsolatedStorageFile : IIsolatedStorageFile
        {
            private readonly string root;

            public IsolatedStorageFile(string root)
            {
                this.root = root;
            }

            private string Full(string path) => Path.Combine(root, path ?? "");

            public Task CreateDirectoryAsync(string path)
            {
                Directory.CreateDirectory(Full(path));
                return Task.CompletedTask;
            }

            public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));

            public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));

            public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));

            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => OpenFileAsync(path, mode, access, FileShare.Read);

            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Full(path)));
                return Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
            }
        }

        /// <summary>
        /// The stand-in screen, in portrait.
        /// </summary>
        private sealed class ScreenInfo : DeviceInfo
        {
            /// <summary>
            /// The density is fixed at 3, whereas Xamarin.Forms reads it from the display. For
            /// example, a screen 1080 pixels wide is 360 units wide.
            /// </summary>
            private const double Density = 3;

            public override Size PixelScreenSize => new Size(DeviceState.ScreenWidth, DeviceState.ScreenHeight);

            public override Size ScaledScreenSize => new Size(DeviceState.ScreenWidth / Density, DeviceState.ScreenHeight / Density);

            public override double ScalingFactor => Density;
        }
    }
}
