// Stands in for the app's backend API server: the data it keeps (company, branches, employees,
// documents, messages, leave requests, movements), held in a JSON file that is filled at first
// start from seed.json.
using jalmeRo._Objetos;
using jalmeRo._Objetos.iSign;
using jalmeRo._Objetos.norraRix;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ApiServer
{
    /// <summary>
    /// Estado de la clave de una persona; el numero es el codigo que devuelve sValidacion.
    /// </summary>
    public enum EstadoClave
    {
        Normal = 0,
        CambioInicial = 451,
        SolicitoCambio = 452,
        Bloqueado = 453
    }

    public class Empresa
    {
        public int CDEmpresa { get; set; }
        public string DSRazon_Social { get; set; }
        public string GuidToken { get; set; }
        public string DSBBDD { get; set; }
        public string DSBBDD_Firma { get; set; }
        public string SQL_User { get; set; }
        public string SQL_Pwd { get; set; }
        public string DSTelefono { get; set; }
        public string Version { get; set; }
        public string Server { get; set; }
        public string Origin { get; set; }
        public TB.Objects.ConfiguracionesFirmas FirmaEmpresa { get; set; }
    }

    public class Sucursal
    {
        public int CDSucursal { get; set; }
        public int CDEmpresa { get; set; }
        public string DSSucursal { get; set; }
        public DateTime? DTFechaAlta { get; set; }
        public DateTime? DTFechaBaja { get; set; }
        public double Coordenada1 { get; set; }
        public double Coordenada2 { get; set; }
        public int PrecisionGeolocalizacion { get; set; }
        public int ICValidarGPS { get; set; }
        public string Wifi { get; set; }
        public int BrilloImagen { get; set; }
        public int NitidezImagen { get; set; }
        public int DSThresholdReconocimiento { get; set; }
        public bool ICPermiteFicharDispositivoMovil { get; set; }
        public bool ICPermiteSolicitarLicencia { get; set; }
        public bool ICPermiteAutoDetectarSucursal { get; set; }
        public bool Log { get; set; }
        public bool LogDetallado { get; set; }

        /// <summary>
        /// Segundos en los que un segundo movimiento de la misma persona se toma como repetido.
        /// </summary>
        public int SegundosRepeticion { get; set; }
    }

    public class Persona
    {
        public int CDPersona { get; set; }
        public int PER_ID { get; set; }
        public int CDEmpresa { get; set; }
        public int CDSucursal { get; set; }
        public long Documento { get; set; }
        public string Clave { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public EstadoClave Estado { get; set; }
        public string DSNOMBRES { get; set; }
        public string DSAPELLIDOS { get; set; }
        public string DSMail { get; set; }
        public string CUIL { get; set; }
        public bool PuedePedirLicencias { get; set; }
        public bool PuedeVerHorarios { get; set; }
        public bool PuedeVerFichadas { get; set; }
        public bool MostrarCapacitacion { get; set; }
        public bool MostrarFichar { get; set; }
        public bool ICHabilitarAutoEnrolarRostro { get; set; }
        public DateTime? DTFechaCreacionRostro { get; set; }

        /// <summary>
        /// Certificado de firma; DSMail se toma siempre de la persona.
        /// </summary>
        public sCertificado Certificado { get; set; }
    }

    /// <summary>
    /// Documento, documento a subir o mensaje (Tipo "Documento", "Subir", "Mensaje"). Datos es lo
    /// que ve la app; Texto es el contenido del PDF que publica el back office.
    /// </summary>
    public class Documento
    {
        public string Tipo { get; set; }
        public string Texto { get; set; }
        public bool Adjunto { get; set; }
        public bool Subido { get; set; }
        public DateTime? DTSubido { get; set; }
        public Firma Firma { get; set; }
        public Documento_Persona Datos { get; set; }
    }

    public class Firma
    {
        public DateTime DTFirma { get; set; }
        public bool Conforme { get; set; }
        public string DSObservacion { get; set; }
        public string DSNombre { get; set; }
        public string CDCertificado { get; set; }
        public string DSCertificado { get; set; }
    }

    public class TipoJustificacion
    {
        public int CDEmpresa { get; set; }
        public int CDJustificacion { get; set; }
        public string DSJustificacion { get; set; }
    }

    /// <summary>
    /// Solicitud de licencia; Adjuntos son los textos de los PDF adjuntos que trae la semilla.
    /// </summary>
    public class Licencia
    {
        public int CDPersona { get; set; }
        public int PER_ID { get; set; }
        public int CDJustificacion { get; set; }
        public List<string> Adjuntos { get; set; } = new List<string>();
        public Licencia_Persona Datos { get; set; }
    }

    public class Movimiento
    {
        public DateTime FechaHora { get; set; }
        public int PER_ID { get; set; }
        public int MovFinger { get; set; }
        public int MovEvent { get; set; }
        public int CDSucursal { get; set; }
        public int By { get; set; }
        public string MotorBiometrico { get; set; }
        public string DeviceSerial { get; set; }
        public string Coordenadas { get; set; }
        public string AppVersion { get; set; }
        public string S3Key { get; set; }
        public int Resultado { get; set; }
        public string DSEvent { get; set; }
        public DateTime DTInsertado { get; set; }
    }

    /// <summary>
    /// Imagen de la cartelera de novedades de una empresa (se dibuja con su titulo y color).
    /// </summary>
    public class Novedad
    {
        public int CDEmpresa { get; set; }
        public string Nombre { get; set; }
        public string Titulo { get; set; }
        public string Color { get; set; }
    }

    public class Recupero
    {
        public long Documento { get; set; }
        public string DSMail { get; set; }
        public DateTime DTSolicitud { get; set; }
    }

    /// <summary>
    /// Todos los datos del servidor. Cada cambio se guarda enseguida en el archivo.
    /// </summary>
    public class BaseDatos
    {
        public List<Empresa> Empresas { get; set; } = new List<Empresa>();
        public List<Sucursal> Sucursales { get; set; } = new List<Sucursal>();
        public List<TipoJustificacion> Justificaciones { get; set; } = new List<TipoJustificacion>();
        public List<Persona> Personas { get; set; } = new List<Persona>();
        public List<Documento> Documentos { get; set; } = new List<Documento>();
        public List<Licencia> Licencias { get; set; } = new List<Licencia>();
        public List<Novedad> Novedades { get; set; } = new List<Novedad>();
        public List<Movimiento> Movimientos { get; set; } = new List<Movimiento>();
        public List<Recupero> Recuperos { get; set; } = new List<Recupero>();

        [JsonIgnore]
        public string Archivo { get; private set; }

        [JsonIgnore]
        public readonly object Bloqueo = new object();

        private static readonly JsonSerializerSettings ajustes = new JsonSerializerSettings
        {
            DateFormatString = "yyyy-MM-ddTHH:mm:ss",
            DateTimeZoneHandling = DateTimeZoneHandling.Unspecified,
            Formatting = Formatting.Indented
        };

        /// <summary>
        /// Abre el archivo de datos; si no existe (o se pide reiniciar) lo llena desde la semilla.
        /// </summary>
        public static BaseDatos Abrir(string archivo, string semilla, bool reiniciar)
        {
            bool nuevo = reiniciar || !File.Exists(archivo);
            BaseDatos db = JsonConvert.DeserializeObject<BaseDatos>(File.ReadAllText(nuevo ? semilla : archivo), ajustes);
            db.Archivo = archivo;
            if (nuevo)
            {
                db.Guardar();
            }
            return db;
        }

        public void Guardar()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(Archivo)));
            string temporal = Archivo + ".tmp";
            File.WriteAllText(temporal, JsonConvert.SerializeObject(this, ajustes));
            File.Move(temporal, Archivo, true);
        }

        public Empresa EmpresaDe(Persona persona) => Empresas.FirstOrDefault(e => e.CDEmpresa == persona.CDEmpresa);

        public Sucursal SucursalDe(Persona persona) => Sucursales.FirstOrDefault(s => s.CDSucursal == persona.CDSucursal);

        public Persona PersonaPorDocumento(string documento) => Personas.FirstOrDefault(p => $"{p.Documento}" == documento?.Trim());
    }
}
