using System;

namespace Mivatix.Crs
{
    /// <summary>
    /// Geodetic position; latitude and longitude kept in degrees, altitude in metres.
    /// </summary>
    public class Geodetic
    {
        private const double RAD2DEG = 180.0 / Math.PI;

        private double latitude;
        private double longitude;
        private double altitude;
        private bool isSet;

        /// <summary>
        /// Sets the position from latitude and longitude in radians and altitude in metres.
        /// </summary>
        public void FromRadians(double lat, double lon, double alt)
        {
            this.latitude = lat * RAD2DEG;
            this.longitude = lon * RAD2DEG;
            this.altitude = alt;
            this.isSet = true;
        }

        /// <summary>
        /// Latitude and longitude in radians, altitude in metres.
        /// </summary>
        public double[] ToRadians()
        {
            return new double[] { this.latitude / RAD2DEG, this.longitude / RAD2DEG, this.altitude };
        }

        /// <summary>
        /// Latitude and longitude in degrees, altitude in metres.
        /// </summary>
        public double[] ToDegrees()
        {
            return new double[] { this.latitude, this.longitude, this.altitude };
        }

        /// <summary>
        /// A set position within ±90°/±180° that is not 0/0, the position receivers report before
        /// their first fix.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return this.isSet &&
                    Math.Abs(this.latitude) <= 90.0 && Math.Abs(this.longitude) <= 180.0 &&
                    !(this.latitude == 0.0 && this.longitude == 0.0);
            }
        }
    }
}
