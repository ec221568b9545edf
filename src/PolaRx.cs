/*
 * Drives a Septentrio receiver as a rover. The public setup methods turn options into text
 * commands appended to the inherited commandStack. Parse splits the inherited rxBuffer into binary
 * blocks: each has an ID at offset 4 and a length at offset 6, its payload starts at offset 8, and
 * it is decoded into a cached struct field. The property getters then build PVT, base, DOP, status
 * and time values from those cached structs, returning empty defaults while a block's TOW is still
 * zero. The constructor and Invalidate reset every cache to this empty state, and the setup
 * methods share diffCorrPort, diffCorrType and maxDiffAge so later calls can reissue the
 * correction-input command.
 */
using System;
using Mivatix.Common;

namespace Mivatix.Gps
{
    /// <summary>
    /// Implements the receiver-specific implementation for a Septentrio AsteRx/PolaRx/GSV3 receiver in rover operating mode
    /// </summary>
    public class PolaRx : Septentrio
    {
        #region Local variables

        /// <summary>
        /// Port that every command built by SetupNMEAoutput is addressed to; it is fixed and never
        /// taken from an argument.
        /// </summary>
        private const string NMEA_Port = "COM4";

        /// <summary>
        /// Auxiliary antenna offsets and velocities; Aux1 reads sub-block 0 and Aux2 reads
        /// sub-block 1.
        /// </summary>
        private Septentrio.AuxAntPositions sAuxAntPositions;

        /// <summary>
        /// Filled in place by the Base getter and returned from it; Invalidate replaces it with a
        /// new BaseInfo.
        /// </summary>
        private BaseInfo sBaseInfo;

        /// <summary>
        /// Decoded baseline block: TOW and week at 8 and 12, station ID at 14, then East, North and
        /// Up as doubles at 16, 24 and 32.
        /// </summary>
        private struct BaseLine
        {
            private int TOW;
            private short WNc;
            private short BaseStationID;
            private double East;
            private double North;
            private double Up;

            public void Parse(byte[] MsgBlock)
            {
                // A block shorter than the end of the last double (32 + 8 = 40 bytes) is ignored,
                // and the previous values are kept.
                if (MsgBlock.Length < 40) return;
                this.TOW = BitConverter.ToInt32(MsgBlock, 8);
                this.WNc = BitConverter.ToInt16(MsgBlock, 12);
                this.BaseStationID = BitConverter.ToInt16(MsgBlock, 14);
                this.East = BitConverter.ToDouble(MsgBlock, 16);
                this.North = BitConverter.ToDouble(MsgBlock, 24);
                this.Up = BitConverter.ToDouble(MsgBlock, 32);
            }
        }

        private BaseLine sBaseLine;

        /// <summary>
        /// Decoded base-link block; its accepted and received message counts and the age of the
        /// last message feed the Base getter.
        /// </summary>
        private struct BaseLink
        {
            public int TOW;
            public short WNc;
            public float AgeOFLastMsg;
            private int NrBytesAccepted;
            private int NrBytesReceived;
            public int NrMessagesAccepted;
            public int NrMessagesReceived;

            public void Parse(byte[] MsgBlock)
            {
                // 36 bytes covers the last field, a float at offset 32; shorter blocks leave the
                // old values in place.
                if (MsgBlock.Length < 36) return;
                this.TOW = BitConverter.ToInt32(MsgBlock, 8);
                this.WNc = BitConverter.ToInt16(MsgBlock, 12);
                // In the block the received count comes before the accepted count (16 then 20, and
                // 24 then 28), the reverse of the field declarations.
                this.NrBytesReceived = BitConverter.ToInt32(MsgBlock, 16);
                this.NrBytesAccepted = BitConverter.ToInt32(MsgBlock, 20);
                this.NrMessagesReceived = BitConverter.ToInt32(MsgBlock, 24);
                this.NrMessagesAccepted = BitConverter.ToInt32(MsgBlock, 28);
                this.AgeOFLastMsg = BitConverter.ToSingle(MsgBlock, 32);
            }
        }

        private BaseLink sBaseLink;
        private Septentrio.BaseStation sBaseStation;
        private Septentrio.EndOfAttitude sEndOfAttitude;
        private Septentrio.EndOfMeas sEndOfMeas;
        private Septentrio.EndOfPVT sEndOfPVT;

        /// <summary>
        /// Decoded measurement block: a fixed part up to offset 16, then N channel sub-blocks of
        /// SBLength bytes each.
        /// </summary>
        private struct MeasEpoch
        {
            private struct ChannelData
            {
                public short CACN0;
                public double CACode;
                public byte Flags;
                public int L1Doppler;
                public double L1Phase;
                public int L2Doppler;
                public double L2Phase;
                public float LockTime;
                public float P1_CACode;
                public short P1CN0;
                public float P2_CACode;
                public short P2CN0;
                public byte RxChannel;
                public byte SVID;
            }

            private int TOW;
            private short WNc;
            private byte N;
            private byte SBLength;

            private ChannelData[] SubBlocks;

            public void Parse(byte[] MsgBlock)
            {
                // Shorter than 16 bytes means N and SBLength are not present, so nothing is
                // changed.
                if (MsgBlock.Length < 16) return;
                this.TOW = BitConverter.ToInt32(MsgBlock, 8);
                this.WNc = BitConverter.ToInt16(MsgBlock, 12);
                this.N = MsgBlock[14];
                this.SBLength = MsgBlock[15];
                // A fresh array is allocated on each call, so entries never carry over from an
                // earlier epoch; N is a byte, so there are at most 255 entries.
                this.SubBlocks = new ChannelData[this.N];
                for (int i = 0; i < this.N; i++)
                {
                    // Sub-block i starts at 16 + i * SBLength; with SBLength 56 and N 3 the
                    // offsets are 16, 72 and 128.
                    int offset = i * SBLength + 16;
                    // Each sub-block needs 53 bytes, since Flags is at +52. The loop stops at the
                    // first sub-block that would run past the block and leaves the remaining
                    // entries at their defaults. In the example above, the third entry is filled
                    // only if the block holds at least 181 bytes.
                    if (offset + 53 > MsgBlock.Length) break;
                    this.SubBlocks[i].CACode = BitConverter.ToDouble(MsgBlock, offset);
                    this.SubBlocks[i].P1_CACode = BitConverter.ToSingle(MsgBlock, offset + 8);
                    this.SubBlocks[i].P2_CACode = BitConverter.ToSingle(MsgBlock, offset + 12);
                    this.SubBlocks[i].L1Phase = BitConverter.ToDouble(MsgBlock, offset + 16);
                    this.SubBlocks[i].L2Phase = BitConverter.ToDouble(MsgBlock, offset + 24);
                    this.SubBlocks[i].L1Doppler = BitConverter.ToInt32(MsgBlock, offset + 32);
                    this.SubBlocks[i].L2Doppler = BitConverter.ToInt32(MsgBlock, offset + 36);
                    this.SubBlocks[i].CACN0 = BitConverter.ToInt16(MsgBlock, offset + 40);
                    this.SubBlocks[i].P1CN0 = BitConverter.ToInt16(MsgBlock, offset + 42);
                    this.SubBlocks[i].P2CN0 = BitConverter.ToInt16(MsgBlock, offset + 44);
                    this.SubBlocks[i].SVID = MsgBlock[offset + 46];
                    this.SubBlocks[i].RxChannel = MsgBlock[offset + 47];
                    this.SubBlocks[i].LockTime = BitConverter.ToSingle(MsgBlock, offset + 48);
                    this.SubBlocks[i].Flags = MsgBlock[offset + 52];
                }
            }
        }

