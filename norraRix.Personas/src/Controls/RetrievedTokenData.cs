using System;

namespace norraRix.Personas.Controls
{
    /// <summary>
    /// Datos desencriptados del token de iSign: empresa, credenciales del usuario y de la base de iSign.
    /// </summary>
    public class RetrievedTokenData
    {
        public DateTime? ValidUntil { get; set; }
        public string EmpresaToken { get; set; }
        public string Identificacion { get; set; }
        public string Password { get; set; }
        public string sSRV { get; set; }
        public string sCAT { get; set; }
        public string sUSR { get; set; }
        public string sPWD { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public string Server { get; set; }
        public string Origin { get; set; }
        public string Version { get; set; }
        public string OriginalToken { get; set; }
    }
}
