/*
 * Connection and token settings for a company's two back-end services. Every string defaults to
 * empty, so unset values are never null.
 */
namespace norraRix.Personas.Models
{
    public class Configuracion
    {
        public string ConnectionString { get; set; } = string.Empty;
        public string Server { get; set; } = string.Empty;
        public string Catalog { get; set; } = string.Empty;
        public string User { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string HexToken { get; set; } = string.Empty;
    }

    /// <summary>
    /// Adds the token and phone used by the norraRix back end.
    /// </summary>
    public class NorraRixConfiguracion : Configuracion
    {
        public jalmeRo._Objetos.Validacion.Return_Tokens Token { get; set; }
        public string Telefono { get; set; } = string.Empty;
    }

    public class ISignConfiguracion : Configuracion
    {
        /// <summary>
        /// This Return_Tokens comes from the sValidacion namespace and is a different type from the
        /// one in NorraRixConfiguracion.
        /// </summary>
        public jalmeRo._Objetos.sValidacion.Return_Tokens Token { get; set; }
    }
}