        private MeasEpoch sMeasEpoch;

        /// <summary>
        /// Decoded Cartesian PVT block; bytes 56 to 67 are not read.
        /// </summary>
        private struct PVTCartesian
        {
            private byte Info;
            private short MeanCorrAge;
            private byte Mode;
            private byte NrSV;
            private byte pError;
            private short ReferenceID;
            private byte SBASprn;
            private byte System;
            private int TOW;
            private float Vx;
            private float Vy;
            private float Vz;
            private short WNc;
            private double X;
            private double Y;
            private double Z;

            public void Parse(byte[] MsgBlock)
            {
                // 72 bytes covers ReferenceID, the last field, at offset 70.
                if (MsgBlock.Length < 72) return;
                this.TOW = BitConverter.ToInt32(MsgBlock, 8);
                this.WNc = BitConverter.ToInt16(MsgBlock, 12);
                this.NrSV = MsgBlock[14];
                this.pError = MsgBlock[15];
                this.Mode = MsgBlock[16];
                this.System = MsgBlock[17];
                this.Info = MsgBlock[18];
                this.SBASprn = MsgBlock[19];
                this.X = BitConverter.ToDouble(MsgBlock, 20);
                this.Y = BitConverter.ToDouble(MsgBlock, 28);
                this.Z = BitConverter.ToDouble(MsgBlock, 36);
                this.Vx = BitConverter.ToSingle(MsgBlock, 44);
                this.Vy = BitConverter.ToSingle(MsgBlock, 48);
                this.Vz = BitConverter.ToSingle(MsgBlock, 52);
                this.MeanCorrAge = BitConverter.ToInt16(MsgBlock, 68);
                this.ReferenceID = BitConverter.ToInt16(MsgBlock, 70);
            }
        }

        private PVTCartesian sPVTcar;

        /// <summary>
        /// Decoded geodetic PVT block, the source for Main and GeoidUndulation and the reference
        /// point that Aux1 and Aux2 offset from.
        /// </summary>
        private struct PVTGeodetic
        {
            public double Alt;
            public float COG;
            public float GeoidUndulation;
            public byte Info;
            public double Lat;
            private short Length;
            public double Lon;
            public ushort MeanCorrAge;
            public byte Mode;
            public byte NrSV;
            public byte pError;
            public short ReferenceID;
            public byte SBASprn;
            public byte System;
            public int TOW;
            public float Ve;
            public float Vn;
            public float Vu;
            public short WNc;

            public void Parse(byte[] MsgBlock)
            {
                if (MsgBlock.Length < 76) return;
                // The length from the block header at offset 6 decides below whether the optional
                // course-over-ground float is present.
                this.Length = BitConverter.ToInt16(MsgBlock, 6);
                this.TOW = BitConverter.ToInt32(MsgBlock, 8);
                this.WNc = BitConverter.ToInt16(MsgBlock, 12);
                this.NrSV = MsgBlock[14];
                this.pError = MsgBlock[15];
                this.Mode = MsgBlock[16];
                this.System = MsgBlock[17];
                this.Info = MsgBlock[18];
                this.SBASprn = MsgBlock[19];
                // Position, velocity and undulation are copied only when pError is zero. Otherwise
                // they keep the values from the last error-free block, while the header fields are
                // still updated.
                if (this.pError == 0)
                {
                    this.Lat = BitConverter.ToDouble(MsgBlock, 20);
                    this.Lon = BitConverter.ToDouble(MsgBlock, 28);
                    this.Alt = BitConverter.ToDouble(MsgBlock, 36);
                    this.Vn = BitConverter.ToSingle(MsgBlock, 44);
                    this.Ve = BitConverter.ToSingle(MsgBlock, 48);
                    this.Vu = BitConverter.ToSingle(MsgBlock, 52);
                    this.GeoidUndulation = BitConverter.ToSingle(MsgBlock, 68);
                }
                // MeanCorrAge is read unsigned, so values above 32767 stay positive.
                this.MeanCorrAge = BitConverter.ToUInt16(MsgBlock, 72);
                this.ReferenceID = BitConverter.ToInt16(MsgBlock, 74);
                // Course over ground at 76 is read only when the header length says the block
                // extends past 76 and the array really holds those four bytes.
                if (Length > 76 && MsgBlock.Length >= 80)
                    this.COG = BitConverter.ToSingle(MsgBlock, 76);
            }
        }

        private PVTGeodetic sPVTgeo;
        /// <summary>
        /// Status, time and tracking caches behind CPULoad, RxState, RxError, UTC and the Sats
        /// getters.
        /// </summary>
        private Septentrio.ReceiverStatus sReceiverStatus;
        private Septentrio.ReceiverTime sReceiverTime;
        private Septentrio.TrackingStatus sTrackingStatus;

        /// <summary>
        /// Decoded DOP block; the DOP values are raw 16-bit integers that the DOP getter divides by
        /// 100.
        /// </summary>
        private struct XDOP
        {
            public short HDOP;
            public float HPL;
            public byte NrSV;
            public short PDOP;
            public byte pError;
            public short TDOP;
            public int TOW;
            public short VDOP;
            public float VPL;
            public short WNc;

