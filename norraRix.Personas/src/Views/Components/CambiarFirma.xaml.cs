/*
 * Captures a finger-drawn signature on a SkiaSharp canvas in a modal page and uploads it as a PNG
 * image. Touch events build one path per finger in temporaryPaths, keyed by touch id, and move
 * each path to paths when that finger lifts. OnPainting redraws both sets after every touch.
 * ChgData checks connectivity, renders only the finished paths to an offscreen surface, encodes
 * them, hands the stream to HomePage.setSignatureConfigs, then closes the page.
 */
using norraRix.Personas.Extensions;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace norraRix.Personas.Views.Components
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CambiarFirma : ContentPage
    {
        /// <summary>
        /// Set when the page appears and cleared by CloseMe, so the back button and the close tap
        /// cannot pop the modal twice.
        /// </summary>
        private bool isVisible = false;
        /// <summary>
        /// Strokes still being drawn, keyed by touch id so several fingers can draw at once.
        /// </summary>
        private readonly Dictionary<long, SKPath> temporaryPaths;
        private readonly List<SKPath> paths;
        public CambiarFirma()
        {
            InitializeComponent();
            this.temporaryPaths = new Dictionary<long, SKPath>();
            this.paths = new List<SKPath>();
        }
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            this.isVisible = true;
            await this.Spinner.SpinnerRender(this.controlGrid, false);
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }
        #region Cerrar
        private async Task CloseMe()
        {
            if (isVisible)
            {
                isVisible = false;
                await Navigation.PopModalAsync();
                // After the modal is removed, the detail area is replaced with the Perfil page.
                App.SetupDetail(new Personas.Views.Menu.Perfil());
            }
        }
        protected override bool OnBackButtonPressed()
        {
            // Returning true suppresses the default back navigation, and the page closes through
            // CloseMe instead.
            Device.BeginInvokeOnMainThread(async () => await CloseMe());
            return true;
        }
        private async void TapClose(System.Object sender, EventArgs e)
        {
            await CloseMe();
        }
        #endregion

        private async void ChgData(System.Object sender, EventArgs e)
        {
            var net = await App.GetApp().HayInternet();
            if (!net)
            {
                await DisplayAlert("Conectividad", "No hay conexion a internet", "OK");
                return;
            }
            await this.Spinner.SpinnerRender(this.controlGrid, true);
            using SKSurface surface = SKSurface.Create(new SKImageInfo((int)this.PaintPad.CanvasSize.Width, (int)this.PaintPad.CanvasSize.Height, SKColorType.RgbaF32, SKAlphaType.Premul));
            SKCanvas canvas = surface.Canvas;
            using SKPaint skpaint = new SKPaint
            {
                Color = SKColors.Black,
                StrokeWidth = 5,
                Style = SKPaintStyle.Stroke,
            };
            foreach (SKPath path in paths)
            {
                canvas.DrawPath(path, skpaint);
            }
            using SKImage snapshot = surface.Snapshot();
            using var mdat = snapshot.Encode(SKEncodedImageFormat.Png, 100).AsStream(true);
            // This cast requires MainPage to be a HomePage.
            await (App.GetApp().MainPage as HomePage).setSignatureConfigs(mdat);
            await this.Spinner.SpinnerRender(this.controlGrid, false);
            await CloseMe();
        }

        private void OnPainting(object sender, SKPaintSurfaceEventArgs e)
        {
            SKCanvas canvas = e.Surface.Canvas;
            canvas.Clear(SKColors.White);

            var paint = new SKPaint
            {
                Color = SKColors.Black,
                StrokeWidth = 5,
                Style = SKPaintStyle.Stroke,
            };
            SKPaint temporaryPaint = new SKPaint
            {
                Color = SKColors.Gray,
                StrokeWidth = 5,
                Style = SKPaintStyle.Stroke,
            };

            // Gray in-progress strokes are drawn first, so the black finished strokes appear on
            // top.
            foreach (KeyValuePair<long, SKPath> path in temporaryPaths)
            {
                canvas.DrawPath(path.Value, temporaryPaint);
            }
            foreach (SKPath path in paths)
            {
                canvas.DrawPath(path, paint);
            }
        }
        private void OnTouch(object sender, SKTouchEventArgs e)
        {
            switch (e.ActionType)
            {
                case SKTouchAction.Pressed:
                    SKPath path = new SKPath();
                    path.MoveTo(e.Location);
                    // The indexer replaces any path already stored under the same id.
                    temporaryPaths[e.Id] = path;
                    break;
                case SKTouchAction.Moved:
                    // Moves reported without contact add no points to the stroke.
                    if (e.InContact)
                    {
                        temporaryPaths[e.Id].LineTo(e.Location);
                    }
                    break;
                case SKTouchAction.Released:
                    // Only released strokes reach paths, which is the list that ChgData saves.
                    paths.Add(temporaryPaths[e.Id]);
                    temporaryPaths.Remove(e.Id);
                    break;
            }
            // Marking the event handled keeps SkiaSharp sending the Moved and Released events for
            // this touch. Invalidating the surface then triggers OnPainting.
            e.Handled = true;
            ((SKCanvasView)sender).InvalidateSurface();
        }

    }
}
