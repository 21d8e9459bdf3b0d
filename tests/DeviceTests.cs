/*
 * Checks that the app starts on the login page and stays there when the document is empty. It also
 * checks that the camera page takes its shots from a folder of frames set with the "camera"
 * command, including when the page is left during the countdown.
 */
using Dll.Shared.norraRix.MobileApps.Models;
using norraRix.Personas.Renderers;
using SkiaSharp;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace norraRix.Tests
{
    [Collection("Device")]
    public class DeviceTests
    {
        [Fact]
        public void AppStartsOnTheLoginPage_AndAnEmptyDocumentKeepsTheUserThere()
        {
            using var launcher = TestDevice.Start();

            string login = launcher.Screen;
            Assert.Contains("entry DocumentoEntry", login);
            Assert.Contains("entry ClaveEntry", login);
            Assert.Contains("button BtnIniciar: Ingresar", login);

            // Only the password is typed; with the document left empty, tapping Ingresar must keep
            // the login page and log no error.
            launcher.Execute("type ClaveEntry Fichar.2024");
            string after = launcher.Execute("tap BtnIniciar");
            Assert.StartsWith("== MainPage", after);
            Assert.Empty(launcher.Errors);
        }

        [Fact]
        public void CameraPageTakesTheConfiguredShotsFromTheCameraFolder()
        {
            using var launcher = TestDevice.Start();
            launcher.LogIn("30111222", "Fichar.2024");
            string folder = Directory.CreateTempSubdirectory("camera").FullName;
            foreach (int i in Enumerable.Range(0, 8))
            {
                // The first argument grows by 5 per frame, from 240 to 275, so each frame is built
                // differently.
                File.WriteAllBytes(Path.Combine(folder, $"{i}.jpg"), RekognitionTests.Frame(240 + 5 * i, 320, 90, 0, 0, 0, 0, new SKColor(225, 172, 140)));
            }
            launcher.Execute($"camera {folder}");

            List<Resultados> shots = null;
            // Opens the camera page as the app does; its shots land in 'shots'
            void OpenCamera() => launcher.OnMainThread(() =>
            {
                var camera = new MyReconocedor(PhotoResultExpectedExpression.NoExpression, RecognitionAccess.probar);
                // The handler stores the shots the page reports, and the assertions below read
                // them.
                camera.OnPhotoResult += (images, expression, access) => shots = images;
                return Xamarin.Forms.Application.Current.MainPage.Navigation.PushModalAsync(camera, false);
            });
            OpenCamera();
            // The wait lets the countdown and the capture finish.
            launcher.Execute("wait 100");

            Assert.NotNull(shots);
            // Eight frames are available, but the page reports exactly six shots.
            Assert.Equal(6, shots.Count);
            // Each shot must decode as an image no wider than 600 pixels.
            Assert.All(shots, shot => Assert.InRange(SKBitmap.Decode(shot.Img).Width, 1, 600));
            // More than one distinct shot shows that the page moved through the frames instead of
            // repeating one.
            Assert.True(shots.Select(shot => System.Convert.ToBase64String(shot.Img)).Distinct().Count() > 1);

            // Leaving the page while it counts down releases the camera; the capture then ends without an error
            shots = null;
            OpenCamera();
            // The page is popped right after it opens, which is still within its countdown.
            launcher.OnMainThread(() => Xamarin.Forms.Application.Current.MainPage.Navigation.PopModalAsync(false));
            launcher.Execute("wait 100");

            // Even when the page is left early, the shot callback still fires, and no error is
            // logged.
            Assert.NotNull(shots);
            Assert.Empty(launcher.Errors);
        }
    }
}