            public void Parse(byte[] MsgBlock)
            {
                // 32 bytes covers VPL, the float at offset 28.
                if (MsgBlock.Length < 32) return;
                this.TOW = BitConverter.ToInt32(MsgBlock, 8);
                this.WNc = BitConverter.ToInt16(MsgBlock, 12);
                this.NrSV = MsgBlock[14];
                this.pError = MsgBlock[15];
                // As in PVTGeodetic, an error flag keeps the previous DOP values, but HPL and VPL
                // are overwritten on every accepted block.
                if (this.pError == 0)
                {
                    this.PDOP = BitConverter.ToInt16(MsgBlock, 16);
                    this.TDOP = BitConverter.ToInt16(MsgBlock, 18);
                    this.HDOP = BitConverter.ToInt16(MsgBlock, 20);
                    this.VDOP = BitConverter.ToInt16(MsgBlock, 22);
                }
                this.HPL = BitConverter.ToSingle(MsgBlock, 24);
                this.VPL = BitConverter.ToSingle(MsgBlock, 28);
            }
        }

        private XDOP sXDOP;

        /// <summary>
        /// Mode of the latest Main result. Aux1 reads it, so Aux1's downgrade rule depends on Main
        /// having been read first.
        /// </summary>
        private SolutionType mainMode;

        /// <summary>
        /// Correction age limit that is formatted into the correction-input command.
        /// SetupMaxDiffAge changes it, and ChangeOperationMode restores this default when it is
        /// zero.
        /// </summary>
        private const int DEFAULT_MAX_DIFF_AGE = 20;
        private int maxDiffAge = DEFAULT_MAX_DIFF_AGE;
        /// <summary>
        /// Port and format from the last SetupDiffCorr call, kept so ChangeOperationMode can repeat
        /// that command when switching to RTK.
        /// </summary>
        private string diffCorrPort;
        private DiffCorrType diffCorrType;

        /// <summary>
        /// Only stored and returned by Interval; no command is built from it.
        /// </summary>
        private int interval;

        #endregion Local properties

        /// <summary>
        /// Constructor of the receiver object.
        /// </summary>
        public PolaRx(string logPath, bool diagnosticLogging)
            : base(logPath, diagnosticLogging)
        {

            // Every cached block starts as a default struct whose TOW is zero, which makes the
            // getters return empty values until real data arrives.
            this.sPVTgeo = new PVTGeodetic();
            this.sPVTcar = new PVTCartesian();
            this.sMeasEpoch = new MeasEpoch();
            this.sTrackingStatus = new Septentrio.TrackingStatus();
            this.sReceiverStatus = new Septentrio.ReceiverStatus();
            this.sReceiverTime = new Septentrio.ReceiverTime();
            this.sBaseStation = new Septentrio.BaseStation();
            this.sBaseLink = new BaseLink();
            this.sBaseLine = new BaseLine();
            this.sAuxAntPositions = new Septentrio.AuxAntPositions();
            this.sXDOP = new XDOP();
            this.sEndOfPVT = new Septentrio.EndOfPVT();
            this.sEndOfMeas = new Septentrio.EndOfMeas();
            this.sEndOfAttitude = new Septentrio.EndOfAttitude();

            // RTK is the default, so PositionFix in Main and Aux1 is judged against FloatRTK until
            // ChangeOperationMode selects SBAS.
            FixMode = PositionFixMode.FIXMODE_RTK;
        }

        /// <summary>
        /// Perform a receiver reset.
        /// </summary>
        public override void Reset(ResetType Type)
        {
            // Each listed type queues exactly one command, and Invalidate clears the cached blocks
            // without sending anything. Types not listed do nothing.
            switch (Type)
            {
                // Hard, Soft, StoredPosition and Ephemeris use RST with different arguments, while
                // RTK and Attitude use RNF.
                case ResetType.Hard:
                    this.commandStack.Add("RST 0");
                    break;
                case ResetType.Soft:
                    this.commandStack.Add("RST 1");
                    break;
                case ResetType.StoredPosition:
                    this.commandStack.Add("RST 4");
                    break;
                case ResetType.RTK:
                    this.commandStack.Add("RNF 3");
                    break;
                case ResetType.Attitude:
                    this.commandStack.Add("RNF 12");
                    break;
                case ResetType.Ephemeris:
                    this.commandStack.Add("RST 5");
                    break;
                case ResetType.Invalidate:
                    this.Invalidate();
                    break;
            }
        }

        /// <summary>
        /// Builds the full rover setup as a queued command sequence that ends with a save, so the
        /// stored configuration includes every command queued before it. It also sets
        /// IsMultiAntenna, which EnableMessages later reads to add the AuxPos output.
        /// </summary>
        public override void SetupAsRover(DiffCorrType DiCoType, ChannelConfiguration ChannelConfig, string DiCoPort, int MaxAge, bool HighFixReliability, bool SBAS, bool GLONASS, bool GALILEO, bool PPP, bool VRS)
        {
            //Disable NMEA output
            this.commandStack.Add("SNO curr off");
            // Both NMEA and binary output on the current port are switched off here;
            // EnableMessages is what turns binary output back on.
            this.commandStack.Add("SSO curr off");

            //Define Mode
            string strMode;
            // Any configuration not listed falls back to the single-antenna dual-frequency mode.
            switch (ChannelConfig)
            {
                case ChannelConfiguration.DualFreq:
                    strMode = "SCC DF auto";
                    this.IsMultiAntenna = false;
                    break;

                case ChannelConfiguration.HeadingDF:
                    strMode = "SCC HDF auto";
                    this.IsMultiAntenna = true;

                    break;

                case ChannelConfiguration.AttitudeDF:
                    strMode = "SCC ADF auto";
                    this.IsMultiAntenna = true;

                    break;

                case ChannelConfiguration.HeadingAllDF:
                    strMode = "SCC HADF auto";
                    this.IsMultiAntenna = true;

                    break;

                default:
                    strMode = "SCC DF auto";
                    this.IsMultiAntenna = false;

                    break;
            }
            // With SBAS the channel command gets an SBAS suffix, so DualFreq becomes "SCC DF auto
            // SBAS 3".
            if (SBAS)
            {
                commandStack.Add(strMode + " SBAS 3");
            }
            else commandStack.Add(strMode);

            //Set position mode
            if (SBAS)
            {
                // The position-mode argument differs between the SBAS and non-SBAS cases;
                // ChangeOperationMode also sends 325 when switching to RTK.
                commandStack.Add("SPM 325");
            }
            else commandStack.Add("SPM 321");

            //Elevation mask angle
            this.commandStack.Add("SEM 10");

            //Set measurements interval
            this.commandStack.Add("SMI 0.5");

            //Set position interval
            this.commandStack.Add("SPI 1.0");

            //Update constellations
            string AllConst = "GPS";
            // Produces "GPS" or "GPS+SBAS", which is used for both the SST and the SSU command.
            if (SBAS) AllConst = AllConst + "+SBAS";
            commandStack.Add("SST " + AllConst + " ON");
            commandStack.Add("SSU " + AllConst + " ON");

            //Define reliability of the ambiguity fix process
            if (HighFixReliability)
            {
                // The two SFR argument pairs are the high-reliability and normal-reliability
                // settings for the ambiguity fix.
                this.commandStack.Add("SFR RTK 0.1 4.4");
            }
            else
            {
                this.commandStack.Add("SFR RTK 0.2 2.2");
            }

            //Set max age of corrections
            this.SetupMaxDiffAge(MaxAge);

            //Setup differential input
            this.SetupDiffCorr(DiCoPort, DiCoType);

            //Set baudrate for differential link port
            this.commandStack.Add("SCS " + DiCoPort + " 19200 8 N 1 OFF");

            // The save is queued last, after the correction-input and baud-rate commands. The max
            // age is stored before SetupDiffCorr runs because SetupDiffCorr formats maxDiffAge
            // into its command.
            this.SaveCurrentConfiguration();
        }

