using System;

namespace Mivatix.Gps
{
    /// <summary>
    /// Position, velocity and time of one solution; TOW is in milliseconds and WNc is a week count.
    /// </summary>
    public struct PVT
    {
        public int TOW;
        public Int16 WNc;
        public byte NrSV;
        public byte pError;
        public Mivatix.Common.SolutionType Mode;
        public positionLLA geoPos;
        public positionXYZ carPos;
        public velocityENU geoVel;

        // Inserted to ease some checks
        public bool PositionFix;
        public UInt16 MeanCorrAge;

        public DateTime UTC
        {
            get
            {
                // Counts GPS weeks and milliseconds from 1980-01-06 with no leap-second offset; -1
                // in either field returns the epoch itself. E.g. WNc 1, TOW 1000 gives 1980-01-13
                // 00:00:01.
                var epoch = new DateTime(1980, 1, 6);
                if (WNc != -1 && TOW != -1)
                    return epoch.AddSeconds(WNc*86400.0*7.0 + TOW/1000.0);
                else
                    return epoch;
            }
        }
    }

    public struct GPGGA
    {
        public DateTime SatelliteTime;
        public double Latitude;
        public double Longitude;
        public double Altitude;
        public double Undulation;
        public byte NrSV;
        public Mivatix.Common.SolutionType Mode;
        public float HDOP;
        public float DiffAge;
        public int BaseId;


        public string Encode()
        {
            string sentence = "$GPGGA,";
            sentence += NmeaEncoder.ToUtcString(SatelliteTime);

            // A zero in any of latitude, longitude or altitude is treated as no position and
            // leaves those fields empty.
            if (Latitude != 0 && Longitude != 0 && Altitude != 0)
            {
                sentence += NmeaEncoder.ToLatitudeString(Latitude);
                sentence += NmeaEncoder.ToLongitudeString(Longitude);

                // Modes not listed go out as their numeric enum value, so the enum values must
                // match the NMEA quality codes.
                switch (Mode)
                {
                    case Mivatix.Common.SolutionType.NoFix:
                        sentence += "0,";
                        break;
                    case Mivatix.Common.SolutionType.DiffPos:
                        sentence += "2,";
                        break;
                    case Mivatix.Common.SolutionType.Iono_Free_Float:
                        sentence += "5,";
                        break;
                    default:
                        sentence += (byte)Mode + ",";
                        break;
                }

                sentence += string.Format(NmeaEncoder.Culture, "{0:00},", NrSV);
                sentence += string.Format(NmeaEncoder.Culture, "{0:F1},", HDOP);
                sentence += string.Format(NmeaEncoder.Culture, "{0:F2},M,", Altitude);
                sentence += string.Format(NmeaEncoder.Culture, "{0:F2},M,", Undulation);
            }
            else
            {
                sentence += ",,,,";
                switch (Mode)
                {
                    case Mivatix.Common.SolutionType.NoFix:
                        sentence += "0,";
                        break;
                    case Mivatix.Common.SolutionType.DiffPos:
                        sentence += "2,";
                        break;
                    case Mivatix.Common.SolutionType.Iono_Free_Float:
                        sentence += "5,";
                        break;
                    default:
                        sentence += (byte)Mode + ",";
                        break;
                }

                sentence += string.Format(NmeaEncoder.Culture, "{0:00},", NrSV);
                sentence += string.Format(NmeaEncoder.Culture, "{0:F1},", HDOP);
                sentence += ",M,,M,";
            }

            // Differential age and station are written only for a positive BaseId, with the ID
            // padded to four digits.
            if (BaseId > 0)
            {
                sentence += string.Format(NmeaEncoder.Culture, "{0:F1},", DiffAge);
                sentence += string.Format(NmeaEncoder.Culture, "{0:0000}*", BaseId);
            }
            else
            {
                sentence += ",*";
            }

            // The checksum is computed on text that already holds "$" and "*", so GenerateChecksum
            // has to skip them.
            sentence += NmeaEncoder.GenerateChecksum(sentence);
            sentence += "\r\n"; // carriage return, line feed

            return sentence;
        }
    }

    public struct GPGSV
    {
        public byte NrSV;
        public System.Byte[] PRN;
        public System.Byte[] Elevation;
        public System.Int32[] Azimuth;
        public System.Byte[] SNR;
        public System.Byte NrGpsSats;
        public System.Byte NrGloSats;
        public System.Byte NrSbasSats;

