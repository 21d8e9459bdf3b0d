/*
 * Drives the app through a text-command device launcher to check the profile page, the photo,
 * mail, password and signature changes, the schedule web view, the device page, the contact links,
 * the leave footer and the log clean-up. Each test starts its own launcher in a using block, sends
 * commands such as tap, type, select, pick and answer, and asserts on the screen text each command
 * returns. OpenPerfil bundles the login-and-open steps, and Submit bundles the type-then-tap
 * steps. WriteImage puts a picture in the device folder for the picker, and ReadS3Image reads an
 * uploaded object back through the S3 manager so its pixels can be checked. The clean-up test
 * reaches the app's private timer by reflection to run its handler at once.
 */
using Dll.Shared.norraRix.MobileApps.Constants;
using Dll.Shared.norraRix.MobileApps.Helpers;
using Dll.Shared.norraRix.MobileApps.iRekognition;
using norraRix.Personas;
using norraRix.Personas.Helpers;
using norraRix.Personas.Interfaces;
using SkiaSharp;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web;
using Xamarin.Forms;
using Xunit;

namespace norraRix.Tests
{
    /// <summary>
    /// Profile, schedule, device, contact and leave pages, and the clean-up timer. Profile changes use
    /// the seed's employees 30840001 (photo, mail, signature) and 30840003 (password), which no other
    /// test changes; 30840002 may not see the schedule.
    /// </summary>
    [Collection("Device")]
    public class PerfilTests
    {
        [Fact]
        public void MisDatosShowsTheCertificateMail_AndThePasswordMaskStopsAtTheLicenceCheck()
        {
            using var launcher = TestDevice.Start();
            launcher.LogIn("30111222", "Fichar.2024");
            launcher.Execute("menu");

            string perfil = launcher.Execute("select Mis Datos");

            // Each widget is rendered as its kind and name, then a colon and its text, then a
            // newline. The trailing \n in each expected string therefore makes the match exact
            // rather than a prefix.
            Assert.StartsWith("== Perfil: Mis Datos", perfil);
            Assert.Contains("label LblNombre: Fernandez, Lucia\n", perfil);
            Assert.Contains("label LblCUIL: 27-30111222-4\n", perfil);
            Assert.Contains("label LblDocumento: 30111222\n", perfil);
            Assert.Contains("label LblMail: lucia.fernandez@demosa.example\n", perfil);
            Assert.Contains("label LblClave\n", perfil); // Convert_Length refuses: no mask
            Assert.Contains("button BtnMiFirma: Registrar Firma", perfil);
        }

        [Fact]
        public void NewPhoto_CancelledCameraKeepsThePicker_AndAGalleryImageIsUploadedAndShown()
        {
            using var launcher = TestDevice.Start();
            OpenPerfil(launcher, "30840001", "Perfil.2024");
            // Opening the picker and going back first checks that the picker can be left and
            // reopened before the real attempt.
            launcher.Execute("tap ImgObtained");
            Assert.StartsWith("== Perfil", launcher.Execute("back"));
            launcher.Execute("tap ImgObtained");

            // 'pick none' makes the next file request return nothing, so tapping Camara shows the
            // no-file alert. Answering OK dismisses it while the picker stays open.
            launcher.Execute("pick none");
            Assert.Contains("No seleccionaste ningún archivo", launcher.Execute("tap Camara"));
            launcher.Execute("answer OK");
            // The gallery pick then receives the 64x64 teal PNG written by WriteImage, and tapping
            // Imagenes uploads it and returns to the profile.
            launcher.Execute("pick " + WriteImage(SKColors.Teal));
            string perfil = launcher.Execute("tap Imagenes");

            Assert.StartsWith("== Perfil: Mis Datos", perfil);
            Assert.Contains("image ImgObtained: (image data)", perfil);
            // The uploaded object is read back and checked at pixel (4, 4), well inside the
            // uniform 64x64 fill. PNG is lossless, so that pixel must still be exactly teal.
            Assert.Equal(SKColors.Teal, ReadS3Image(new NSData.Data(KeyConstants.internalProductsIdentifier).AWS_Bucket_iC(), "iCounter/0f8fad5b-d9cb-469f-a165-70867728950e/141/MiFoto.png").GetPixel(4, 4));
        }

