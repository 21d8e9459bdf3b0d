/*
 * Checks the face-recognition manager with synthetic camera frames painted with SkiaSharp. One
 * test covers a liveness check over a sequence of frames; the other covers creating, adding to,
 * searching and duplicate-checking a face collection. Frame paints one JPEG with an optional face
 * whose position, size, turn, nod, tilt, gaze, eye distance, phone bezel and mouth are parameters,
 * and Moving builds six slightly changing frames from it. DefaultConfiguration and Manager supply
 * the settings and the manager both tests call.
 */
using Amazon;
using Dll.Shared.norraRix.MobileApps.iRekognition;
using Dll.Shared.norraRix.MobileApps.Models;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace norraRix.Tests
{
    public class RekognitionTests
    {
        /// <summary>
        /// Two skin tones, one lighter and one darker, so that the second person differs in colour
        /// as well as in proportions.
        /// </summary>
        private static readonly SKColor Clara = new SKColor(225, 172, 140), Morena = new SKColor(150, 96, 62);

        /// <summary>
        /// Camera frame (480x640 JPEG, quality 40): a face ellipse of half width 'size' at (x, y), its eyes and mouth moved
        /// by 'turn' (sideways) and 'nod' (down) in fractions of 'size', tilted 'tilt' degrees, pupils moved by 'gaze';
        /// 'eyeGap' sets the eye distance; 'phone' draws a phone bezel around it; 'mouth' false hides the mouth (occluded); size 0 = no face.
        /// </summary>
        internal static byte[] Frame(float x, float y, float size, float turn, float nod, float tilt, float gaze, SKColor skin, float eyeGap = 0.34f, bool phone = false, bool mouth = true)
        {
            using var surface = SKSurface.Create(new SKImageInfo(480, 640));
            SKCanvas canvas = surface.Canvas;
            // The background is a light blue-grey.
            canvas.Clear(new SKColor(200, 214, 232));
            using var paint = new SKPaint { IsAntialias = true };
            if (phone)
            {
                // The phone is drawn before the face: a near-black rounded bezel, then a light
                // screen inside it, so the face sits on the screen.
                canvas.DrawRoundRect(new SKRect(40, 60, 440, 600), 24, 24, new SKPaint { Color = new SKColor(12, 12, 14) });
                canvas.DrawRect(new SKRect(62, 90, 418, 570), new SKPaint { Color = new SKColor(236, 236, 240) });
            }
            if (size > 0)
            {
                // Rotating about the face centre tilts everything drawn afterwards, so the
                // ellipse, eyes and mouth turn together.
                canvas.RotateDegrees(tilt, x, y);
                // DrawOval takes a centre and radii here: the half width is size and the half
                // height is 1.3 times size.
                canvas.DrawOval(x, y, size, size * 1.3f, new SKPaint { Color = skin, IsAntialias = true });
                // Features shift sideways by turn*size, and the eyes sit 0.26*size above the
                // centre plus nod*size. For size 90, turn -0.1 and nod 0, the features move 9 px
                // left and the eyes sit 23.4 px above the centre.
                float fx = x + turn * size, eyeY = y + (nod - 0.26f) * size;
                foreach (float side in new[] { -1f, 1f })
                {
                    // Each eye is an ellipse eyeGap*size from the feature centre, and its pupil
                    // moves by gaze*0.08*size: 7.2 px for gaze 1 at size 90.
                    canvas.DrawOval(fx + side * eyeGap * size, eyeY, 0.16f * size, 0.09f * size, new SKPaint { Color = new SKColor(60, 40, 30), IsAntialias = true });
                    canvas.DrawCircle(fx + side * eyeGap * size + gaze * 0.08f * size, eyeY, 0.06f * size, new SKPaint { Color = SKColors.Black, IsAntialias = true });
                }
                // The mouth sits (nod + 0.65)*size below the centre; leaving it out gives an
                // occluded face.
                if (mouth) canvas.DrawOval(fx, y + (nod + 0.65f) * size, 0.26f * size, 0.07f * size, new SKPaint { Color = new SKColor(90, 30, 30), IsAntialias = true });
            }
            using SKData jpeg = surface.Snapshot().Encode(SKEncodedImageFormat.Jpeg, 40);
            // Quality 40 matches CameraCompressionQuantity in the default configuration.
            return jpeg.ToArray();
        }

        /// <summary>Six frames of a face that moves, turns, nods and tilts a little between frames</summary>
        internal static List<Resultados> Moving(float size = 90, bool phone = false) => Enumerable.Range(0, 6)
            .Select(i => new Resultados { Id = i, Width = 480, Height = 640, Img = Frame(230 + 4 * i, 320 + 3 * i, size, -0.1f + 0.04f * i, 0.03f * i, -4 + 1.6f * i, -1 + 0.4f * i, Clara, phone: phone) })
            .ToList();

        /// <summary>MainPage.GetDefaultAppConfiguration</summary>
        private static AppConfiguration DefaultConfiguration() => new AppConfiguration
        {
            InitialDelay = 300, CameraShots = 6, CameraInterval = 350, CameraCompressionQuantity = 40, CameraMinimumFrames = 3, LivenessProofMinimumPhases = 3,
            CameraMaxWidth = 600, DSThresholdLiveness = 80, PreferCameraFacing = CameraFacing.Front, LivenessProofTooCloseValidation = true,
            RecognitionBoundingBoxTooClose = 0.65, LivenessProofCountDown = true, LivenessProofScreenSearch = true, LivenessProofCheckTwoPartExpression = false,
            LivenessProofManyFacesSearch = false, MuestraMenuUltimosMovimientos = false, PantallaInicioDetallada = false, PantallaInicioDetalladaUltimosItems = 0,
            PantallaInicioDetalladaRefresh = 2.5, BackgroundWorkerUploaderRefresh = 5, BackgroundWorkerSessionRefresh = 300, CleanLogTimer = 600,
            NoneExpressionConfig = new ExpressionConfig { Available = true, RoundUpValue = 1, Difference = 1 },
            LookUpDownExpressionConfig = new ExpressionConfig { Available = false, RoundUpValue = 1, Difference = 1 },
            LookLeftRightExpressionConfig = new ExpressionConfig { Available = false, RoundUpValue = 1, Difference = 1 },
            BlinkExpressionConfig = new ExpressionConfig { Available = false, RoundUpValue = 1, Difference = 1 },
            SpellWordExpressionConfig = new ExpressionConfig { Available = false, RoundUpValue = 1, Difference = 1 },
            SmileExpressionConfig = new ExpressionConfig { Available = false, RoundUpValue = 1, Difference = 1 },
            DisplayMessageSpoofedMovementTitle = "Movimiento no registrado",
            NoneExpressionRequest = "Mire al frente y mueva levemente el rostro"
        };

        /// <summary>The manager as App builds it, deviceRatio of a 1080x1920 screen</summary>
        private static iRekognitionManager Manager() => new iRekognitionManager("testing", "testing", RegionEndpoint.USEast1, 1920f / 1080f);

        /// <summary>
        /// Wraps raw bytes into the Rekognition Image type through the manager's own helper.
        /// </summary>
        private static Amazon.Rekognition.Model.Image Imagen(byte[] bytes) => iRekognitionManager.GetRekognitionImage(new MemoryStream(bytes));

        [Fact]
        public async Task PerformCheck_PassesForAMovingFace_AndFailsForBlankTooCloseAndPhoneFrames()
        {
            // In this configuration only the no-expression proof is marked available.
            AppConfiguration config = DefaultConfiguration();
            iRekognitionManager manager = Manager();

            // Moving frame i is centred at (230+4i, 320+3i) with turn -0.1+0.04i, nod 0.03i, tilt
            // -4+1.6i and gaze -1+0.4i; frame 5 is at (250, 335) with turn 0.1 and tilt 4. These
            // six frames must pass, returning the configured no-validations message.
            RekognitionResultEventArgs moving = await manager.PerformCheck(Moving(), PhotoResultExpectedExpression.NoExpression, RecognitionAccess.Menu, config);
            Assert.True(moving.Success, moving.Result);
            Assert.Equal(config.LivenessProofNoValidationsMessage, moving.Result);
            // Asking for LookLeftRight also passes, although that expression is not marked
            // available here.
            Assert.True((await manager.PerformCheck(Moving(), PhotoResultExpectedExpression.LookLeftRight, RecognitionAccess.Menu, config)).Success);
            // The best picture is ranked by occlusion first (the sort's first key), then by the other keys
            List<Resultados> occluded = Moving();
            // The added frame is centred and upright with no mouth, and its Id 6 must come back as
            // the chosen FaceDetail.
            occluded.Add(new Resultados { Id = 6, Width = 480, Height = 640, Img = Frame(240, 326, 90, 0, 0, 0, 0, Clara, mouth: false) });
            Assert.Equal(6, (await manager.PerformCheck(occluded, PhotoResultExpectedExpression.NoExpression, RecognitionAccess.Menu, config)).FaceDetail.Resultado.Id);

            // With size 0 no frame has a face, so the no-faces message is expected.
            List<Resultados> blank = Moving(size: 0);
            Assert.Equal(config.RecognitionResultNoFaces, (await manager.PerformCheck(blank, PhotoResultExpectedExpression.NoExpression, RecognitionAccess.Menu, config)).Result);
            // A half width of 330 makes the face 660 px wide, more than the 480 px frame, and the
            // too-close message is expected.
            Assert.Equal(config.RecognitionResultTooClose, (await manager.PerformCheck(Moving(size: 330), PhotoResultExpectedExpression.NoExpression, RecognitionAccess.Menu, config)).Result);
            // The same moving face inside a drawn phone must fail with the screen message;
            // LivenessProofScreenSearch is enabled in this configuration.
            RekognitionResultEventArgs phone = await manager.PerformCheck(Moving(phone: true), PhotoResultExpectedExpression.LookLeftRight, RecognitionAccess.Menu, config);
            Assert.False(phone.Success);
            Assert.Equal(config.LivenessProofScreenMessage, phone.Result);
        }

        [Fact]
        public async Task Collection_FindsTheEnrolledPerson_NotAnotherFace_AndReportsDuplicates()
        {
            // A name that is unique per run keeps the collection new, so Existe is false at first.
            string empresa = "Empresa " + Guid.NewGuid().ToString("N");
            iRekognitionManager manager = Manager();
            byte[] persona = Frame(240, 320, 90, 0, 0, 0, 0, Clara), otraPersona = Frame(240, 320, 100, 0, 0, 0, 0, Morena, eyeGap: 0.44f);

            Assert.False(await manager.Collection_Existe(empresa));
            Assert.True(await manager.Collection_Crear(empresa));
            // Creating the lower-cased name fails, so names are compared without regard to case.
            Assert.False(await manager.Collection_Crear(empresa.ToLower()));
            Assert.True(await manager.Collection_Existe(empresa));
            Assert.True(await manager.Collection_Agregar(empresa, Imagen(persona), 42));

            // A new manager (the next start) reads the same collections file
            manager = Manager();
            // A slightly moved, smaller and tilted frame of the same face must be found at
            // threshold 80, returning 42.
            Assert.Equal(42, await manager.Collection_Buscar(empresa, Imagen(Frame(250, 330, 86, 0.05f, 0.03f, 3, 1, Clara)), 80));
            // The other face, darker, larger and with wider-set eyes, matches nobody and gives
            // null.
            Assert.Null(await manager.Collection_Buscar(empresa, Imagen(otraPersona), 80));
            // A match counts as a duplicate only under a different id: 43 against the enrolled 42
            // is a duplicate, while 42 itself and the other face are not.
            Assert.True(await manager.Collection_Duplicado(empresa, Imagen(persona), 43, 80));
            Assert.False(await manager.Collection_Duplicado(empresa, Imagen(persona), 42, 80));
            Assert.False(await manager.Collection_Duplicado(empresa, Imagen(otraPersona), 43, 80));
            // A frame with no face must also report a duplicate for id 43.
            Assert.True(await manager.Collection_Duplicado(empresa, Imagen(Frame(0, 0, 0, 0, 0, 0, 0, Clara)), 43, 80));
        }
    }
}