        public string Encode()
        {
            string sentence = "";
            // One sentence per four satellites, rounded up, and one for no satellites; with NrSV 8
            // this gives 2.
            int numberOfSentences = Math.Max(1, (NrSV + 3) / 4);
            for (int iGSV = 0; iGSV < numberOfSentences; iGSV++)
            {
                sentence += GenerateSentence(iGSV, numberOfSentences);
            }

            return sentence;
        }

        private string GenerateSentence(int index, int numberOfSentences)
        {
            string sentence = "$GPGSV,";
            sentence += System.String.Format("{0},", numberOfSentences);
            sentence += String.Format("{0},", index + 1);
            sentence += String.Format("{0:00}", NrSV);

            int nquad = index * 4; // quad starting point
            for (int iquad = nquad; iquad < nquad + 4; iquad++)
            {
                if (iquad < NrSV)
                {
                    // PRN, Elevation, Azimuth and SNR must each hold at least NrSV entries.
                    sentence += String.Format(",{0:00},{1:00},{2:000},{3:00}", PRN[iquad], Elevation[iquad], Azimuth[iquad],
                                              SNR[iquad]);
                }
                else
                {
                    sentence += ",,,,";
                }
            }
            sentence += "*";

            sentence += NmeaEncoder.GenerateChecksum(sentence);
            sentence += "\r\n"; // carriage return, line feed

            return sentence;
        }
    }
    /*
    * doc says:
    * Satellite IDs 65-96 Reserved for GLONASS Satellites

    GSA - GPS DOP and active satellites

         1 2 3 4 5 6 7 8 9 10   12  13  14  15 16   18
         | | | | | | | | |  |  |  |   |   |  |  |  |
<sentence><face> $devgpsXGSA<mode1><mode2><channel1>,<ch2>,<ch3>,...<chxx>,<pdop>,<hdop>,<vdop>,<devgpsTicks>*hh<CR><LF>

Field	    Meaning
0	        Message ID $GPGSA
1	        Mode 1:
            M: Manual—forced to operate in 2D or 3D mode
            A: 2D Automatic--allowed to automatically switch 2D/3D
2	        Mode 2:
            1 = Fix not available
            2 = 2D
            3 = 3D
3-14	    IDs of SVs used in position fix (null for unused fields)
15	        PDOP
16	        HDOP
17	        VDOP


    */
    public struct GPGSA
    {
        public Char Mode1;
        public Byte Mode2;
        public Byte[] PRN;
        public float PDOP;
        public float HDOP;
        public float VDOP;

        /// <summary>
        /// Return the number of Gps satellites. 
        ///  Satellite IDs 1-32 as GPS
        /// </summary>
        public int NrGpsSats
        {
            get
            {
                int nrGpsSats = 0;
                // A zero PRN ends the list, so any IDs after the first zero are not counted.
                for (int i = 0; i < PRN.Length; i++)
                {
                    if (PRN[i] == 0)
                    {
                        break;
                    }
                    if ((PRN[i] >= 1) && (PRN[i] <= 32))
                        nrGpsSats++;
                }
                return nrGpsSats;
            }
        }

        /// <summary>
        /// Return the number of Sbas satellites. 
        /// Sbas uses satellite IDs 33-64.
        /// </summary>
        public int NrSbasSats
        {
            get
            {
                int nrSbasSats = 0;
                for (int i = 0; i < PRN.Length; i++)
                {
                    if (PRN[i] == 0)
                    {
                        break;
                    }
                    if ((PRN[i] >= 33) && (PRN[i] <= 64))
                        nrSbasSats++;
                }
                return nrSbasSats;
            }
        }

        /// <summary>
        /// Return the number of Glonass satellites. 
        /// As stated in the NMEA specification, Glonass uses satellite IDs 65-96.
        /// </summary>
        public int NrGloSats
        {
            get
            {
                int nrGloSats = 0;
                for (int i = 0; i < PRN.Length; i++)
                {
                    if (PRN[i] == 0)
                    {
                        break;
                    }
                    if ((PRN[i] >= 65) && (PRN[i] <= 96))
                        nrGloSats++;
                }
                return nrGloSats;
            }
        }

