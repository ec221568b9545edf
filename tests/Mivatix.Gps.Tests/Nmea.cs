using System;

namespace Mivatix.Gps.Tests
{
    /// <summary>
    /// Builds NMEA sentences for the tests.
    /// </summary>
    internal static class Nmea
    {
        /// <summary>
        /// "$" + body + "*" + the XOR checksum of body, without line end.
        /// </summary>
        public static string Sentence(string body)
        {
            int checksum = 0;
            foreach (char c in body) checksum ^= c;
            return string.Format("${0}*{1:X2}", body, checksum);
        }

        /// <summary>
        /// Degrees to radians with the factor NmeaDecoder uses.
        /// </summary>
        public static double Rad(double degrees)
        {
            return degrees * 0.017453292;
        }
    }
}