        /// <summary>
        /// sets the config of the connected ntrip client software
        /// </summary>
        /// <param name="GgaInterval">NMEA GGA out interval (sec)</param>
        public override void SetupNtripConnection(string DiCoPort, DiffCorrType DiCoType, string GgaPort, int GgaInterval)
        {
            // The correction port is set to 19200 baud. The GGA port gets the same setting only
            // when it is a different port, so a shared port is configured once.
            this.commandStack.Add(String.Format("SCS {0} 19200", DiCoPort));

            //Set NMEA output if the port are different
            if(!GgaPort.Equals(DiCoPort)) this.commandStack.Add(String.Format("SCS {0} 19200", GgaPort));

            // Here the age argument is the literal 20, not maxDiffAge. Types other than these
            // three add no input command.
            switch (DiCoType)
            {
                case DiffCorrType.RTCMv3:
                    this.commandStack.Add(String.Format("SCN {0} all 20", DiCoPort));

                    break;

                case DiffCorrType.RTCMv2:
                    this.commandStack.Add(String.Format("SRN {0} all 20", DiCoPort));

                    break;

                case DiffCorrType.CMR:
                    this.commandStack.Add(String.Format("STN {0} all 20", DiCoPort));

                    break;
            }

            //Set NTRIP NMEA message
            int GgaIntervalMs = GgaInterval * 10;
            // The interval argument is GgaInterval times ten, so 1 becomes 10 and 5 becomes 50.
            commandStack.Add(String.Format("SOD {0} 1 {1}", GgaPort, GgaIntervalMs));
            commandStack.Add(String.Format("SNO {0} GGA", GgaPort));
        }

        /// <summary>
        /// sets the input port and format for Differential corrections
        /// </summary>
        /// <param name="DiCoPort">port through which corrections enter the receiver</param>
        /// <param name="DiCoType">format of the incoming corrections stream</param>
        public override void SetupDiffCorr(string DiCoPort, DiffCorrType DiCoType)
        {
            //Set differential input
            this.diffCorrPort = DiCoPort;
            // The port and type are stored even for a type not handled below, which then queues no
            // command.
            this.diffCorrType = DiCoType;

            switch (DiCoType)
            {
                case DiffCorrType.RTCMv2:
                    // maxDiffAge is read at this moment, so a later SetupMaxDiffAge has no effect
                    // until this method runs again.
                    this.commandStack.Add(String.Format("SRN {0} all {1}", diffCorrPort, this.maxDiffAge));

                    break;

                case DiffCorrType.CMR:
                    this.commandStack.Add(String.Format("STN {0} all {1}", diffCorrPort, this.maxDiffAge));

                    break;

                case DiffCorrType.RTCMv3:
                    this.commandStack.Add(String.Format("SCN {0} all {1}", diffCorrPort, this.maxDiffAge));

                    break;
            }
        }

        /// <summary>
        /// Sets the max rtk extrapolation time.
        /// </summary>
        public override void SetupMaxDiffAge(int MaxAge)
        {
            // Only stores the value; the receiver sees it the next time SetupDiffCorr or
            // ChangeOperationMode builds a correction-input command.
            this.maxDiffAge = MaxAge;
        }

        #region "NMEA output"

        /// <summary>
        /// Configures the NMEA output (port, interval, and type of NMEA messages).
        /// </summary>
        public override void SetupNMEAoutput(int Baudrate, float Interval, int Messages)
        {
            //Define NMEA output port & interval
            commandStack.Add(String.Format("SOD {0} 1 {1:F0}", NMEA_Port, Interval * 10));

            //Activate NMEA 183 messages
            commandStack.Add(String.Format("SNO {0} {1}", NMEA_Port, Messages));

            //disable binary output (Safety-relevant! Otherwise, binary msgs would appear in NMEA port as well)
            this.commandStack.Add(String.Format("SCR {0} off", NMEA_Port));

            //set Baudrate for NMEA Port
            commandStack.Add(String.Format("SCS {0} {1}", NMEA_Port, Baudrate));
        }
        #endregion

        /// <summary>
        /// Queues a single command; SetupAsRover calls it as its last step.
        /// </summary>
        public override void SaveCurrentConfiguration()
        {
            // Store configuration in non-volatile memory in the receiver
            commandStack.Add("SCF boot current");
        }

