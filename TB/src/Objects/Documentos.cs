using jalmeRo._Objetos.iSign;

namespace TB.Objects
{
    /// <summary>
    /// Documento de un empleado, como se muestra en la lista. Estado 2 = pendiente de firma.
    /// </summary>
    public class Documentos
    {
        public Documentos() { }

        public Documentos(Documento_Persona documento, bool seleccionado)
        {
            Documento = documento;
            Seleccionado = seleccionado;
        }

        public Documento_Persona Documento { get; set; }
        public bool Seleccionado { get; set; }
        public string Id => Documento?.CDDocumento;
        /// <summary>
        /// This is 0 when there is no Documento, so an empty row never shows as pending.
        /// </summary>
        public int Estado => Documento?.CDEstado ?? 0;
        public string Titulo => Documento?.DSDocumento;
        public string Periodo => Documento?.DTDesde?.ToString("MM/yyyy") ?? "";
        public string Fecha => Documento?.DTFechaCreacion?.ToString("dd/MM/yyyy") ?? "";
        public string Clr => Documento?.DTLeido == null ? Colores.NoLeido : Colores.Leido;
        /// <summary>
        /// State 2 wins over a signed URL: a pending document shows orange even when DSURLFirmado
        /// is set.
        /// </summary>
        public string Img => Estado == 2 ? Colores.Naranja : !string.IsNullOrEmpty(Documento?.DSURLFirmado) ? Colores.Verde : Colores.Azul;
    }
}
