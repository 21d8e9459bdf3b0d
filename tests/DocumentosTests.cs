/*
 * Drives the home carousel, messages, documents, signing and the upload of a requested document
 * through the launcher's commands. Server state is checked afterwards with HomePage's own loaders,
 * GetMensajes and GetDocumentos, or read directly from S3. Home, Carousel and Documento reach into
 * the running app on the main thread to read those results.
 */
using Dll.Shared.norraRix.MobileApps.Constants;
using Dll.Shared.norraRix.MobileApps.iRekognition;
using norraRix.Personas.Helpers;
using norraRix.Personas.Views;
using SkiaSharp;
using StandIn.Device;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xunit;
using Carrusel = CarouselView.FormsPlugin.Abstractions.CarouselViewControl;

namespace norraRix.Tests
{
    /// <summary>
    /// News, messages, documents and signing, and requested-document upload. A test changes only seed data that no other
    /// test depends on, so they pass in any order: 30111222's message 1001, its unread "Reglamento" and its document to
    /// upload; 30444555's document and message.
    /// </summary>
    [Collection("Device")]
    public class DocumentosTests
    {
        [Fact]
        public void HomeShowsItsImageThenTheCompanyNewsFromS3_APullReloadsThem_AndTheirBytesStopAtTheLicenceCheck()
        {
            using var launcher = TestDevice.Start();
            // The launcher waits for the app to settle, so the news the page loads after its delay are in.
            Assert.Contains("image: iHome", launcher.LogIn("30111222", "Fichar.2024"));
            // The carousel's items source is kept so that a refresh can be shown to replace it.
            var loaded = launcher.OnMainThread(() => Carousel().ItemsSource);

            launcher.Execute("refresh");
            var reloaded = launcher.OnMainThread(() => Carousel().ItemsSource);

            // The three items are the home image followed by the two company news.
            Assert.Equal(3, loaded.Cast<object>().Count());
            // A pull-to-refresh assigns a new source instead of reusing the old one.
            Assert.NotSame(loaded, reloaded);
            var items = reloaded.Cast<ImageSource>().ToList();
            Assert.Equal("iHome", ((FileImageSource)items[0]).File);
            var news = items.Skip(1).Cast<StreamImageSource>().ToList();
            Assert.Equal(2, news.Count);
            // The news item's stream cannot be opened and throws ArgumentNullException, so its
            // bytes are never fetched.
            Assert.Throws<ArgumentNullException>(() => news[0].Stream(CancellationToken.None).GetAwaiter().GetResult());
            string logs = Path.Combine(KeyConstants.DeviceFolder, nameof(Environment.SpecialFolder.LocalApplicationData), LogHelper.logDir);
            // No log file may hold the S3 error about a missing bucket name, showing that no read
            // was attempted with an empty bucket.
            Assert.DoesNotContain(Directory.GetFiles(logs, "*." + LogHelper.logExtension, SearchOption.AllDirectories), log => File.ReadAllText(log).Contains("ReadStream: BucketName is a required property"));
        }

        [Fact]
        public async Task MessagesFilterUnread_AndOpeningAnUnreadOneMarksItReadAndShowsItsPdf()
        {
            using var launcher = TestDevice.Start();
            launcher.LogIn("30111222", "Fichar.2024");
            // The messages list opens on unread messages, so the already read Bienvenida is absent
            // until Todas is tapped.
            string pendientes = launcher.Execute("tap Mensajes");
            Assert.Contains("1. Vacaciones 2024", pendientes);
            Assert.DoesNotContain("Bienvenida", pendientes);
            Assert.Contains("2. Bienvenida", launcher.Execute("tap Todas"));

            string alert = launcher.Execute("select Vacaciones 2024");

            Assert.StartsWith("== MensajeAlert", alert);
            Assert.Contains("Se adjunta el cronograma de vacaciones.", alert);
            Assert.Contains("/Notificaciones/1001.pdf", alert);
            launcher.Execute("back");
            // Reloading the messages from the server must show 1001 as read.
            Assert.True((await launcher.OnMainThread(() => Home().GetMensajes(true))).Single(m => m.Id == 1001).Leido);
            Assert.Contains("No tenés pendientes", launcher.Execute("tap Pendientes"));
        }

