/*
 * Stands in for a physical receiver on top of the NMEA parsing base. Configuration calls are
 * accepted and ignored, and the position fix flag is derived from the parsed solution type and the
 * current fix mode. A second antenna position is synthesised a fixed distance from the main one.
 * The class can also write proprietary $GPSBG steering and reference sentences to the same
 * connection, each closed with an XOR checksum and CRLF.
 */
using System;
using System.IO.Ports;
using System.Globalization;

namespace Mivatix.Gps
{
    public class NmeaSimulator : NmeaReceiver
    {
        #region Static fields

        /// <summary>
        /// Fixed en-US culture so the F1, F8 and F3 numbers always use a '.' decimal separator
        /// whatever the machine locale; a comma separator would split a value into extra NMEA
        /// fields.
        /// </summary>
        private static readonly CultureInfo NmeaCultureInfo = new CultureInfo("en-US");

        #endregion

        #region Private fields

        /// <summary>
        /// Backing value for Interval; it is only stored, and nothing in this class reads it to
        /// pace output.
        /// </summary>
        private int fixInterval;

        #endregion

        #region Constructors

        /// <summary>
        /// Passes false where OEM628 passes its diagnosticLogging flag. It starts in RTK mode, so
        /// Main treats only RTKFixed as a fix until ChangeOperationMode is called.
        /// </summary>
        public NmeaSimulator(string logPath)
            : base(logPath, false)
        {
            // set default fix mode
            this.FixMode = Common.PositionFixMode.RTK;

        }

        #endregion

        #region Public Members

        public override void Reset(ResetType Type)
        {
            // do nothing
        }

        /// <summary>
        /// Read-and-clear: returns the flag held in nmea.sGPSIM and resets it, so a second read
        /// returns false until the parser sets it again.
        /// </summary>
        public bool ManualOverride
        {
            get
            {
                bool result = this.nmea.sGPSIM.ManualOverride;
                this.nmea.sGPSIM.ManualOverride = false;
                return result;
            }
        }

        #endregion

        #region Overridden Members

        /// <summary>
        /// Recomputes PositionFix on every read from the parsed Mode and the current FixMode. In
        /// DGPS mode a WAAS or DGPS solution counts as a fix; in any other mode only RTKFixed does.
        /// For example, a DGPS solution while FixMode is RTK gives PositionFix false.
        /// </summary>
        public override PVT Main
        {
            get
            {
                PVT m = base.Main;

                switch (this.FixMode)
                {
                    case Mivatix.Common.PositionFixMode.DGPS:
                        m.PositionFix = m.Mode == Mivatix.Common.SolutionType.WAAS || m.Mode == Mivatix.Common.SolutionType.DGPS;
                        break;
                    default:
                        m.PositionFix = m.Mode == Mivatix.Common.SolutionType.RTKFixed;
                        break;
                }

                return m;
            }
        }

        /// <summary>
        /// Starts from Main, so it inherits the fix flag and all other fields, then replaces only
        /// lat, lon and alt. The new point is 3 units from the main position along TwinHeading,
        /// converted in and out of radians through Geodetic.
        /// </summary>
        public override PVT Aux1
        {
            get
            {
                PVT aux = this.Main;
                Crs.Geodetic originalLLA = new Crs.Geodetic();
                originalLLA.FromRadians(this.Main.geoPos.lat, this.Main.geoPos.lon, this.Main.geoPos.alt);

                // calculate aux position based on reported heading
                Crs.Geodetic auxPosition = Crs.CrsDefs.Destination(originalLLA, this.TwinHeading, 3f);

                double[] auxRadians = auxPosition.ToRadians();
                aux.geoPos.lat = auxRadians[0];
                aux.geoPos.lon = auxRadians[1];
                aux.geoPos.alt = auxRadians[2];

                return aux;
            }
        }

        /// <summary>
        /// Auxiliary satellites, L-band info, receiver state and error codes are reported empty or
        /// zero.
        /// </summary>
        public override SatUsage Sats_Aux
        {
            get { return new SatUsage();  }
        }

        public override int RxState
        {
            get { return 0; }
        }

        public override int RxError
        {
            get { return 0; }
        }

        /// <summary>
        /// Comes straight from the parser's checksum failure counter.
        /// </summary>
        public override int CrcErrors
        {
            get { return this.nmea.cntCRCErrors; }
        }

