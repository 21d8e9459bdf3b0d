// Stands in for the app's backend API server: the files the back office keeps in S3 (document and
// attachment PDFs, signed PDFs, news images, the company's signature settings), put into the
// local S3 (moto_server) that KeyConstants.S3ServiceUrl names, and the PDFs the server makes.
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Dll.Shared.norraRix.MobileApps.Constants;
using Newtonsoft.Json;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace ApiServer
{
    public static class Archivos
    {
        /// <summary>
        /// Bucket de las capturas y logs de iRekognition (nombre fijo en la app).
        /// </summary>
        public const string BucketRekognition = "irekognition-db";

        private static readonly NSData.Data datos = KeyConstants.GetData();

        public static AmazonS3Client ClienteS3() => new AmazonS3Client(
            new BasicAWSCredentials(KeyConstants.aK, KeyConstants.sK),
            new AmazonS3Config { ServiceURL = KeyConstants.S3ServiceUrl, ForcePathStyle = true, AuthenticationRegion = KeyConstants.Reg.SystemName });

        public static string ClaveDocumento(Empresa empresa, int cdPersona, string id, bool firmado) =>
            $"{(firmado ? datos.AWS_Bucket_Folder_iS() : datos.AWS_Bucket_Folder_iC())}/{empresa.GuidToken}/{cdPersona}/{{{id.ToUpper()}}}.pdf";

        /// <summary>
        /// Claves donde la app sube un documento pedido: la misma "{ID}" de la que lee los documentos.
        /// </summary>
        public static string[] ClavesSubida(Empresa empresa, int cdPersona, string id) => new[]
        {
            ClaveDocumento(empresa, cdPersona, id, false)
        };

        public static string UrlPublica(string bucket, string clave) => $"{KeyConstants.S3ServiceUrl.TrimEnd('/')}/{bucket}/{clave}";

        /// <summary>
        /// Crea los buckets de la app y pone en S3 todo lo que el back office publico segun los datos.
        /// Reintenta mientras S3 no conteste (moto_server puede estar arrancando).
        /// </summary>
        public static async Task Sincronizar(BaseDatos db)
        {
            using var s3 = ClienteS3();
            for (int intento = 1; ; intento++)
            {
                try
                {
                    await s3.ListBucketsAsync();
                    break;
                }
                catch (Exception ex) when (intento < 30)
                {
                    Console.WriteLine($"S3 no contesta en {KeyConstants.S3ServiceUrl} ({ex.Message}); reintento");
                    await Task.Delay(1000);
                }
            }

            var existentes = (await s3.ListBucketsAsync()).Buckets.Select(b => b.BucketName).ToList();
            foreach (string bucket in new[] { datos.AWS_Bucket_iC(), datos.AWS_Bucket_iS(), datos.AWS_Bucket_norraRix(), BucketRekognition }.Distinct())
            {
                if (!existentes.Contains(bucket))
                {
                    await s3.PutBucketAsync(new PutBucketRequest { BucketName = bucket });
                }
            }

            List<(string bucket, string clave, byte[] contenido, string tipo)> archivos;
            lock (db.Bloqueo)
            {
                archivos = ArchivosPublicados(db).ToList();
            }
            foreach (var archivo in archivos)
            {
                await Subir(s3, archivo.bucket, archivo.clave, archivo.contenido, archivo.tipo);
            }
            Console.WriteLine($"S3 listo en {KeyConstants.S3ServiceUrl}: {archivos.Count} archivos");
        }

        private static IEnumerable<(string, string, byte[], string)> ArchivosPublicados(BaseDatos db)
        {
            foreach (Documento documento in db.Documentos)
            {
                Persona persona = db.Personas.FirstOrDefault(p => p.CDPersona == documento.Datos.CDPersona);
                if (persona == null) continue;
                Empresa empresa = db.EmpresaDe(persona);
                if (documento.Tipo == "Documento")
                {
                    yield return (datos.AWS_Bucket_iC(), ClaveDocumento(empresa, persona.CDPersona, documento.Datos.CDDocumento, false), PdfDocumento(documento, persona), "application/pdf");
                    if (documento.Firma != null)
                    {
                        yield return (datos.AWS_Bucket_iS(), ClaveDocumento(empresa, persona.CDPersona, documento.Datos.CDDocumento, true), PdfDocumento(documento, persona), "application/pdf");
                    }
                }
                else if (documento.Tipo == "Mensaje" && documento.Adjunto)
                {
                    string clave = $"{datos.AWS_Bucket_Folder_norraRix()}/{empresa.DSRazon_Social}/{datos.AWS_Bucket_Folder_Nots_norraRix()}/{documento.Datos.CDDocumento}.pdf";
                    yield return (datos.AWS_Bucket_norraRix(), clave, PdfDocumento(documento, persona), "application/pdf");
                }
            }

            foreach (Licencia licencia in db.Licencias)
            {
                Persona persona = db.Personas.FirstOrDefault(p => p.CDPersona == licencia.CDPersona);
                if (persona == null) continue;
                Empresa empresa = db.EmpresaDe(persona);
                for (int n = 0; n < licencia.Adjuntos.Count; n++)
                {
                    string clave = $"{datos.AWS_Bucket_Folder_iC()}/{empresa.GuidToken}/{persona.CDPersona}/Solicitud_Licencia/{licencia.Datos.CDSolicitud_Justificacion}/{n}.pdf";
                    yield return (datos.AWS_Bucket_iC(), clave, PdfDeTexto(licencia.Datos.DSJustificacion, licencia.Adjuntos[n]), "application/pdf");
                }
            }

            foreach (Novedad novedad in db.Novedades)
            {
                Empresa empresa = db.Empresas.FirstOrDefault(e => e.CDEmpresa == novedad.CDEmpresa);
                if (empresa == null) continue;
                yield return (datos.AWS_Bucket_iC(), $"{datos.AWS_Bucket_Folder_iC()}/{empresa.GuidToken}/Cartelera/{novedad.Nombre}.png", ImagenNovedad(novedad), "image/png");
            }

            foreach (Empresa empresa in db.Empresas.Where(e => e.FirmaEmpresa != null))
            {
                string clave = $"{datos.AWS_Bucket_Folder_Signs_norraRix()}/{empresa.DSRazon_Social.ToUpper()}/0/{datos.Ruta_Firma_Empleado_Parent()}";
                yield return (datos.AWS_Bucket_norraRix(), clave, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(empresa.FirmaEmpresa)), "application/json");
            }
        }

        public static async Task Subir(AmazonS3Client s3, string bucket, string clave, byte[] contenido, string tipo)
        {
            await s3.PutObjectAsync(new PutObjectRequest
            {
                BucketName = bucket,
                Key = clave,
                InputStream = new MemoryStream(contenido),
                ContentType = tipo,
                CannedACL = S3CannedACL.PublicRead
            });
        }

        public static async Task<bool> Existe(AmazonS3Client s3, string bucket, string clave)
        {
            try
            {
                var metadatos = await s3.GetObjectMetadataAsync(bucket, clave);
                return metadatos.ContentLength > 0;
            }
            catch (AmazonS3Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// PDF de un documento o mensaje: su titulo y texto y, si esta firmado, el sello de la firma.
        /// </summary>
        public static byte[] PdfDocumento(Documento documento, Persona persona)
        {
            string texto = documento.Texto ?? documento.Datos.DSObservacion ?? "";
            if (documento.Firma != null)
            {
                Firma firma = documento.Firma;
                texto += $"\n\nFirmado digitalmente por {firma.DSNombre} (DNI {persona.Documento}) el {firma.DTFirma:dd/MM/yyyy HH:mm:ss}." +
                    $"\n{(firma.Conforme ? "Conforme" : "No conforme")}{(string.IsNullOrEmpty(firma.DSObservacion) ? "" : ": " + firma.DSObservacion)}" +
                    $"\nCertificado {firma.CDCertificado} - {firma.DSCertificado}";
            }
            return PdfDeTexto(documento.Datos.DSDocumento, texto);
        }

        /// <summary>
        /// PDF A4 de una pagina por cada tramo de texto que entra, con el titulo arriba.
        /// </summary>
        public static byte[] PdfDeTexto(string titulo, string texto)
        {
            const float ancho = 595, alto = 842, margen = 50, interlineado = 16;
            using var salida = new MemoryStream();
            using (var pdf = SKDocument.CreatePdf(salida))
            using (var fuenteTitulo = new SKPaint { TextSize = 18, IsAntialias = true, FakeBoldText = true, Color = SKColors.Black })
            using (var fuente = new SKPaint { TextSize = 11, IsAntialias = true, Color = SKColors.Black })
            {
                var lineas = Partir(texto ?? "", fuente, ancho - 2 * margen);
                int linea = 0;
                do
                {
                    SKCanvas lienzo = pdf.BeginPage(ancho, alto);
                    float y = margen + 18;
                    if (linea == 0)
                    {
                        lienzo.DrawText(titulo ?? "", margen, y, fuenteTitulo);
                        y += 2 * interlineado;
                    }
                    for (; linea < lineas.Count && y < alto - margen; linea++, y += interlineado)
                    {
                        lienzo.DrawText(lineas[linea], margen, y, fuente);
                    }
                    pdf.EndPage();
                } while (linea < lineas.Count);
                pdf.Close();
            }
            return salida.ToArray();
        }

        /// <summary>
        /// PDF A4 de una pagina con la imagen, centrada y achicada para entrar en los margenes;
        /// null si los bytes no son una imagen.
        /// </summary>
        public static byte[] PdfDeImagen(byte[] imagen)
        {
            const float ancho = 595, alto = 842, margen = 36;
            using SKImage foto = SKImage.FromEncodedData(imagen);
            if (foto == null) return null;
            float escala = Math.Min(1f, Math.Min((ancho - 2 * margen) / foto.Width, (alto - 2 * margen) / foto.Height));
            float w = foto.Width * escala, h = foto.Height * escala;
            using var salida = new MemoryStream();
            using (var pdf = SKDocument.CreatePdf(salida))
            {
                SKCanvas lienzo = pdf.BeginPage(ancho, alto);
                lienzo.DrawImage(foto, SKRect.Create((ancho - w) / 2, (alto - h) / 2, w, h));
                pdf.EndPage();
                pdf.Close();
            }
            return salida.ToArray();
        }

        public static byte[] ImagenNovedad(Novedad novedad)
        {
            using var superficie = SKSurface.Create(new SKImageInfo(800, 450));
            SKCanvas lienzo = superficie.Canvas;
            lienzo.Clear(SKColor.TryParse(novedad.Color ?? "", out SKColor fondo) ? fondo : SKColors.SteelBlue);
            using (var fuente = new SKPaint { TextSize = 40, IsAntialias = true, Color = SKColors.White, TextAlign = SKTextAlign.Center })
            {
                var lineas = Partir(novedad.Titulo ?? "", fuente, 720);
                float y = 225 - (lineas.Count - 1) * 25;
                foreach (string linea in lineas)
                {
                    lienzo.DrawText(linea, 400, y, fuente);
                    y += 50;
                }
            }
            using SKImage imagen = superficie.Snapshot();
            using SKData png = imagen.Encode(SKEncodedImageFormat.Png, 100);
            return png.ToArray();
        }

        private static List<string> Partir(string texto, SKPaint fuente, float ancho)
        {
            var lineas = new List<string>();
            foreach (string parrafo in texto.Replace("\r", "").Split('\n'))
            {
                string actual = "";
                foreach (string palabra in parrafo.Split(' '))
                {
                    string prueba = actual.Length == 0 ? palabra : actual + " " + palabra;
                    if (actual.Length > 0 && fuente.MeasureText(prueba) > ancho)
                    {
                        lineas.Add(actual);
                        actual = palabra;
                    }
                    else
                    {
                        actual = prueba;
                    }
                }
                lineas.Add(actual);
            }
            return lineas;
        }
    }
}