        [Fact]
        public void MessagesIconIsRedWhileAMessageIsUnread_AndPlainOnceAllAreRead()
        {
            using var launcher = TestDevice.Start();
            // The red icon variant is shown while the user has an unread message.
            Assert.Contains("toolbar: Mensajes (Images/icn_mensajes_r.png)", launcher.LogIn("30444555", "Enrolar.2024"));

            launcher.Execute("tap Mensajes");
            launcher.Execute("select Registro de rostro");

            // Once that message has been read, the plain icon comes back.
            Assert.Contains("toolbar: Mensajes (Images/icn_mensajes.png)", launcher.Execute("back"));
        }

        [Fact]
        public async Task DocumentsFilterPending_AndOpeningAnUnreadOneMarksItReadAndShowsItsPdf()
        {
            using var launcher = TestDevice.Start();
            launcher.LogIn("30111222", "Fichar.2024");
            string pendientes = launcher.Execute("tap Documentos");
            Assert.Contains("Recibo de haberes 12/2023", pendientes);
            Assert.DoesNotContain("Reglamento interno 2024", pendientes);
            Assert.Contains("Reglamento interno 2024", launcher.Execute("tap Todos"));
            Assert.Null((await Documento(launcher, "Reglamento interno 2024")).DTLeido);

            string alert = launcher.Execute("select Reglamento interno 2024");

            Assert.StartsWith("== DocumentoAlert", alert);
            Assert.Contains("/vDocs/", alert);
            Assert.DoesNotContain("Firmar", alert);
            Assert.StartsWith("== Documentos", launcher.Execute("back"));
            // Opening the document sets its read date on the server.
            Assert.NotNull((await Documento(launcher, "Reglamento interno 2024")).DTLeido);
        }

        [Fact]
        public async Task APendingDocumentDoesNotOpenWhileAnOlderOneAwaitsSignature()
        {
            using var launcher = TestDevice.Start();
            launcher.LogIn("30111222", "Fichar.2024");
            launcher.Execute("tap Documentos");

            // This receipt cannot open while the older 12/2023 receipt still awaits signature.
            string blocked = launcher.Execute("select Recibo de haberes 01/2024");

            Assert.Contains("Tenes documentos anteriores sin firmar, por favor firmalos para visualizar este.", blocked);
            Assert.StartsWith("== Documentos", launcher.Execute("answer OK"));
            // Because the open was blocked, the document must not be marked read.
            Assert.Null((await Documento(launcher, "Recibo de haberes 01/2024")).DTLeido);

            // Two pending documents created together do not block each other
            launcher.Execute("menu");
            // Logging out through Salir lets the test sign in as a second employee.
            launcher.Execute("select Salir");
            launcher.Execute("answer Si");
            launcher.LogIn("30840002", "Horario.2024");
            launcher.Execute("tap Documentos");
            // Both of this employee's pending documents were created together, so neither blocks
            // the other.
            Assert.StartsWith("== DocumentoAlert", launcher.Execute("select Anexo recibo 02/2024"));
        }

        [Fact]
        public async Task SigningAsksToConfirmTheDefaultConformity_AndRefusesADisagreementWithoutADetailedObservation()
        {
            using var launcher = TestDevice.Start();
            launcher.LogIn("30111222", "Fichar.2024");
            launcher.Execute("tap Documentos");
            Assert.Contains("button SgnBtn: Firmar", launcher.Execute("select Recibo de haberes 12/2023"));

            Assert.Contains("Desea firmar el documento en conformidad?", launcher.Execute("tap Firmar"));
            // Declining the conformity prompt leaves the document unsigned.
            launcher.Execute("answer No");
            launcher.Execute("tap Firmo en disconformidad");
            launcher.Execute("type ObservacionEntry corto");
            // An observation this short is refused before any signing happens.
            Assert.Contains("Debe ingresar una observacion más detallada", launcher.Execute("tap Firmar"));

            Assert.StartsWith("== DocumentoAlert", launcher.Execute("answer OK"));
            // The state still reads 2 after the refused attempt.
            Assert.Equal(2, (await Documento(launcher, "Recibo de haberes 12/2023")).CDEstado);
        }

