/*
 * Decodes NMEA 0183 text sentences from a GPS receiver, one at a time, into events and public
 * per-sentence record fields. Parse requires a '*' followed by two characters and compares them
 * with an XOR checksum. It then dispatches on the first comma-separated word to the handler for
 * that sentence type. Handlers overwrite the shared records, raise events for position, time,
 * speed, bearing and receiver status, and bump 16-bit wrap-around counters. Satellite-in-view
 * sentences build their arrays across several calls, so their parts must arrive in order starting
 * at message 1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Mivatix.Common;
using Mivatix.Gps;

namespace Mivatix.Gps
{
    /// <summary>
    /// One instance keeps the last decoded value of each sentence type and the message counters,
    /// and satellite-in-view parsing depends on arrays left by earlier calls on the same instance.
    /// </summary>
    public class NmeaDecoder
    {
        // Definitions
        private const double MPHPerKnot = 1.150779;
        private const double KPHPerKnot = 1.852;
        /// <summary>
        /// Byte values of carriage return and line feed; Parse expects them already stripped,
        /// because ValidateSentence allows only two characters after '*'.
        /// </summary>
        public const byte CR = 0x0D;
        public const byte NL = 0x0A;

        /// <summary>
        /// Degrees-to-radians factor (pi/180 rounded); GetLatitude and GetLongitude multiply by it,
        /// so every position leaving this class is in radians.
        /// </summary>
        private const double DEG2RAD = 0.017453292;

        /// <summary>
        /// Fixed culture so '.' is read as the decimal separator whatever the machine's regional
        /// settings are; fractional fields are parsed with it.
        /// </summary>
        private static readonly CultureInfo NmeaCultureInfo = new CultureInfo("en-US");
        
        /// <summary>
        /// Latitude and longitude arrive in radians, negative for south and west.
        /// </summary>
        public delegate void PositionReceivedEventHandler(double latitude, double longitude);
        /// <summary>
        /// The value passed is local time, converted from the UTC time in the sentence.
        /// </summary>
        public delegate void DateTimeChangedEventHandler(DateTime dateTime);
        public delegate void BearingReceivedEventHandler(double bearing);
        /// <summary>
        /// Speed passed is in miles per hour.
        /// </summary>
        public delegate void SpeedReceivedEventHandler(double speed);
        public delegate void SpeedLimitReachedEventHandler();

        public delegate void FixObtainedEventHandler();
        public delegate void FixLostEventHandler();

        public delegate void SatelliteReceivedEventHandler(int pseudoRandomCode, int azimuth, int elevation, int signalToNoiseRatio);

        public delegate void HDOPReceivedEventHandler(double value);
        public delegate void VDOPReceivedEventHandler(double value);
        public delegate void PDOPReceivedEventHandler(double value);

        // Events
        public event PositionReceivedEventHandler PositionReceived;
        public event DateTimeChangedEventHandler DateTimeChanged;
        public event BearingReceivedEventHandler BearingReceived;
        public event SpeedReceivedEventHandler SpeedReceived;
        public event SpeedLimitReachedEventHandler SpeedLimitReached;

        public event FixObtainedEventHandler FixObtained;
        public event FixLostEventHandler FixLost;

        public event SatelliteReceivedEventHandler SatelliteReceived;

        public event HDOPReceivedEventHandler HDOPReceived;
        public event VDOPReceivedEventHandler VDOPReceived;
        public event PDOPReceivedEventHandler PDOPReceived;

        // Members
        public GPGGA sGPGGA;
        /// <summary>
        /// Record fields are overwritten in place, and a field left empty in a sentence keeps its
        /// older value, so readers can see new and old values mixed.
        /// </summary>
        public GPGSV sGPGSV;
        /// <summary>
        /// Same record type as sGPGSV, filled from $GLGSV sentences by its own handler so the two
        /// satellite lists do not overwrite each other.
        /// </summary>
        public GPGSV sGLGSV;
        public GPVTG sGPVTG;
        public GPGSA sGPGSA;
        public GPZDA sGPZDA;
        public GPSIM sGPSIM; // OnlyForNMEASimulator

        // CNT
        public int cntCRCErrors
        {
            get;
            private set;
        }

        public int cntMessageFragments
        {
            get;
            private set;
        }

        public int cntGPGGA
        {
            get;
            private set;
        }

        public int cntGPGSV
        {
            get;
            private set;
        }

        public int cntGLGSV
        {
            get;
            private set;
        }

        public int cntGPGSA
        {
            get;
            private set;
        }

        public int cntGPVTG
        {
            get;
            private set;
        }

        public int cntGPZDA
        {
            get;
            private set;
        }

        public int cntGPSIM
        {
            get;
            private set;
        }

        /// <summary>
        /// Creates an empty record for each sentence type and zeroes every counter, so no record
        /// field is null before the first sentence arrives.
        /// </summary>
        public NmeaDecoder()
        {
            this.sGPGGA = new GPGGA();
            this.sGPGSV = new GPGSV();
            this.sGLGSV = new GPGSV();
            this.sGPVTG = new GPVTG();
            this.sGPGSA = new GPGSA();
            this.sGPZDA = new GPZDA();
            this.sGPSIM = new GPSIM();
            this.ResetCounters();
        }

        /// <summary>
        /// Returns true only when a known sentence type passed both checks and its handler accepted
        /// it. A sentence without '*' plus exactly two characters counts as a fragment, and a
        /// checksum mismatch counts as a CRC error. An unknown type returns false without touching
        /// any counter. Field parse exceptions inside handlers, outside the satellite blocks, are
        /// not caught and reach the caller.
        /// </summary>
        public bool Parse(String sentence)
        {
            if (ValidateSentence(sentence))
            {
                if (ValidateChecksum(sentence))
                {
                    String[] words = GetWords(sentence);
                    // words[0] includes the '$' and the talker prefix, and matching is exact and
                    // case-sensitive, so "$GNGGA" falls to default.
                    switch (words[0])
                    {
                        case "$GPRMC":
                            return ParseGPRMC(sentence);
                        case "$GPGSV":
                            return ParseGPGSV(sentence);
                        case "$GLGSV":
                            return ParseGLGSV(sentence);
                        case "$GPGSA":
                            return ParseGPGSA(sentence);
                        case "$GPGGA":
                            return ParseGPGGA(sentence);
                        case "$GPVTG":
                            return ParseGPVTG(sentence);
                        case "$GPZDA":
                            return ParseGPZDA(sentence);
                        case "$GPSIM":
                            return ParseGPSIM(sentence);
                        default:
                            // Do nothing
                            break;
                    }

                    return false;
                }
                else
                {
                    // Counters wrap at 16 bits: 65535 + 1 gives 0, so anyone comparing successive
                    // values must allow for the wrap.
                    this.cntCRCErrors = (this.cntCRCErrors + 1) % 0x10000;
                }
            }
            else
            {
                this.cntMessageFragments = (this.cntMessageFragments + 1) % 0x10000;
            }

            return false;
        }

        /// <summary>
        /// Only counters are zeroed; record fields and event subscriptions are left as they are.
        /// </summary>
        public void ResetCounters()
        {
            this.cntMessageFragments = 0;
            this.cntCRCErrors = 0;
            this.cntGPGGA = 0;
            this.cntGPGSV = 0;
            this.cntGLGSV = 0;
            this.cntGPGSA = 0;
            this.cntGPVTG = 0;
            this.cntGPZDA = 0;
            this.cntGPSIM = 0;
        }

        /// <summary>
        /// Reads position from fields 3-6, UTC time from 1, speed in knots from 7, course from 8
        /// and status from 2, skipping each part whose field is empty. Events fire in that order.
        /// No record field is written, so these results leave only through events.
        /// </summary>
        private bool ParseGPRMC(String sentence)
        {
            // Words not used: Date, Magnetic Variation, Magnetic Variation Direction
            String[] words = GetWords(sentence);

            // Latitude, Latitude Hemishpere, Longitude, Longitude Hemishpere
            if (words[3] != "" && words[4] != "" && words[5] != "" && words[6] != "")
            {
                double latitude = GetLatitude(words[3], words[4]);
                double longitude = GetLongitude(words[5], words[6]);
                if (this.PositionReceived != null)
                {
                    this.PositionReceived(latitude, longitude);
                }
            }

            // Time in UTC
            if (words[1] != "")
            {
                DateTime utcDateTime = GetSatelliteTime(words[1]);

                if (this.DateTimeChanged != null)
                {
                    this.DateTimeChanged(utcDateTime.ToLocalTime());
                }
            }

            // Speed
            if (words[7] != "")
            {
                // Example: "50.0" knots × 1.150779 gives about 57.54 mph, which is above 55, so
                // SpeedLimitReached is raised on this and every later sentence at that speed.
                double speed = Double.Parse(words[7], NmeaCultureInfo) * MPHPerKnot;
                if (this.SpeedReceived != null)
                {
                    this.SpeedReceived(speed);
                }

                // Sends a Speed Limit Reached event after speed is above 55 mph
                if (speed > 55)
                {
                    if (this.SpeedLimitReached != null)
                    {
                        this.SpeedLimitReached();
                    }
                }
            }

            // Angle degrees
            if (words[8] != "")
            {
                double angleDegrees = Double.Parse(words[8], NmeaCultureInfo);
                if (this.BearingReceived != null)
                {
                    this.BearingReceived(angleDegrees);
                }
            }

            // Status indicator - passed in result
            if (words[2] != "")
            {
                // Only "A" and "V" raise events, and FixObtained is raised for every valid
                // sentence, not only when the status changes from lost to obtained.
                switch (words[2])
                {
                    case "A":
                        // Data Valid ...
                        if (this.FixObtained != null)
                        {
                            this.FixObtained();
                        }
                        break;
                    case "V":
                        // Navigation receiver warning ... signal not validated
                        if (this.FixLost != null)
                        {
                            this.FixLost();
                        }
                        break;
                    default:
                        // Do nothing
                        break;
                }
            }
            return true;
        }

        /// <summary>
        /// Same algorithm as ParseGPGSV, applied to sGLGSV and cntGLGSV: part 1 resizes the arrays,
        /// each part fills four slots from 4*(msgNr-1), and the final part recomputes the
        /// per-system totals.
        /// </summary>
        private bool ParseGLGSV(String sentence)
        {
            // Only use this to identify satellites contributing for position
            // Ignore remaining part of sentence
            sentence = sentence.Substring(0, sentence.IndexOf("*"));
            String[] words = GetWords(sentence);

            // Number of messages
            byte nrMessages = 0;
            if (words[1] != "")
            {
                nrMessages = Byte.Parse(words[1]);
            }
            if (nrMessages == 0)
            {
                return false;
            }

            // Message number. 1 through 9
            byte msgNr = 0;
            if (words[2] != "")
            {
                msgNr = Byte.Parse(words[2]);
            }

            // NR SV in view.
            if (msgNr == 1)
            {
                // Number of words
                if (words[3] != "")
                {
                    this.sGLGSV.NrSV = Byte.Parse(words[3]);
                }
                else
                {
                    // No satellites in view
                    this.sGLGSV.NrSV = 0;
                }
                // Resize lengths
                this.sGLGSV.PRN = new byte[this.sGLGSV.NrSV];
                this.sGLGSV.Elevation = new byte[this.sGLGSV.NrSV];
                this.sGLGSV.Azimuth = new Int32[this.sGLGSV.NrSV];
                this.sGLGSV.SNR = new byte[this.sGLGSV.NrSV];
            }
            if (this.sGLGSV.NrSV == 0)
            {
                return false;
            }

            // Get values
            // Satellite ID number, elevation, azimuth, SNR - repeat, 4 times
            Int32 k = 4 * (msgNr - 1);
            Int32 nr = 0;
            for (Int32 i = 4; i < words.Length; i += 4)
            {
                // Check if out of bounds
                if ((k + nr) >= this.sGLGSV.PRN.Length)
                {
                    break;
                }

                try
                {
                    this.sGLGSV.PRN[k + nr] = (words[i] != "") ? Byte.Parse(words[i]) : (Byte)0;
                    this.sGLGSV.Elevation[k + nr] = (words[i + 1] != "") ? Byte.Parse(words[i + 1]) : (Byte)0;
                    this.sGLGSV.Azimuth[k + nr] = (words[i + 2] != "") ? Int32.Parse(words[i + 2]) : 0;
                    this.sGLGSV.SNR[k + nr] = (words[i + 3] != "") ? Byte.Parse(words[i + 3]) : (Byte)0;
                }
                catch (System.Exception)
                {
                    this.sGLGSV.PRN[k + nr] = 0;
                    this.sGLGSV.Elevation[k + nr] = 0;
                    this.sGLGSV.Azimuth[k + nr] = 0;
                    this.sGLGSV.SNR[k + nr] = 0;
                }
                nr++;
            }

            if (nrMessages == msgNr)
            {
                // All messages received - count tracked satellites per system
                this.sGLGSV.NrGpsSats = 0;
                this.sGLGSV.NrGloSats = 0;
                this.sGLGSV.NrSbasSats = 0;
                for (Int32 i = 0; i < this.sGLGSV.NrSV; i++)
                {
                    if (this.sGLGSV.PRN[i] >= 1 && this.sGLGSV.PRN[i] <= 32 && this.sGLGSV.SNR[i] != 0)
                    {
                        this.sGLGSV.NrGpsSats++;
                    }
                    if (this.sGLGSV.PRN[i] >= 33 && this.sGLGSV.PRN[i] <= 64 && this.sGLGSV.SNR[i] != 0)
                    {
                        this.sGLGSV.NrSbasSats++;
                    }
                    if (this.sGLGSV.PRN[i] >= 65 && this.sGLGSV.PRN[i] <= 96 && this.sGLGSV.SNR[i] != 0)
                    {
                        this.sGLGSV.NrGloSats++;
                    }
                }
            }

            this.cntGLGSV = (this.cntGLGSV + 1) % 0x10000;
            return true;
        }
        
        /// <summary>
        /// Satellites in view arrive split over nrMessages sentences of up to four satellites each.
        /// Part 1 sets NrSV and reallocates the four arrays, and later parts write into those
        /// arrays, so a part arriving without its part 1 fills the previous cycle's arrays. Returns
        /// false without counting when the part total is empty or zero, or when no satellites are
        /// in view.
        /// </summary>
        private bool ParseGPGSV(String sentence)
        {
            // Only use this to identify satellites contributing for position
            // Ignore remaining part of sentence
            sentence = sentence.Substring(0, sentence.IndexOf("*"));
            String[] words = GetWords(sentence);

            // Number of messages
            byte nrMessages = 0;
            if (words[1] != "")
            {
                nrMessages = Byte.Parse(words[1]);
            }
            if (nrMessages == 0)
            {
                return false;
            }

            // Message number. 1 through 9
            byte msgNr = 0;
            if (words[2] != "")
            {
                msgNr = Byte.Parse(words[2]);
            }

            // NR SV in view.
            if (msgNr == 1)
            {
                // Number of words
                if (words[3] != "")
                {
                    this.sGPGSV.NrSV = Byte.Parse(words[3]);
                }
                else
                {
                    // No satellites in view
                    this.sGPGSV.NrSV = 0;
                }
                // Resize lengths
                this.sGPGSV.PRN = new byte[this.sGPGSV.NrSV];
                this.sGPGSV.Elevation = new byte[this.sGPGSV.NrSV];
                this.sGPGSV.Azimuth = new Int32[this.sGPGSV.NrSV];
                this.sGPGSV.SNR = new byte[this.sGPGSV.NrSV];
            }
            if (this.sGPGSV.NrSV == 0)
            {
                return false;
            }

            // Get values
            // Satellite ID number, elevation, azimuth, SNR - repeat, 4 times
            Int32 k = 4 * (msgNr - 1);
            Int32 nr = 0;
            for (Int32 i = 4; i < words.Length; i += 4)
            {
                // Check if out of bounds
                if ((k + nr) >= this.sGPGSV.PRN.Length)
                {
                    break;
                }

                // A field that fails to parse, or a trailing group with fewer than four words
                // (index past the array), zeroes that whole slot instead of aborting the sentence.
                try
                {
                    this.sGPGSV.PRN[k + nr] = (words[i] != "") ? Byte.Parse(words[i]) : (Byte)0;
                    this.sGPGSV.Elevation[k + nr] = (words[i + 1] != "") ? Byte.Parse(words[i + 1]) : (Byte)0;
                    this.sGPGSV.Azimuth[k + nr] = (words[i + 2] != "") ? Int32.Parse(words[i + 2]) : 0;
                    this.sGPGSV.SNR[k + nr] = (words[i + 3] != "") ? Byte.Parse(words[i + 3]) : (Byte)0;
                }
                catch (System.Exception)
                {
                    this.sGPGSV.PRN[k + nr] = 0;
                    this.sGPGSV.Elevation[k + nr] = 0;
                    this.sGPGSV.Azimuth[k + nr] = 0;
                    this.sGPGSV.SNR[k + nr] = 0;
                }
                nr++;
            }

            // On the final part, satellites with nonzero SNR are counted by ID range: 1-32 into
            // NrGpsSats, 33-64 into NrSbasSats and 65-96 into NrGloSats. Other IDs and slots with
            // SNR 0 are not counted. Earlier parts leave the previous totals in place.
            if (nrMessages == msgNr)
            {
                // All messages received - count tracked satellites per system
                this.sGPGSV.NrGpsSats = 0;
                this.sGPGSV.NrGloSats = 0;
                this.sGPGSV.NrSbasSats = 0;
                for (Int32 i = 0; i < this.sGPGSV.NrSV; i++)
                {
                    if (this.sGPGSV.PRN[i] >= 1 && this.sGPGSV.PRN[i] <= 32 && this.sGPGSV.SNR[i] != 0)
                    {
                        this.sGPGSV.NrGpsSats++;
                    }
                    if (this.sGPGSV.PRN[i] >= 33 && this.sGPGSV.PRN[i] <= 64 && this.sGPGSV.SNR[i] != 0)
                    {
                        this.sGPGSV.NrSbasSats++;
                    }
                    if (this.sGPGSV.PRN[i] >= 65 && this.sGPGSV.PRN[i] <= 96 && this.sGPGSV.SNR[i] != 0)
                    {
                        this.sGPGSV.NrGloSats++;
                    }
                }
            }

            this.cntGPGSV = (this.cntGPGSV + 1) % 0x10000;
            return true;
        }

        /// <summary>
        /// Reads the two mode fields, up to twelve satellite IDs and the three dilution values into
        /// sGPGSA. The fixed indices assume the full layout of 18 words once the checksum is cut
        /// off.
        /// </summary>
        private bool ParseGPGSA(String sentence)
        {
            // Ignore remaining part of sentence
            sentence = sentence.Substring(0, sentence.IndexOf("*"));
            String[] words = GetWords(sentence);

            // Mode 1
            if (words[1] != "")
            {
                this.sGPGSA.Mode1 = Char.Parse(words[1]);
            }

            // Mode 2
            if (words[2] != "")
            {
                this.sGPGSA.Mode2 = Byte.Parse(words[2]);
            }

            // SVs in use
            int cnt = 0;
            // A fresh 12-entry array is made each time, and non-empty IDs are packed from the
            // front: fields "5,,12" are stored as 5, 12 and then zeros, so the original positions
            // are lost.
            this.sGPGSA.PRN = new byte[12];
            for (int i = 3; i < 15; i++)
            {
                if (words[i] != "")
                {
                    this.sGPGSA.PRN[cnt++] = Byte.Parse(words[i]);
                }
            }
            
            // PDOP
            if (words[15] != "")
            {
                // Each dilution value is overwritten only when present; an empty field keeps the
                // previous sentence's value.
                this.sGPGSA.PDOP = float.Parse(words[15], NmeaCultureInfo);
            }
            
            // HDOP
            if (words[16] != "")
            {
                this.sGPGSA.HDOP = float.Parse(words[16], NmeaCultureInfo);
            }

            // VDOP
            if (words[17] != "")
            {
                this.sGPGSA.VDOP = float.Parse(words[17], NmeaCultureInfo);
            }

            this.cntGPGSA = (this.cntGPGSA + 1) % 0x10000;
            return true;
        }

        /// <summary>
        /// Reads time (1), position (2-5), quality (6), satellites used (7), HDOP (8), altitude
        /// (9), geoid separation (11), correction age (13) and base station (14). Time and position
        /// also raise DateTimeChanged and PositionReceived; the rest only update sGPGGA. Fields 10
        /// and 12 are not read.
        /// </summary>
        private bool ParseGPGGA(String sentence)
        {
            // Ignore remaining part of sentence
            sentence = sentence.Substring(0, sentence.IndexOf("*"));
            String[] words = GetWords(sentence);

            // Satellite time in UTC
            if (words[1] != "")
            {
                // The time is placed on today's UTC date from the system clock; see
                // GetSatelliteTime.
                this.sGPGGA.SatelliteTime = GetSatelliteTime(words[1]);
                if (this.DateTimeChanged != null)
                {
                    this.DateTimeChanged(this.sGPGGA.SatelliteTime.ToLocalTime());
                }
            }

            // Latitude, Latitude Hemishpere, Longitude, Longitude Hemishpere
            if (words[2] != "" && words[3] != "" && words[4] != "" && words[5] != "")
            {
                this.sGPGGA.Latitude = GetLatitude(words[2], words[3]);
                this.sGPGGA.Longitude = GetLongitude(words[4], words[5]);
                if (this.PositionReceived != null)
                {
                    this.PositionReceived(this.sGPGGA.Latitude, this.sGPGGA.Longitude);
                }
            }

            // Mode (GpsQuality)
            if (words[6] != "")
            {
                this.sGPGGA.Mode = GetGpsQuality(words[6]);
            }

            // SVs in view (sats used)
            if (words[7] != "")
            {
                this.sGPGGA.NrSV = Byte.Parse(words[7]);
            }

            // HDOP
            if (words[8] != "")
            {
                this.sGPGGA.HDOP = float.Parse(words[8], NmeaCultureInfo);
            }

            // MSL Altitude
            if (words[9] != "")
            {
                this.sGPGGA.Altitude = Double.Parse(words[9], NmeaCultureInfo);
            }

            // Geoidal seperation
            if (words[11] != "")
            {
                this.sGPGGA.Undulation = Double.Parse(words[11], NmeaCultureInfo);
            }

            // Age of correction data
            if (words[13] != "")
            {
                this.sGPGGA.DiffAge = float.Parse(words[13], NmeaCultureInfo);
                // The base ID is parsed only when a correction age is present and field 14 is
                // neither empty nor one of the two literal strings; in those cases BaseId keeps
                // its previous value.
                if (words[14] != "" && words[14] != "TSTR" && words[14] != "PACE")
                {
                    // Base ID
                    this.sGPGGA.BaseId = Int32.Parse(words[14]);
                }
            }
            else
            {
                // Without correction data both values are reset to 0, unlike the other fields
                // here, which keep their old values when empty.
                this.sGPGGA.DiffAge = 0;
                this.sGPGGA.BaseId = 0;
            }

            // Count received
            this.cntGPGGA = (this.cntGPGGA + 1) % 0x10000;
            return true;
        }

        /// <summary>
        /// Copies true and magnetic course and the speed in knots and in km/h into sGPVTG without
        /// raising events. The checksum is not cut off here, but fields 1-7 all come before it.
        /// </summary>
        private bool ParseGPVTG(String sentence)
        {
            String[] words = GetWords(sentence);

            // Track made good; true
            if (words[1] != "")
            {
                this.sGPVTG.TrueTrack = float.Parse(words[1], NmeaCultureInfo);
            }
            // Track made good; magnetic
            if (words[3] != "")
            {
                this.sGPVTG.MagTrack = float.Parse(words[3], NmeaCultureInfo);
            }
            // Speed in knots
            if (words[5] != "")
            {
                this.sGPVTG.SpeedKnots = float.Parse(words[5], NmeaCultureInfo);
            }
            // Speed in kilometers per hour
            if (words[7] != "")
            {
                this.sGPVTG.SpeedKpH = float.Parse(words[7], NmeaCultureInfo);
            }

            // Nmea > 2.3
            if ((words.Length > 9) && (words[9] != ""))
            {
                NmeaModeIndicator mode = GetNmeaMode(words[9]);
            }

            // Count received
            this.cntGPVTG = (this.cntGPVTG + 1) % 0x10000;
            return true;
        }

        /// <summary>
        /// Builds sGPZDA.SatelliteTime from the time, day, month and year fields, using the
        /// defaults below for any empty field. Fields after the year are not read.
        /// </summary>
        private bool ParseGPZDA(String sentence)
        {
            String[] words = GetWords(sentence);

            // Initialize ...
            int hour = 0;
            int min = 0;
            int sec = 0;
            int msec = 0;
            int day = 1;
            int mon = 1;
            int year = 1980;

            // hhmmss.sss
            if (words[1] != "")
            {
                // Fixed positions in "hhmmss.ss": "123519.25" gives 12, 35, 19 and 10 × 25 = 250
                // ms. The field needs two digits after the point, or Substring throws.
                hour = Int32.Parse(words[1].Substring(0, 2));
                min = Int32.Parse(words[1].Substring(2, 2));
                sec = Int32.Parse(words[1].Substring(4, 2));
                msec = 10 * Int32.Parse(words[1].Substring(7, 2));
            }

            // Day
            if (words[2] != "")
            {
                day = Int32.Parse(words[2]);
            }

            // Month
            if (words[3] != "")
            {
                mon = Int32.Parse(words[3]);
            }

            // Year
            if (words[4] != "")
            {
                year = Int32.Parse(words[4]);
            }

            // Time System Record
            this.sGPZDA.SatelliteTime = new System.DateTime(year, mon, day, hour, min, sec, msec);

            // Count received
            this.cntGPZDA = (this.cntGPZDA + 1) % 0x10000;
            return true;
        }

        /// <summary>
        /// Only the value 1 sets sGPSIM.ManualOverride; 0 or an empty field leaves it unchanged, so
        /// nothing in this class clears it once set.
        /// </summary>
        private bool ParseGPSIM(String sentence)
        {
            byte manualOverride = 0;

            // Ignore remaining part of sentence
            sentence = sentence.Substring(0, sentence.IndexOf("*"));
            String[] words = GetWords(sentence);

            // Manual override
            if (words[1] != "")
            {
                manualOverride = Byte.Parse(words[1]);
            }
            if (manualOverride == 1)
            {
                this.sGPSIM.ManualOverride = true;
            }

            // Count received
            this.cntGPSIM = (this.cntGPSIM + 1) % 0x10000;
            return true;
        }

        // ---------------------------------------------------------------------------

        private static bool ValidateSentence(String sentence)
        {
            // A sentence is complete only when its first '*' is followed by exactly two
            // characters: for "$GPGGA,...*4F" the length equals the index of '*' plus 3. A
            // trailing CR/LF or a cut-off checksum makes it a fragment.
            int i = sentence.IndexOf("*");
            if (i == -1)
            {
                return false;
            }

            return (sentence.Length == (i + 3));
        }

        private static bool ValidateChecksum(String sentence)
        {
            // Compares strings with the uppercase hex from CalculateChecksum, so lowercase digits
            // such as "4f" count as a CRC error.
            return (sentence.Substring(sentence.IndexOf("*") + 1) == CalculateChecksum(sentence));
        }

        /// <summary>
        /// Calculate NMEA checksum according to version 2.0 14.2.2
        /// </summary>
        private static String CalculateChecksum(IEnumerable<char> sentence)
        {
            // XOR of every character except '$', up to the first '*': "$AB*" gives 0x41 ^ 0x42 =
            // 0x03, returned as "03". The first-character branch equals XOR with zero, so the
            // result is the plain XOR. A character above 0xFF ends the sum early.
            int checksum = 0;
            foreach (char c in sentence)
            {
                if (c == '$')
                {
                    continue;
                }
                if (c == '*')
                {
                    break;
                }
                if (Convert.ToUInt16(c) > 0xff)
                {
                    break;
                }
                if (checksum == 0)
                {
                    checksum = Convert.ToByte(c);
                }
                else
                {
                    checksum ^= Convert.ToByte(c);
                }
            }
            // X2 gives two uppercase digits, and since only bytes are combined the checksum never
            // exceeds 0xFF.
            return checksum.ToString("X2");
        }

        private static String[] GetWords(String sentence)
        {
            // Empty fields stay as empty strings (",," yields ""), which is why handlers test each
            // word against "" before parsing. Index 0 is the type word, so indices match NMEA
            // field numbers.
            return sentence.Split(new char[] { ',' });
        }

        /// <summary>
        /// Reads hhmmss from fixed positions and fractional seconds from position 6 on: "123519.50"
        /// gives 12:35:19 plus ".50" × 1000 = 500 ms. Only words longer than 7 characters carry
        /// milliseconds. The date is the system clock's current UTC date, not one from the
        /// sentence.
        /// </summary>
        private static DateTime GetSatelliteTime(String word)
        {
            Int32 hour = Convert.ToInt32(word.Substring(0, 2));
            Int32 min = Convert.ToInt32(word.Substring(2, 2));
            Int32 sec = Convert.ToInt32(word.Substring(4, 2));
            Int32 msec = 0;

            // Ignore date ...
            // OK, get some milliseconds ...
            if (word.Length > 7)
            {
                msec = Convert.ToInt32(float.Parse(word.Substring(6), NmeaCultureInfo) * 1000);
            }

            DateTime now = DateTime.Now.ToUniversalTime();
            return new DateTime(now.Year, now.Month, now.Day, hour, min, sec, msec);
        }

        /// <summary>
        /// Maps the numeric quality field to SolutionType. Codes not listed, including 0 and 3,
        /// become Uninitialized, and a non-numeric word throws from Byte.Parse.
        /// </summary>
        private static SolutionType GetGpsQuality(String word)
        {
            switch (Byte.Parse(word))
            {
                case 1:
                    return SolutionType.Commercial;

                case 2:
                    return SolutionType.MinorDGPS;

                case 4:
                    return SolutionType.RTK;

                case 5:
                    return SolutionType.RTKFloat;

                case 9:
                    return SolutionType.WAAS;

                case 10:
                    return SolutionType.INS;

                case 0: // fall through
                default:
                    return SolutionType.Uninitialized;
            }
        }

        //
        // NMEA >= 2.3
        //
        private enum NmeaModeIndicator
        {
            Autonomous = 0, // A - GPS solution
            Differential = 1, // D – Differential
            Estimated = 2, // E – Estimated (dead reckoning)
            ManualInput = 3, // M
            DataNotValid = 4, // Any other indicator
        }

        /// <summary>
        /// Letters are matched exactly and case-sensitively; anything else, including lowercase,
        /// gives DataNotValid.
        /// </summary>
        private static NmeaModeIndicator GetNmeaMode(String word)
        {
            switch (word)
            {
                case "A":
                    return NmeaModeIndicator.Autonomous;

                case "D":
                    return NmeaModeIndicator.Differential;

                case "E":
                    return NmeaModeIndicator.Estimated;

                case "M":
                    return NmeaModeIndicator.ManualInput;

                default:
                    return NmeaModeIndicator.DataNotValid;
            }
        }

        /// <summary>
        /// Splits "ddmm.mmmm" into two-digit degrees plus minutes / 60: "4807.038" with "N" gives
        /// 48 + 7.038/60 = 48.1173°, about 0.8398 rad. Only "S" negates; any other hemisphere
        /// letter leaves the value positive.
        /// </summary>
        private static double GetLatitude(String word, String hemishpere)
        {
            //Latitude as ddmm.mmmmm

            // Get degrees
            double latitude = Double.Parse(word.Substring(0, 2));

            // Get the remaining string
            latitude = latitude + (Double.Parse(word.Substring(2), NmeaCultureInfo) / 60.0);
            if (hemishpere == "S")
            {
                latitude = -latitude;
            }

            return latitude * DEG2RAD;
        }

        /// <summary>
        /// Same as GetLatitude but with three-digit degrees: "01131.000" with "E" gives 11 + 31/60
        /// = 11.5167°, about 0.2010 rad. Only "W" negates.
        /// </summary>
        private static double GetLongitude(String word, String hemishpere)
        {
            // Longitude as dddmm.mmmmm

            // Get degrees
            double longitude = Double.Parse(word.Substring(0, 3));

            // Get the remaining string
            longitude = longitude + (Double.Parse(word.Substring(3), NmeaCultureInfo) / 60.0);
            if (hemishpere == "W")
            {
                longitude = -longitude;
            }

            return longitude * DEG2RAD;
        }
    }
}
