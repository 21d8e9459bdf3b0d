/*
 * Checks login, restart with a stored session, refused logins, the forced first password change,
 * password recovery, logout and the periodic session refresh through the device launcher. Tests
 * send commands and read either the returned screen text or the stored login user, which
 * PreferencesHelper gives back on the main thread. TickSessionKeeper runs HomePage's private timer
 * handler by reflection, so the refresh can be tested without waiting for its period.
 */
using norraRix.Personas.Helpers;
using norraRix.Personas.Views;
using System;
using System.Reflection;
using Xunit;

namespace norraRix.Tests
{
    [Collection("Device")]
    public class SessionTests
    {
        [Fact]
        public void LogInShowsHomeWithTheSideMenu_AndAStartWithTheStoredSessionLogsInAgain()
        {
            using (var launcher = TestDevice.Start())
            {
                string home = launcher.LogIn("30111222", "Fichar.2024");
                Assert.StartsWith("== Inicio: Hola Lucia!", home);
                Assert.Contains("label: Documentos", home);
                string menu = launcher.Execute("menu");
                // The side menu numbers its first entries; the enrolment entry must be absent for
                // this user.
                Assert.Contains("1. DemoSA", menu);
                Assert.Contains("2. F. Lucia", menu);
                Assert.Contains("Mis Datos", menu);
                Assert.Contains("Salir", menu);
                Assert.DoesNotContain("Enrolamiento", menu);
                Assert.Empty(launcher.Errors);
            }

            // With fresh: false the stored data from the previous launcher is kept, so the app
            // opens straight on the home page.
            using (var restarted = TestDevice.Start(fresh: false))
            {
                Assert.StartsWith("== Inicio: Hola Lucia!", restarted.Screen);
            }

            // Without a connection the stored session stays
            string puerto = Environment.GetEnvironmentVariable("NORRARIX_API_PORT");
            // Port 1 makes the API unreachable. The old value is put back in finally, even when it
            // was unset, so later starts use the real port.
            Environment.SetEnvironmentVariable("NORRARIX_API_PORT", "1");
            try
            {
                using var offline = TestDevice.Start(fresh: false);
                Assert.StartsWith("== Inicio: Hola Lucia!", offline.Screen);
                Assert.NotNull(offline.OnMainThread(PreferencesHelper.GetLoginUser));
            }
            finally
            {
                Environment.SetEnvironmentVariable("NORRARIX_API_PORT", puerto);
            }
        }

        /// <summary>
        /// The cases are a wrong password for a known document, an unknown document, and a blocked
        /// user. The first two texts differ only in their final dots, and each must match exactly.
        /// </summary>
        [Theory]
        [InlineData("30111222", "Otra.2024$", "Alguno de los datos ingresados es incorrecto\nIntente nuevamente..\n")]
        [InlineData("39999999", "Otra.2024$", "Alguno de los datos ingresados es incorrecto\nIntente nuevamente.\n")]
        [InlineData("30333444", "Bloqueo.2024", "Usuario Bloqueado\n")]
        public void RefusedLogInShowsTheReasonAndEmptiesTheForm(string documento, string clave, string mensaje)
        {
            using var launcher = TestDevice.Start();

            string alert = launcher.LogIn(documento, clave);

            // Carriage returns are stripped so that the multi-line alert compares the same
            // whatever line ending is used.
            Assert.Contains("-- alert: Ups! --\n" + mensaje, alert.Replace("\r", ""));
            // After OK, the document entry is empty again.
            Assert.Contains("entry DocumentoEntry: \"\"", launcher.Execute("answer OK"));
        }

        [Fact]
        public void InitialPasswordMustBeChangedToAStrongOne_ThenTheNewOneLogsIn()
        {
            using var launcher = TestDevice.Start();
            Assert.StartsWith("== SolicitaCambioClaveInicial", launcher.LogIn("30222333", "Inicial.2024"));
            // Going back returns to login without changing the password, so the same login shows
            // the change page again.
            Assert.StartsWith("== MainPage", launcher.Execute("back"));
            Assert.StartsWith("== SolicitaCambioClaveInicial", launcher.LogIn("30222333", "Inicial.2024"));

            launcher.Execute("type oClaveEntry Inicial.2024");
            // 'debil' fails the strength rules; the old password typed above stays for the second
            // try.
            launcher.Execute("type nClaveEntry debil");
            launcher.Execute("type cClaveEntry debil");
            Assert.Contains("La Clave no cumple los requerimientos mínimos", launcher.Execute("tap ChgButton"));
            launcher.Execute("answer OK");

            launcher.Execute("type nClaveEntry Nueva.2024$");
            launcher.Execute("type cClaveEntry Nueva.2024$");
            Assert.Contains("La clave ha sido cambiada correctamente.", launcher.Execute("tap ChgButton"));
            launcher.Execute("answer OK");

            Assert.StartsWith("== Inicio", launcher.LogIn("30222333", "Nueva.2024$"));
        }