        [Fact]
        public void SigningInDisagreementStoresTheSignature_AndTheListShowsItSigned()
        {
            using var launcher = TestDevice.Start();
            launcher.LogIn("30444555", "Enrolar.2024");
            launcher.Execute("tap Documentos");
            launcher.Execute("select Recibo de haberes 01/2024");
            launcher.Execute("tap Firmo en disconformidad");
            launcher.Execute("type ObservacionEntry No coincide el importe");
            Assert.Contains("Desea firmar el documento en disconformidad?", launcher.Execute("tap Firmar"));

            // Confirming with Si stores the signature in disagreement along with its observation.
            Assert.Contains("Documento firmado correctamente", launcher.Execute("answer Si"));

            launcher.Execute("answer OK");
            Assert.Contains("No tenés pendientes", launcher.Execute("tap Pendientes"));
            launcher.Execute("tap Todos");
            string firmado = launcher.Execute("select Recibo de haberes 01/2024");
            Assert.Contains("Firmado no conforme: No coincide el importe", firmado);
            Assert.Contains("/vDocs/", firmado);
            Assert.DoesNotContain("Firmar", firmado);
        }

        [Fact]
        public async Task ARequestedDocumentPhotoIsUploadedAsPdfUnderTheKeyDocumentsAreReadFrom_AndLeavesTheList()
        {
            // A unique temp name keeps runs from reusing one another's photo.
            string foto = Path.Combine(Path.GetTempPath(), "norrarix-foto-" + Guid.NewGuid().ToString("N") + ".png");
            // The photo is a 60 by 40 pixel PNG filled with a single colour.
            using (var bitmap = new SKBitmap(60, 40))
            {
                bitmap.Erase(SKColors.SteelBlue);
                using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
                File.WriteAllBytes(foto, data.ToArray());
            }
            using var launcher = TestDevice.Start();
            launcher.LogIn("30111222", "Fichar.2024");
            launcher.Execute("menu");
            Assert.Contains("Certificado de alumno regular", launcher.Execute("select Enviar Documentos"));
            Assert.StartsWith("== DocSearch", launcher.Execute("select Certificado de alumno regular"));
            // Going back without picking a file is refused, and the requested document stays in
            // the list.
            Assert.Contains("No seleccionado un archivo valido", launcher.Execute("back"));
            Assert.Contains("Certificado de alumno regular", launcher.Execute("answer OK"));
            // An image that cannot be made a PDF is not sent
            string rota = Path.ChangeExtension(foto, ".rota.png");
            File.WriteAllText(rota, "no es una imagen");
            // The pick command sets the file the app's picker returns next.
            launcher.Execute("pick " + rota);
            launcher.Execute("select Certificado de alumno regular");
            // The attach action cannot convert the text file to a PDF, so nothing is sent.
            Assert.Contains("No pudimos procesar el adjunto", launcher.Execute("tap Camara"));
            Assert.Contains("Certificado de alumno regular", launcher.Execute("answer OK"));
            launcher.Execute("pick " + foto);
            launcher.Execute("select Certificado de alumno regular");

            // After a valid photo is attached, the request leaves the pending list.
            Assert.Contains("No tenés pendientes", launcher.Execute("tap Camara"));

            var user = launcher.OnMainThread(PreferencesHelper.GetLoginUser);
            var keys = new NSData.Data(KeyConstants.internalProductsIdentifier);
            var s3 = new iS3Manager(keys.AWS_AK_iC(), keys.AWS_SK_iC(), Amazon.RegionEndpoint.GetBySystemName(keys.AWS_sRG_iC()));
            // The doubled braces in the interpolated string give literal braces, so the key ends
            // in {C5F3E4D6-7B80-4192-8C13-D4E5F6A7B803}.pdf under the company token and the person
            // code.
            using var pdf = await s3.ReadStream(keys.AWS_Bucket_iC(), $"{keys.AWS_Bucket_Folder_iC()}/{user.Empresa.GuidToken}/{user.CDPersona}/{{C5F3E4D6-7B80-4192-8C13-D4E5F6A7B803}}.pdf");
            // The stored file must start with the %PDF header.
            Assert.StartsWith("%PDF", new StreamReader(pdf).ReadToEnd());
        }

        private static HomePage Home() => (HomePage)Application.Current.MainPage;

        /// <summary>
        /// The carousel named MainCarouselView sits on the current page of the Detail navigation
        /// page.
        /// </summary>
        private static Carrusel Carousel() => ((NavigationPage)Home().Detail).CurrentPage.FindByName<Carrusel>("MainCarouselView");

        /// <summary>
        /// The logged-in employee's document called <paramref name="titulo"/>, as the server has it now.
        /// </summary>
        private static async Task<jalmeRo._Objetos.iSign.Documento_Persona> Documento(Launcher launcher, string titulo) =>
            (await launcher.OnMainThread(() => Home().GetDocumentos("Todos", true))).Single(d => d.Titulo == titulo).Documento;
    }
}
