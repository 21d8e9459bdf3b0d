/*
 * Person entry whose display string is built once in the constructor.
 */
namespace norraRix.Personas.Models
{
    public class Persona
    {
        public int CDPersona { get; set; }
        public int PER_ID { get; set; }
        public string DSNombres { get; set; } = "";
        public string DSApellidos { get; set; } = "";
        public string DocNumber { get; set; } = "";
        public string Displayer { get; set; } = "";

        public Persona(int _CDPersona, int _PER_ID, string _DSNombres, string _DSApellidos, string _DocNumber)
        {
            this.CDPersona = _CDPersona;
            this.PER_ID = _PER_ID;
            this.DSNombres = _DSNombres;
            this.DSApellidos = _DSApellidos;
            this.DocNumber = _DocNumber;
            // Formats last names, first names and document, for example "B, A [123]". Later
            // changes to those properties do not update Displayer.
            this.Displayer = string.Format("{0}, {1} [{2}]", DSApellidos, DSNombres, DocNumber);
        }
    }

}
