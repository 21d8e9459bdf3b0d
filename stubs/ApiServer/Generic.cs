// Stands in for the app's backend API server: the Generic SQL tunnel (GET api/Generic). It reads
// the connection string and the SQL text from the encrypted tokens and runs the stored procedures
// that the app calls against the server's own data.
using Dll.Shared.norraRix.MobileApps.Helpers;
using Dll.Shared.norraRix.MobileApps.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using static TB.Sql;

namespace ApiServer
{
    public static class Generic
    {
        private const string Separador = "<#SPLIT-STREAM#>";
        private static readonly EncriptionHelper encripter = new EncriptionHelper();

        /// <summary>
        /// Atiende una llamada al tunel: devuelve el estado HTTP y el objeto a enviar como JSON.
        /// </summary>
        public static (int estado, object cuerpo) Ejecutar(BaseDatos db, string accessToken, string refreshToken, string tdc, string productId, string ldp)
        {
            string acceso = encripter.XD(accessToken, $"{tdc}{productId}");
            if (acceso == "")
            {
                acceso = encripter.XD(accessToken, $"{tdc}{(int)ProductData.norraRixLicensesHub}");
            }
            string[] partesAcceso = acceso.Split(new[] { Separador }, StringSplitOptions.None);
            string[] partesRefresh = encripter.XD(refreshToken, accessToken).Split(new[] { Separador }, StringSplitOptions.None);
            if (partesAcceso.Length != 2 || partesRefresh.Length != 2 || partesRefresh[1] != partesAcceso[0] ||
                !DateTime.TryParseExact(partesAcceso[0], "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime vence))
            {
                return (401, new { Mensaje = "Tokens invalidos" });
            }
            if (vence < DateTime.UtcNow.AddMinutes(-1))
            {
                return (401, new { Mensaje = "Token vencido" });
            }

            var conexion = partesAcceso[1].Split(';').Select(p => p.Split(new[] { '=' }, 2)).Where(p => p.Length == 2)
                .GroupBy(p => p[0].Trim(), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Last()[1].Trim(), StringComparer.OrdinalIgnoreCase);
            conexion.TryGetValue("Initial Catalog", out string catalogo);
            conexion.TryGetValue("User ID", out string usuario);
            conexion.TryGetValue("Password", out string clave);

            var sql = Parsear(partesRefresh[0]);
            if (sql == null)
            {
                return (400, new { Mensaje = "Sentencia invalida" });
            }

            lock (db.Bloqueo)
            {
                Empresa empresa = db.Empresas.FirstOrDefault(e => string.Equals(e.DSBBDD, catalogo, StringComparison.OrdinalIgnoreCase));
                if (empresa == null || empresa.SQL_User != usuario || empresa.SQL_Pwd != clave)
                {
                    return (401, new { Mensaje = "Conexion rechazada" });
                }

                switch (sql.Value.nombre.ToUpperInvariant())
                {
                    case "SP_DETALLESDATOSPERSONA_V4":
                        return DetallesDatosPersona(db, empresa, ldp);
                    case "SP_INSERTARMOVIMIENTO_ONLINE_CERTIFICADO":
                        return InsertarMovimiento(db, empresa, sql.Value.argumentos);
                    case "SP_CONFIRMARENROLAMIENTOROSTRO":
                        return ConfirmarEnrolamiento(db, empresa, sql.Value.argumentos);
                    default:
                        return (400, new { Mensaje = $"Procedimiento desconocido: {sql.Value.nombre}" });
                }
            }
        }

        /// <summary>
        /// Separa "[EXEC] NOMBRE arg, 'texto', ..." en el nombre y sus argumentos ('' dentro de las
        /// comillas es una comilla). Null si la sentencia esta mal formada.
        /// </summary>
        public static (string nombre, List<string> argumentos)? Parsear(string sentencia)
        {
            string s = (sentencia ?? "").Trim();
            if (s.StartsWith("EXEC ", StringComparison.OrdinalIgnoreCase)) s = s.Substring(5).TrimStart();
            int fin = 0;
            while (fin < s.Length && !char.IsWhiteSpace(s[fin])) fin++;
            string nombre = s.Substring(0, fin);
            var argumentos = new List<string>();
            int i = fin;
            while (true)
            {
                while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
                if (i >= s.Length) break;
                var valor = new StringBuilder();
                if (s[i] == '\'')
                {
                    for (i++; ; i++)
                    {
                        if (i >= s.Length) return null;
                        if (s[i] == '\'')
                        {
                            if (i + 1 < s.Length && s[i + 1] == '\'') { valor.Append('\''); i++; }
                            else { i++; break; }
                        }
                        else valor.Append(s[i]);
                    }
                    while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
                }
                else
                {
                    while (i < s.Length && s[i] != ',') valor.Append(s[i++]);
                }
                argumentos.Add(valor.ToString().Trim());
                if (i < s.Length && s[i] != ',') return null;
                i++;
            }
            return nombre.Length == 0 ? ((string, List<string>)?)null : (nombre, argumentos);
        }

        private static (int, object) DetallesDatosPersona(BaseDatos db, Empresa empresa, string ldp)
        {
            List<SqlSenderParameters> parametros;
            try
            {
                parametros = JsonConvert.DeserializeObject<List<SqlSenderParameters>>(encripter.XD(ldp));
            }
            catch (JsonException)
            {
                parametros = null;
            }
            if (parametros == null)
            {
                return (400, new { Mensaje = "LDP invalido" });
            }

            string cdPersona = $"{parametros.FirstOrDefault(p => p.Nombre == "@CDPersona")?.Valor}";
            Persona persona = db.Personas.FirstOrDefault(p => p.CDEmpresa == empresa.CDEmpresa && $"{p.CDPersona}" == cdPersona);
            if (persona == null)
            {
                return (404, new { Mensaje = "Persona inexistente" });
            }
            Sucursal sucursal = db.SucursalDe(persona) ?? new Sucursal { DSSucursal = "" };

            var salidas = new Dictionary<string, object>
            {
                ["@ICHabilitarAutoEnrolarRostro"] = persona.ICHabilitarAutoEnrolarRostro ? "1" : "0",
                ["@CDSucursal"] = sucursal.CDSucursal,
                ["@DSSucursal"] = sucursal.DSSucursal ?? "",
                ["@Log"] = sucursal.Log ? "1" : "0",
                ["@LogDetallado"] = sucursal.LogDetallado ? "1" : "0",
                ["@ICValidarGPS"] = sucursal.ICValidarGPS,
                ["@Wifi"] = sucursal.Wifi ?? "",
                ["@Coordenada1"] = sucursal.Coordenada1,
                ["@Coordenada2"] = sucursal.Coordenada2,
                ["@PrecisionGeolocalizacion"] = sucursal.PrecisionGeolocalizacion,
                ["@BrilloImagen"] = sucursal.BrilloImagen,
                ["@NitidezImagen"] = sucursal.NitidezImagen,
                ["@DSThresholdReconocimiento"] = sucursal.DSThresholdReconocimiento,
                ["@ICPermiteFicharDispositivoMovil"] = sucursal.ICPermiteFicharDispositivoMovil ? "1" : "0",
                ["@ICPermiteSolicitarLicencia"] = sucursal.ICPermiteSolicitarLicencia ? "1" : "0",
                ["@ICPermiteAutoDetectarSucursal"] = sucursal.ICPermiteAutoDetectarSucursal ? "1" : "0",
                ["@DTFechaCreacionRostro"] = persona.DTFechaCreacionRostro?.ToString("yyyy-MM-dd HH:mm:ss") ?? ""
            };
            foreach (SqlSenderParameters parametro in parametros)
            {
                if (parametro.Direccion != System.Data.ParameterDirection.Input && salidas.TryGetValue(parametro.Nombre ?? "", out object valor))
                {
                    parametro.Valor = valor;
                }
                parametro.Valor = parametro.Valor ?? "";
            }
            return (200, new SqlReturnParameters(null, parametros));
        }

        private static (int, object) InsertarMovimiento(BaseDatos db, Empresa empresa, List<string> a)
        {
            if (a.Count < 11 || !DateTime.TryParseExact(a[0], "yyyyMMdd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime fecha) ||
                !int.TryParse(a[1], out int perId) || !int.TryParse(a[4], out int cdSucursal))
            {
                return (400, new { Mensaje = "Parametros invalidos" });
            }
            int.TryParse(a[2], out int movFinger);
            int.TryParse(a[3], out int movEvent);
            int.TryParse(a[5], out int by);

            Persona persona = db.Personas.FirstOrDefault(p => p.CDEmpresa == empresa.CDEmpresa && p.PER_ID == perId);
            if (persona == null)
            {
                return (200, new[] { Fila(0, "Persona no registrada", fecha, 0) });
            }
            Sucursal sucursal = db.Sucursales.FirstOrDefault(s => s.CDEmpresa == empresa.CDEmpresa && s.CDSucursal == cdSucursal) ?? db.SucursalDe(persona);
            if (sucursal == null || !sucursal.ICPermiteFicharDispositivoMovil)
            {
                return (200, new[] { Fila(0, "Sucursal no habilitada", fecha, 0) });
            }

            Movimiento anterior = db.Movimientos.Where(m => m.PER_ID == perId && m.Resultado > 0)
                .OrderBy(m => Math.Abs((m.FechaHora - fecha).TotalSeconds)).FirstOrDefault();
            if (anterior != null)
            {
                double diferencia = Math.Abs((anterior.FechaHora - fecha).TotalSeconds);
                if (diferencia < sucursal.SegundosRepeticion)
                {
                    return (200, new[] { Fila(-2, "Movimiento repetido", anterior.FechaHora, (int)Math.Ceiling(sucursal.SegundosRepeticion - diferencia)) });
                }
            }

            int previos = db.Movimientos.Count(m => m.PER_ID == perId && m.Resultado > 0 && m.FechaHora.Date == fecha.Date && m.FechaHora < fecha);
            var movimiento = new Movimiento
            {
                FechaHora = fecha,
                PER_ID = perId,
                MovFinger = movFinger,
                MovEvent = movEvent,
                CDSucursal = sucursal.CDSucursal,
                By = by,
                MotorBiometrico = a[6],
                DeviceSerial = a[7],
                Coordenadas = a[8],
                AppVersion = a[9],
                S3Key = a[10],
                Resultado = previos % 2 == 0 ? 1 : 2,
                DSEvent = previos % 2 == 0 ? "Entrada" : "Salida",
                DTInsertado = Program.AhoraAR()
            };
            db.Movimientos.Add(movimiento);
            db.Guardar();
            return (200, new[] { Fila(movimiento.Resultado, movimiento.DSEvent, fecha, 0) });
        }

        private static object Fila(int resultado, string evento, DateTime fecha, int segundos) => new Dictionary<string, object>
        {
            ["RESULTADO"] = resultado,
            ["DSEvent"] = evento,
            ["GetDateInsertado"] = fecha.ToString("yyyyMMdd HH:mm:ss"),
            ["CantidadSegundosDiferencia"] = segundos
        };

        private static (int, object) ConfirmarEnrolamiento(BaseDatos db, Empresa empresa, List<string> a)
        {
            Persona persona = db.Personas.FirstOrDefault(p => p.CDEmpresa == empresa.CDEmpresa && a.Count > 0 && $"{p.PER_ID}" == a[0]);
            if (persona == null)
            {
                return (200, 0);
            }
            persona.DTFechaCreacionRostro = Program.AhoraAR();
            persona.ICHabilitarAutoEnrolarRostro = false;
            db.Guardar();
            return (200, 1);
        }
    }
}
