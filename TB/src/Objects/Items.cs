using System.Drawing;
using System.IO;

namespace TB.Objects
{
    /// <summary>
    /// Lugar de un adjunto a subir a S3. URL guarda la extension del archivo; vacia = lugar libre.
    /// </summary>
    public class Items4S3
    {
        public Items4S3(string Id, string RtaDestino, string FleDestino, string URL, Color Clr, Color FClr, Stream Str, string Img)
        {
            this.Id = Id;
            // Id_original keeps the Id given here. Id has a setter and may change later, so
            // compare against Id_original to find the starting value.
            Id_original = Id;
            this.RtaDestino = RtaDestino;
            this.FleDestino = FleDestino;
            this.URL = URL;
            this.Clr = Clr;
            this.FClr = FClr;
            this.Str = Str;
            this.Img = Img;
        }

        public string Id { get; set; }
        public string Id_original { get; set; }
        public string RtaDestino { get; set; }
        public string FleDestino { get; set; }
        public string URL { get; set; }
        public Color Clr { get; set; }
        public Color FClr { get; set; }
        public Stream Str { get; set; }
        public string Img { get; set; }
    }

    /// <summary>
    /// Adjunto ya subido a S3, para mostrar.
    /// </summary>
    public class ItemsS3
    {
        public ItemsS3(string id, string rtaDestino, string fleDestino, string url, string img)
        {
            this.id = id;
            RtaDestino = rtaDestino;
            FleDestino = fleDestino;
            URL = url;
            Img = img;
        }

        /// <summary>
        /// Lower-case id, unlike the other properties. Bindings must use this exact name.
        /// </summary>
        public string id { get; set; }
        public string RtaDestino { get; set; }
        public string FleDestino { get; set; }
        public string URL { get; set; }
        public string Img { get; set; }
    }
}
