namespace Mivatix.Common
{
    /// <summary>
    /// WGS84 ellipsoid constants.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Semi-major axis [m]
        /// </summary>
        public const double a = 6378137.0;

        /// <summary>
        /// First eccentricity squared
        /// </summary>
        public const double e2 = 0.00669437999014;
    }
}
