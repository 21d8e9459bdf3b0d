using Dll.Shared.norraRix.MobileApps.Constants;
using Dll.Shared.norraRix.MobileApps.iRekognition;
using norraRix.Personas.Helpers;
using norraRix.Personas.Models;
using PMgr;
using StandIn.Device;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace norraRix.Tests
{
    /// <summary>
    /// The hidden support screen (Configuracion): opened with the support code from the login page or Dispositivo,
    /// and its actions.
    /// </summary>
    [Collection("Device")]
    public class ConfiguracionTests
    {
        [Fact]
        public void LoginLogoAsksTheSupportCode_AWrongOneIsRefused_TheCurrentOneOpensTheModal_AndCerrarClosesIt()
        {
            using var launcher = TestDevice.Start();

            // A code computed for five minutes ago must be refused, while the current code opens
            // the modal.
            string stale = Generator.GTP4A(KeyConstants.internalProductsIdentifierV2, DateTimeConstants.currentArgentinianDateTime().AddMinutes(-5));
            Assert.Contains("Clave de soporte invalida", OpenSupport(launcher, "wIcn", stale));
            Assert.StartsWith("== MainPage", launcher.Execute("answer OK"));

            string modal = OpenSupport(launcher, "wIcn");
            Assert.StartsWith("== Configuracion: Configuracion (modal)", modal);
            Assert.Contains("button BtnClose: Cerrar", modal);
            // Opened before login, the modal lacks the renewal button and the session rows that
            // the page reached from Dispositivo shows.
            Assert.DoesNotContain("BtnRenew", modal);
            Assert.DoesNotContain("label: Sesion", modal);

            Assert.StartsWith("== MainPage", launcher.Execute("tap Cerrar"));
            // After closing, the login page still responds to its own links.
            Assert.StartsWith("== RecuperarClave", launcher.Execute("tap Olvidaste tu clave?"));
        }

        [Fact]
        public void DispositivoLogoOpensTheDiagnostics_WithTheDeviceOnTheMap_AndNoFenceWhileTheLicenceIsRefused()
        {
            using var launcher = LoggedInSupport("-34.6040 -58.3820");
            string page = launcher.Screen;

            Assert.StartsWith("== Configuracion: Configuracion ==", page);
            foreach (string row in new[] { "label: Conexion", "label: Dispositivo", "label: Sesion", "label: DemoSA", "label: Fernandez, Lucia", "label: Casa Central", "label: Todas", "label: Habilitada" })
                Assert.Contains(row, page);
            // The region is centred on the GPS fix with a 250 m radius and a single pin; the
            // screen prints the coordinates shortened, so -34.6040 appears as -34.604.
            Assert.Contains("map: region -34.604,-58.382 250 m; pins: Su Ubicación Actual (-34.604, -58.382)", page);
            Assert.DoesNotContain("BtnClose", page);
            launcher.Execute("gps off");
        }

        [Fact]
        public void VerificarPermisosAsksEachPermission_AndStaysOnThePage()
        {
            using var launcher = TestDevice.Start();
            OpenSupport(launcher, "wIcn");

            string page = launcher.Execute("tap Verificar permisos");

            Assert.StartsWith("== Configuracion", page);
            // No alert may be left open after the permission checks.
            Assert.DoesNotContain("-- alert", page);
            Assert.Empty(launcher.Errors);
        }

        [Fact]
        public void RenovarSesionValidatesTheStoredUserAgain_AndReloadsThePage()
        {
            using var launcher = LoggedInSupport();
            // The stored user's Actualizada stamp is read before the renewal so it can be compared
            // afterwards.
            DateTime before = launcher.OnMainThread(PreferencesHelper.GetLoginUser).Actualizada;

            launcher.Execute("tap Renovar sesion");
            string page = launcher.Execute("answer Si");

            Assert.StartsWith("== Configuracion: Configuracion ==", page);
            // Renewal must store a strictly later stamp.
            Assert.True(launcher.OnMainThread(PreferencesHelper.GetLoginUser).Actualizada > before);
        }

        [Fact]
        public void CambiarApiUrlRefusesAMalformedUrl_AndStoresAWellFormedOne()
        {
            using var launcher = TestDevice.Start();
            OpenSupport(launcher, "wIcn");
            string previous = launcher.OnMainThread(PreferencesHelper.GetApiUrl);

            launcher.Execute("tap Cambiar Api Url");
            // "api local" is not a URL, so it is refused and the stored value must stay the same.
            Assert.Contains("No ha proveido una url valida", launcher.Execute("answer api local"));
            launcher.Execute("answer OK");
            Assert.Equal(previous, launcher.OnMainThread(PreferencesHelper.GetApiUrl));

            launcher.Execute("tap Cambiar Api Url");
            launcher.Execute("answer http://127.0.0.1:5999/");
            // The new URL is stored only after the confirmation is answered with Si.
            Assert.Contains("Proceso finalizado correctamente", launcher.Execute("answer Si"));
            Assert.Equal("http://127.0.0.1:5999/", launcher.OnMainThread(PreferencesHelper.GetApiUrl));
        }

        [Fact]
        public async Task SubirLogsPutsTheLogsInTheSupportFolder_AndLimpiarLogsEmptiesTheLogFolder()
        {
            using var launcher = TestDevice.Start();
            // The GUID makes the marker unique, so finding it in the remote file proves this run's
            // log was uploaded.
            string marca = "Prueba de soporte " + Guid.NewGuid();
            // OnMainThread takes a function, so the lambda returns a dummy 0.
            launcher.OnMainThread(() => { LogHelper.WriteLog(marca); return 0; });
            string logs = Path.Combine(KeyConstants.DeviceFolder, nameof(Environment.SpecialFolder.LocalApplicationData), LogHelper.logDir);
            // The newest log file by write time is the one that just received the marker.
            var log = new DirectoryInfo(logs).GetFiles("*." + LogHelper.logExtension, SearchOption.AllDirectories).OrderBy(f => f.LastWriteTimeUtc).Last();
            OpenSupport(launcher, "wIcn");

            launcher.Execute("tap Subir logs");
            launcher.Execute("answer Si");
            // The remote key is built from SYSTEM, 0, the log's folder name and its file name,
            // matching where Subir logs is expected to put it.
            string key = iS3Manager.GetLogDirectory("SYSTEM", 0, log.Directory.Name, log.Name);
            string remote = await new iS3Manager(KeyConstants.aK, KeyConstants.sK, KeyConstants.Reg).ReadFile("irekognition-db", key);
            Assert.Contains(marca, remote);

            launcher.Execute("tap Limpiar logs");
            launcher.Execute("answer Si");
            Assert.Empty(Directory.GetFiles(logs, "*." + LogHelper.logExtension, SearchOption.AllDirectories));
        }

        [Fact]
        public void EachLimpiarButtonEmptiesItsMovementStore_OnlyAfterYes_AndEliminarRostroIsNotShown()
        {
            using var launcher = LoggedInSupport();
            Assert.DoesNotContain("Eliminar Rostro", launcher.Screen);
            Assert.True(launcher.OnMainThread(() =>
            {
                User user = PreferencesHelper.GetLoginUser();
                // The non-short-circuit & runs all three Saves even if one fails, and the
                // assertion still requires all three to succeed.
                return InsertedMovementHelper.Save(new InsertedMovement(null, null, null, default, user, null, null, DateTime.Now, "", ""))
                    & OfflineMovementHelper.Save(new OfflineMovement(default, default, user, null, null, null, DateTime.Now))
                    & SpoofedMovementHelper.Save(new SpoofedMovement(default, "", user, null, null, null, DateTime.Now));
            }));

            launcher.Execute("tap Limpiar Insertados");
            // Answering No keeps the stored movement, which the single-item check confirms.
            launcher.Execute("answer No");
            Assert.Single(launcher.OnMainThread(() => InsertedMovementHelper.GetRawMovements()));
            // The Corruptos button empties the spoofed-movement store, as the last assertion
            // shows.
            foreach (string store in new[] { "Insertados", "Offlines", "Corruptos" })
            {
                launcher.Execute("tap Limpiar " + store);
                launcher.Execute("answer Si");
            }

            Assert.Empty(launcher.OnMainThread(() => InsertedMovementHelper.GetRawMovements()));
            Assert.Empty(launcher.OnMainThread(() => OfflineMovementHelper.GetRawMovements()));
            Assert.Empty(launcher.OnMainThread(() => SpoofedMovementHelper.GetRawMovements()));
        }

        /// <summary>
        /// Double-taps the logo five times and answers the support prompt with the code (by default the current one,
        /// computed right before answering); returns the screen.
        /// </summary>
        private static string OpenSupport(Launcher launcher, string logo, string code = null)
        {
            for (int i = 0; i < 5; i++)
                launcher.Execute("tap " + logo);
            // Waits out the last two seconds of each UTC minute, so the code computed next is
            // answered within the same minute; a code passed in, like the stale one, skips this
            // wait.
            while (code == null && DateTime.UtcNow.Second >= 58)
                Thread.Sleep(250);
            return launcher.Execute("answer " + (code ?? Generator.GTP4A(KeyConstants.internalProductsIdentifierV2, DateTimeConstants.currentArgentinianDateTime())));
        }

        /// <summary>
        /// Logs Lucia in (with a GPS fix when given) and opens Configuracion from the Dispositivo page.
        /// </summary>
        private static Launcher LoggedInSupport(string gps = null)
        {
            var launcher = TestDevice.Start();
            launcher.LogIn("30111222", "Fichar.2024");
            if (gps != null)
                launcher.Execute("gps " + gps);
            launcher.Execute("menu");
            launcher.Execute("select Dispositivo");
            // On Dispositivo the logo is named wIcn.png, whereas on the login page it is wIcn.
            OpenSupport(launcher, "wIcn.png");
            return launcher;
        }
    }
}
