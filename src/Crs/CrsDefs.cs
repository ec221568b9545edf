using System;

namespace Mivatix.Crs
{
    /// <summary>
    /// Calculations on geodetic positions.
    /// </summary>
    public static class CrsDefs
    {
        /// <summary>
        /// Mean earth radius [m]
        /// </summary>
        private const double EarthRadius = 6371000.0;

        /// <summary>
        /// Point at a distance [m] and bearing [degrees from north] from start, along a great circle
        /// on a sphere; the altitude is carried over.
        /// </summary>
        public static Geodetic Destination(Geodetic start, float bearingDegrees, float distanceMetres)
        {
            double[] rad = start.ToRadians();
            double bearing = (bearingDegrees % 360.0) * Math.PI / 180.0;
            double delta = distanceMetres / EarthRadius;

            double lat = Math.Asin(Math.Sin(rad[0]) * Math.Cos(delta) + Math.Cos(rad[0]) * Math.Sin(delta) * Math.Cos(bearing));
            double lon = rad[1] + Math.Atan2(Math.Sin(bearing) * Math.Sin(delta) * Math.Cos(rad[0]), Math.Cos(delta) - Math.Sin(rad[0]) * Math.Sin(lat));
            // keep the longitude within ±180°
            lon = (lon + 3 * Math.PI) % (2 * Math.PI) - Math.PI;

            Geodetic destination = new Geodetic();
            destination.FromRadians(lat, lon, rad[2]);
            return destination;
        }
    }
}
