/*
 * A Sucursal counts as geolocation-enabled when ValidarGPS is zero or greater.
 */
using norraRix.Personas.Models;

namespace norraRix.Personas.Extensions
{
    public static class SucursalExtension
    {
        public static bool GeolocalizacionHabilitada(this Sucursal sucursal) => sucursal.ValidarGPS >= 0;
    }
}