        [Fact]
        public void MailChange_RefusesABadMailOrPassword_AndAGoodOneIsStoredAndShown()
        {
            using var launcher = TestDevice.Start();
            OpenPerfil(launcher, "30840001", "Perfil.2024");
            // Opening and leaving the mail page first checks that it can be reopened.
            launcher.Execute("tap ChgMail");
            Assert.StartsWith("== Perfil", launcher.Execute("back"));
            launcher.Execute("tap ChgMail");

            // Both fields are filled, with only the mail wrong: nothing follows the '@'. Submit
            // answers the alert itself.
            Assert.Contains("El mail es inválido", Submit(launcher, "MailEntry valeria@", "ClaveEntry Perfil.2024"));
            // Here the mail is valid and the password wrong. The typed mail stays in its entry for
            // the next submit.
            Assert.Contains("La constraseña es incorrecta", Submit(launcher, "MailEntry valeria.paz@nueva.example", "ClaveEntry Otra.2024$"));
            // Only the password is retyped; the mail entry still holds the valid address from the
            // attempt before.
            string perfil = Submit(launcher, "ClaveEntry Perfil.2024");

            // The new Perfil reads the mail from the server's certificate after the re-login.
            Assert.StartsWith("== Perfil", perfil);
            Assert.Contains("label LblMail: valeria.paz@nueva.example\n", perfil);
        }

        [Fact]
        public void PasswordChange_AppliesTheRulesAndTheOldPassword_ThenOnlyTheNewOneLogsIn()
        {
            using var launcher = TestDevice.Start();
            OpenPerfil(launcher, "30840003", "Clave.2024");
            launcher.Execute("tap ChgClave");
            Assert.StartsWith("== Perfil", launcher.Execute("back"));
            launcher.Execute("tap ChgClave");

            // "Abcdefg1" has no symbol: strength 4 of 5.
            Assert.Contains("La Clave no cumple los requerimientos mínimos", Submit(launcher, "oClaveEntry Clave.2024", "nClaveEntry Abcdefg1", "cClaveEntry Abcdefg1"));
            Assert.Contains("Las claves no coinciden", Submit(launcher, "nClaveEntry Nueva.2025$", "cClaveEntry Nueva.2025#"));
            // The confirm entry is reset to match the new password, so only the wrong old password
            // is left to be refused.
            Assert.Contains("La constraseña anterior es incorrecta", Submit(launcher, "oClaveEntry Otra.2024$", "cClaveEntry Nueva.2025$"));
            // Putting the correct old password back lets the change succeed and return to the
            // profile page.
            Assert.StartsWith("== Perfil", Submit(launcher, "oClaveEntry Clave.2024"));
            // The stored login user holds the new password right after the change; it is read on
            // the main thread.
            Assert.Equal("Nueva.2025$", launcher.OnMainThread(PreferencesHelper.GetLoginUser).Clave);

            // Logging out and in again shows the change reached the server: the old password is
            // refused and the new one opens the home page.
            launcher.Execute("menu");
            launcher.Execute("select Salir");
            launcher.Execute("answer Si");
            Assert.Contains("Alguno de los datos ingresados es incorrecto", launcher.LogIn("30840003", "Clave.2024"));
            launcher.Execute("answer OK");
            Assert.StartsWith("== Inicio: Hola Ines!", launcher.LogIn("30840003", "Nueva.2025$"));
        }

