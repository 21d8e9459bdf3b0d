using System;

namespace TB.Objects
{
    /// <summary>
    /// Sucursal con su area de geolocalizacion (coordenadas y precision en metros).
    /// </summary>
    public class Sucursales
    {
        /// <summary>
        /// All arguments are positional. The last three are doubles in the order coordinate 1,
        /// coordinate 2, precision, so swapping them at a call site still compiles.
        /// </summary>
        public Sucursales(int CDSucursal, string DSSucursal, DateTime fechaAlta, DateTime? fechaBaja, bool permiteFichar, bool permiteEnrolar, bool validaGPS, bool activa, double DSCoordenada1, double DSCoordenada2, double DSPrecisionGeolocalizacion)
        {
            this.CDSucursal = CDSucursal;
            this.DSSucursal = DSSucursal;
            FechaAlta = fechaAlta;
            FechaBaja = fechaBaja;
            PermiteFichar = permiteFichar;
            PermiteEnrolar = permiteEnrolar;
            ValidaGPS = validaGPS;
            Activa = activa;
            this.DSCoordenada1 = DSCoordenada1;
            this.DSCoordenada2 = DSCoordenada2;
            this.DSPrecisionGeolocalizacion = DSPrecisionGeolocalizacion;
        }

        public int CDSucursal { get; set; }
        public string DSSucursal { get; set; }
        public DateTime FechaAlta { get; set; }
        /// <summary>
        /// Nullable, unlike FechaAlta, so readers must handle a missing value.
        /// </summary>
        public DateTime? FechaBaja { get; set; }
        public bool PermiteFichar { get; set; }
        public bool PermiteEnrolar { get; set; }
        public bool ValidaGPS { get; set; }
        public bool Activa { get; set; }
        public double DSCoordenada1 { get; set; }
        public double DSCoordenada2 { get; set; }
        public double DSPrecisionGeolocalizacion { get; set; }
    }
}
