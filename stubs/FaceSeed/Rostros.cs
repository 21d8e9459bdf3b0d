// Stand-in for the back office's face enrolment: the back office enrols the employees' faces in the
// company's collection (the app's own enrolment stays behind the licence check). For every
// employee of stubs/ApiServer/seed.json with a face enrolment date, it draws that employee's face
// and adds it through iRekognitionManager.Collection_Agregar to the collection of the Rekognition
// stand-in (rekognition-collections.json in the device folder, NORRARIX_DEVICE_DIR), once; it also
// leaves six camera frames of each face in <device folder>/rostros/<document>/ for the stand-in
// phone's "camera" command. The faces follow what the Rekognition stand-in sees as a face
// (stubs/AWSSDK.Rekognition): each employee has an own skin colour and proportions.
using Dll.Shared.norraRix.MobileApps.Constants;
using Dll.Shared.norraRix.MobileApps.iRekognition;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace StandIn.FaceSeed
{
    /// <summary>
    /// The seeded employees' faces: drawn camera frames, and their enrolment in the company's collection.
    /// </summary>
    public static class Rostros
    {
        private static readonly SKColor[] Pieles = { new SKColor(236, 188, 150), new SKColor(225, 172, 140), new SKColor(150, 96, 62), new SKColor(198, 134, 90) };
        private static readonly float[] Altos = { 1.25f, 1.3f, 1.4f, 1.2f };
        private static readonly float[] Ojos = { 0.37f, 0.34f, 0.30f, 0.40f };

        /// <summary>
        /// Camera frame (480x640 JPEG) of the face of the employee perId (skin colour, height over width and eye
        /// distance chosen by perId), centred at (x, y) with half width 90; eyes and mouth moved by 'turn'
        /// (sideways) and 'nod' (down) in fractions of the half width, tilted 'tilt' degrees, pupils moved by 'gaze'.
        /// </summary>
        public static byte[] Toma(int perId, float x = 240, float y = 320, float turn = 0, float nod = 0, float tilt = 0, float gaze = 0)
        {
            int k = perId % Pieles.Length;
            float size = 90, alto = Altos[k] * size;
            using var surface = SKSurface.Create(new SKImageInfo(480, 640));
            SKCanvas canvas = surface.Canvas;
            canvas.Clear(new SKColor(200, 214, 232));
            canvas.RotateDegrees(tilt, x, y);
            canvas.DrawOval(x, y, size, alto, new SKPaint { Color = Pieles[k], IsAntialias = true });
            float fx = x + turn * size, eyeY = y - 0.2f * alto + nod * size;
            foreach (float side in new[] { -1f, 1f })
            {
                canvas.DrawOval(fx + side * Ojos[k] * size, eyeY, 0.16f * size, 0.09f * size, new SKPaint { Color = new SKColor(60, 40, 30), IsAntialias = true });
                canvas.DrawCircle(fx + side * Ojos[k] * size + gaze * 0.08f * size, eyeY, 0.06f * size, new SKPaint { Color = SKColors.Black, IsAntialias = true });
            }
            canvas.DrawOval(fx, y + 0.5f * alto + nod * size, 0.26f * size, 0.07f * size, new SKPaint { Color = new SKColor(90, 30, 30), IsAntialias = true });
            using SKData jpeg = surface.Snapshot().Encode(SKEncodedImageFormat.Jpeg, 40);
            return jpeg.ToArray();
        }

        /// <summary>Six frames of the employee's face moving, turning, nodding and tilting a little, as the camera takes them</summary>
        public static List<byte[]> Tomas(int perId) => Enumerable.Range(0, 6)
            .Select(i => Toma(perId, 230 + 4 * i, 320 + 3 * i, -0.1f + 0.04f * i, 0.03f * i, -4 + 1.6f * i, -1 + 0.4f * i))
            .ToList();

        /// <summary>
        /// Enrols the face of every employee of the seed file (default: seed.json beside the program, like the API stand-in's) who has a
        /// face enrolment date, in the collection of the employee's company, unless that face is already there;
        /// returns how many faces were added.
        /// </summary>
        public static async Task<int> Sembrar(string semilla = null)
        {
            JObject datos = JObject.Parse(File.ReadAllText(semilla ?? Path.Combine(AppContext.BaseDirectory, "seed.json")));
            var manager = new iRekognitionManager(KeyConstants.aK, KeyConstants.sK, KeyConstants.Reg, 1920f / 1080f);
            int agregados = 0;
            foreach (JToken persona in datos["Personas"].Where(p => p.Value<string>("DTFechaCreacionRostro") != null))
            {
                int perId = persona.Value<int>("PER_ID");
                string empresa = datos["Empresas"].First(e => e.Value<int>("CDEmpresa") == persona.Value<int>("CDEmpresa")).Value<string>("DSRazon_Social");
                string carpeta = Path.Combine(KeyConstants.DeviceFolder, "rostros", persona.Value<string>("Documento"));
                Directory.CreateDirectory(carpeta);
                List<byte[]> tomas = Tomas(perId);
                for (int i = 0; i < tomas.Count; i++)
                    File.WriteAllBytes(Path.Combine(carpeta, $"{i}.jpg"), tomas[i]);

                var imagen = iRekognitionManager.GetRekognitionImage(new MemoryStream(Toma(perId)));
                if (!await manager.Collection_Existe(empresa))
                    await manager.Collection_Crear(empresa);
                if (await manager.Collection_Buscar(empresa, imagen, 99) == perId)
                    continue;
                if (!await manager.Collection_Agregar(empresa, imagen, perId))
                    throw new InvalidOperationException($"The face of PER_ID {perId} was not added to the collection of '{empresa}'");
                agregados++;
            }
            return agregados;
        }

        public static int Main(string[] args)
        {
            int agregados = Sembrar(args.Length > 0 ? args[0] : KeyConstants.Setting("NORRARIX_API_SEED", null)).GetAwaiter().GetResult();
            Console.WriteLine($"FaceSeed: {agregados} face(s) enrolled; camera frames in {Path.Combine(KeyConstants.DeviceFolder, "rostros")}");
            return 0;
        }
    }
}