        [Fact]
        public void Signature_DrawnStrokesAreStoredAsPngWithTheirSettings_AndMisDatosShowsIt()
        {
            using var launcher = TestDevice.Start();
            OpenPerfil(launcher, "30840001", "Perfil.2024");
            // The button opens the signature page; going back and tapping again checks that the
            // page can be reopened.
            Assert.StartsWith("== CambiarFirma", launcher.Execute("tap BtnMiFirma"));
            Assert.StartsWith("== Perfil", launcher.Execute("back"));
            launcher.Execute("tap BtnMiFirma");

            // Two strokes are drawn on the pad: a horizontal line at y=40 from x=20 to 300, and a
            // vertical line at x=100 from y=10 to 200.
            launcher.Execute("draw PaintPad 20,40 300,40");
            launcher.Execute("draw PaintPad 100,10 100,200");
            // Saving uploads the drawing and returns to the profile page.
            string perfil = launcher.Execute("tap ChgButton");

            var datos = new NSData.Data(KeyConstants.internalProductsIdentifier);
            const string png = "Firmas/DEMOSA/141/FirmaEmpleado.png";
            Assert.Empty(launcher.Errors);
            // The image source is the bucket URL with the key, followed by a 14-digit query
            // string. It is matched by pattern because the test does not fix those digits.
            Assert.Matches("image ImgMiFirma: https://" + datos.AWS_Bucket_norraRix() + @"\.s3\.amazonaws\.com/" + png + @"\?\d{14}\n", perfil);
            // Once a signature exists, the register button is no longer shown.
            Assert.DoesNotContain("BtnMiFirma", perfil);
            // The saved PNG keeps transparency. (200, 40) lies on the horizontal stroke and must
            // be nearly opaque with a low red value, while (200, 150), far from both lines, must
            // be fully transparent.
            var bitmap = ReadS3Image(datos.AWS_Bucket_norraRix(), png);
            Assert.True(bitmap.GetPixel(200, 40).Alpha > 200 && bitmap.GetPixel(200, 40).Red < 50); // on a stroke
            Assert.Equal(0, bitmap.GetPixel(200, 150).Alpha); // off the strokes
            // The signature settings stored in preferences point their Logo at the same key.
            Assert.EndsWith(png, launcher.OnMainThread(PreferencesHelper.GetConfiguracionesFirmas).Logo);
        }

        [Fact]
        public void Schedule_ClearsCookiesAndOpensTheReportForTheUser_AndIsDeniedToOneNotAllowed()
        {
            using (var launcher = TestDevice.Start())
            {
                // The first launcher uses an employee allowed to see the schedule.
                launcher.LogIn("30840001", "Perfil.2024");
                string horario = launcher.Execute("tap Horarios");

                Assert.StartsWith("== Horario: Horarios", horario);
                // The cookie-clearing service must resolve, on the main thread, to the Android
                // implementation.
                Assert.IsType<norraRix.Personas.Droid.Interfaces.IClearCookiesImplementation>(launcher.OnMainThread(() => DependencyService.Get<IClearCookies>()));
                // The page's web view address carries User and Password query parameters. The
                // regex captures the base URL and both encoded values.
                var url = Regex.Match(horario, @"web Nav: (\S+)\?User=(\S+)&Password=(\S+)\n");
                Assert.Equal("https://personas.vendor.example/Operaciones/LoginHorarios", url.Groups[1].Value);
                // Each value is URL-decoded and passed through EncriptionHelper.XD, and must give
                // back the document and password used to log in.
                Assert.Equal("30840001", new EncriptionHelper().XD(HttpUtility.UrlDecode(url.Groups[2].Value)));
                Assert.Equal("Perfil.2024", new EncriptionHelper().XD(HttpUtility.UrlDecode(url.Groups[3].Value)));
            }

            // A second launcher, with the employee that may not see the schedule, gets the denied
            // page with no web view at all.
            using (var launcher = TestDevice.Start())
            {
                launcher.LogIn("30840002", "Horario.2024");
                string denegado = launcher.Execute("tap Horarios");

                Assert.StartsWith("== AccesoDenegado", denegado);
                Assert.Contains("image: funcionNoHabilitada.png", denegado);
                Assert.DoesNotContain("web Nav", denegado);
            }
        }

