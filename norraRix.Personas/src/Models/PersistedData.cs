/*
 * Cached lists for the app's screens: the base type holds only the expiry time, and each subclass
 * adds one list, with the Licencias and Documentos records also keeping a Tipo string. No member
 * here compares ValidUntil with the clock.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace norraRix.Personas.Models
{
    /// <summary>
    /// Cached data; ValidUntil marks when the cache expires, and null means no expiry date is set.
    /// </summary>
    public class PersistedData
    {
        public DateTime? ValidUntil { get; set; }
    }
    public class MensajesPersistedData : PersistedData
    {
        public List<TB.Objects.Mensajes> Mensajes { get; set; }
    }
    public class NovedadesPersistedData : PersistedData
    {
        /// <summary>
        /// Stores ImageSource objects, not raw bytes or addresses.
        /// </summary>
        public List<ImageSource> Novedades { get; set; }
    }
    public class LicenciasPersistedData : PersistedData
    {
        public List<TB.Objects.Licencias> Licencias { get; set; }
        public string Tipo { get; set; }
    }
    public class JustificacionesPersistedData : PersistedData
    {
        public List<Justificacion> Justificaciones { get; set; }
    }
    public class DocumentosPersistedData : PersistedData
    {
        public List<TB.Objects.Documentos> Documentos { get; set; }
        public string Tipo { get; set; }
    }
    /// <summary>
    /// Same list type as DocumentosPersistedData but with no Tipo, kept as its own record type.
    /// </summary>
    public class DocumentosForUploadPersistedData : PersistedData
    {
        public List<TB.Objects.Documentos> Documentos { get; set; }
    }
}