        public string Encode()
        {
            string sentence = "$GPGSA,";
            sentence += string.Format("{0},", Mode1);
            sentence += string.Format("{0},", Mode2);

            // PRN must hold at least 12 entries; zero entries become empty fields.
            for (int i = 0; i < 12; i++)
            {
                sentence += PRN[i]==0 ? "," : string.Format("{0:00},", PRN[i]);
            }

            sentence += string.Format(NmeaEncoder.Culture,  "{0:F1},", PDOP);
            sentence += string.Format(NmeaEncoder.Culture,  "{0:F1},", HDOP);
            sentence += string.Format(NmeaEncoder.Culture,  "{0:F1}*", VDOP);

            sentence += NmeaEncoder.GenerateChecksum(sentence);
            sentence += "\r\n"; // carriage return, line feed

            return sentence;
        }
    }

    public struct GPVTG
    {
        // Speed data is relative to ground = SOG: speed over ground,
        // this makes a difference to the speed when moving in water...
        /* Speed over ground is typically recorded from ground speed reported by the 
         * navigation equipment (eg GPS). Most vessels will experience in transit a 
         * difference between the measured SOG and Speed through Water, which is 
         * normally reported in knots. Various sources including GPS can report 
         * ground speed in metres/second, knots, miles per hour, or kilometers per hour.
         */

        // for converting knots to kph
        public const float KPHPerKnot = 1.852f; // 1 nm/hr

        /// <summary>
        /// Tracks in degrees and speeds written as given; SpeedKpH is not derived from SpeedKnots
        /// here.
        /// </summary>
        public float TrueTrack;
        public float MagTrack;
        public float SpeedKnots;
        public float SpeedKpH;

        public string Encode()
        {
            string sentence = "$GPVTG,";
            sentence += String.Format(NmeaEncoder.Culture, "{0:000.0},T,", TrueTrack);
            sentence += String.Format(NmeaEncoder.Culture, "{0:000.0},M,", MagTrack);
            sentence += String.Format(NmeaEncoder.Culture, "{0:000.0},N,", SpeedKnots);
            // "D" is written as the mode indicator, marking the fix as differential.
            sentence += String.Format(NmeaEncoder.Culture, "{0:000.0},K,D*", SpeedKpH);

            sentence += NmeaEncoder.GenerateChecksum(sentence);
            sentence += "\r\n"; // carriage return, line feed

            return sentence;
        }
    }

    public struct GPZDA
    {
        public System.DateTime SatelliteTime;

        public string Encode()
        {
            string sentence = "$GPZDA,";
            sentence += NmeaEncoder.ToUtcString(SatelliteTime);
            sentence += string.Format("{0:00},", SatelliteTime.Day);
            sentence += string.Format("{0:00},", SatelliteTime.Month);
            // Local zone fields are left empty.
            sentence += string.Format("{0:0000},,*", SatelliteTime.Year);

            sentence += NmeaEncoder.GenerateChecksum(sentence);
            sentence += "\r\n";      // carriage return, line feed

            return sentence;
        }
    }

    public struct GPRMC
    {
        public System.DateTime SatelliteTime;
        public double Latitude;
        public double Longitude;
        public float TrueTrack;
        public float SpeedKnots;

        public string Encode()
        {
            string sentence = "$GPRMC,";
            sentence += NmeaEncoder.ToUtcString(SatelliteTime);
            // A zero latitude or longitude marks the fix invalid with status "V" and empty
            // position fields.
            if (Latitude != 0 && Longitude != 0)
            {
                sentence += "A,";
                sentence += NmeaEncoder.ToLatitudeString(Latitude);
                sentence += NmeaEncoder.ToLongitudeString(Longitude);
            }
            else
            {
                sentence += "V,,,,,";
            }
            sentence += string.Format(NmeaEncoder.Culture,  "{0:000.0},", SpeedKnots);
            sentence += string.Format(NmeaEncoder.Culture,  "{0:000.0},", TrueTrack);
                
            // Date as ddMMyy, e.g. 5 March 2021 becomes "050321"; magnetic variation is left
            // empty.
            sentence += string.Format("{0},",SatelliteTime.ToString("ddMMyy"));
            sentence += ",*";

            sentence += NmeaEncoder.GenerateChecksum(sentence);
            sentence += "\r\n"; // carriage return, line feed

            return sentence;
        }
    }

    public struct GPSBG
    {
        public string Encode()
        {
            string sentence = "$GPSBG,*";

            sentence += NmeaEncoder.GenerateChecksum(sentence);
            sentence += "\r\n"; // carriage return, line feed

            return sentence;
        }
    }
}
