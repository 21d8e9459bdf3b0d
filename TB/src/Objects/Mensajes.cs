/*
 * Holds one employee notification and derives its display values from it. Fecha formats the
 * timestamp as dd/MM/yyyy HH:mm. Clr and Img pick hex colours from Colores according to the read
 * flag, so changing Leido changes both.
 */
using System;

namespace TB.Objects
{
    /// <summary>
    /// Notificacion (mensaje) de un empleado, como se muestra en la lista.
    /// </summary>
    public class Mensajes
    {
        public Mensajes() { }

        public Mensajes(int id, DateTime dt, string titulo, string mensaje, bool leido)
        {
            Id = id;
            DT = dt;
            Titulo = titulo;
            Mensaje = mensaje;
            Leido = leido;
        }

        public int Id { get; set; }
        public DateTime DT { get; set; }
        public string Titulo { get; set; }
        public string Mensaje { get; set; }
        public bool Leido { get; set; }
        public string Fecha => DT.ToString("dd/MM/yyyy HH:mm");
        /// <summary>
        /// Read messages get a white background and unread ones a light blue background.
        /// </summary>
        public string Clr => Leido ? Colores.Leido : Colores.NoLeido;
        /// <summary>
        /// The icon colour is grey once the message is read and blue while it is unread.
        /// </summary>
        public string Img => Leido ? Colores.Gris : Colores.Azul;
    }

    /// <summary>
    /// Colores (hex) de los estados que muestran las listas.
    /// </summary>
    public static class Colores
    {
        public const string Leido = "#FFFFFF";
        public const string NoLeido = "#E8F1FB";
        public const string Gris = "#9E9E9E";
        public const string Azul = "#1E88E5";
        public const string Verde = "#43A047";
        public const string Rojo = "#E53935";
        public const string Naranja = "#FB8C00";
    }
}
