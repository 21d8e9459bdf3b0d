// Stands in for the app's backend API server: an ASP.NET Core service on 127.0.0.1 that answers
// every endpoint the app calls (paths under /api, matched without regard to case), with the
// tokens, status codes and bodies the app expects. Every body is JSON. See README.md beside this file.
using Dll.Shared.norraRix.MobileApps.Constants;
using Dll.Shared.norraRix.MobileApps.Helpers;
using jalmeRo;
using jalmeRo._Objetos;
using jalmeRo._Objetos.norraRix;
using jalmeRo._Objetos.sValidacion;
using jalmeRo._Tipos;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace ApiServer
{
    public static class Program
    {
        private static readonly EncriptionHelper encripter = new EncriptionHelper();
        private static readonly UTF8Encoding utf8Estricto = new UTF8Encoding(false, true);
        private static readonly JsonSerializerSettings ajustes = new JsonSerializerSettings
        {
            DateFormatString = "yyyy-MM-ddTHH:mm:ss",
            DateTimeZoneHandling = DateTimeZoneHandling.Unspecified
        };
        private static BaseDatos db;

        /// <summary>
        /// Hora argentina (UTC-3), la que usan la app y los datos.
        /// </summary>
        public static DateTime AhoraAR() => DateTime.SpecifyKind(DateTime.UtcNow.AddHours(-3), DateTimeKind.Unspecified);

        public static async Task Main(string[] args)
        {
            string puerto = KeyConstants.Setting("NORRARIX_API_PORT", "5080");
            string archivo = KeyConstants.Setting("NORRARIX_API_DATA", Path.Combine(Path.GetTempPath(), "norrarix-api", "datos.json"));
            string semilla = KeyConstants.Setting("NORRARIX_API_SEED", Path.Combine(AppContext.BaseDirectory, "seed.json"));
            bool reiniciar = new[] { "1", "true", "si" }.Contains(KeyConstants.Setting("NORRARIX_API_RESET", "").ToLowerInvariant());

            db = BaseDatos.Abrir(archivo, semilla, reiniciar);
            Console.WriteLine($"Datos: {Path.GetFullPath(archivo)}{(reiniciar ? " (reiniciados desde la semilla)" : "")}");
            await Archivos.Sincronizar(db);

            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.UseUrls($"http://127.0.0.1:{puerto}");
            builder.WebHost.ConfigureKestrel(o => o.RequestHeaderEncodingSelector = _ => Encoding.Latin1);
            var app = builder.Build();

            app.Use(async (contexto, siguiente) =>
            {
                try
                {
                    await siguiente(contexto);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error en {contexto.Request.Method} {contexto.Request.Path}: {ex}");
                    if (!contexto.Response.HasStarted)
                    {
                        await Json(new { Mensaje = ex.Message }, 500).ExecuteAsync(contexto);
                    }
                }
                Console.WriteLine($"{contexto.Request.Method} {contexto.Request.Path}{contexto.Request.QueryString} -> {contexto.Response.StatusCode}");
            });

            app.MapGet("/api/Healthcheck", () => Json(DateTime.UtcNow.ToString("yyyyMMdd HH:mm:ss")));
            app.MapPost("/api/sValidacion", Validacion);
            app.MapGet("/api/sDataLogin", DataLogin);
            app.MapPut("/api/sDataLogin", CambiarMail);
            app.MapGet("/api/Generic", (HttpRequest r) =>
            {
                var (estado, cuerpo) = Generic.Ejecutar(db, Valor(r, "Access_Token"), Valor(r, "Refresh_Token"), Valor(r, "TDC"), Valor(r, "Product_Id"), Valor(r, "LDP"));
                return Json(cuerpo, estado);
            });
            app.MapGet("/api/iC_JSON/Sucursales", Sucursales);
            app.MapGet("/api/sCertificado", Certificado);
            app.MapPut("/api/sCertificadoOps", CambiarClave);
            app.MapPost("/api/sCompletarCert", CompletarCertificado);
            app.MapPost("/api/sRecuperacion", Recuperacion);
            app.MapGet("/api/norraRixJustificaciones", Justificaciones);
            app.MapPut("/api/norraRixJustificaciones", SolicitarLicencia);
            app.MapPost("/api/PdfConvert", PdfConvert);
            app.MapGet("/api/sDocuments", Documentos);
            app.MapPost("/api/sDocuments", MarcarDocumento);
            app.MapPost("/api/sDocumentos", FirmarDocumento);
            app.MapFallback(() => Json(new { Mensaje = "Recurso inexistente" }, 404));

            Console.WriteLine($"API en http://127.0.0.1:{puerto}/ (S3 {KeyConstants.S3ServiceUrl})");
            await app.RunAsync();
        }

        #region Ayudantes

        private static IResult Json(object valor, int estado = 200) =>
            Results.Text(JsonConvert.SerializeObject(valor, ajustes), "application/json; charset=utf-8", Encoding.UTF8, estado);

        private static IResult Falla(int estado, string mensaje) => Json(new { Mensaje = mensaje }, estado);

        /// <summary>
        /// Valor de un dato: del cuerpo JSON si lo trae (los headers de la app pueden quedar de una
        /// llamada anterior), si no del header y si no del query string. Kestrel lee los headers como
        /// Latin-1; si los bytes son UTF-8 valido se decodifican como UTF-8.
        /// </summary>
        private static string Valor(HttpRequest r, string nombre, JToken cuerpo = null)
        {
            JToken delCuerpo = (cuerpo as JObject)?.GetValue(nombre, StringComparison.OrdinalIgnoreCase);
            if (delCuerpo != null && delCuerpo.Type != JTokenType.Null) return $"{delCuerpo}";
            string valor = r.Headers[nombre].FirstOrDefault();
            if (!string.IsNullOrEmpty(valor))
            {
                try
                {
                    return utf8Estricto.GetString(Encoding.Latin1.GetBytes(valor));
                }
                catch (DecoderFallbackException)
                {
                    return valor;
                }
            }
            return r.Query[nombre].FirstOrDefault() ?? "";
        }

        private static async Task<JToken> Cuerpo(HttpRequest r)
        {
            string texto = await new StreamReader(r.Body, Encoding.UTF8).ReadToEndAsync();
            if (string.IsNullOrWhiteSpace(texto)) return null;
            try
            {
                return JToken.ReadFrom(new JsonTextReader(new StringReader(texto)) { DateParseHandling = DateParseHandling.None });
            }
            catch (JsonReaderException)
            {
                return new JValue(texto);
            }
        }

        private static string[] Partes(string texto, string separador) => texto.Split(new[] { separador }, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>
        /// Claves con que la app encripta documento y clave en los Master_Tokens: la clave por
        /// defecto y la de cada producto (sValidacion usa la de AppConstants.systemInternalIdentifier).
        /// </summary>
        private static IEnumerable<string> ClavesCredenciales() =>
            new[] { "" }.Concat(Enum.GetValues(typeof(Product_Data)).Cast<Product_Data>().Select(p => _Constantes.GetATFT(KeyConstants.internalProductsIdentifier, p)));

        /// <summary>
        /// Documento y segundo dato (clave o mail) de un Master_Tokens: prueba las claves hasta que el
        /// documento se desencripta a digitos. Acepta cualquier objeto con dos textos encriptados.
        /// </summary>
        private static (string documento, string dato)? Credenciales(JToken cuerpo)
        {
            if (!(cuerpo is JObject objeto)) return null;
            var textos = objeto.Properties().Where(p => p.Value.Type == JTokenType.String).Select(p => (string)p.Value).ToList();
            string doc = (string)objeto.GetValue("Doc", StringComparison.OrdinalIgnoreCase) ?? textos.ElementAtOrDefault(0);
            string secreto = (string)objeto.GetValue("Secret", StringComparison.OrdinalIgnoreCase) ?? textos.ElementAtOrDefault(1);
            foreach (string clave in ClavesCredenciales())
            {
                string documento = encripter.XD(doc, clave);
                if (documento.Length > 0 && documento.All(char.IsDigit))
                {
                    return (documento, encripter.XD(secreto, clave));
                }
            }
            return null;
        }

        private class Sesion
        {
            public Empresa Empresa;
            public Persona Persona;
        }

        /// <summary>
        /// Persona de los tokens Access_Token/Refresh_Token, sean los de iSign (que arma el servidor
        /// en sValidacion) o los de norraRix (que arma la app); null si no valen, vencieron o la
        /// clave que llevan ya no es la de la persona.
        /// </summary>
        private static Sesion Autenticar(HttpRequest r)
        {
            string acceso = Valor(r, "Access_Token"), refresh = Valor(r, "Refresh_Token");
            foreach (Product_Data producto in new[] { Product_Data.iSign, Product_Data.norraRix })
            {
                string[] a = Partes(encripter.XD(acceso, _Constantes.GetATFT(KeyConstants.internalProductsIdentifier, producto)), "<#>");
                string[] b = Partes(encripter.XD(refresh, acceso), "<#>");
                if (a.Length != 4 || b.Length != 3 ||
                    !DateTime.TryParseExact(a[0], "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime vigencia) || vigencia < AhoraAR())
                {
                    continue;
                }
                lock (db.Bloqueo)
                {
                    Empresa empresa = producto == Product_Data.iSign
                        ? db.Empresas.FirstOrDefault(e => e.GuidToken == a[1] && e.DSBBDD_Firma == b[0])
                        : db.Empresas.FirstOrDefault(e => string.Equals(e.DSRazon_Social, a[1], StringComparison.OrdinalIgnoreCase) && e.DSBBDD == b[0]);
                    Persona persona = db.PersonaPorDocumento(a[2]);
                    if (empresa == null || b[1] != empresa.SQL_User || b[2] != empresa.SQL_Pwd ||
                        persona == null || persona.CDEmpresa != empresa.CDEmpresa || persona.Clave != a[3] || persona.Estado == EstadoClave.Bloqueado)
                    {
                        return null;
                    }
                    return new Sesion { Empresa = empresa, Persona = persona };
                }
            }
            return null;
        }

        private static IResult SinSesion() => Falla(401, "Token invalido o vencido");

        private static bool ClaveValida(string clave) => !string.IsNullOrEmpty(clave) && !clave.Any(char.IsWhiteSpace) && !clave.Contains("<#>");

        private static bool MailValido(string mail)
        {
            try
            {
                return new System.Net.Mail.MailAddress(mail).Address == mail;
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException)
            {
                return false;
            }
        }

        private static DateTime? Fecha(string texto)
        {
            string[] formatos = { "yyyyMMdd", "yyyyMMddHHmmss" };
            return DateTime.TryParseExact(texto ?? "", formatos, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime fecha)
                || DateTime.TryParse(texto ?? "", CultureInfo.InvariantCulture, DateTimeStyles.None, out fecha) ? fecha : (DateTime?)null;
        }

        #endregion

        #region Login, datos, clave y mail

        /// <summary>
        /// POST sValidacion: 450 inexistente, 453 bloqueado, 454 clave incorrecta, 451 debe cambiar la
        /// clave inicial, 452 pidio cambio de clave; 200 con los tokens de iSign.
        /// </summary>
        private static async Task<IResult> Validacion(HttpRequest r)
        {
            var credenciales = Credenciales(await Cuerpo(r));
            if (credenciales == null) return Falla(450, "Credenciales ilegibles");
            lock (db.Bloqueo)
            {
                Persona persona = db.PersonaPorDocumento(credenciales.Value.documento);
                if (persona == null) return Falla(450, "Usuario inexistente");
                if (persona.Estado == EstadoClave.Bloqueado) return Falla(453, "Usuario bloqueado");
                if (persona.Clave != credenciales.Value.dato) return Falla(454, "Clave incorrecta");
                if (persona.Estado != EstadoClave.Normal) return Falla((int)persona.Estado, "Debe cambiar la clave");

                Empresa empresa = db.EmpresaDe(persona);
                string vigencia = AhoraAR().AddYears(1).ToString("yyyyMMddHHmmss");
                string acceso = encripter.XE($"{vigencia}<#>{empresa.GuidToken}<#>{persona.Documento}<#>{persona.Clave}", _Constantes.GetATFT(KeyConstants.internalProductsIdentifier, Product_Data.iSign));
                string refresh = encripter.XE($"{empresa.DSBBDD_Firma}<#>{empresa.SQL_User}<#>{empresa.SQL_Pwd}", acceso);
                return Json(new Return_Tokens
                {
                    Access_Token = acceso,
                    Refresh_Token = refresh,
                    Product_Id = Product_Data.iSign,
                    Version = empresa.Version,
                    Server = empresa.Server,
                    Origin = empresa.Origin
                });
            }
        }

        private static IResult DataLogin(HttpRequest r)
        {
            Sesion s = Autenticar(r);
            if (s == null) return SinSesion();
            Persona p = s.Persona;
            return Json(new sDataLogin
            {
                CDEmpresa = $"{s.Empresa.CDEmpresa}",
                CDPersona = $"{p.CDPersona}",
                PER_ID = $"{p.PER_ID}",
                DSNOMBRES = p.DSNOMBRES,
                DSAPELLIDOS = p.DSAPELLIDOS,
                DSRazon_Social = s.Empresa.DSRazon_Social,
                DSBBDD = s.Empresa.DSBBDD,
                DSTelefono = s.Empresa.DSTelefono,
                DSMail = p.DSMail,
                CUIL = p.CUIL,
                SQL_User = s.Empresa.SQL_User,
                SQL_Pwd = s.Empresa.SQL_Pwd,
                PuedePedirLicencias = p.PuedePedirLicencias,
                PuedeVerHorarios = p.PuedeVerHorarios,
                PuedeVerFichadas = p.PuedeVerFichadas,
                MostrarCapacitacion = p.MostrarCapacitacion,
                MostrarFichar = p.MostrarFichar
            });
        }

        /// <summary>
        /// PUT sDataLogin: CDC (certificado) es la clave de DSM (mail nuevo) y oDSM (mail anterior).
        /// </summary>
        private static IResult CambiarMail(HttpRequest r)
        {
            Sesion s = Autenticar(r);
            if (s == null) return SinSesion();
            lock (db.Bloqueo)
            {
                string certificado = encripter.XD(Valor(r, "CDC"));
                if (s.Persona.Certificado == null || certificado != s.Persona.Certificado.CDCertificado) return Falla(403, "Certificado incorrecto");
                string nuevo = encripter.XD(Valor(r, "DSM"), certificado).Trim();
                string anterior = encripter.XD(Valor(r, "oDSM"), certificado).Trim();
                if (!MailValido(nuevo)) return Falla(400, "Mail invalido");
                if (!string.Equals(anterior, s.Persona.DSMail, StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine($"Cambio de mail de {s.Persona.Documento}: el mail anterior enviado ({anterior}) no es el guardado ({s.Persona.DSMail})");
                }
                s.Persona.DSMail = nuevo;
                db.Guardar();
                return Json(new { Mensaje = "Mail actualizado" });
            }
        }

        /// <summary>
        /// GET sCertificado: PWD es la clave encriptada con el documento.
        /// </summary>
        private static IResult Certificado(HttpRequest r)
        {
            Sesion s = Autenticar(r);
            if (s == null) return SinSesion();
            if (encripter.XD(Valor(r, "PWD"), $"{s.Persona.Documento}") != s.Persona.Clave) return Falla(403, "Clave incorrecta");
            sCertificado c = s.Persona.Certificado;
            if (c == null) return Falla(404, "Sin certificado");
            return Json(new sCertificado { CDCertificado = c.CDCertificado, DSCertificado = c.DSCertificado, DSMail = s.Persona.DSMail, DTFechaVigenciaHasta = c.DTFechaVigenciaHasta });
        }

        /// <summary>
        /// PUT sCertificadoOps: cadena ATE (empresa, clave = Access_Token) → IDT (documento, clave =
        /// empresa) → PWD (clave nueva, clave = documento) → CDD (certificado, clave = clave nueva).
        /// </summary>
        private static IResult CambiarClave(HttpRequest r)
        {
            Sesion s = Autenticar(r);
            if (s == null) return SinSesion();
            lock (db.Bloqueo)
            {
                string empresa = encripter.XD(Valor(r, "ATE"), Valor(r, "Access_Token"));
                string documento = encripter.XD(Valor(r, "IDT"), empresa);
                string nueva = encripter.XD(Valor(r, "PWD"), documento);
                string certificado = encripter.XD(Valor(r, "CDD"), nueva);
                if (empresa != s.Empresa.GuidToken || documento != $"{s.Persona.Documento}") return Falla(403, "Datos de la cuenta incorrectos");
                if (!ClaveValida(nueva)) return Falla(400, "Clave nueva invalida");
                if (s.Persona.Certificado == null || certificado != s.Persona.Certificado.CDCertificado) return Falla(403, "Certificado incorrecto");
                s.Persona.Clave = nueva;
                s.Persona.Estado = EstadoClave.Normal;
                db.Guardar();
                return Json(new { Mensaje = "Clave actualizada" });
            }
        }

        /// <summary>
        /// POST sCompletarCert (Tipo I): primera clave despues de un 451. El cuerpo trae documento y
        /// clave inicial; PWD la clave nueva.
        /// </summary>
        private static async Task<IResult> CompletarCertificado(HttpRequest r)
        {
            var credenciales = Credenciales(await Cuerpo(r));
            string nueva = encripter.XD(Valor(r, "PWD"));
            if (credenciales == null) return Falla(450, "Credenciales ilegibles");
            lock (db.Bloqueo)
            {
                Persona persona = db.PersonaPorDocumento(credenciales.Value.documento);
                if (persona == null) return Falla(450, "Usuario inexistente");
                if (persona.Estado == EstadoClave.Bloqueado) return Falla(453, "Usuario bloqueado");
                if (persona.Clave != credenciales.Value.dato) return Falla(454, "Clave incorrecta");
                if (!ClaveValida(nueva) || nueva == persona.Clave) return Falla(400, "Clave nueva invalida");
                persona.Clave = nueva;
                persona.Estado = EstadoClave.Normal;
                db.Guardar();
                return Json(new { Mensaje = "Clave actualizada" });
            }
        }

        /// <summary>
        /// POST sRecuperacion (Tipo R): si documento y mail coinciden se registra el pedido y se
        /// "envian" los pasos (se escriben en la consola). La respuesta es siempre la misma.
        /// </summary>
        private static async Task<IResult> Recuperacion(HttpRequest r)
        {
            var credenciales = Credenciales(await Cuerpo(r));
            lock (db.Bloqueo)
            {
                Persona persona = credenciales == null ? null : db.PersonaPorDocumento(credenciales.Value.documento);
                if (persona != null && string.Equals(persona.DSMail, credenciales.Value.dato?.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    db.Recuperos.Add(new Recupero { Documento = persona.Documento, DSMail = persona.DSMail, DTSolicitud = AhoraAR() });
                    db.Guardar();
                    Console.WriteLine($"Recupero de clave: pasos enviados a {persona.DSMail} (documento {persona.Documento})");
                }
            }
            return Json(new { Mensaje = "Si los datos coinciden se enviaran los pasos para reestablecer la cuenta" });
        }

        #endregion

        #region Sucursales y licencias

        private static IResult Sucursales(HttpRequest r)
        {
            Sesion s = Autenticar(r);
            if (s == null) return SinSesion();
            lock (db.Bloqueo)
            {
                return Json(db.Sucursales.Where(x => x.CDEmpresa == s.Empresa.CDEmpresa).Select(x => new
                {
                    x.CDSucursal,
                    x.DSSucursal,
                    x.DTFechaAlta,
                    x.DTFechaBaja,
                    DSCoordenada1 = x.Coordenada1,
                    DSCoordenada2 = x.Coordenada2,
                    DSPrecisionGeolocalizacion = x.PrecisionGeolocalizacion
                }).ToList());
            }
        }

        /// <summary>
        /// GET norraRixJustificaciones: sin CDP, los motivos de la empresa; con CDP (y FD, FH, Filtro),
        /// las solicitudes de la persona por fecha de solicitud.
        /// </summary>
        private static IResult Justificaciones(HttpRequest r)
        {
            Sesion s = Autenticar(r);
            if (s == null) return SinSesion();
            lock (db.Bloqueo)
            {
                if (!r.Query.ContainsKey("CDP"))
                {
                    return Json(db.Justificaciones.Where(j => j.CDEmpresa == s.Empresa.CDEmpresa)
                        .Select(j => new { j.CDJustificacion, j.DSJustificacion }).ToList());
                }
                if (r.Query["CDP"] != $"{s.Persona.CDPersona}") return Falla(403, "Persona ajena");
                DateTime desde = Fecha(r.Query["FD"]) ?? DateTime.MinValue, hasta = Fecha(r.Query["FH"]) ?? DateTime.MaxValue;
                string filtro = r.Query["Filtro"].FirstOrDefault() ?? "";
                return Json(db.Licencias.Where(l => l.CDPersona == s.Persona.CDPersona)
                    .Select(l => l.Datos)
                    .Where(l => l.DTFechaSolicito >= desde && l.DTFechaSolicito <= hasta)
                    .Where(l => filtro == "" || string.Equals(l.Estado, filtro, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(l => l.DTFechaSolicito).ToList());
            }
        }

        /// <summary>
        /// PUT norraRixJustificaciones: nueva solicitud Pendiente; devuelve su numero (la carpeta de
        /// sus adjuntos en S3). Los datos vienen en headers (o en un cuerpo JSON).
        /// </summary>
        private static async Task<IResult> SolicitarLicencia(HttpRequest r)
        {
            Sesion s = Autenticar(r);
            if (s == null) return SinSesion();
            JToken cuerpo = await Cuerpo(r);
            string perId = Valor(r, "Per_ID", cuerpo);
            DateTime? desde = Fecha(Valor(r, "DTFechaDesde", cuerpo)), hasta = Fecha(Valor(r, "DTFechaHasta", cuerpo));
            int.TryParse(Valor(r, "CDJustificacion", cuerpo), out int cdJustificacion);
            lock (db.Bloqueo)
            {
                if (perId != "" && perId != $"{s.Persona.PER_ID}") return Falla(403, "Persona ajena");
                Sucursal sucursal = db.SucursalDe(s.Persona);
                if (!s.Persona.PuedePedirLicencias || sucursal == null || !sucursal.ICPermiteSolicitarLicencia) return Falla(403, "No puede solicitar licencias");
                TipoJustificacion tipo = db.Justificaciones.FirstOrDefault(j => j.CDEmpresa == s.Empresa.CDEmpresa && j.CDJustificacion == cdJustificacion);
                if (tipo == null) return Falla(400, "Motivo inexistente");
                if (desde == null || hasta == null || hasta < desde) return Falla(400, "Fechas invalidas");

                int numero = db.Licencias.Select(l => l.Datos.CDSolicitud_Justificacion).DefaultIfEmpty(0).Max() + 1;
                db.Licencias.Add(new Licencia
                {
                    CDPersona = s.Persona.CDPersona,
                    PER_ID = s.Persona.PER_ID,
                    CDJustificacion = tipo.CDJustificacion,
                    Datos = new Licencia_Persona
                    {
                        CDSolicitud_Justificacion = numero,
                        DSJustificacion = tipo.DSJustificacion,
                        DTFechaDesde = desde,
                        DTFechaHasta = hasta,
                        DTFechaSolicito = AhoraAR(),
                        DSObservacion = Valor(r, "DSObservacion", cuerpo),
                        Estado = "Pendiente"
                    }
                });
                db.Guardar();
                return Json(numero);
            }
        }

        /// <summary>
        /// POST PdfConvert: el cuerpo es el base64 de una imagen (texto JSON); devuelve el base64 de
        /// un PDF de una pagina con esa imagen.
        /// </summary>
        private static async Task<IResult> PdfConvert(HttpRequest r)
        {
            Sesion s = Autenticar(r);
            if (s == null) return SinSesion();
            JToken cuerpo = await Cuerpo(r);
            string base64 = cuerpo?.Type == JTokenType.String ? (string)cuerpo
                : (cuerpo as JObject)?.Properties().Select(p => p.Value).FirstOrDefault(v => v.Type == JTokenType.String)?.ToString();
            byte[] imagen;
            try
            {
                imagen = Convert.FromBase64String(base64 ?? "");
            }
            catch (FormatException)
            {
                return Falla(400, "El cuerpo no es base64");
            }
            byte[] pdf = imagen.Length == 0 ? null : Archivos.PdfDeImagen(imagen);
            return pdf == null ? Falla(400, "El cuerpo no es una imagen") : Json(Convert.ToBase64String(pdf));
        }

        #endregion

        #region Documentos y mensajes

        /// <summary>
        /// GET sDocuments: con TNOT los mensajes; con FD/FH los documentos (CDE = estado, 0 todos);
        /// si no, los documentos que la persona tiene que subir.
        /// </summary>
        private static IResult Documentos(HttpRequest r)
        {
            Sesion s = Autenticar(r);
            if (s == null) return SinSesion();
            var q = r.Query;
            if (q["CDP"] != $"{s.Persona.CDPersona}") return Falla(403, "Persona ajena");
            lock (db.Bloqueo)
            {
                var propios = db.Documentos.Where(d => d.Datos.CDPersona == s.Persona.CDPersona);
                if (q.ContainsKey("TNOT"))
                {
                    bool todas = string.Equals(q["TNOT"], "Todas", StringComparison.OrdinalIgnoreCase);
                    propios = propios.Where(d => d.Tipo == "Mensaje" && (todas || d.Datos.DTLeido == null));
                }
                else if (q.ContainsKey("FD") || q.ContainsKey("FH"))
                {
                    DateTime desde = Fecha(q["FD"]) ?? DateTime.MinValue, hasta = Fecha(q["FH"]) ?? DateTime.MaxValue;
                    int.TryParse(q["CDE"], out int estado);
                    propios = propios.Where(d => d.Tipo == "Documento" && (estado == 0 || d.Datos.CDEstado == estado)
                        && d.Datos.DTFechaCreacion >= desde && d.Datos.DTFechaCreacion < hasta);
                }
                else
                {
                    propios = propios.Where(d => d.Tipo == "Subir" && !d.Subido);
                }
                return Json(propios.Select(d => d.Datos).OrderByDescending(d => d.DTFechaCreacion).ToList());
            }
        }

        /// <summary>
        /// POST sDocuments: CDN marca un mensaje leido; CDD con DTS un documento leido; CDD sin DTS
        /// confirma que el documento pedido ya esta subido a S3.
        /// </summary>
        private static async Task<IResult> MarcarDocumento(HttpRequest r)
        {
            Sesion s = Autenticar(r);
            if (s == null) return SinSesion();
            var q = r.Query;
            if (q["CDP"] != $"{s.Persona.CDPersona}") return Falla(403, "Persona ajena");
            if (q.ContainsKey("CDE") && q["CDE"] != s.Empresa.GuidToken) return Falla(403, "Empresa ajena");
            string tipo = q.ContainsKey("CDN") ? "Mensaje" : q.ContainsKey("DTS") ? "Documento" : "Subir";
            string id = q.ContainsKey("CDN") ? q["CDN"] : q["CDD"];
            Documento documento;
            lock (db.Bloqueo)
            {
                documento = db.Documentos.FirstOrDefault(d => d.Tipo == tipo && d.Datos.CDPersona == s.Persona.CDPersona
                    && string.Equals(d.Datos.CDDocumento, id, StringComparison.OrdinalIgnoreCase));
            }
            if (documento == null) return Falla(404, "Documento inexistente");

            if (tipo == "Subir")
            {
                bool subido = false;
                using (var s3 = Archivos.ClienteS3())
                {
                    foreach (string clave in Archivos.ClavesSubida(s.Empresa, s.Persona.CDPersona, documento.Datos.CDDocumento))
                    {
                        subido = subido || await Archivos.Existe(s3, KeyConstants.GetData().AWS_Bucket_iC(), clave);
                    }
                }
                if (!subido) return Falla(409, "El archivo no esta en S3");
            }
            lock (db.Bloqueo)
            {
                if (tipo == "Subir")
                {
                    documento.Subido = true;
                    documento.DTSubido = AhoraAR();
                }
                else
                {
                    documento.Datos.DTLeido = documento.Datos.DTLeido ?? Fecha(q["DTS"]) ?? AhoraAR();
                }
                db.Guardar();
            }
            return Json(new { Mensaje = "Documento actualizado" });
        }

        /// <summary>
        /// POST sDocumentos: firma un documento pendiente (estado 2). Cada dato viene en un header
        /// encriptado con la clave por defecto. Deja el PDF firmado en el bucket de iSign.
        /// </summary>
        private static async Task<IResult> FirmarDocumento(HttpRequest r)
        {
            Sesion s = Autenticar(r);
            if (s == null) return SinSesion();
            Func<string, string> dato = nombre => encripter.XD(Valor(r, nombre));
            string conforme = dato("ICC"), observacion = dato("DSO");
            Documento documento;
            lock (db.Bloqueo)
            {
                sCertificado certificado = s.Persona.Certificado;
                if (dato("KEY") != s.Persona.Clave) return Falla(403, "Clave incorrecta");
                if (dato("ATE") != s.Empresa.GuidToken || dato("IDT") != $"{s.Persona.Documento}" || dato("CDP") != $"{s.Persona.CDPersona}") return Falla(403, "Datos de la cuenta incorrectos");
                if (certificado == null || dato("CDC") != certificado.CDCertificado) return Falla(403, "Certificado incorrecto");
                if (certificado.DTFechaVigenciaHasta == null || certificado.DTFechaVigenciaHasta < AhoraAR()) return Falla(409, "Certificado vencido");
                if (conforme != "1" && conforme != "0") return Falla(400, "Conformidad invalida");
                if (conforme == "0" && observacion.Trim().Length < 10) return Falla(400, "La observacion debe tener al menos 10 caracteres");
                documento = db.Documentos.FirstOrDefault(d => d.Tipo == "Documento" && d.Datos.CDPersona == s.Persona.CDPersona
                    && string.Equals(d.Datos.CDDocumento, dato("CDD"), StringComparison.OrdinalIgnoreCase));
                if (documento == null) return Falla(404, "Documento inexistente");
                if (documento.Datos.CDEstado != 2 || documento.Firma != null) return Falla(409, "El documento no esta pendiente de firma");
            }

            var firma = new Firma
            {
                DTFirma = AhoraAR(),
                Conforme = conforme == "1",
                DSObservacion = observacion,
                DSNombre = dato("DSN") is string nombre && nombre != "" ? nombre : $"{s.Persona.DSAPELLIDOS}, {s.Persona.DSNOMBRES}",
                CDCertificado = s.Persona.Certificado.CDCertificado,
                DSCertificado = s.Persona.Certificado.DSCertificado
            };
            var firmado = new Documento { Tipo = documento.Tipo, Texto = documento.Texto, Datos = documento.Datos, Firma = firma };
            string bucket = KeyConstants.GetData().AWS_Bucket_iS();
            string clave = Archivos.ClaveDocumento(s.Empresa, s.Persona.CDPersona, documento.Datos.CDDocumento, true);
            using (var s3 = Archivos.ClienteS3())
            {
                await Archivos.Subir(s3, bucket, clave, Archivos.PdfDocumento(firmado, s.Persona), "application/pdf");
            }
            lock (db.Bloqueo)
            {
                documento.Firma = firma;
                documento.Datos.CDEstado = firma.Conforme ? 3 : 4;
                documento.Datos.DSObservacionEstado = firma.Conforme ? "Firmado conforme" : $"Firmado no conforme: {observacion}";
                documento.Datos.DTLeido = documento.Datos.DTLeido ?? firma.DTFirma;
                documento.Datos.DSURLFirmado = Archivos.UrlPublica(bucket, clave);
                db.Guardar();
            }
            return Json(new { Mensaje = "Documento firmado" });
        }

        #endregion
    }
}