        [Fact]
        public void PasswordRecoveryChecksTheMail_StopsAtTheLicensedDocumentCheck_AndClosingFreesTheNextModal()
        {
            using var launcher = TestDevice.Start();
            launcher.Execute("tap Olvidaste tu clave?");
            launcher.Execute("type DocumentoEntry 30111222");

            // A mail with nothing after '@' is refused first.
            launcher.Execute("type EmailEntry lucia@");
            Assert.Contains("El mail es inválido", launcher.Execute("tap ChgButton"));
            launcher.Execute("answer OK");
            // With a valid mail, the document check is reached and refuses.
            launcher.Execute("type EmailEntry lucia@demosa.com.ar");
            Assert.Contains("El documento es incorrecto", launcher.Execute("tap ChgButton"));
            launcher.Execute("answer OK");

            // Recovery must open again after going back, which shows the first modal was closed.
            Assert.StartsWith("== MainPage", launcher.Execute("back"));
            Assert.StartsWith("== RecuperarClave", launcher.Execute("tap Olvidaste tu clave?"));
        }

        [Fact]
        public void LogOutAsksForConfirmation_AndYesGoesBackToAnEmptyLogin()
        {
            using var launcher = TestDevice.Start();
            launcher.LogIn("30111222", "Fichar.2024");
            launcher.Execute("menu");

            launcher.Execute("select Salir");
            // Answering No keeps the session on the home page.
            Assert.StartsWith("== Inicio", launcher.Execute("answer No"));
            launcher.Execute("menu");
            launcher.Execute("select Salir");
            string login = launcher.Execute("answer Si");

            Assert.StartsWith("== MainPage", login);
            Assert.Contains("entry DocumentoEntry: \"\"", login);
            // Answering Yes also removes the stored login user.
            Assert.Null(launcher.OnMainThread(PreferencesHelper.GetLoginUser));
        }

        [Fact]
        public void SessionKeeperRefreshesTheStoredUser_AndLogsOutOnceThePasswordIsNoLongerAccepted()
        {
            using var launcher = TestDevice.Start();
            launcher.LogIn("30111222", "Fichar.2024");
            DateTime before = launcher.OnMainThread(PreferencesHelper.GetLoginUser).Actualizada;

            // A tick while the stored password is still accepted must update the stored time and
            // stay on home.
            TickSessionKeeper(launcher);
            Assert.True(launcher.OnMainThread(PreferencesHelper.GetLoginUser).Actualizada > before);
            Assert.StartsWith("== Inicio", launcher.Screen);

            // The stored password is changed on the main thread to one the server will not accept.
            // OnMainThread takes a function, so the lambda returns the user.
            launcher.OnMainThread(() =>
            {
                var user = PreferencesHelper.GetLoginUser();
                user.Clave = "Cambiada.2024$";
                PreferencesHelper.SetLoginUser(user);
                return user;
            });
            // The next tick fails to refresh the session, and the app is back on the login page.
            TickSessionKeeper(launcher);
            Assert.StartsWith("== MainPage", launcher.Screen);
        }

        /// <summary>
        /// Fires the session keeper's timer handler from a timer thread, as its period elapsing would, and waits for the app to settle.
        /// </summary>
        private static void TickSessionKeeper(StandIn.Device.Launcher launcher)
        {
            // The current main page must be a HomePage after login, or the cast throws.
            var home = launcher.OnMainThread(() => (HomePage)Xamarin.Forms.Application.Current.MainPage);
            typeof(HomePage).GetMethod("SessionKeeperTimerElapsed", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(home, new object[] { null, null });
            // The 500 ms wait lets the work the handler started finish before the screen is read.
            launcher.Execute("wait 500");
        }
    }
}
