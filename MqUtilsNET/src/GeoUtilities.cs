/*
 * Computes great-circle distances in kilometres from decimal degrees with a mean earth radius of
 * 6371 km. The trigonometry is done in double and the result converted back to decimal.
 */
using System;

namespace MqUtilsNET
{
    public static class GeoUtilities
    {
        private const double EARTH_RADIUS_KM = 6371.0;

        /// <summary>
        /// The distance between two points given in degrees, along the earth's surface (haversine).
        /// </summary>
        public static decimal CalculateDistanceKm(decimal latitude1, decimal longitude1, decimal latitude2, decimal longitude2)
        {
            double lat1 = ToRadians(latitude1), lat2 = ToRadians(latitude2);
            double dLat = lat2 - lat1, dLon = ToRadians(longitude2) - ToRadians(longitude1);
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(lat1) * Math.Cos(lat2) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            // Atan2 of sqrt(a) and sqrt(1 - a) gives half the central angle in radians, and twice
            // that times the radius is the distance. One degree of latitude along a meridian comes
            // to about 111.19 km.
            return (decimal)(EARTH_RADIUS_KM * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a)));
        }

        private static double ToRadians(decimal degrees)
        {
            return (double)degrees * Math.PI / 180.0;
        }
    }
}
