// Stand-in for Xamarin.Essentials Geolocation and Location: the position set on the device
// (StandIn.DeviceState.Position) and the great-circle distance between two points.
using StandIn;
using System;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public enum GeolocationAccuracy
    {
        Default = 0,
        Lowest = 1,
        Low = 2,
        Medium = 3,
        High = 4,
        Best = 5
    }

    public enum DistanceUnits
    {
        Kilometers
    }

    public class GeolocationRequest
    {
        /// <summary>
        /// The stand-in device has one position, whatever the accuracy asked for.
        /// </summary>
        public GeolocationRequest(GeolocationAccuracy accuracy)
        {
        }
    }

    public class Location
    {
        private const double EarthRadiusKm = 6371.0088;

        public Location(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }

        public double Longitude { get; }

        public bool IsFromMockProvider { get; internal set; }

        /// <summary>
        /// Great-circle (haversine) distance on the mean Earth radius.
        /// </summary>
        public static double CalculateDistance(double latitudeStart, double longitudeStart, double latitudeEnd, double longitudeEnd, DistanceUnits units)
        {
            double dLat = ToRadians(latitudeEnd - latitudeStart);
            double dLon = ToRadians(longitudeEnd - longitudeStart);
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                     + Math.Cos(ToRadians(latitudeStart)) * Math.Cos(ToRadians(latitudeEnd)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            double c = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
            return EarthRadiusKm * c;
        }

        private static double ToRadians(double degrees) => degrees * Math.PI / 180.0;
    }

    public static class Geolocation
    {
        /// <summary>
        /// The position set on the device, or null when it has none.
        /// </summary>
        public static Task<Location> GetLocationAsync(GeolocationRequest request) => Task.FromResult(Current());

        public static Task<Location> GetLastKnownLocationAsync() => Task.FromResult(Current());

        private static Location Current()
        {
            var position = DeviceState.Position;
            if (position == null)
                return null;
            return new Location(position.Value.Latitude, position.Value.Longitude) { IsFromMockProvider = DeviceState.PositionIsMock };
        }
    }
}
