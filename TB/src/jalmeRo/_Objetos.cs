/*
 * Plain data shapes for service responses and requests: a signing certificate, mail settings,
 * login data, validation tokens, documents and leave requests. None of them validate anything; the
 * constructors only copy their arguments into properties. Validacion.Return_Tokens reuses the six
 * sValidacion.Return_Tokens properties and adds a constructor that fills them all.
 */
using System;

namespace jalmeRo._Objetos
{
    /// <summary>
    /// Certificado de firma del empleado (GET sCertificado).
    /// </summary>
    public class sCertificado
    {
        public string CDCertificado { get; set; }
        public string DSCertificado { get; set; }
        public string DSMail { get; set; }
        /// <summary>
        /// Nullable, so a certificate with no end date keeps null here instead of a default date.
        /// </summary>
        public DateTime? DTFechaVigenciaHasta { get; set; }
    }

    /// <summary>
    /// Configuracion de correo (GET api/Mailer).
    /// </summary>
    public class oMailer
    {
        public string Mail_Address { get; set; }
        public string Mail_Shower { get; set; }
        public string Mail_User { get; set; }
        public string Mail_Password { get; set; }
        public string Mail_Smtp { get; set; }
        /// <summary>
        /// Mail_Port and Mail_TimeOut are 0 and Mail_SSL is false whenever the source does not set
        /// them.
        /// </summary>
        public int Mail_Port { get; set; }
        public int Mail_TimeOut { get; set; }
        public bool Mail_SSL { get; set; }
    }

    /// <summary>
    /// Datos de la empresa y del empleado al iniciar sesion (GET sDataLogin).
    /// </summary>
    public class sDataLogin
    {
        /// <summary>
        /// The company and person codes are strings here, while Documento_Persona.CDPersona is an
        /// int, so comparing the two needs a conversion.
        /// </summary>
        public string CDEmpresa { get; set; }
        public string CDPersona { get; set; }
        public string PER_ID { get; set; }
        public string DSNOMBRES { get; set; }
        public string DSAPELLIDOS { get; set; }
        public string DSRazon_Social { get; set; }
        public string DSBBDD { get; set; }
        public string DSTelefono { get; set; }
        public string DSMail { get; set; }
        public string CUIL { get; set; }
        public string SQL_User { get; set; }
        public string SQL_Pwd { get; set; }
        /// <summary>
        /// These permission flags default to false, so any flag the data leaves unset reads as not
        /// allowed.
        /// </summary>
        public bool PuedePedirLicencias { get; set; }
        public bool PuedeVerHorarios { get; set; }
        public bool PuedeVerFichadas { get; set; }
        public bool MostrarCapacitacion { get; set; }
        public bool MostrarFichar { get; set; }

        /// <summary>
        /// Usuario SQL de la base de la empresa.
        /// </summary>
        public string nSQL_User()
        {
            // Returns the stored SQL_User unchanged; nSQL_Pwd below does the same for SQL_Pwd.
            return SQL_User;
        }

        /// <summary>
        /// Clave SQL de la base de la empresa.
        /// </summary>
        public string nSQL_Pwd()
        {
            return SQL_Pwd;
        }
    }
}

namespace jalmeRo._Objetos.sValidacion
{
    /// <summary>
    /// Credenciales encriptadas que se envian para validar (sValidacion, sRecuperacion, sCompletarCert).
    /// </summary>
    public class Master_Tokens
    {
        /// <summary>
        /// Stores the document and secret exactly as passed, without transforming them, together
        /// with the product and API version.
        /// </summary>
        public Master_Tokens(string docEncrypted, string secretEncrypted, _Tipos.Product_Data product, string apiVersion)
        {
            Doc = docEncrypted;
            Secret = secretEncrypted;
            Product_Id = product;
            Api_Version = apiVersion;
        }

        public string Doc { get; set; }
        public string Secret { get; set; }
        public _Tipos.Product_Data Product_Id { get; set; }
        public string Api_Version { get; set; }
    }

    /// <summary>
    /// Token de iSign devuelto por sValidacion.
    /// </summary>
    public class Return_Tokens
    {
        /// <summary>
        /// There is no constructor, so every property stays null or default until it is set.
        /// </summary>
        public string Access_Token { get; set; }
        public string Refresh_Token { get; set; }
        public _Tipos.Product_Data Product_Id { get; set; }
        public string Version { get; set; }
        public string Origin { get; set; }
        public string Server { get; set; }
    }
}

namespace jalmeRo._Objetos.Validacion
{
    /// <summary>
    /// Token de norraRix armado por la app despues del login.
    /// </summary>
    public class Return_Tokens : sValidacion.Return_Tokens
    {
        /// <summary>
        /// Server comes before origin in the parameter list, although the properties are declared
        /// Origin then Server, so positional callers must follow this parameter order.
        /// </summary>
        public Return_Tokens(string access_Token, string refresh_Token, _Tipos.Product_Data product_Id, string version, string server, string origin)
        {
            Access_Token = access_Token;
            Refresh_Token = refresh_Token;
            Product_Id = product_Id;
            Version = version;
            Server = server;
            Origin = origin;
        }
    }
}

namespace jalmeRo._Objetos.iSign
{
    /// <summary>
    /// Documento (o notificacion) de una persona.
    /// </summary>
    public class Documento_Persona
    {
        /// <summary>
        /// CDDocumento is a string while the other codes are ints. The dates are nullable and stay
        /// null when not given.
        /// </summary>
        public string CDDocumento { get; set; }
        public int CDTipoDocumento { get; set; }
        public int CDPersona { get; set; }
        public int CDSoftware { get; set; }
        public int CDEstado { get; set; }
        public DateTime? DTFechaCreacion { get; set; }
        public DateTime? DTLeido { get; set; }
        public DateTime? DTDesde { get; set; }
        public DateTime? DTHasta { get; set; }
        public string DSDocumento { get; set; }
        public string DSObservacion { get; set; }
        public string DSObservacionEstado { get; set; }
        public string DSUrlImagen { get; set; }
        public string DSURLFirmado { get; set; }
    }
}

namespace jalmeRo._Objetos.norraRix
{
    /// <summary>
    /// Solicitud de licencia de una persona.
    /// </summary>
    public class Licencia_Persona
    {
        /// <summary>
        /// Estado is free text. Approval and rejection each have their own nullable date and user,
        /// so a request can carry neither.
        /// </summary>
        public int CDSolicitud_Justificacion { get; set; }
        public string DSJustificacion { get; set; }
        public DateTime? DTFechaDesde { get; set; }
        public DateTime? DTFechaHasta { get; set; }
        public DateTime? DTFechaSolicito { get; set; }
        public string DSObservacion { get; set; }
        public string Estado { get; set; }
        public DateTime? DTFechaAprobo { get; set; }
        public string DSUsuario_Aprobo { get; set; }
        public DateTime? DTFechaRechazo { get; set; }
        public string DSUsuario_Rechazo { get; set; }
        public string DSObservacionRespuesta { get; set; }
    }
}
