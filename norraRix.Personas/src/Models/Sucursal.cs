/*
 * Branch settings plus the branch locations detected for it. Newtonsoft attributes on
 * SucursalPersist map those locations to JSON field names.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace norraRix.Personas.Models
{
    public class Sucursal
    {
        public int CDSucursal { get; set; }
        public string DSSucursal { get; set; } = string.Empty;
        /// <summary>
        /// Defaults until a value is assigned: precision 20, ValidarGPS -1, recognition threshold
        /// 90, logging on, and an empty, non-null list of detected branches.
        /// </summary>
        public double PrecisionGeoLocalizacion { get; set; } = 20;
        public int ValidarGPS { get; set; } = -1;
        public int ThresholdReconocimiento { get; set; } = 90;
        public List<SucursalPersist> SucursalesDetectadas { get; set; } = new List<SucursalPersist>();
        public bool Log { get; set; } = true;
        public string DTFechaCreacionRostro { get; set; } = string.Empty;
        public double LatitudHabilitada { get; set; }
        public double LongitudHabilitada { get; set; }
        public bool PermiteEnrolar { get; set; }
        public bool PermiteFichar { get; set; }
        public bool LicenciasHabilitadas { get; set; }
        public bool PermiteAutoDetectarSucursal { get; set; }
        public bool LogDetallado { get; set; }
    }

    public class SucursalPersist
    {
        public int CDSucursal { get; set; }
        /// <summary>
        /// DSCoordenada1 fills the latitude and DSCoordenada2 the longitude, and the DT names fill
        /// the two dates.
        /// </summary>
        [JsonProperty(PropertyName = "DTFechaAlta")]
        public DateTime? FechaAlta { get; set; }
        [JsonProperty(PropertyName = "DTFechaBaja")]
        public DateTime? FechaBaja { get; set; }
        [JsonProperty(PropertyName = "DSCoordenada1")]
        public double LatitudHabilitada { get; set; }
        [JsonProperty(PropertyName = "DSCoordenada2")]
        public double LongitudHabilitada { get; set; }
        [JsonProperty(PropertyName = "DSPrecisionGeolocalizacion")]
        public double PrecisionGeolocalizacion { get; set; }
        public string DSSucursal { get; set; } = string.Empty;
    }
}