        /// <summary>
        /// Modes other than SBAS and RTK change nothing.
        /// </summary>
        public override void ChangeOperationMode(PositionFixMode Mode)
        {
            if (Mode == PositionFixMode.FIXMODE_SBAS)
            {
                // SBAS mode turns on SBAS tracking and position mode 5, then records the mode so
                // Main and Aux1 judge PositionFix by DGNSS.
                this.commandStack.Add("SST GPS+SBAS ON");
                this.commandStack.Add("SPM 5");
                this.FixMode = PositionFixMode.FIXMODE_SBAS;
            }
            if (Mode == PositionFixMode.FIXMODE_RTK)
            {
                this.commandStack.Add("SPM 325");

                //avoid double settings for diffCorr
                if (string.IsNullOrEmpty(this.diffCorrPort))
                {
                    // Without an earlier SetupDiffCorr call, corrections default to RTCMv3 on
                    // COM2, so SetupDiffCorr never receives an empty port here.
                    this.diffCorrPort = "COM2";
                    this.diffCorrType = DiffCorrType.RTCMv3;
                }
                // A zero age would be written into the command as is, so it is replaced by the
                // default of 20.
                if (this.maxDiffAge == 0) this.maxDiffAge = DEFAULT_MAX_DIFF_AGE;

                // Repeating SetupDiffCorr re-queues the correction-input command with the stored
                // or default port, type and age.
                SetupDiffCorr(diffCorrPort, diffCorrType);
                this.FixMode = PositionFixMode.FIXMODE_RTK;
            }
        }

        /// <summary>
        /// Sets up the message output on the current port so that the desired binary data is actually output.
        /// </summary>
        public override void EnableMessages()
        {
            // Builds the SBF output mask as a combination of flags. The intervals of 0.1 queued
            // afterwards replace the 0.5 and 1.0 from SetupAsRover, and the mask is written as a
            // decimal number into the SSO command.
            int Messages;
            // The short set is used normally; the larger set, which adds navigation, measurement,
            // correction and command blocks, is used when _isLogging is set.
            if (!_isLogging)
            {
                Messages = (int)(SBF.PVTgeo | SBF.DOP | SBF.Status | SBF.EndOfEpoch | SBF.BaseInfo);
            }
            else
            {
                // In either case AuxPos is added afterwards when SetupAsRover set IsMultiAntenna.
                Messages = (int)(SBF.Nav | SBF.IonUtc | SBF.RxInfo | SBF.PVTgeo | SBF.DOP | SBF.Status | SBF.EndOfEpoch | SBF.DiffCorr | SBF.Commands | SBF.GenMeas | SBF.BaseInfo);
            }

            //Add blocks for attitude
            if(IsMultiAntenna) Messages = Messages + (int)SBF.AuxPos;

            // Position Interval
            commandStack.Add("SPI 0.1");

            // Measurements Interval
            commandStack.Add("SMI 0.1");

            // Update stream output on the current port
            commandStack.Add("SSO CURR " + Messages);
        }

        /// <summary>
        /// Queues the same two commands that SetupAsRover starts with.
        /// </summary>
        public override void DisableMessages()
        {
            this.commandStack.Add("SNO curr off");
            this.commandStack.Add("SSO curr off");
        }

        /// <summary>
        /// Does nothing; this class keeps no counters to reset.
        /// </summary>
        public override void ResetMsgCounters()
        {
        }

        /// <summary>
        /// Scans rxBuffer for blocks, decodes each complete one into its cached struct, and keeps
        /// the unparsed tail for the next call.
        /// </summary>
        protected override void Parse()
        {
            int Start = 0;
            int Length;

            // The loop needs more than eight bytes from Start onward for a full header, so with a
            // 100-byte buffer it stops once Start reaches 92.
            while (Start < this.rxBuffer.Length - 8)
            {
                // The first two bytes are combined high byte first and compared with SYNC; a
                // mismatch just advances Start by one byte.
                if (((this.rxBuffer[Start] & 0xFF) << 8 | this.rxBuffer[Start + 1]) == SYNC)
                {
                    if (this.rxBuffer.Length < Start + 8)
                    {
                        break;
                    }
                    // The ID is read from offset 4. An ID not defined in SBFid is skipped as an
                    // 8-byte header.
                    SBFid ID = (SBFid)BitConverter.ToInt16(this.rxBuffer, Start + 4);

                    if (Enum.IsDefined(typeof(SBFid), ID))
                    {
                        Length = BitConverter.ToInt16(this.rxBuffer, Start + 6);
                        // A length of zero or less cannot advance the scan, so the sync byte is
                        // zeroed and parsing stops. The kept tail then starts with a byte that no
                        // longer matches SYNC, and the next call moves past it.
                        if (Length <= 0)
                        {
                            this.rxBuffer[Start] = 0;
                            break;
                        }
                        // A block not yet fully received stops the scan with Start at its sync
                        // word, so the block is kept and retried when more bytes arrive.
                        if (this.rxBuffer.Length < Start + Length)
                        {
                            break;
                        }

                        // Each block is copied out so the Parse methods see offsets relative to
                        // the block start.
                        Byte[] MsgBlock = new byte[Length];
                        Array.Copy(this.rxBuffer, Start, MsgBlock, 0, Length);

                        // Calling Parse directly on the struct fields updates them in place;
                        // copying a field to a local first would discard the update. Defined IDs
                        // without a case are skipped by their length.
                        switch (ID)
                        {
                            case SBFid.PVTGeodetic:
                                this.sPVTgeo.Parse(MsgBlock);
                                break;
                            case SBFid.PVTCartesian:
                                this.sPVTcar.Parse(MsgBlock);
                                break;
                            case SBFid.MeasEpoch:
                                this.sMeasEpoch.Parse(MsgBlock);
                                break;
                            case SBFid.ReceiverTime:
                                this.sReceiverTime.Parse(MsgBlock);
                                break;
                            case SBFid.ReceiverStatus:
                                this.sReceiverStatus.Parse(MsgBlock);
                                break;
                            case SBFid.TrackingStatus:
                                this.sTrackingStatus.Parse(MsgBlock);
                                break;
                            case SBFid.BaseStation:
                                this.sBaseStation.Parse(MsgBlock);
                                break;
                            case SBFid.BaseLink:
                                this.sBaseLink.Parse(MsgBlock);
                                break;
                            case SBFid.BaseLine:
                                this.sBaseLine.Parse(MsgBlock);
                                break;
                            case SBFid.EndOfPVT:
                                this.sEndOfPVT.Parse(MsgBlock);
                                break;
                            case SBFid.EndOfMeas:
                                this.sEndOfMeas.Parse(MsgBlock);
                                break;
                            case SBFid.XDOP:
                                this.sXDOP.Parse(MsgBlock);
                                break;
                            case SBFid.AuxAntPositions:
                                this.sAuxAntPositions.Parse(MsgBlock);
                                break;
                            case SBFid.EndOfAttitude:
                                this.sEndOfAttitude.Parse(MsgBlock);
                                break;
                            default:
                                break;
                        }
                    }
                    else
                    {
                        // With Length 8, Start moves past just the header of an unknown block.
                        Length = 8;
                    }
                    // Together with the increment below, Start ends up at Start + Length, so a
                    // 76-byte block at 0 leaves Start at 76.
                    Start += Length - 1;
                }
                Start += 1;
            }
            // Everything from Start onward, including a partial block, becomes the new buffer.
            int newLength = this.rxBuffer.Length - Start;
            byte[] remainingBuffer = new byte[newLength];
            Array.Copy(this.rxBuffer, Start, remainingBuffer, 0, newLength);
            this.rxBuffer = remainingBuffer;
        }

