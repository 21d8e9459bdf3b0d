namespace norraRix.Personas.Entities
{
    /// <summary>
    /// Sucursal con su distancia (en metros) a la ubicacion actual.
    /// </summary>
    public class SucursalesDetectables
    {
        public SucursalesDetectables(TB.Objects.Sucursales sucursales, double distancia)
        {
            Sucursales = sucursales;
            Distancia = distancia;
        }

        public TB.Objects.Sucursales Sucursales { get; set; }
        public double Distancia { get; set; }
    }
}
