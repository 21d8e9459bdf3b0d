/*
 * View model for one movement in a list: texts with their colours, a photo, a file, a date, an
 * upload flag and the movement type. The constructor turns raw image bytes into an ImageSource and
 * picks a type icon. It falls back to bundled images, so neither property is left null.
 */
using System;
using System.IO;
using Dll.Shared.norraRix.MobileApps.Models;
using Xamarin.Forms;

namespace norraRix.Personas.Models
{
    public class DisplayProcessMovement
    {
        public string Titulo { get; set; }
        public Color TituloColor { get; set; }
        public string SubTitulo { get; set; }
        public Color SubTituloColor { get; set; }
        public string Mensaje { get; set; }
        public Color MensajeColor { get; set; }
        public ImageSource ShownImage { get; set; }
        /// <summary>
        /// File is stored as given and never read here, because the photo comes only from
        /// imageBytes.
        /// </summary>
        public string File { get; set; }
        public DateTime Fecha { get; set; }
        public bool HasUploaded { get; set; }
        public MovementsType Type { get; set; }
        public ImageSource TypeIcon { get; set; }

        public DisplayProcessMovement(string titulo, Color tituloColor, string subTitulo, Color subTituloColor, string mensaje, Color mensajeColor, byte[] imageBytes, string file, DateTime fecha, bool hasUploaded, MovementsType type)
        {
            Titulo = titulo;
            TituloColor = tituloColor;
            SubTitulo = subTitulo;
            SubTituloColor = subTituloColor;
            Mensaje = mensaje;
            MensajeColor = mensajeColor;
            File = file;
            Fecha = fecha;
            HasUploaded = hasUploaded;
            Type = type;
            try
            {
                // Null or empty bytes show the placeholder face. The stream factory builds a new
                // MemoryStream on each call, so the image can be loaded more than once.
                if (imageBytes != null && imageBytes.Length != 0)
                {
                    ShownImage = ImageSource.FromStream(() => { return new MemoryStream(imageBytes); });
                }
                else
                {
                    ShownImage = ImageSource.FromFile("Images/empty_face.png");
                }
            }
            catch
            {
                ShownImage = ImageSource.FromFile("Images/empty_face.png");
            }

            try
            {
                // Inserted, Offline and Spoofed each have their own icon. Any other MovementsType
                // value, or a failure while loading, shows the alert icon.
                switch (Type)
                {
                    case MovementsType.Inserted:
                        TypeIcon = ImageSource.FromFile("Images/last_movs_inserted.png");
                        break;
                    case MovementsType.Offline:
                        TypeIcon = ImageSource.FromFile("Images/last_movs_offline.png");
                        break;
                    case MovementsType.Spoofed:
                        TypeIcon = ImageSource.FromFile("Images/last_movs_spoofed.png");
                        break;
                    default:
                        TypeIcon = ImageSource.FromFile("Images/alert_alert.png");
                        break;
                }
            }
            catch
            {
                TypeIcon = ImageSource.FromFile("Images/alert_alert.png");
            }
        }
    }
}
