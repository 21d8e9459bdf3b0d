// Stand-in for ZXing.Net.Mobile.Forms.ZXingScannerPage: while shown, it reads the images the device
// camera sees (StandIn.DeviceState.CameraFolder, in name order), decodes them with ZXing.Net and
// raises OnScanResult with the first code found.
using SkiaSharp;
using StandIn;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using ZXing.Common;
using ZXing.Mobile;

namespace ZXing.Net.Mobile.Forms
{
    public class ZXingScannerPage : ContentPage
    {
        // Pause between passes over the camera images while nothing is found.
        private const int DelayBetweenAnalyzingFrames = 150;

        private readonly MobileBarcodeScanningOptions options;
        private CancellationTokenSource scanning;

        public ZXingScannerPage(MobileBarcodeScanningOptions options = null, View customOverlay = null)
        {
            this.options = options ?? new MobileBarcodeScanningOptions();
            Content = customOverlay;
        }

        public delegate void ScanResultDelegate(Result result);

        public event ScanResultDelegate OnScanResult;

        public string DefaultOverlayTopText { get; set; }

        public string DefaultOverlayBottomText { get; set; }

        /// <summary>
        /// Ignored here: the overlay built on appearing holds only the two text labels, while
        /// ZXing.Net.Mobile's default overlay can show a flash button.
        /// </summary>
        public bool DefaultOverlayShowFlashButton { get; set; }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (Content == null)
                Content = new StackLayout { Children = { new Label { Text = DefaultOverlayTopText }, new Label { Text = DefaultOverlayBottomText } } };
            scanning?.Cancel();
            scanning = new CancellationTokenSource();
            var token = scanning.Token;
            Task.Run(() => Scan(token));
        }

        protected override void OnDisappearing()
        {
            scanning?.Cancel();
            base.OnDisappearing();
        }

        private async Task Scan(CancellationToken token)
        {
            try
            {
                await Task.Delay(options.InitialDelayBeforeAnalyzingFrames, token);
                while (!token.IsCancellationRequested)
                {
                    var folder = DeviceState.CameraFolder;
                    var frames = Directory.Exists(folder) ? Directory.GetFiles(folder).OrderBy(f => f, StringComparer.Ordinal).ToList() : new System.Collections.Generic.List<string>();
                    foreach (var frame in frames)
                    {
                        if (token.IsCancellationRequested)
                            return;
                        var result = Decode(frame);
                        if (result != null)
                        {
                            OnScanResult?.Invoke(result);
                            return;
                        }
                    }
                    await Task.Delay(DelayBetweenAnalyzingFrames, token);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// The code in one image, or null when the file is no image or holds no code of the
        /// formats asked for.
        /// </summary>
        private Result Decode(string path)
        {
            using (var decoded = SKBitmap.Decode(path))
            {
                if (decoded == null)
                    return null;
                using (var bgra = decoded.Copy(SKColorType.Bgra8888))
                {
                    // Only AutoRotate, PossibleFormats, TryHarder and TryInverted reach the
                    // reader; UseFrontCameraIfAvailable and DisableAutofocus have no effect
                    // because no camera is driven.
                    var reader = new BarcodeReaderGeneric
                    {
                        AutoRotate = options.AutoRotate ?? false,
                        Options = new DecodingOptions
                        {
                            PossibleFormats = options.PossibleFormats,
                            TryHarder = options.TryHarder ?? false,
                            TryInverted = options.TryInverted ?? false
                        }
                    };
                    var source = new RGBLuminanceSource(bgra.Bytes, bgra.Width, bgra.Height, RGBLuminanceSource.BitmapFormat.BGRA32);
                    return reader.Decode(source);
                }
            }
        }
    }
}