        public override int Interval
        {
            get { return this.fixInterval; }
            set { this.fixInterval = value; }
        }

        public override int ElevationMask
        {
            set { }
        }

        public override LBandInfo LBAS
        {
            get { return new LBandInfo(); }
        }

        /// <summary>
        /// Receiver setup calls have no effect here; ChangeOperationMode is the only one of them
        /// that changes state.
        /// </summary>
        public override void SetupAsRover(Common.DiffCorrType DiCoType, ChannelConfiguration ChannelConfig, string DiCoPort, int MaxAge, bool HighFixReliability, bool SBAS, bool GLONASS, bool GALILEO, bool PPP, bool VRS)
        {
            // NOP
        }

        public override void SetupNtripConnection(string DiCoPort, Common.DiffCorrType DiCoType, string GgaPort, int GgaInterval)
        {
            // NOP
        }

        public override void SetupDiffCorr(string DiCoPort, Common.DiffCorrType DiffCorrType)
        {
            // NOP
        }

        public override void SetupMaxDiffAge(int MaxAge)
        {
            // NOP
        }

        public override void SetupNMEAoutput(int Baudrate, float Interval, int Messages)
        {
            // NOP
        }

        public override void SaveCurrentConfiguration()
        {
            // NOP
        }

        /// <summary>
        /// Only updates FixMode, which changes how Main judges PositionFix; nothing is written to
        /// the receiver.
        /// </summary>
        public override void ChangeOperationMode(Common.PositionFixMode Mode)
        {
            this.FixMode = Mode;
        }

        public override void EnableMessages()
        {
            // NOP
        }

        public override void DisableMessages()
        {
            // NOP
        }

        /// <summary>
        /// Builds '$GPSBG,1,angle,status*' plus checksum and CRLF. For example, value 12.34f with
        /// engaged true gives '$GPSBG,1,12.3,A*' followed by its two hex digits.
        /// </summary>
        public void SendSteeringMsg(float value, bool engaged)
        {
            string angle = value.ToString("F1", NmeaCultureInfo);
            string machine_status = engaged ? "A" : "M"; // autonomous, manual
            string data = string.Format("$GPSBG,1,{0},{1}*",
                angle,
                machine_status);
            // The checksum goes after the '*' already in the format string, and CRLF ends the
            // sentence.
            data = data + NmeaSimulator.BuildChecksum(data) + "\r\n";
            this.Write(encoding.GetBytes(data));
        }

        /// <summary>
        /// Expects at least three values, in the order lat, lon, alt. Lat and lon get eight
        /// decimals and alt three; for example, 52.1 becomes 52.10000000.
        /// </summary>
        public void SendReferenceCoordMsg(Double[] reference)
        {
            string reference_lat = reference[0].ToString("F8", NmeaCultureInfo);
            string reference_lon = reference[1].ToString("F8", NmeaCultureInfo);
            string reference_alt = reference[2].ToString("F3", NmeaCultureInfo);
            string data = string.Format("$GPSBG,3,{0},{1},{2}*",
                reference_lat,
                reference_lon,
                reference_alt);
            data = data + NmeaSimulator.BuildChecksum(data) + "\r\n";
            this.Write(encoding.GetBytes(data));
        }

        /// <summary>
        /// XORs every character between '$' and the first '*' and returns two uppercase hex digits.
        /// For '$AB*' that is 0x41 ^ 0x42 = 0x03, giving '03'. Every '$' is skipped, and a sentence
        /// without '*' is summed to its end.
        /// </summary>
        private static string BuildChecksum(string sentence)
        {
            Int32 checksum = 0;
            for (int i = 0; i < sentence.Length; i++)
            {
                if (sentence[i] == '$')
                {
                    continue;
                }
                if (sentence[i] == '*')
                {
                    break;
                }
                checksum ^= sentence[i];
            }
            return checksum.ToString("X2");
        }

        #endregion

        #region Meet and Turn

        /// <summary>
        /// Adds 180 degrees to the parsed VTG true track, so Aux1 places the second antenna
        /// opposite the direction of travel; a track of 90 gives 270. The sum is not wrapped, so a
        /// track of 270 gives 450.
        /// </summary>
        private float TwinHeading
        {
            // provide true heading of aux antenna
            get { return nmea.sGPVTG.TrueTrack + 180f; }
        }

        #endregion
    }
}