        [Fact]
        public void Device_ShowsItsRowsAndTheMapAtTheFix_AndRenewingTheSessionRefreshesItWithoutAFix()
        {
            using var launcher = TestDevice.Start();
            launcher.LogIn("30111222", "Fichar.2024");
            // A GPS fix is set before the page opens so that the location rows and the map show
            // it.
            launcher.Execute("gps -34.6040 -58.3820");
            launcher.Execute("menu");

            // Newlines are turned into '|' so that a label and its value can be matched as one
            // string.
            string dispositivo = launcher.Execute("select Dispositivo").Replace("\n", "|");

            Assert.Contains("label: Documento: |label: 30111222|", dispositivo);
            Assert.Contains("label: Licencias Habilitadas: |label: No|", dispositivo); // branch flags stop at the licence check
            Assert.Contains("label: Geolocalizacion Habilitada: |label: Si|", dispositivo);
            // The fix is shown without trailing zeros, so -34.6040 appears as -34.604.
            Assert.Contains("label: Acceso a geolocalizacion: |label: Habilitada|label: Ubicación: |label: -34.604, -58.382|", dispositivo);
            Assert.Contains("map: region -34.604,-58.382 250 m", dispositivo);

            // The stored user's update time is kept to prove that renewal rewrites it.
            DateTime before = launcher.OnMainThread(PreferencesHelper.GetLoginUser).Actualizada;
            // With GPS off before renewing, the refreshed page must show access disabled and no
            // map. Its text was not '|'-joined, hence the raw newlines below.
            launcher.Execute("gps off");
            launcher.Execute("tap Renovar sesion");
            string renovado = launcher.Execute("answer Si");

            Assert.True(launcher.OnMainThread(PreferencesHelper.GetLoginUser).Actualizada > before);
            Assert.Contains("label: Acceso a geolocalizacion: \nlabel: Deshabilitada\n", renovado);
            Assert.DoesNotContain("map:", renovado);
        }

        [Fact]
        public void Contact_OpensWebMailPhoneAndWhatsappThroughTheLauncher()
        {
            using var launcher = TestDevice.Start();
            launcher.LogIn("30111222", "Fichar.2024");
            launcher.Execute("menu");
            launcher.Execute("select Contacto");
            // The launcher logs each opened URI to the console. Console output is therefore
            // redirected into a writer while the four contacts are tapped.
            var console = Console.Out;
            var abierto = new StringWriter();
            Console.SetOut(abierto);
            try
            {
                foreach (var contacto in new[] { "www.contact-site.example", "soporte@contact-site.example", "(54 11) 0000-0001", "(54 11) 0000-0002" })
                    launcher.Execute("tap " + contacto);
            }
            finally
            {
                // Restoring in finally puts the real console back even if a tap throws.
                Console.SetOut(console);
            }

            Assert.Collection(abierto.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')).Where(l => l.StartsWith("[Launcher]")),
                l => Assert.Equal("[Launcher] abrir https://www.contact-site.example", l),
                l => Assert.Equal("[Launcher] abrir mailto:soporte@contact-site.example", l),
                l => Assert.Equal("[Launcher] abrir tel:+541100000001", l),
                l => Assert.StartsWith("[Launcher] abrir https://wa.me/541100000002?text=", l));
        }

        [Fact]
        public void Leave_FooterShowsComingSoonBecauseTheBranchFlagStopsAtTheLicenceCheck()
        {
            using var launcher = TestDevice.Start();
            launcher.LogIn("30111222", "Fichar.2024");

            // The Licencias entry is tapped straight from the home page, without opening the menu.
            string licencias = launcher.Execute("tap Licencias");

            Assert.StartsWith("== Proximamente", licencias);
            Assert.Contains("image: iProx.png", licencias);
        }

