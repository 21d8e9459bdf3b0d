using Dll.Shared.norraRix.MobileApps.Constants;
using Dll.Shared.norraRix.MobileApps.Extensions;
using Dll.Shared.norraRix.MobileApps.iRekognition;
using Dll.Shared.norraRix.MobileApps.iRekognition.Constants;
using Dll.Shared.norraRix.MobileApps.Models;
using norraRix.Personas.Helpers;
using norraRix.Personas.Models;
using norraRix.Personas.Views;
using StandIn.FaceSeed;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace norraRix.Tests
{
    [Collection("Device")]
    public class ClockInTests
    {
        /// <summary>
        /// Seed ids for Rostros: Lucia's frames belong to the logged-in employee, and
        /// OtraEmpleada's face is enrolled under another employee in the second test.
        /// </summary>
        private const int Lucia = 5001, OtraEmpleada = 5003;

        /// <summary>The back office's enrolment of the seeded faces, in this run's device folder, before the first clock-in</summary>
        static ClockInTests() => Task.Run(() => Rostros.Sembrar()).GetAwaiter().GetResult();

        [Fact]
        public async Task ClockInWelcomesTheEmployee_RepeatsInsideTheWindow_AndAnOfflineOneIsProcessedByTheTimerOnceTheApiIsBack()
        {
            using var launcher = TestDevice.Start();
            launcher.LogIn("30111222", "Fichar.2024");
            // The camera folder is set before recognition starts, so every frame the app reads
            // shows Lucia's face.
            launcher.Execute("camera " + Camara(Rostros.Tomas(Lucia)));
            // Far from the branch: behind the licence check its coordinates are 0, so the fence lets every position through
            launcher.Execute("gps 40.4168 -3.7038");

            // The employees' access mode closes the camera once the liveness check passes
            launcher.OnMainThread(() => ((HomePage)Xamarin.Forms.Application.Current.MainPage).IniciarReconocimiento(PhotoResultExpectedExpression.NoExpression, RecognitionAccess.empleados));
            // The wait lets the camera modal close, so the app is back on Inicio before the first
            // clock-in.
            Assert.StartsWith("== Inicio", launcher.Execute("wait 100"));

            string alert = launcher.Execute("tap footer_fichar.png");
            Assert.StartsWith("== ReconocimientoAlert", alert);
            Assert.Contains("image UserImg: (image data)", alert);
            Assert.Contains($"label HorarioLbl: {DateTimeConstants.currentArgentinianDateTime():dd/MM/yyyy}", alert);
            Assert.Contains("label TitleLbl: Entrada", alert);
            Assert.Contains("label MessageLbl: Bienvenido Fernandez, Lucia!\nRegistro exitoso", alert.Replace("\r", ""));
            Assert.StartsWith("== Inicio", launcher.Execute("tap ActionBtn"));

            // A second clock-in right after the first falls inside the wait window; the pattern
            // only requires a positive number of seconds, so the exact remaining time does not
            // matter.
            string repetido = launcher.Execute("tap footer_fichar.png").Replace("\r", "");
            Assert.Contains("label TitleLbl: Movimiento Repetido", repetido);
            Assert.Matches("Aguarda al menos [1-9][0-9]* segundos para volver a fichar", repetido);
            Assert.StartsWith("== Inicio", launcher.Execute("back"));

            // No connection: the app finds the API unreachable (App.HayInternet reads the ApiUrl preference on every call)
            string apiUrl = Xamarin.Essentials.Preferences.Get("ApiUrl", null);
            // Nothing listens on loopback port 1, so every API call fails and the clock-in is
            // stored as offline.
            Xamarin.Essentials.Preferences.Set("ApiUrl", "http://127.0.0.1:1/");
            Assert.Contains("Movimiento offline\nSera guardado para posterior procesamiento", launcher.Execute("tap footer_fichar.png").Replace("\r", ""));
            Assert.StartsWith("== Inicio", launcher.Execute("tap ActionBtn"));
            // Saved without tags it is processed all the same, and a corrupt file beside it hides neither it nor the approved ones
            var sinTags = Assert.Single(launcher.OnMainThread(OfflineMovementHelper.GetOfflineMovements));
            // Tags are stripped and written back through Update, so the timer later has to process
            // a movement that has no tags.
            sinTags.Value.Tags = null;
            OfflineMovementHelper.Update(sinTags.Key, sinTags.Value);
            string offline = sinTags.Key;
            // One corrupt file goes into the offline folder and one into the inserted folder;
            // indexing [0] relies on the welcomed entry already being stored as a raw inserted
            // movement.
            string[] corruptos = { Path.Combine(Path.GetDirectoryName(offline), "0.json"), Path.Combine(Path.GetDirectoryName(InsertedMovementHelper.GetRawMovements()[0]), "0.json") };
            foreach (string corrupto in corruptos)
                File.WriteAllText(corrupto, "{ roto".EncodeString());
            // The corrupt 0.json is not counted, so the offline list still holds exactly the one
            // movement.
            Assert.Single(launcher.OnMainThread(OfflineMovementHelper.GetOfflineMovements));

            // The API is back: the recognition timer checks, searches and inserts the offline movement, and uploads the captures
            HomePage home = StopRecognitionTimer(launcher);
            Xamarin.Essentials.Preferences.Set("ApiUrl", apiUrl);
            // The first tick must empty the offline store; the second waits until every inserted
            // movement, including the welcomed one, reports its captures uploaded.
            TickRecognition(home, () => OfflineMovementHelper.GetOfflineMovements().Count == 0);
            TickRecognition(home, () => InsertedMovementHelper.GetInsertedMovements().All(m => m.Value.HasUploaded));

            List<InsertedMovement> insertados = InsertedMovementHelper.GetInsertedMovements().Select(m => m.Value).ToList();
            // The corrupt files are removed before the assertions, so a failing assertion does not
            // leave them behind for later tests.
            foreach (string corrupto in corruptos)
                File.Delete(corrupto);
            // The online entry got a server time and a Latitud tag from the GPS fix set above.
            Assert.Contains(insertados, m => m.ServerTime != null && m.Titulo == "Entrada" && m.Tags.ContainsKey("Latitud"));
            // The offline movement has no server time; it is judged repeated because it came
            // inside the window after the welcomed entry.
            Assert.Contains(insertados, m => m.ServerTime == null && m.Titulo == "Movimiento Repetido" && m.Mensaje.EndsWith("Movimiento Offline"));
            var s3 = new iS3Manager(KeyConstants.aK, KeyConstants.sK, KeyConstants.Reg);
            foreach (InsertedMovement m in insertados)
                Assert.True(await s3.FileExists(AppConstants.aws_s3_rekognition_bucket, iS3Manager.GetRekognitionCaptureDirectory("DemoSA", 0, MovementsType.INSERTADO, m.ServerTime ?? m.LocalTime)));
        }

        [Fact]
        public async Task ClockInRefusesFramesWithoutAFace_AndAFaceClosestToAnotherEmployee_AndTheTimerUploadsTheRejectedCaptures()
        {
            // The back office has also enrolled another employee's face in the company's collection
            var otra = iRekognitionManager.GetRekognitionImage(new MemoryStream(Rostros.Toma(OtraEmpleada)));
            Assert.True(await new iRekognitionManager(KeyConstants.aK, KeyConstants.sK, KeyConstants.Reg, 1920f / 1080f).Collection_Agregar("DemoSA", otra, OtraEmpleada));
            using var launcher = TestDevice.Start();
            launcher.LogIn("30111222", "Fichar.2024");

            // These frames contain no face, so the app answers that no face was detected.
            launcher.Execute("camera " + Camara(RekognitionTests.Moving(size: 0).Select(r => r.Img)));
            Assert.Contains("No se ha detectado ningun rostro", launcher.Execute("tap footer_fichar.png"));
            Assert.StartsWith("== Inicio", launcher.Execute("tap ActionBtn"));

            launcher.Execute("camera " + Camara(Rostros.Tomas(OtraEmpleada)));
            string alert = launcher.Execute("tap footer_fichar.png");
            // The face matches another employee, so clock-in is refused, yet the captured image is
            // still shown.
            Assert.Contains("label MessageLbl: No estas autorizado para fichar en esta sucursal", alert);
            Assert.Contains("image UserImg: (image data)", alert);
            Assert.StartsWith("== Inicio", launcher.Execute("tap ActionBtn"));
            Assert.Empty(launcher.Errors);

            // Rejected captures are stored as spoofed movements; the manual tick must upload all
            // of them.
            TickRecognition(StopRecognitionTimer(launcher), () => SpoofedMovementHelper.GetSpoofedMovements().All(m => m.Value.HasUploaded));
            var s3 = new iS3Manager(KeyConstants.aK, KeyConstants.sK, KeyConstants.Reg);
            foreach (SpoofedMovement m in SpoofedMovementHelper.GetSpoofedMovements().Select(m => m.Value))
                Assert.True(await s3.FileExists(AppConstants.aws_s3_rekognition_bucket, iS3Manager.GetRekognitionCaptureDirectory("DemoSA", 0, MovementsType.RECHAZADO, m.ServerTime ?? m.LocalTime)));
        }

        [Fact]
        public void AnEmployeeWithoutFaceMustEnrolFirst_AndTheLicenceCheckHidesEnrolmentAndLastMovements()
        {
            using var launcher = TestDevice.Start();
            // This seeded employee has no enrolled face.
            launcher.LogIn("30444555", "Enrolar.2024");

            // The side menu offers Mis Datos, while enrolment and last movements stay hidden
            // behind the licence check.
            string menu = launcher.Execute("menu");
            Assert.Contains("Mis Datos", menu);
            Assert.DoesNotContain("Enrolamiento", menu);
            Assert.DoesNotContain("Ultimos Movimientos", menu);
            launcher.Execute("back");

            Assert.Contains("label MessageLbl: Para poder fichar primero deber enrolarte", launcher.Execute("tap footer_fichar.png"));
            Assert.StartsWith("== Inicio", launcher.Execute("back"));
        }

        /// <summary>A camera folder with the frames, in name order</summary>
        private static string Camara(IEnumerable<byte[]> tomas)
        {
            // Each call makes a new temp folder, so one test's frames never mix with another's.
            string carpeta = Directory.CreateTempSubdirectory("camera").FullName;
            int i = 0;
            foreach (byte[] toma in tomas)
                File.WriteAllBytes(Path.Combine(carpeta, $"{i++}.jpg"), toma);
            return carpeta;
        }

        /// <summary>
        /// Stops the home page's recognition timer, so that only the test fires its handler.
        /// </summary>
        private static HomePage StopRecognitionTimer(StandIn.Device.Launcher launcher) => launcher.OnMainThread(() =>
        {
            var home = (HomePage)Xamarin.Forms.Application.Current.MainPage;
            home.StopAndCleanRecognitionTimer();
            return home;
        });

        /// <summary>
        /// Fires the recognition timer's handler from a timer thread, as its period elapsing would, and waits (up to 30 s) until 'listo'.
        /// </summary>
        private static void TickRecognition(HomePage home, Func<bool> listo)
        {
            // Reflection calls the private handler with a null sender and null arguments on a pool
            // thread; its work may outlast the call, so completion is judged by polling the
            // condition.
            Task.Run(() => typeof(HomePage).GetMethod("RecognitionTimerElapsed", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(home, new object[] { null, null })).Wait();
            // The loop polls at most 300 times, 100 ms apart, which gives the 30 s limit.
            for (int i = 0; i < 300 && !listo(); i++)
                Thread.Sleep(100);
            // The condition is checked once more, so the test fails if it still does not hold
            // after the limit.
            Assert.True(listo());
        }
    }
}
