/*
 * Justification option: a numeric code and its description text.
 */
namespace norraRix.Personas.Models
{
    public class Justificacion
    {
        public int CDJustificacion { get; set; }
        public string DSJustificacion { get; set; } = string.Empty;
    }
}