        /// <summary>
        /// Restores every cached block to its default so the getters report no data, and also
        /// replaces sBaseInfo.
        /// </summary>
        protected override void Invalidate()
        {
            this.sPVTgeo = new PVTGeodetic();
            this.sPVTcar = new PVTCartesian();
            this.sMeasEpoch = new MeasEpoch();
            this.sTrackingStatus = new Septentrio.TrackingStatus();
            this.sReceiverStatus = new Septentrio.ReceiverStatus();
            this.sReceiverTime = new Septentrio.ReceiverTime();
            this.sBaseStation = new Septentrio.BaseStation();
            this.sBaseLink = new BaseLink();
            this.sBaseLine = new BaseLine();
            this.sAuxAntPositions = new Septentrio.AuxAntPositions();
            this.sXDOP = new XDOP();
            this.sEndOfPVT = new Septentrio.EndOfPVT();
            this.sEndOfMeas = new Septentrio.EndOfMeas();
            this.sEndOfAttitude = new Septentrio.EndOfAttitude();
            this.sBaseInfo = new BaseInfo();
        }

        #region "Use binary messages to support measurements"

        /// <summary>
        /// Converts the cached geodetic block into a PVT and records its mode in mainMode.
        /// </summary>
        public override PVT Main
        {
            get
            {
                PVT mainPVT = new PVT();
                mainPVT.geoPos.lat = sPVTgeo.Lat;
                mainPVT.geoPos.lon = sPVTgeo.Lon;

                // Alt minus the geoid undulation, so for Alt 100 and undulation 45 the reported
                // alt is 55.
                mainPVT.geoPos.alt = sPVTgeo.Alt - sPVTgeo.GeoidUndulation;
                mainPVT.TOW = this.sPVTgeo.TOW;
                mainPVT.WNc = this.sPVTgeo.WNc;
                mainPVT.NrSV = this.sPVTgeo.NrSV;
                mainPVT.MeanCorrAge = this.sPVTgeo.MeanCorrAge;
                mainPVT.pError = this.sPVTgeo.pError;
                mainPVT.geoVel.Ve = this.sPVTgeo.Ve;
                mainPVT.geoVel.Vn = this.sPVTgeo.Vn;
                mainPVT.geoVel.Vu = this.sPVTgeo.Vu;
                // The Cartesian fields are set to zero; this getter does not use the Cartesian
                // block.
                mainPVT.carPos.x = 0;
                mainPVT.carPos.y = 0;
                mainPVT.carPos.z = 0;
                // Mode 2 is split by the upper four bits of System: any nonzero value gives DGNSS,
                // otherwise SbasNf. Modes 3, 9 and 10 leave Mode at the default of a new PVT, and
                // other unlisted values give None.
                switch (this.sPVTgeo.Mode)
                {
                    case 1:
                        mainPVT.Mode = SolutionType.SpsNf;
                        break;
                    case 2:
                        if ((this.sPVTgeo.System >> 4) > 0) mainPVT.Mode = SolutionType.DGNSS;
                        else mainPVT.Mode = SolutionType.SbasNf;
                        break;
                    case 3:
                        break;
                    case 4:
                        mainPVT.Mode = SolutionType.FloatRTK;
                        break;
                    case 5:
                        mainPVT.Mode = SolutionType.Kinematic;
                        break;
                    case 9:
                        break;
                    case 10:
                        break;
                    default:
                        mainPVT.Mode = SolutionType.None;
                        break;
                }
                // In SBAS mode PositionFix is true only for DGNSS; in any other mode it is true
                // only for FloatRTK.
                if (FixMode == PositionFixMode.FIXMODE_SBAS)
                {
                    mainPVT.PositionFix = (mainPVT.Mode == SolutionType.DGNSS);
                }
                else
                {
                    mainPVT.PositionFix = (mainPVT.Mode == SolutionType.FloatRTK);
                }
                mainMode = mainPVT.Mode;
                return (mainPVT);
            }
        }
        /// <summary>
        /// Position of the second auxiliary antenna, built from sub-block 1 in the same way as
        /// Aux1.
        /// </summary>
        private PVT Aux2
        {
            get
            {
                PVT auxPVT = new PVT();
                if (sAuxAntPositions.TOW == 0) return auxPVT;
                // Sub-block 1 exists only when at least two auxiliary antennas are reported.
                if (sAuxAntPositions.N < 2) return auxPVT;

                double SinLat, Height, Rn, Rm, Rere;
                // Math.Sin takes radians, so Lat is treated as radians here, and the offsets below
                // become radian increments.
                SinLat = Math.Sin(sPVTgeo.Lat);
                Rere = AuxAntPositions.SMA_WGS84;    // radius of the Earth at the equator [m]
                double e = AuxAntPositions.ESQ_WGS84;     // eccentricity squared
                // Rn is the prime-vertical radius a / sqrt(1 - e sin²lat) and Rm is the meridian
                // radius Rn³(1 - e) / a². At the equator SinLat is 0, so Rn equals a and Rm equals
                // a(1 - e).
                Rn = Rere / Math.Sqrt(1 - (e * SinLat * SinLat));
                Rm = (Rn * Rn * Rn) * (1 - e) / (Rere * Rere);

                // Adding the altitude gives the radii at antenna height; the east radius is then
                // scaled by cos(lat) to give the distance to the polar axis.
                Height = Rm + sPVTgeo.Alt;
                Rn = Rn + sPVTgeo.Alt;
                Rn = (Rn) * Math.Cos(sPVTgeo.Lat);

                // Metres north divided by the meridian radius, and metres east divided by the
                // parallel radius, give the angles added to the main position.
                auxPVT.geoPos.lat = sPVTgeo.Lat + sAuxAntPositions.SubBlocks[1].dNorth / Height;
                auxPVT.geoPos.lon = sPVTgeo.Lon + sAuxAntPositions.SubBlocks[1].dEast / Rn;
                // Unlike Aux1, this getter does not subtract the geoid undulation.
                auxPVT.geoPos.alt = sPVTgeo.Alt + sAuxAntPositions.SubBlocks[1].dUp;
                auxPVT.TOW = sAuxAntPositions.TOW;
                auxPVT.WNc = sAuxAntPositions.WNc;
                auxPVT.NrSV = sAuxAntPositions.SubBlocks[1].NrSV;
                auxPVT.pError = sAuxAntPositions.SubBlocks[1].Error;
                auxPVT.geoVel.Ve = (float)sAuxAntPositions.SubBlocks[1].EastVel;
                auxPVT.geoVel.Vn = (float)sAuxAntPositions.SubBlocks[1].NorthVel;
                auxPVT.geoVel.Vu = (float)sAuxAntPositions.SubBlocks[1].UpVel;

                // AmbiguityType values other than 0 and 1 leave Mode at its default; Aux2 does not
                // set PositionFix.
                if (auxPVT.pError == 0)
                {
                    switch (sAuxAntPositions.SubBlocks[1].AmbiguityType)
                    {
                        case 0:
                            auxPVT.Mode = SolutionType.FloatRTK;
                            break;
                        case 1:
                            auxPVT.Mode = SolutionType.Kinematic;
                            break;
                    }
                }
                else
                    auxPVT.Mode = SolutionType.None;
                return (auxPVT);
            }
        }

