namespace TB.Objects
{
    /// <summary>
    /// Posicion y aspecto de la firma del empleado sobre los documentos; Logo es la URL de la imagen.
    /// </summary>
    public class ConfiguracionesFirmas
    {
        public int PosX { get; set; }
        public int PosY { get; set; }
        public int SzeX { get; set; }
        public int SzeY { get; set; }
        public int HAlign { get; set; }
        public int VAlign { get; set; }
        public int TAlign { get; set; }
        public int LogoOpacity { get; set; }
        public int LogoAngle { get; set; }
        public int OffSetX { get; set; }
        public int OffSetY { get; set; }
        public int FntSze { get; set; }
        public int Opacity { get; set; }
        public int Angle { get; set; }
        public string Logo { get; set; }

        /// <summary>
        /// Valores por defecto para la firma de un empleado.
        /// </summary>
        public static ConfiguracionesFirmas Default_Empleados()
        {
            return new ConfiguracionesFirmas() { PosX = 0, PosY = 0, SzeX = 150, SzeY = 60, FntSze = 8, Opacity = 100, LogoOpacity = 100 };
        }
    }
}