        [Fact]
        public void CleanupTimer_RemovesLogsAndStoredMovementsOlderThanThreeDays_AndKeepsOfflineOnes()
        {
            using var launcher = TestDevice.Start();
            // SpecialFolder.ToString() gives the enum name, so the folder is
            // DeviceFolder/LocalApplicationData.
            string carpeta = Path.Combine(KeyConstants.DeviceFolder, Environment.SpecialFolder.LocalApplicationData.ToString());
            // Archivo writes a small JSON file at a relative path, creating its folders, and sets
            // its write time back by the given number of days. It returns the full path.
            string Archivo(string ruta, int dias)
            {
                string archivo = Path.Combine(carpeta, ruta);
                Directory.CreateDirectory(Path.GetDirectoryName(archivo));
                File.WriteAllText(archivo, "{}");
                File.SetLastWriteTimeUtc(archivo, DateTime.UtcNow.AddDays(-dias));
                return archivo;
            }
            // Ten-day-old files under LDE, INSERTED_MOVS and SPOOFED_MOVS must be removed.
            // One-day-old files in the same folders, and a ten-day-old file under OFFLINE_MOVS,
            // must stay.
            var viejos = new[] { Archivo("LDE/20240101/LDE_2024010110.mlde", 10), Archivo("INSERTED_MOVS/20240101100000.json", 10), Archivo("SPOOFED_MOVS/20240101100000.json", 10) };
            var recientes = new[] { Archivo("LDE/20240110/LDE_2024011010.mlde", 1), Archivo("INSERTED_MOVS/20240110100000.json", 1), Archivo("SPOOFED_MOVS/20240110100000.json", 1), Archivo("OFFLINE_MOVS/20240101100000.json", 10) };

            // The app's private cleanTimer field is read from the current Application on the main
            // thread.
            var timer = launcher.OnMainThread(() => typeof(App).GetField("cleanTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Application.Current));
            // Its CleanLogTimerElapsed handler is invoked by reflection on the test thread, with
            // null sender and arguments, so the test does not wait for the timer period.
            typeof(CleanupHelper.CleanupTimer).GetMethod("CleanLogTimerElapsed").Invoke(timer, new object[] { null, null });

            Assert.All(viejos, f => Assert.False(File.Exists(f), f));
            Assert.All(recientes, f => Assert.True(File.Exists(f), f));
        }

        /// <summary>
        /// Logs in and opens "Mis Datos" from the side menu.
        /// </summary>
        private static void OpenPerfil(StandIn.Device.Launcher launcher, string documento, string clave)
        {
            launcher.LogIn(documento, clave);
            launcher.Execute("menu");
            // Asserting here stops a test early if login did not lead to the profile page.
            Assert.StartsWith("== Perfil", launcher.Execute("select Mis Datos"));
        }

        /// <summary>
        /// Types each "ENTRY TEXT" and taps ChgButton; returns that screen and answers an alert it shows.
        /// </summary>
        private static string Submit(StandIn.Device.Launcher launcher, params string[] entradas)
        {
            foreach (var entrada in entradas)
                launcher.Execute("type " + entrada);
            string screen = launcher.Execute("tap ChgButton");
            // When the tap raises an alert, answering OK clears it for the next step, while the
            // returned text still contains the alert.
            if (screen.Contains("-- alert:"))
                launcher.Execute("answer OK");
            return screen;
        }

        /// <summary>
        /// Writes a 64x64 PNG filled with one colour to galeria.png in the device folder and
        /// returns its path for the pick command. Each call overwrites the same file.
        /// </summary>
        private static string WriteImage(SKColor color)
        {
            string path = Path.Combine(KeyConstants.DeviceFolder, "galeria.png");
            using var bitmap = new SKBitmap(64, 64);
            bitmap.Erase(color);
            // PNG is lossless, so the quality argument does not change the pixels.
            using var data = SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Png, 100);
            Directory.CreateDirectory(KeyConstants.DeviceFolder);
            File.WriteAllBytes(path, data.ToArray());
            return path;
        }

        /// <summary>
        /// Reads an object with the key constants and region, blocking on the async read, and
        /// decodes it into a bitmap.
        /// </summary>
        private static SKBitmap ReadS3Image(string bucket, string key)
        {
            var s3 = new iS3Manager(KeyConstants.aK, KeyConstants.sK, KeyConstants.Reg);
            // The stream is taken as a MemoryStream for its bytes, and a failed decode throws
            // FileNotFoundException naming the key.
            return SKBitmap.Decode(((MemoryStream)s3.ReadStream(bucket, key).GetAwaiter().GetResult()).ToArray()) ?? throw new FileNotFoundException(key);
        }
    }
}
