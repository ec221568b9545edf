/*
 * Formats parts of NMEA sentences: the XOR checksum and the UTC time, latitude and longitude
 * fields, each field with its trailing comma. ToByteArray turns a sentence into ASCII bytes, which
 * NTRIP uses for its GGA sentence.
 */
using System;
using System.Globalization;
using System.Text;

namespace Mivatix.Gps
{
    public class NmeaEncoder
    {
        /// <summary>
        /// Fixed to en-US so decimals use a period whatever the system culture is.
        /// </summary>
        public static CultureInfo Culture = new CultureInfo("en-US");

        // Calculate check sum from NMEA $... 
        public static string GenerateChecksum(string sentence)
        {
            // XORs every character between '$' and '*' and formats the result as two hex digits:
            // '$A*' gives 41. Without a '*' the loop does not run and the result is 00.
            int checksum = 0;
            int dollarSign = sentence.IndexOf("$", StringComparison.Ordinal);
            int starSign = sentence.IndexOf("*", StringComparison.Ordinal);

            // Start at 1 to ignore "$" character
            for (int i = dollarSign + 1; i < starSign; i++)
            {
                checksum = checksum ^ sentence[i];
            }
            return string.Format("{0:X2}", checksum);
        }

        public static string ToUtcString(DateTime time)
        {
            // Seconds carry one decimal, tenths padded with a zero: 12:34:56.789 gives 123456.70,
            // with its trailing comma.
            return string.Format("{0:00}{1:00}{2:00}.{3}0,", time.Hour, time.Minute, time.Second, time.Millisecond / 100);
        }

        public static string ToLatitudeString(double latitude)
        {
            double absoluteLatitude = Math.Abs(latitude);
            int degrees = (int)Math.Floor(absoluteLatitude);
            double minutes = (absoluteLatitude - degrees) * 60;
            string hemisphere = (latitude >= 0) ? "N" : "S";

            // Degrees followed by decimal minutes: 50.5 becomes 5030.0000000,N, here.
            return string.Format(Culture, "{0:00}{1:00.0000000},{2},", degrees, minutes, hemisphere);
        }

        public static string ToLongitudeString(double longitude)
        {
            double absoluteLongitude = Math.Abs(longitude);
            int degrees = (int)Math.Floor(absoluteLongitude);
            double minutes = (absoluteLongitude - degrees) * 60;
            string hemisphere = (longitude >= 0) ? "E" : "W";

            // Degrees take three digits: -4.25 becomes 00415.0000000,W, here.
            return string.Format(Culture, "{0:000}{1:00.0000000},{2},", degrees, minutes, hemisphere);
        }

        public static byte[] ToByteArray(string sentence)
        {
            ASCIIEncoding encoder = new ASCIIEncoding();
            return encoder.GetBytes(sentence);
        }
    }
}