        /// <summary>
        /// Returns 0 until a geodetic block has been parsed.
        /// </summary>
        public override float GeoidUndulation
        {
            get
            {
                if (sPVTgeo.TOW == 0) return 0.0f;
                return sPVTgeo.GeoidUndulation;
            }
        }
        
        public override float Speed
        {
            get
            {
                return this.SpeedAndHeading_Main.Speed;
            }
        }

        public override float Heading_Main
        {
            get
            {
                return this.SpeedAndHeading_Main.Heading;
            }
        }

        public override float Heading_Aux1
        {
            get
            {
                return this.SpeedAndHeading_Aux1.Heading;
            }
        }

        /// <summary>
        /// Position of the first auxiliary antenna: the main geodetic position shifted by the
        /// north, east and up offsets of sub-block 0.
        /// </summary>
        public override PVT Aux1
        {
            get
            {
                PVT auxPVT = new PVT();
                if (sAuxAntPositions.TOW == 0) return auxPVT;
                // With no TOW yet or no sub-blocks, an empty PVT is returned.
                if (sAuxAntPositions.N < 1) return auxPVT;

                double SinLat, Height, Rn, Rm, Rere;
                // Same radius calculation as Aux2. At the equator and zero altitude, a 10 m north
                // offset adds about 1.6e-6 radians of latitude.
                SinLat = Math.Sin(sPVTgeo.Lat);
                Rere = AuxAntPositions.SMA_WGS84;    // radius of the Earth at the equator [m]
                double e = AuxAntPositions.ESQ_WGS84;     // eccentricity squared
                Rn = Rere / Math.Sqrt(1 - (e * SinLat * SinLat));
                Rm = (Rn * Rn * Rn) * (1 - e) / (Rere * Rere);

                Height = Rm + sPVTgeo.Alt;
                Rn = Rn + sPVTgeo.Alt;
                Rn = (Rn) * Math.Cos(sPVTgeo.Lat);

                auxPVT.geoPos.lat = sPVTgeo.Lat + sAuxAntPositions.SubBlocks[0].dNorth / Height;
                auxPVT.geoPos.lon = sPVTgeo.Lon + sAuxAntPositions.SubBlocks[0].dEast / Rn;
                // The undulation is subtracted here, matching the alt reported by Main.
                auxPVT.geoPos.alt = sPVTgeo.Alt + sAuxAntPositions.SubBlocks[0].dUp - sPVTgeo.GeoidUndulation;
                auxPVT.TOW = sAuxAntPositions.TOW;
                auxPVT.WNc = sAuxAntPositions.WNc;
                auxPVT.NrSV = sAuxAntPositions.SubBlocks[0].NrSV;
                auxPVT.pError = sAuxAntPositions.SubBlocks[0].Error;
                auxPVT.geoVel.Ve = (float)sAuxAntPositions.SubBlocks[0].EastVel;
                auxPVT.geoVel.Vn = (float)sAuxAntPositions.SubBlocks[0].NorthVel;
                auxPVT.geoVel.Vu = (float)sAuxAntPositions.SubBlocks[0].UpVel;

                if (auxPVT.pError == 0)
                {
                    switch (sAuxAntPositions.SubBlocks[0].AmbiguityType)
                    {
                        case 0:
                            auxPVT.Mode = SolutionType.FloatRTK;
                            break;
                        case 1:
                            auxPVT.Mode = SolutionType.Kinematic;
                            break;
                    }
                }
                else
                    auxPVT.Mode = SolutionType.None;
                // A FloatRTK result for this antenna is reported as Kinematic unless the last Main
                // read was also FloatRTK, so Aux1 should be read after Main.
                if ((auxPVT.Mode == SolutionType.FloatRTK) && (mainMode != SolutionType.FloatRTK))
                {
                    auxPVT.Mode = SolutionType.Kinematic;
                }
                // Same PositionFix rule as Main.
                if (FixMode == PositionFixMode.FIXMODE_SBAS)
                {
                    auxPVT.PositionFix = (auxPVT.Mode == SolutionType.DGNSS);
                }
                else
                {
                    auxPVT.PositionFix = (auxPVT.Mode == SolutionType.FloatRTK);
                }
                return (auxPVT);
            }
        }

