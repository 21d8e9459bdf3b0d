using jalmeRo._Objetos.norraRix;

namespace TB.Objects
{
    /// <summary>
    /// Solicitud de licencia, como se muestra en la lista; el color sigue al estado.
    /// </summary>
    public class Licencias
    {
        public Licencias() { }

        public Licencias(Licencia_Persona licencia)
        {
            Licencia = licencia;
        }

        public Licencia_Persona Licencia { get; set; }
        /// <summary>
        /// Null without a Licencia; otherwise the request number as text.
        /// </summary>
        public string Id => Licencia == null ? null : $"{Licencia.CDSolicitud_Justificacion}";
        public string Estado => Licencia?.Estado ?? "";
        public string Titulo => Licencia?.DSJustificacion;
        public string Fecha => Licencia?.DTFechaSolicito?.ToString("dd/MM/yyyy") ?? "";
        public string Clr => Colores.Leido;
        public string Img
        {
            get
            {
                // The state is compared upper-cased, so any casing matches. Empty or unknown
                // states, including no Licencia at all, fall to orange.
                switch (Estado.ToUpper())
                {
                    case "APROBADA": return Colores.Verde;
                    case "RECHAZADA": return Colores.Rojo;
                    default: return Colores.Naranja;
                }
            }
        }
    }
}