        /// <summary>
        /// Merges the base-link and base-station blocks into sBaseInfo, then updates its position
        /// and baseline.
        /// </summary>
        public override BaseInfo Base
        {
            get
            {
                positionXYZ baseECEF = new positionXYZ();
                // Until a base-link block arrives, baseECEF stays all zero and the counters in
                // sBaseInfo are left unchanged.
                if (sBaseLink.TOW != 0)
                {
                    this.sBaseInfo.TOW = this.sBaseLink.TOW;
                    this.sBaseInfo.WNc = this.sBaseLink.WNc;
                    baseECEF.x = sBaseStation.X_L1_phase_center;
                    baseECEF.y = sBaseStation.Y_L1_phase_center;
                    baseECEF.z = sBaseStation.Z_L1_phase_center;
                    this.sBaseInfo.BaseID = this.sBaseStation.BaseStationID;
                    this.sBaseInfo.DiffCorrAccepted = this.sBaseLink.NrMessagesAccepted;
                    this.sBaseInfo.DiffCorrReceived = this.sBaseLink.NrMessagesReceived;
                    this.sBaseInfo.DiffCorrAge = sBaseLink.AgeOFLastMsg;
                    
                    // Sources 0 and 1 both map to RTCMv2. Sources 2, 3 and any other value keep
                    // the previous correction type.
                    switch (this.sBaseStation.Source)
                    {
                        case 0:
                            this.sBaseInfo.DiffCorrType = DiffCorrType.RTCMv2;
                            break;
                        case 1:
                            this.sBaseInfo.DiffCorrType = DiffCorrType.RTCMv2;
                            break;
                        case 4:
                            this.sBaseInfo.DiffCorrType = DiffCorrType.RTCMv3;
                            break;
                        case 8:
                            this.sBaseInfo.DiffCorrType = DiffCorrType.CMR;
                            break;
                        case 2: //HBS is not supported
                            break;
                        case 3: //NTRIP is not supported
                            break;
                    }
                }
                // The LLA conversion runs only when the base position differs from the stored one.
                // When no base-link data is present, a zero position replaces a stored one.
                if (!baseECEF.Equals(this.sBaseInfo.BaseECEF))
                {
                    this.sBaseInfo.BaseECEF = baseECEF;
                    this.sBaseInfo.BaseLLA = GpsReceiver.ECEFtoLLA(baseECEF);
                }
                // The distance to Main is computed only for a nonzero base position; reading Main
                // here also updates mainMode.
                if (!this.sBaseInfo.BaseECEF.Equals(new positionXYZ()))
                    this.sBaseInfo.BaseLine = (float)GpsReceiver.calcDistance(this.Main.geoPos, this.sBaseInfo.BaseLLA);
                return (this.sBaseInfo);
            }
        }

        /// <summary>
        /// Returns PDOP, HDOP and VDOP in that order, all zero before the first DOP block.
        /// </summary>
        public override float[] DOP
        {
            get
            {
                float[] dopValues = new float[3];
                if (sXDOP.TOW == 0) return dopValues;
                // The raw value is cast to float before dividing, so 250 becomes 2.5 rather than
                // 2.
                dopValues[0] = (float)sXDOP.PDOP / 100;
                dopValues[1] = (float)sXDOP.HDOP / 100;
                dopValues[2] = (float)sXDOP.VDOP / 100;
                return dopValues;
            }
        }

        /// <summary>
        /// Empty usage is returned before the first tracking block.
        /// </summary>
        public override SatUsage Sats_Main
        {
            get
            {
                if (sTrackingStatus.TOW == 0) return (new SatUsage());
                return (sTrackingStatus.Main);
            }
        }

        public override SatUsage Sats_Aux
        {
            get
            {
                if (sTrackingStatus.TOW == 0) return (new SatUsage());
                return (sTrackingStatus.Aux1);
            }
        }

        /// <summary>
        /// CPULoad, RxState and RxError all return 0 before the first status block.
        /// </summary>
        public override Byte CPULoad
        {
            get
            {
                if (sReceiverStatus.TOW == 0) return 0;
                return sReceiverStatus.CPULoad;
            }
        }

        public override int RxState
        {
            get
            {
                if (sReceiverStatus.TOW == 0) return 0;
                return sReceiverStatus.RxState;
            }
        }

        public override int RxError
        {
            get
            {
                if (sReceiverStatus.TOW == 0) return 0;
                return sReceiverStatus.RxError;
            }
        }

        /// <summary>
        /// Always 0; CRC errors are not counted here.
        /// </summary>
        public override int CrcErrors
        {
            get { return 0; }
        }

        /// <summary>
        /// Builds the UTC time from the receiver-time block. It returns DateTime's default value
        /// when TOW or WNc is not positive, or when any date or time field holds -128.
        /// </summary>
        public override DateTime UTC
        {
            get
            {
                if ((sReceiverTime.TOW <= 0) || (sReceiverTime.WNc <= 0)) return (new DateTime());
                if ((sReceiverTime.UTCYear == -128)) return (new DateTime());
                if ((sReceiverTime.UTCMonth == -128)) return (new DateTime());
                if ((sReceiverTime.UTCDay == -128)) return (new DateTime());
                if ((sReceiverTime.UTCHour == -128)) return (new DateTime());
                if ((sReceiverTime.UTCMin == -128)) return (new DateTime());
                if ((sReceiverTime.UTCSec == -128)) return (new DateTime());

                // The year is stored as an offset from 2000. Any other out-of-range field would
                // make the DateTime constructor throw.
                return new DateTime(2000 + sReceiverTime.UTCYear, sReceiverTime.UTCMonth, sReceiverTime.UTCDay, sReceiverTime.UTCHour, sReceiverTime.UTCMin, sReceiverTime.UTCSec);
            }
        }

        /// <summary>
        /// Set-only: a negative value is ignored; otherwise an SEM command with the angle is
        /// queued.
        /// </summary>
        public override int ElevationMask
        {
            set
            {
                if (value >= 0)
                {
                    commandStack.Add(String.Format("SEM {0}", value));
                }
            }
        }

        #endregion

        /// <summary>
        /// Plain stored value; nothing is sent to the receiver.
        /// </summary>
        public override int Interval
        {
          get  { return interval; }
          set { interval = value;  }
        }

        /// <summary>
        /// Always returns a new, empty LBandInfo.
        /// </summary>
        public override LBandInfo LBAS
        {
            get{ return new LBandInfo(); }
        }
    }
}
