/*
 * Configures a GNSS receiver and decodes its binary SBF output. The configuration methods build
 * text commands from ports, stream names and options and add them to commandStack. Parse scans
 * rxBuffer for SBF blocks, checks each block's CRC and passes it to a nested struct that reads
 * fixed byte offsets into the cached fields. The public properties turn those cached values into
 * PVT, BaseInfo, DOP, satellite usage and time results. Main stores the solution type that Aux1
 * checks, so Main must be read first; Base reads Main itself. SetupAsRover sets IsMultiAntenna,
 * which EnableMessages reads when it builds the PVT group.
 */
using System;
using System.IO.Ports;
using Mivatix.Common;
namespace Mivatix.Gps
{
    public class AsteRx : Septentrio
    {
        /// <summary>
        /// Stream names used in the commands. NMEA_Stream and SBF_Stream1 share the value Stream1,
        /// and GGA_Stream and SBF_Stream2 share Stream2, so commands built with either name of a
        /// pair address the same stream.
        /// </summary>
        const string SBF_Stream1 = "Stream1";
        const string SBF_Stream2 = "Stream2";
        const string SBF_Stream3 = "Stream3";
        const string SBF_Stream4 = "Stream4";
        public const string NMEA_Stream = "Stream1";
        const string GGA_Stream = "Stream2";
        /// <summary>
        /// Port used by SetupNMEAoutput when NmeaPort is null or empty.
        /// </summary>
        const string NMEA_Port = "COM1";
        /// <summary>
        /// Port for which the last NMEA port-format command was added. Because it starts at COM0,
        /// the first SetupNMEAoutput call adds that command unless NmeaPort is COM0 itself.
        /// </summary>
        string storedNmeaPort = "COM0";
        /// <summary>
        /// Port named in every SBF output command; the constructor replaces this initial value with
        /// its sbfOutputPort argument.
        /// </summary>
        readonly string sbfPort = "USB1";

        #region Private Structures

        /// <summary>
        /// Latest decoded copy of each block, overwritten by Parse and read by the properties. Most
        /// getters treat a TOW of 0 as no data yet.
        /// </summary>
        Septentrio.AuxAntPositions sAuxAntPositions;
        BaseInfo sBaseInfo;
        Septentrio.BaseStation sBaseStation;
        Septentrio.DiffCorrIn sDiffCorrIn;
        Septentrio.EndOfPVT sEndOfPVT;
        Septentrio.EndOfAtt sEndOfAtt;
        PVTGeodetic_v2 sPVTgeo;
        Septentrio.ReceiverSetup sReceiverSetup;
        ReceiverStatus_v2 sReceiverStatus;
        LBandTrackerStatus sLBandTrackerStatus;
        LBAS1DecoderStatus sLBandDecoderStatus;
        Septentrio.ReceiverTime sReceiverTime;
        ChannelStatus sChannelStatus;
        XDOP_v2 sXDOP_v2;
        /// <summary>
        /// Solution type from the last read of Main, kept so that Aux1 can downgrade an RTK label
        /// while the main antenna is not in RTK.
        /// </summary>
        Mivatix.Common.SolutionType mainMode;

        #endregion

        /// <summary>
        /// Set once the NMEA precision command has been added, so that command goes out only on the
        /// first SetupNMEAoutput call of this instance.
        /// </summary>
        bool flgSetNmeaPrecision;
        /// <summary>
        /// Last baud rate added for the NMEA port. It starts at 0, so the first SetupNMEAoutput
        /// call always adds a baud command for any positive rate.
        /// </summary>
        int storedNmeaBaud;
        /// <summary>
        /// Backing field for Interval. EnableMessages maps 200 to a 200 ms PVT rate and every other
        /// value to 100 ms.
        /// </summary>
        int interval;

        /// <summary>
        /// Time at which the DiffCorrIn message count was last seen to change; Base reports the
        /// seconds elapsed since then as the correction age.
        /// </summary>
        DateTime lastReceivedDiCo;

        /// <summary>
        /// CRC engine seeded with zeros. Parse compares its result, taken over each block from byte
        /// 4, with the checksum stored in bytes 2 and 3.
        /// </summary>
        readonly Crc16Ccitt crc16;

        /// <summary>
        /// Per-type tallies of decoded blocks. One instance collects the counts of a single Parse
        /// pass, and those counts are then folded into two running totals.
        /// </summary>
        struct MessageCounters
        {
            public int PVTGeodetic;
            public int PVTCartesian;
            public int MeasEpoch;
            public int ReceiverTime;
            public int ReceiverStatus;
            public int TrackingStatus;
            public int ChannelStatus;
            public int DiffCorrIn;
            public int BaseStation;
            public int EndOfPVT;
            public int EndOfAtt;
            public int EndOfMeas;
            public int XDOP;
            public int AuxAntPos;
            public int BaseVectorCart;
            public int BaseVectorGeod;
            public int GPSRawCA;
            public int UnparsedId;
            public void Reset()
            {
                PVTGeodetic = 0;
                PVTCartesian = 0;
                MeasEpoch = 0;
                ReceiverTime = 0;
                ReceiverStatus = 0;
                TrackingStatus = 0;
                ChannelStatus = 0;
                DiffCorrIn = 0;
                BaseStation = 0;
                EndOfPVT = 0;
                EndOfAtt = 0;
                EndOfMeas = 0;
                XDOP = 0;
                AuxAntPos = 0;
                BaseVectorCart = 0;
                BaseVectorGeod = 0;
                GPSRawCA = 0;
                UnparsedId = 0;
            }
            /// <summary>
            /// Adds one pass's counts field by field, so msgCount holds totals since construction
            /// or the last ResetMsgCounters.
            /// </summary>
            public void IncrementCounters(MessageCounters passCounts)
            {
                PVTGeodetic += passCounts.PVTGeodetic;
                PVTCartesian += passCounts.PVTCartesian;
                AuxAntPos += passCounts.AuxAntPos;
                MeasEpoch += passCounts.MeasEpoch;
                XDOP += passCounts.XDOP;
                GPSRawCA += passCounts.GPSRawCA;
                ReceiverTime += passCounts.ReceiverTime;
                ReceiverStatus += passCounts.ReceiverStatus;
                TrackingStatus += passCounts.TrackingStatus;
                ChannelStatus += passCounts.ChannelStatus;
                DiffCorrIn += passCounts.DiffCorrIn;
                BaseStation += passCounts.BaseStation;
                BaseVectorCart += passCounts.BaseVectorCart;
                BaseVectorGeod += passCounts.BaseVectorGeod;
                EndOfPVT += passCounts.EndOfPVT;
                EndOfAtt += passCounts.EndOfAtt;
                EndOfMeas += passCounts.EndOfMeas;
                UnparsedId += passCounts.UnparsedId;
            }
            /// <summary>
            /// Adds at most one per type per pass, and only when that type appeared more than once
            /// in the pass. For example, a pass that decoded 3 PVTGeodetic blocks and 1 EndOfPVT
            /// raises PVTGeodetic by 1 and leaves EndOfPVT unchanged.
            /// </summary>
            public void IncrementOverruns(MessageCounters passCounts)
            {
                if (passCounts.PVTGeodetic > 1) PVTGeodetic++;
                if (passCounts.PVTCartesian > 1) PVTCartesian++;
                if (passCounts.AuxAntPos > 1) AuxAntPos++;
                if (passCounts.MeasEpoch > 1) MeasEpoch++;
                if (passCounts.XDOP > 1) XDOP++;
                if (passCounts.GPSRawCA > 1) GPSRawCA++;
                if (passCounts.ReceiverTime > 1) ReceiverTime++;
                if (passCounts.ReceiverStatus > 1) ReceiverStatus++;
                if (passCounts.TrackingStatus > 1) TrackingStatus++;
                if (passCounts.ChannelStatus > 1) ChannelStatus++;
                if (passCounts.DiffCorrIn > 1) DiffCorrIn++;
                if (passCounts.BaseStation > 1) BaseStation++;
                if (passCounts.BaseVectorCart > 1) BaseVectorCart++;
                if (passCounts.BaseVectorGeod > 1) BaseVectorGeod++;
                if (passCounts.EndOfPVT > 1) EndOfPVT++;
                if (passCounts.EndOfAtt > 1) EndOfAtt++;
                if (passCounts.EndOfMeas > 1) EndOfMeas++;
                if (passCounts.UnparsedId > 1) UnparsedId++;
            }
        }

        /// <summary>
        /// Running totals and overrun tallies. They are mutable struct fields, so the Reset and
        /// Increment calls on them change the fields in place.
        /// </summary>
        MessageCounters msgCount;
        MessageCounters msgCountOverrun;

        /// <summary>
        /// Creates empty block structs so that every property sees a zero TOW before the first
        /// Parse. Also starts the correction-age clock now and stores the SBF port and fix mode
        /// that later command builders read.
        /// </summary>
        public AsteRx(string logPath, string sbfOutputPort, bool diagnosticLogging, PositionFixMode fixmode) : base(logPath, diagnosticLogging)
        {
            sPVTgeo = new PVTGeodetic_v2();
            sReceiverStatus = new ReceiverStatus_v2();
            sReceiverTime = new Septentrio.ReceiverTime();
            sBaseStation = new Septentrio.BaseStation();
            sBaseInfo = new BaseInfo();
            sDiffCorrIn = new Septentrio.DiffCorrIn();
            sAuxAntPositions = new Septentrio.AuxAntPositions();
            sXDOP_v2 = new XDOP_v2();
            sEndOfPVT = new Septentrio.EndOfPVT();
            sEndOfAtt = new Septentrio.EndOfAtt();
            sChannelStatus = new ChannelStatus();
            sReceiverSetup = new Septentrio.ReceiverSetup();
            sLBandTrackerStatus = new LBandTrackerStatus();
            sLBandDecoderStatus = new LBAS1DecoderStatus();
            msgCount = new MessageCounters();
            msgCountOverrun = new MessageCounters();
            lastReceivedDiCo = DateTime.Now;
            crc16 = new Crc16Ccitt(InitialCrcValue.Zeros);
            sbfPort = sbfOutputPort;
            FixMode = fixmode;
        }
        /// <summary>
        /// Resets the Receiver according to the reset type *.
        /// </summary>
        /// <param name="Type">The type of the reset.</param>
        public override void Reset(ResetType Type)
        {
            byte[] c;
            // The first five reset types write their command straight to serialPort and then
            // dispose the port. RTK and Attitude only add a command to commandStack, and
            // Invalidate clears the cached blocks without sending anything.
            switch (Type)
            {
                case ResetType.Hard:
                    // Each command ends with CR LF and is turned into bytes by the base class's
                    // encoding before the write.
                    c = encoding.GetBytes(@"erst,Hard,None" + "\r\n");
                    serialPort.Write(c, 0, c.Length);
                    serialPort.Dispose();
                    break;
                case ResetType.Soft:
                    c = encoding.GetBytes(@"erst,Soft,None" + "\r\n");
                    serialPort.Write(c, 0, c.Length);
                    serialPort.Dispose();
                    break;
                case ResetType.StoredPosition:
                    c = encoding.GetBytes(@"erst,Soft,PVTData" + "\r\n");
                    serialPort.Write(c, 0, c.Length);
                    serialPort.Dispose();
                    break;
                case ResetType.Configuration:
                    c = encoding.GetBytes(@"erst,Soft,Config" + "\r\n");
                    serialPort.Write(c, 0, c.Length);
                    serialPort.Dispose();
                    break;
                case ResetType.Ephemeris:
                    c = encoding.GetBytes(@"erst,Soft,SatData" + "\r\n");
                    serialPort.Write(c, 0, c.Length);
                    serialPort.Dispose();
                    break;
                case ResetType.RTK:
                    // Unlike the restart cases, the port stays open here and the command joins the
                    // others in commandStack.
                    commandStack.Add(@"ernf,PVT+AmbRTK");
                    break;
                case ResetType.Attitude:
                    commandStack.Add(@"ernf,GNSSAttitude+AmbGNSSAttitude");
                    break;
                case ResetType.Invalidate:
                    Invalidate();
                    break;
            }
        }
        /// <summary>
        /// Set up both receivers s.t. they track the desired satellite signals and they fix the position
        /// in a dedicated 3-D reference frame.
        /// </summary>
        /// <param name="DiCoType">The Differential Correction Type that the FB is expected to receive.</param>
        public override void SetupAsRover(DiffCorrType DiCoType, ChannelConfiguration ChannelConfig, string DiCoPort, int MaxAge, bool HighFixReliability, bool SBAS, bool GLONASS, bool GALILEO, bool PPP, bool VRS)
        {
            // Turns current outputs off before reconfiguring. They stay off after this method
            // because it never calls EnableMessages.
            DisableMessages();
            string s;
            // Builds the positioning-mode list. With SBAS and PPP both true it becomes
            // StandAlone+SBAS+DGPS+RTKFixed+PPP; with both false it is StandAlone+DGPS+RTKFixed.
            s = @"StandAlone";
            if (SBAS) s += @"+SBAS";
            s += @"+DGPS+RTKFixed";
            if (PPP) s += @"+PPP";
            commandStack.Add(@"spm,Rover," + s);
            commandStack.Add(@"sem,PVT,10");
            if (PPP)
            {
                commandStack.Add(@"spas, DGPS+RTKFixed");
            }
            // EnableMessages reads IsMultiAntenna later, so this method must run before it for the
            // attitude blocks to be added to Group1.
            if (ChannelConfig == ChannelConfiguration.HeadingDF)
            {
                commandStack.Add(@"sga,MultiAntenna");
                IsMultiAntenna = true;
            }
            else
            {
                commandStack.Add(@"sga,None");
                IsMultiAntenna = false;
            }
            // The same constellation list goes into both commands. GPS is always included, so with
            // only GLONASS set the list is GPS+GLONASS.
            s = @"GPS";
            if (SBAS) s += @"+SBAS";
            if (GLONASS) s += @"+GLONASS";
            if (GALILEO) s += @"+GALILEO";
            commandStack.Add(@"sst," + s);
            commandStack.Add(@"ssu," + s);
            // Only two correction-mode words are produced: auto by default, and VRS when VRS is
            // true.
            s = "auto";
            if (VRS) s = "VRS";
            commandStack.Add(@"snrc," + s);
            // These helpers only add commands, so the configuration-saving command added at the
            // end comes after theirs.
            SetupMaxDiffAge(MaxAge);
            SetupDiffCorr(DiCoPort, DiCoType);
            // The correction port's baud is fixed at 19200, whatever the other arguments are.
            commandStack.Add(String.Format(@"scs,{0},baud19200", DiCoPort));
            SaveCurrentConfiguration();
        }
        /// <summary>
        /// Sets up the Rover as an NTRIP client by incorporating an additional serial connection to handle the GGA strings.
        /// </summary>
        /// <param name="DiCoPort">The diffential correction input port.</param>
        /// <param name="DiCoType">The Differential Correction type.</param>
        /// <param name="GgaPort">The NMEA output port dedicated to GGA stream generation.</param>
        /// <param name="GgaInterval">The GGA interval in sec.</param>
        public override void SetupNtripConnection(string DiCoPort, DiffCorrType DiCoType, string GgaPort, int GgaInterval)
        {
            // Repeats the format mapping of SetupDiffCorr, except that DiffCorrType.NONE adds
            // nothing here.
            if (DiCoType == DiffCorrType.CMR)
                commandStack.Add(String.Format(@"sdio,{0},CMRv2", DiCoPort));
            if (DiCoType == DiffCorrType.RTCM2)
                commandStack.Add(String.Format(@"sdio,{0},RTCMv2", DiCoPort));
            if (DiCoType == DiffCorrType.RTCM3)
                commandStack.Add(String.Format(@"sdio,{0},RTCMv3", DiCoPort));
            // The GGA port gets NMEA as its output format, with the input field left empty.
            // GGA_Stream then emits GGA at a whole-second interval; for example, GgaInterval 10
            // gives sec10.
            commandStack.Add(String.Format(@"sdio,{0},,NMEA", GgaPort));
            commandStack.Add(String.Format(@"sno,{0},{1},GGA,sec{2}", GGA_Stream, GgaPort, GgaInterval));
            commandStack.Add(String.Format(@"scs,{0},baud19200", DiCoPort));
            // When GGA and corrections share one port, a single baud command covers both.
            if (!GgaPort.Equals(DiCoPort))
                commandStack.Add(String.Format(@"scs,{0},baud19200", GgaPort));
        }
        /// <summary>
        /// Setup the Differential Correction format.
        /// </summary>
        /// <param name="DiCoPort">The serial connection that receives the Differential Correction.</param>
        /// <param name="DiCoType">The expected Differential Correction Format.</param>
        public override void SetupDiffCorr(string DiCoPort, DiffCorrType DiCoType)
        {
            // A DiCoType outside these four cases adds no command.
            switch (DiCoType)
            {
                case DiffCorrType.RTCM2:
                    commandStack.Add(String.Format(@"sdio,{0},RTCMv2", DiCoPort));
                    break;
                case DiffCorrType.RTCM3:
                    commandStack.Add(String.Format(@"sdio,{0},RTCMv3", DiCoPort));
                    break;
                case DiffCorrType.CMR:
                    commandStack.Add(String.Format(@"sdio,{0},CMRv2", DiCoPort));
                    break;
                case DiffCorrType.NONE:
                    commandStack.Add(String.Format(@"sdio,{0},none", DiCoPort));
                    break;
            }
        }
        /// <summary>
        /// Setup the maximum age of differential corrections.
        /// </summary>
        /// <param name="MaxAge">The maximum age.</param>
        public override void SetupMaxDiffAge(int MaxAge)
        {
            // The first value is fixed at 1800 and MaxAge fills the second. The second command
            // leaves its first field empty and uses 3600.
            commandStack.Add(String.Format(@"sdca,1800,{0}", MaxAge));
            commandStack.Add(@"sdcu,,3600");
        }
        /// <summary>
        /// Setup the NMEA output with a different baud rate and message interval.
        /// </summary>
        /// <param name="Baudrate">Baudrate of the NMEA output.</param>
        /// <param name="Interval">Message interval of the NMEA output.</param>
        /// <param name="Messages">ORed combination of the messages to be output.</param>
        public override void SetupNMEAoutput(int Baudrate, float Interval, int Messages)
        {
            // Messages is a bit set of NmeaMessageType values. Each set flag appends its name and
            // a plus sign, and the final plus is then removed, so GGA|RMC gives GGA+RMC and 0
            // gives none.
            string s = "";
            if (Messages == 0)
            {
                s = "none";
            }
            else
            {
                if ((Messages & (int)NmeaMessageType.ALM) == (int)NmeaMessageType.ALM) s += @"ALM+";
                if ((Messages & (int)NmeaMessageType.GGA) == (int)NmeaMessageType.GGA) s += @"GGA+";
                if ((Messages & (int)NmeaMessageType.GLL) == (int)NmeaMessageType.GLL) s += @"GLL+";
                if ((Messages & (int)NmeaMessageType.GNS) == (int)NmeaMessageType.GNS) s += @"GNS+";
                if ((Messages & (int)NmeaMessageType.GRS) == (int)NmeaMessageType.GRS) s += @"GRS+";
                if ((Messages & (int)NmeaMessageType.GSA) == (int)NmeaMessageType.GSA) s += @"GSA+";
                if ((Messages & (int)NmeaMessageType.GSV) == (int)NmeaMessageType.GSV) s += @"GSV+";
                if ((Messages & (int)NmeaMessageType.RMC) == (int)NmeaMessageType.RMC) s += @"RMC+";
                if ((Messages & (int)NmeaMessageType.VTG) == (int)NmeaMessageType.VTG) s += @"VTG+";
                if ((Messages & (int)NmeaMessageType.ZDA) == (int)NmeaMessageType.ZDA) s += @"ZDA+";
                if ((Messages & (int)NmeaMessageType.GBS) == (int)NmeaMessageType.GBS) s += @"GBS+";
                if ((Messages & (int)NmeaMessageType.GST) == (int)NmeaMessageType.GST) s += @"GST+";
                if ((Messages & (int)NmeaMessageType.DTM) == (int)NmeaMessageType.DTM) s += @"DTM+";
                s = s.Remove(s.Length - 1);
            }
            // A null or empty NmeaPort falls back to NMEA_Port and is written back, so later calls
            // and DisableMessages use COM1.
            if (string.IsNullOrEmpty(NmeaPort))
            {
                NmeaPort = NMEA_Port;
            }
            // The port-format command is added only when the port differs from the last one
            // configured, so repeated calls do not resend it.
            if (!NmeaPort.Equals(storedNmeaPort))
            {
                commandStack.Add(String.Format(@"sdio,{0},none,NMEA", NmeaPort));
                storedNmeaPort = NmeaPort;
            }
            // Sub-second intervals are sent in milliseconds and longer ones in seconds, with no
            // decimals. For example, 0.2 becomes msec200, 0.05 becomes msec50 and 1.6 becomes
            // sec2.
            string t = Interval < 1 ? "msec" : "sec";
            if (Interval < 1) Interval *= 1000;
            commandStack.Add(String.Format(@"sno,{0},{1},{2},{3}{4:F0}", NMEA_Stream, NmeaPort, s, t, Interval));
            // Baud is resent only when it changes. storedNmeaBaud starts at 0, so the first call
            // always sends it.
            if (!Baudrate.Equals(storedNmeaBaud))
            {
                commandStack.Add(String.Format(@"scs,{0},baud{1}", NmeaPort, Baudrate));
                storedNmeaBaud = Baudrate;
            }
            // The precision command is added once per instance, on the first call.
            if (!flgSetNmeaPrecision)
            {
                flgSetNmeaPrecision = true;
                commandStack.Add(@"snp,2");
            }
        }
        /// <summary>
        /// Permanently stores the current configuration in NVM.
        /// </summary>
        public override void SaveCurrentConfiguration()
        {
            // Adds the command that stores the current configuration as the boot configuration;
            // SetupAsRover ends by calling this.
            commandStack.Add(@"eccf,Current,Boot");
        }
        /// <summary>
        /// Changes the FB operation mode during runtime.
        /// </summary>
        /// <param name="Mode">The type of Positiion Fixing.</param>
        public override void ChangeOperationMode(PositionFixMode Mode)
        {
            // Only SBAS, Float and PPP_RTK change anything; any other mode adds no command and
            // leaves FixMode as it was. FixMode decides which solution types count as a fix in
            // Main and Aux1, and whether EnableMessages and SetBaseInfo request the L-band block.
            switch (Mode)
            {
                case PositionFixMode.SBAS:
                    // Only the SBAS case also extends the tracked signal list, using a leading
                    // plus.
                    commandStack.Add(@"sst,+SBAS");
                    commandStack.Add(@"spm,Rover,StandAlone+DGPS+SBAS");
                    FixMode = PositionFixMode.SBAS;
                    break;
                case PositionFixMode.Float:
                    commandStack.Add(@"spm,Rover,StandAlone+DGPS+SBAS+RTKFixed");
                    FixMode = PositionFixMode.Float;
                    break;
                case PositionFixMode.PPP_RTK:
                    commandStack.Add(@"spm,Rover,StandAlone+DGPS+SBAS+PPP+RTKFixed");
                    FixMode = PositionFixMode.PPP_RTK;
                    break;
            }
        }
        /// <summary>
        /// Enables all SBF messages required to calculate position, velocity, DOP, that need to be logged into the SBF output*.
        /// </summary>
        public override void EnableMessages()
        {
            // The SBF port is set to accept commands and emit SBF before any stream is defined on
            // it.
            commandStack.Add(String.Format(@"sdio,{0},CMD,SBF", sbfPort));
            // Raw measurement and navigation blocks go on SBF_Stream4 once per second, but only
            // while the base class's _isLogging flag is set.
            if (_isLogging == true)
            {
                commandStack.Add(String.Format(@"sso,{0},{1},{2},sec1", SBF_Stream4, sbfPort,
                    @"Commands+MeasEpoch+MeasExtra+EndOfMeas+GPSRawCA+GPSNav+GLORawCA+GLONav"));
            }
            string s;
            // Only an Interval of exactly 200 selects 200 ms. Values such as 0, 100 or 1000 all
            // give 100 ms.
            switch (Interval)
            {
                case 200:
                    s = "msec200";
                    break;
                default:
                    s = "msec100";
                    break;
            }
            // Group1 bundles the per-epoch PVT blocks so that one stream command sends them
            // together. When IsMultiAntenna is set, the auxiliary-antenna and attitude-end blocks
            // are added.
            string t = @"PVTGeodetic+DOP+ReceiverTime+EndOfPVT";
            if (IsMultiAntenna) t += @"+AuxAntPositions+EndOfAtt";
            commandStack.Add(String.Format(@"ssgp,Group1,{0}", t));
            // Group1 goes out on the stream named by NMEA_Stream, which carries the same name as
            // SBF_Stream1; DisableMessages turns it off under that name.
            commandStack.Add(String.Format(@"sso,{0},{1},Group1,{2}", NMEA_Stream, sbfPort, s));
            // Base and correction blocks are sent on change rather than on a timer. PPP_RTK mode
            // adds the L-band block, matching what SetBaseInfo(true) requests.
            string u = FixMode == PositionFixMode.PPP_RTK ? @"BaseStation+DiffCorrIn+LBand" :
                @"BaseStation+DiffCorrIn";
            commandStack.Add(String.Format(@"sso,{0},{1},{2},OnChange", SBF_Stream3, sbfPort, u));
            commandStack.Add(String.Format(@"esoc,{0},ChannelStatus+ReceiverStatus", sbfPort));
        }
        /// <summary>
        /// Disables all SBF messages that have been enabled before*.
        /// </summary>
        public override void DisableMessages()
        {
            // Sets the SBF port's output format to none, then turns off the NMEA stream on
            // NmeaPort and the four named streams on sbfPort. The format arguments are numbered in
            // swapped order: {1} is the stream and {0} the port.
            commandStack.Add(String.Format(@"sdio,{0},,none", sbfPort));
            commandStack.Add(String.Format(@"sno,{1},{0},none,off", NmeaPort, NMEA_Stream));
            // Stream2 is listed through GGA_Stream, the same name that SetChannelInfo and
            // SetupNtripConnection use.
            commandStack.Add(String.Format(@"sso,{1}+{2}+{3}+{4},{0},none,off", sbfPort, NMEA_Stream,
                GGA_Stream, SBF_Stream3, SBF_Stream4));
        }
        /// <summary>
        /// Resets SBF parser counters*.
        /// </summary>
        public override void ResetMsgCounters()
        {
            // Clears both the totals and the overrun tallies; the CRC error count is not touched
            // here.
            msgCount.Reset();
            msgCountOverrun.Reset();
        }
        /// <summary>
        /// Handles the parsing of the incoming data bytes*.
        /// </summary>
        protected override void Parse()
        {
            int index = 0;
            // Counts for this pass only. They are folded into the totals after the loop so the
            // overrun tally can see repeats within a single pass.
            MessageCounters incrementCounter = new MessageCounters();

            // Stops 8 bytes before the end, so a full 8-byte header of sync, CRC, ID and length
            // can always be read at index. The bytes left over are kept for the next pass.
            while (index < (rxBuffer.Length - 8))
            {
                // The two sync bytes are compared big-endian against SYNC, while the ID and length
                // below are read with BitConverter.
                if (((rxBuffer[index] & 0xFF) << 8 | rxBuffer[index + 1]) == SYNC)
                {
                    if (rxBuffer.Length < (index + 8))
                    {
                        break;
                    }

                    short lgth;
                    SBFid messageId = 
                        (SBFid)BitConverter.ToInt16(rxBuffer, index + 4);

                    // When the full 16-bit value is not a known SBFid, the top three bits of byte
                    // 5 are masked off and the remaining 13-bit number is tried. For example,
                    // bytes 0xA7 and 0x2F give 0x2FA7 first and 0x0FA7 after masking.
                    if (!Enum.IsDefined(typeof(SBFid), messageId))
                    {
                        messageId = (SBFid)((short)((rxBuffer[index + 5]&0x1F)<<8|rxBuffer[index + 4]));
                    }

                    // Known IDs are processed. For an unknown ID, the scan jumps 8 bytes from the
                    // sync.
                    if (Enum.IsDefined(typeof(SBFid), messageId))
                    {
                        // The length counts the whole block from its sync bytes, since the copy
                        // below starts at index.
                        lgth = BitConverter.ToInt16(rxBuffer, index + 6);

                        // A zero or negative length cannot be stepped over, so the sync byte is
                        // zeroed and the pass ends. The kept remainder starts at that byte, which
                        // no longer matches SYNC on the next pass, so scanning moves beyond it.
                        if (lgth <= 0)
                        {
                            rxBuffer[index] = 0;
                            break;
                        }
                        // A block that runs past the end of the buffer is incomplete, so the pass
                        // ends with index on its sync and the kept remainder starts with this
                        // block. For example, at index 60 with length 56 in a 100-byte buffer, 116
                        // > 100, and the next rxBuffer is the 40 bytes from offset 60.
                        if (rxBuffer.Length < (index + lgth))
                        {
                            cntBufferWarnings++;
                            break;
                        }

                        // The block is copied out so that each struct parser reads offsets
                        // relative to the block start.
                        byte[] MsgBlock = new byte[lgth];
                        
                        Array.Copy(rxBuffer, index, MsgBlock, 0, lgth);
                        // The stored checksum sits in bytes 2 and 3 and covers the block from byte
                        // 4 onward, so the sync and checksum bytes are excluded.
                        ushort checkSum1 = BitConverter.ToUInt16(MsgBlock, 2);
                        ushort checkSum2 = crc16.ComputeChecksum(MsgBlock, 4, MsgBlock.Length);
                        if (checkSum1 == checkSum2)
                        {
                            // Each recognised ID is parsed into its field and counted.
                            // ReceiverSetup and the two L-band blocks are decoded without a
                            // counter, EndOfMeas is neither parsed nor counted, and any other
                            // known ID only raises UnparsedId.
                            switch (messageId)
                            {
                                case SBFid.PVTGeodetic_v2:
                                    sPVTgeo.Parse(MsgBlock);
                                    incrementCounter.PVTGeodetic++;
                                    break;
                                case SBFid.ReceiverTime:
                                    sReceiverTime.Parse(MsgBlock);
                                    incrementCounter.ReceiverTime++;
                                    break;
                                case SBFid.ReceiverStatus_v2:
                                    sReceiverStatus.Parse(MsgBlock);
                                    incrementCounter.ReceiverStatus++;
                                    break;
                                case SBFid.ChannelStatus:
                                    sChannelStatus.Parse(MsgBlock);
                                    incrementCounter.ChannelStatus++;
                                    break;
                                case SBFid.XDOP_v2:
                                    sXDOP_v2.Parse(MsgBlock);
                                    incrementCounter.XDOP++;
                                    break;
                                case SBFid.ReceiverSetup:
                                    sReceiverSetup.Parse(MsgBlock);
                                    break;
                                case SBFid.LBandTrackerStatus:
                                    sLBandTrackerStatus.Parse(MsgBlock);
                                    break;
                                case SBFid.LBAS1DecoderStatus:
                                    sLBandDecoderStatus.Parse(MsgBlock);
                                    break;
                                case SBFid.BaseStation:
                                    sBaseStation.Parse(MsgBlock);
                                    incrementCounter.BaseStation++;
                                    break;
                                case SBFid.DiffCorrIn:
                                    sDiffCorrIn.Parse(MsgBlock);
                                    incrementCounter.DiffCorrIn++;
                                    break;
                                case SBFid.EndOfPVT:
                                    sEndOfPVT.Parse(MsgBlock);
                                    incrementCounter.EndOfPVT++;
                                    break;
                                case SBFid.EndOfMeas:
                                    break;
                                case SBFid.AuxAntPositions:
                                    sAuxAntPositions.Parse(MsgBlock);
                                    incrementCounter.AuxAntPos++;
                                    break;
                                case SBFid.EndOfAttitude:
                                    sEndOfAtt.Parse(MsgBlock);
                                    incrementCounter.EndOfAtt++;
                                    break;
                                default:
                                    incrementCounter.UnparsedId++;
                                    break;
                            }
                        }
                        else
                        {
                            // A block with a bad CRC is still skipped by its declared length
                            // rather than rescanned byte by byte.
                            cntCrcErrors++;
                        }
                    }
                    else
                    {
                        lgth = 8;
                    }
                    // Together with index++ below, this moves index exactly lgth bytes forward, to
                    // the byte after the block. For an unknown ID, the 8 set above makes the step
                    // 8 bytes.
                    index += (lgth - 1);
                }
                // Without a sync match, the scan advances one byte at a time.
                index++;
            }
            msgCount.IncrementCounters(incrementCounter);
            msgCountOverrun.IncrementOverruns(incrementCounter);
            // Everything from index onward, whether a partial block or the last few unscanned
            // bytes, becomes the new rxBuffer, so the next Parse resumes there.
            int actLength = rxBuffer.Length - index;
            byte[] tmpBuffer = new byte[actLength];
            Array.Copy(rxBuffer, index, tmpBuffer, 0, actLength);
            rxBuffer = tmpBuffer;
        }


        /// <summary>
        /// Replaces the cached PVT, status, time, base, correction, attitude, DOP and channel
        /// blocks with fresh defaults, so getters that check TOW return their empty values. The
        /// receiver setup block, the L-band blocks and the message counters keep their values.
        /// </summary>
        protected override void Invalidate()
        {
            sPVTgeo = new PVTGeodetic_v2();
            sReceiverStatus = new ReceiverStatus_v2();
            sReceiverTime = new Septentrio.ReceiverTime();
            sBaseStation = new Septentrio.BaseStation();
            sBaseInfo = new BaseInfo();
            sDiffCorrIn = new Septentrio.DiffCorrIn();
            sAuxAntPositions = new Septentrio.AuxAntPositions();
            sXDOP_v2 = new XDOP_v2();
            sEndOfPVT = new Septentrio.EndOfPVT();
            sEndOfAtt = new Septentrio.EndOfAtt();
            sChannelStatus = new ChannelStatus();
        }

        /// <summary>
        /// If enabled, request BaseStation and DiffCorrIn messages from the Receiver.
        /// If disabled, turns-off these messages.
        /// </summary>
        /// <param name="enable"></param>
        public void SetBaseInfo(bool enable)
        {
            if (enable)
            {
                // Requests the same set as EnableMessages, including the L-band block in PPP_RTK
                // mode, on SBF_Stream3 on change.
                string s = FixMode == PositionFixMode.PPP_RTK ? @"BaseStation+DiffCorrIn+LBand" :
                    @"BaseStation+DiffCorrIn";
                commandStack.Add(String.Format(@"sso,{0},{1},{2},OnChange", SBF_Stream3, sbfPort, s));
            }
            else
            {
                commandStack.Add(String.Format(@"sso,{0},{1},none,off", SBF_Stream3, sbfPort));
            }
        }
        /// <summary>
        /// If enabled, request ChannelStatus a4nd ReceiverStatus messages from the Receiver every 5 seconds.
        /// If disabled, turns-off these messages.
        /// </summary>
        /// <param name="enable"></param>
        public void SetChannelInfo(bool enable)
        {
            // Puts ChannelStatus and ReceiverStatus on GGA_Stream every 5 seconds on sbfPort;
            // false turns that stream off on this port.
            commandStack.Add(enable ? String.Format(@"sso,{0},{1},ChannelStatus+ReceiverStatus,sec5", GGA_Stream, sbfPort) : String.Format(@"sso,{0},{1},none,off", GGA_Stream, sbfPort));
        }

        /// <summary>
        /// Sets the GPIO output high or low.
        /// </summary>
        /// <param name="LevelHigh">true for GPIO high, falfe for GPIO low.</param>
        public void SetGPIO(bool LevelHigh)
        {
            // Sets the first general-purpose pin as an output at the chosen level, leaving the
            // third field empty.
            commandStack.Add("sgpf,GP1,Output,," + (LevelHigh ? "LevelHigh" : "LevelLow"));
        }

        /// <summary>
        /// Obtains the SBF message counter information string.
        /// </summary>
        /// <returns>A string containing the message counters.</returns>
        public string GetMessageCounterInfo()
        {
            // Lists seven of the totals as label:value pairs joined by a comma and space, for
            // example PVT:120, ATT:0, RCV:24, DIF:3, CHA:24, EOP:120, EOA:0. The other counters
            // are not reported.
            return @"PVT:" +
                msgCount.PVTGeodetic + ", " +
                @"ATT:" +
                msgCount.AuxAntPos + ", " +
                @"RCV:" +
                msgCount.ReceiverStatus + ", " +
                @"DIF:" +
                msgCount.DiffCorrIn + ", " +
                @"CHA:" +
                msgCount.ChannelStatus + ", " +
                @"EOP:" +
                msgCount.EndOfPVT + ", " +
                @"EOA:" +
                msgCount.EndOfAtt;
        }

        /// <summary>
        /// Obtains the SBF message counter overrun information string.
        /// </summary>
        /// <returns>A string containing the message counter overruns.</returns>
        public string GetMessageCounterOverrunInfo()
        {
            // Uses the same seven labels as GetMessageCounterInfo, but each value is the number of
            // Parse passes in which that type arrived more than once.
            return @"PVT:" +
                msgCountOverrun.PVTGeodetic + ", " +
                @"ATT:" +
                msgCountOverrun.AuxAntPos + ", " +
                @"RCV:" +
                msgCountOverrun.ReceiverStatus + ", " +
                @"DIF:" +
                msgCountOverrun.DiffCorrIn + ", " +
                @"CHA:" +
                msgCountOverrun.ChannelStatus + ", " +
                @"EOP:" +
                msgCountOverrun.EndOfPVT + ", " +
                @"EOA:" +
                msgCountOverrun.EndOfAtt;
        }

        #region Public Properties
        /// <summary>
        /// Retrieves the Position, Velocity and Attitude of the Main antenna.
        /// </summary>
        public override PVT Main
        {
            get
            {
                // Subtracting the geoid undulation from the ellipsoidal height gives height above
                // the geoid; for example, Alt 50.0 with undulation 47.5 gives 2.5. The Cartesian
                // position is always zero here.
                double geoidAltitude = sPVTgeo.Alt - sPVTgeo.GeoidUndulation;
                PVT hPVA = new PVT
                {
                    geoPos =
                    {
                        lat = sPVTgeo.Lat,
                        lon = sPVTgeo.Lon,
                        alt = geoidAltitude
                    },
                    TOW = sPVTgeo.TOW,
                    WNc = sPVTgeo.WNc,
                    NrSV = sPVTgeo.NrSV,
                    MeanCorrAge = sPVTgeo.MeanCorrAge,
                    pError = sPVTgeo.pError,
                    geoVel =
                    {
                        Ve = sPVTgeo.Ve,
                        Vn = sPVTgeo.Vn,
                        Vu = sPVTgeo.Vu
                    },
                    carPos = {x=0.0, y=0.0, z=0.0}
                };
                
                // Maps receiver mode numbers to solution types. Modes 3 and 9 leave Mode at the
                // value PVT starts with, and any unlisted number gives NONE.
                switch (sPVTgeo.Mode)
                {
                    case 1:
                        hPVA.Mode = Mivatix.Common.SolutionType.NAV;
                        break;
                    case 2:
                        hPVA.Mode = Mivatix.Common.SolutionType.DIFF;
                        break;
                    case 3:
                        break;
                    case 4:
                        hPVA.Mode = Mivatix.Common.SolutionType.RTK;
                        break;
                    case 5:
                        hPVA.Mode = Mivatix.Common.SolutionType.FLOAT;
                        break;
                    case 6:
                        hPVA.Mode = Mivatix.Common.SolutionType.SBAS;
                        break;
                    case 9:
                        break;
                    case 10:
                        hPVA.Mode = Mivatix.Common.SolutionType.PPP_RTK;
                        break;
                    default:
                        hPVA.Mode = Mivatix.Common.SolutionType.NONE;
                        break;
                }
                // Whether the solution counts as a fix depends on FixMode. SBAS accepts SBAS or
                // DIFF, PPP_RTK accepts only PPP_RTK, and every other mode, Float included,
                // accepts only RTK.
                switch (FixMode)
                {
                    case PositionFixMode.SBAS:
                        hPVA.PositionFix = hPVA.Mode == Mivatix.Common.SolutionType.SBAS || hPVA.Mode == Mivatix.Common.SolutionType.DIFF;
                        break;
                    case PositionFixMode.PPP_RTK:
                        hPVA.PositionFix = hPVA.Mode == Mivatix.Common.SolutionType.PPP_RTK;
                        break;
                    default:
                        hPVA.PositionFix = hPVA.Mode == Mivatix.Common.SolutionType.RTK;
                        break;
                }
                // Stored for Aux1, which compares against it; reading Main is therefore a step
                // that comes before reading Aux1.
                mainMode = hPVA.Mode;
                return hPVA;
            }
        }
        /// <summary>
        /// Retrieves the Position, Velocity and Attitude of the Auxiliary 1 antenna.
        /// </summary>
        public override PVT Aux1
        {
            get
            {
                // An empty PVT is returned until an AuxAntPositions block with a nonzero TOW and
                // at least one sub-block has been parsed.
                PVT hPVA = new PVT();

                if (sAuxAntPositions.TOW == 0) return hPVA;
                if (sAuxAntPositions.N < 1) return hPVA;
                // Turns the first auxiliary antenna's north and east offsets into latitude and
                // longitude steps by dividing them by the curvature radii at the main antenna,
                // with Lat in radians as Math.Sin expects. rad is a/sqrt(1-e2 sin²lat), and dRn
                // equals rad³(1-e2)/a²; at latitude 0 these are a and a(1-e2).
                double sinLat = Math.Sin(sPVTgeo.Lat);
                double rad = Constants.a / Math.Sqrt(1.0 - Constants.e2 * sinLat * sinLat);
                double dRn = rad * rad * rad * ((1.0 - Constants.e2) / (Constants.a * Constants.a));
                // The main antenna's ellipsoidal height is added to each radius. The east radius
                // is also scaled by cos(lat), because the circle of a parallel narrows toward the
                // poles.
                double northRadius = dRn + sPVTgeo.Alt; 
                double eastRadius = (rad + sPVTgeo.Alt) * Math.Cos(sPVTgeo.Lat);

                hPVA.geoPos.lat = sPVTgeo.Lat + sAuxAntPositions.SubBlocks[0].dNorth / northRadius;
                hPVA.geoPos.lon = sPVTgeo.Lon + sAuxAntPositions.SubBlocks[0].dEast / eastRadius;
                // Height is the main antenna's ellipsoidal height plus the up offset, minus the
                // same undulation that Main subtracts, so both heights share one reference.
                hPVA.geoPos.alt = sPVTgeo.Alt + sAuxAntPositions.SubBlocks[0].dUp - sPVTgeo.GeoidUndulation;
                hPVA.TOW = sAuxAntPositions.TOW;
                hPVA.WNc = sAuxAntPositions.WNc;
                hPVA.NrSV = sAuxAntPositions.SubBlocks[0].NrSV;
                hPVA.pError = sAuxAntPositions.SubBlocks[0].Error;
                hPVA.geoVel.Ve = (float)(sAuxAntPositions.SubBlocks[0].EastVel);
                hPVA.geoVel.Vn = (float)(sAuxAntPositions.SubBlocks[0].NorthVel);
                hPVA.geoVel.Vu = (float)(sAuxAntPositions.SubBlocks[0].UpVel);

                // Only an error-free sub-block gets a solution type from its ambiguity type: 0
                // gives RTK, 1 gives FLOAT, and any other value leaves Mode unset.
                if (hPVA.pError == 0)
                {
                    switch (sAuxAntPositions.SubBlocks[0].AmbiguityType)
                    {
                        case 0:
                            hPVA.Mode = Common.SolutionType.RTK;
                            break;
                        case 1:
                            hPVA.Mode = Common.SolutionType.FLOAT;
                            break;
                    }
                }
                else
                {
                    hPVA.Mode = Common.SolutionType.NONE;
                }

                // An auxiliary RTK result is reported as FLOAT whenever the last Main read was not
                // RTK, so the aux antenna never shows fixed while the main antenna does not.
                if (hPVA.Mode == Common.SolutionType.RTK && mainMode != Common.SolutionType.RTK)
                {
                    hPVA.Mode = Common.SolutionType.FLOAT;
                }

                // In SBAS mode the aux fix requires Mode SBAS; in every other mode it requires
                // RTK.
                if (FixMode == PositionFixMode.SBAS)
                {
                    hPVA.PositionFix = hPVA.Mode == Common.SolutionType.SBAS;
                }
                else
                {
                    hPVA.PositionFix = hPVA.Mode == Common.SolutionType.RTK;
                }

                return hPVA;
            }
        }
        /// <summary>
        /// Retrieves the RTK Base informations.
        /// </summary>
        public override BaseInfo Base
        {
            get
            {
                // Updates the shared sBaseInfo field in place on each call, so the returned value
                // carries the last message count and base position over from call to call.
                sBaseInfo.TOW = sDiffCorrIn.TOW;
                sBaseInfo.WNc = sDiffCorrIn.WNc;
                sBaseInfo.BaseID = sBaseStation.BaseStationID;
                // The age clock restarts only when the received-message count changes. For
                // example, if the count stays at 40 and this call comes 3.2 seconds after the last
                // change, DiffCorrAge is 3.2. Received and accepted are both set from the same
                // count.
                if (sBaseInfo.DiffCorrReceived != sDiffCorrIn.NrMessagesReceived)
                {
                    sBaseInfo.DiffCorrReceived = sDiffCorrIn.NrMessagesReceived;
                    sBaseInfo.DiffCorrAccepted = sDiffCorrIn.NrMessagesReceived;
                    lastReceivedDiCo = DateTime.Now;
                }
                TimeSpan t = DateTime.Now.Subtract(lastReceivedDiCo);
                sBaseInfo.DiffCorrAge = (float)t.TotalSeconds;
                // Correction modes 0, 1 and 2 map to RTCM2, CMR and RTCM3; any other value keeps
                // the previous type.
                switch (sDiffCorrIn.Mode)
                {
                    case 0:
                        sBaseInfo.DiffCorrType = DiffCorrType.RTCM2;
                        break;
                    case 1:
                        sBaseInfo.DiffCorrType = DiffCorrType.CMR;
                        break;
                    case 2:
                        sBaseInfo.DiffCorrType = DiffCorrType.RTCM3;
                        break;
                }
                // A changed base antenna position sets the correction message count to 0, stores
                // the new position and recomputes the base latitude, longitude and height through
                // ECEFtoLLA.
                positionXYZ pXYZ = new positionXYZ { x = sBaseStation.X_L1_phase_center, y = sBaseStation.Y_L1_phase_center, z = sBaseStation.Z_L1_phase_center };
                if (!pXYZ.Equals(sBaseInfo.BaseECEF))
                {
                    sDiffCorrIn.NrMessagesReceived = 0;
                    sBaseInfo.BaseECEF = pXYZ;
                    sBaseInfo.BaseLLA = GpsReceiver.ECEFtoLLA(pXYZ);
                }
                // The baseline length is computed only once a nonzero base position is known. This
                // step reads Main, which also updates mainMode.
                if (!sBaseInfo.BaseECEF.Equals(new positionXYZ()))
                {
                    sBaseInfo.BaseLine = (float)GpsReceiver.calcDistance(Main.geoPos, sBaseInfo.BaseLLA);
                }

                return sBaseInfo;
            }
        }
        /// <summary>
        /// Retrieves the Dilution of Precision from the Receiver Main antenna position and time solution.
        /// </summary>
        public override float[] DOP
        {
            get
            {
                // Returns PDOP, HDOP and VDOP in that order. The block stores them scaled by 100,
                // so a raw 153 becomes 1.53, and all three stay 0 before the first XDOP block.
                float[] rDOP = new float[3];

                if (sXDOP_v2.TOW == 0) return rDOP;
                rDOP[0] = sXDOP_v2.PDOP / 100.0F;
                rDOP[1] = sXDOP_v2.HDOP / 100.0F;
                rDOP[2] = sXDOP_v2.VDOP / 100.0F;

                return rDOP;
            }
        }
        /// <summary>
        /// Retrieves the number of Used and Available satellite of the main antenna.
        /// </summary>
        public override SatUsage Sats_Main
        {
            get
            {
                // An empty SatUsage is returned before the first ChannelStatus block; after that,
                // the lists built from the latest block are returned.
                if (sChannelStatus.TOW == 0) return new SatUsage();
                return sChannelStatus.Main;
            }
        }
        /// <summary>
        /// Retrieves the number of Used and Available satellite of the Auxiliary 1 antenna.
        /// </summary>
        public override SatUsage Sats_Aux
        {
            get
            {
                if (sChannelStatus.TOW == 0) return new SatUsage();
                return sChannelStatus.Aux;
            }
        }
        /// <summary>
        /// Retrieves the percentage of time used by CPU running on GNSS receiver.
        /// </summary>
        public override byte CPULoad
        {
            get
            {
                // Returns 0 until a ReceiverStatus block has set TOW, as do RxState and RxError
                // below.
                if (sReceiverStatus.TOW == 0) return 0;
                return sReceiverStatus.CPULoad;
            }
        }
        /// <summary>
        /// Retrieves the receiver state.
        /// </summary>
        public override int RxState
        {
            get
            {
                if (sReceiverStatus.TOW == 0) return 0;
                return sReceiverStatus.RxState;
            }
        }
        /// <summary>
        /// Retrieves the indication of error(s) in the operation of the GNSS receiver.
        /// Please remember that these error codes are accumulative, so a value of 96(0x60) for example,
        /// means an ‘ExtSensorError’ is followed by an ‘InternalError’.
        /// </summary>
        public override int RxError
        {
            get
            {
                if (sReceiverStatus.TOW == 0) return 0;
                return sReceiverStatus.RxError;
            }
        }
        /// <summary>
        /// Retrieves the number of Received Crc Errors.
        /// </summary>
        public override int CrcErrors
        {
            get
            {
                return cntCrcErrors;
            }
        }
        /// <summary>
        /// Retrieves the current UTC Time.
        /// </summary>
        public override DateTime UTC
        {
            get
            {
                // Returns 1 January 1980 whenever the time of week or week number is not positive,
                // or any UTC field holds -128, which these checks treat as not yet known.
                DateTime utc = new DateTime(1980, 1, 1);
                if (sReceiverTime.TOW <= 0 || sReceiverTime.WNc <= 0) return utc;
                if (sReceiverTime.UTCYear == -128) return utc;
                if (sReceiverTime.UTCMonth == -128) return utc;
                if (sReceiverTime.UTCDay == -128) return utc;
                if (sReceiverTime.UTCHour == -128) return utc;
                if (sReceiverTime.UTCMin == -128) return utc;
                if (sReceiverTime.UTCSec == -128) return utc;
                // The year field counts from 2000, so a raw year n becomes 2000 + n.
                utc = new DateTime(2000 + sReceiverTime.UTCYear, sReceiverTime.UTCMonth, sReceiverTime.UTCDay,
                    sReceiverTime.UTCHour, sReceiverTime.UTCMin, sReceiverTime.UTCSec);
                return utc;
            }
        }

        /// <summary>
        /// Sets the elevation mask of the position solution, in degrees.
        /// </summary>
        public override int ElevationMask
        {
            set
            {
                // Zero and negative values are ignored and add no command.
                if (value > 0)
                {
                    commandStack.Add(String.Format(@"sem,PVT,{0}", value));
                }
            }
        }

        /// <summary>
        /// Retrieves the ellipsoid to geoid height.
        /// </summary>
        public override float GeoidUndulation
        {
            get
            {
                // Returns 0 before the first PVTGeodetic block, and also after a block with a
                // nonzero error, which zeroes the undulation.
                if (sPVTgeo.TOW == 0) return 0.0f;
                return sPVTgeo.GeoidUndulation;
            }
        }
        /// <summary>
        /// Retrieves the current speed.
        /// </summary>
        public override float Speed
        {
            get
            {
                // Speed and both headings come from the base class's SpeedAndHeading_Main and
                // SpeedAndHeading_Aux1 results.
                return SpeedAndHeading_Main.Speed;
            }
        }
        /// <summary>
        /// Retrieves the current heading of the Main antenna. The angle is clockwise from north.
        /// </summary>
        public override float Heading_Main
        {
            get
            {
                return SpeedAndHeading_Main.Heading;
            }
        }
        /// <summary>
        /// Retrieves the current heading of the Auxiliary 1 antenna. The angle is clockwise from north.
        /// </summary>
        public override float Heading_Aux1
        {
            get
            {
                return SpeedAndHeading_Aux1.Heading;
            }
        }
        public override int Interval { get => interval; set => interval = value; }

        /// <summary>
        /// Retrieves the L-band signal decoder status
        /// </summary>
        public override LBandInfo LBAS
        {
            get
            {
                // An empty LBandInfo is returned until a decoder status block has set TOW. Status
                // and Access are cast straight to their enums.
                LBandInfo inf = new LBandInfo();
                if (sLBandDecoderStatus.TOW == 0) return inf;
                inf.TOW = sLBandDecoderStatus.TOW;
                inf.WNc = sLBandDecoderStatus.WNc;
                inf.Status = (LBandDecoderStatus)sLBandDecoderStatus.Status;
                inf.Access = (LBandAccessStatus)sLBandDecoderStatus.Access;
                inf.ProductActivationCode = sLBandDecoderStatus.PAC;
                return inf;
            }
        }
        #endregion
        #region SBF blocks

        /// <summary>
        /// Decodes sub-blocks spaced SBLength bytes apart, starting at byte 16. Parsing stops at
        /// the first sub-block whose 52 bytes would run past the block end, leaving later array
        /// entries at their defaults. Position, velocity and reference fields are read only when
        /// the sub-block's Error byte is 0.
        /// </summary>
        struct BaseVectorCart
        {
            byte N;
            byte SBLength;
            VectorInfoCart[] SubBlocks;
            int TOW;
            short WNc;

            public void Parse(byte[] MsgBlock)
            {
                // Every block struct here reads the same header layout: TOW at byte 8 and week
                // number at byte 12, after the sync, CRC, ID and length in bytes 0 to 7.
                TOW = BitConverter.ToInt32(MsgBlock, 8);
                WNc = BitConverter.ToInt16(MsgBlock, 12);
                N = MsgBlock[14];
                SBLength = MsgBlock[15];

                SubBlocks = new VectorInfoCart[N];

                for (int i = 0; i < N; i++)
                {
                    // For example, with SBLength 52 the second sub-block starts at 16 + 52 = 68.
                    int index = i * SBLength + 16;
                    if (index + 52 > MsgBlock.Length)
                    {
                        return;
                    }
                    SubBlocks[i].NrSV = MsgBlock[index];
                    SubBlocks[i].Error = MsgBlock[index + 1];
                    SubBlocks[i].Mode = MsgBlock[index + 2];
                    if (SubBlocks[i].Error == 0)
                    {
                        SubBlocks[i].X = BitConverter.ToDouble(MsgBlock, index + 4);
                        SubBlocks[i].Y = BitConverter.ToDouble(MsgBlock, index + 12);
                        SubBlocks[i].Z = BitConverter.ToDouble(MsgBlock, index + 20);
                        SubBlocks[i].Vx = BitConverter.ToDouble(MsgBlock, index + 28);
                        SubBlocks[i].Vy = BitConverter.ToDouble(MsgBlock, index + 32);
                        SubBlocks[i].Vz = BitConverter.ToDouble(MsgBlock, index + 36);
                        SubBlocks[i].Azimuth = BitConverter.ToInt16(MsgBlock, index + 40);
                        SubBlocks[i].Elevation = BitConverter.ToInt16(MsgBlock, index + 42);
                        SubBlocks[i].ReferenceID = BitConverter.ToInt16(MsgBlock, index + 44);
                        SubBlocks[i].CorrAge = BitConverter.ToInt16(MsgBlock, index + 46);
                        SubBlocks[i].SignalInfo = BitConverter.ToInt32(MsgBlock, index + 48);
                    }
                }
            }
            struct VectorInfoCart
            {
                public byte Mode;
                public byte Error;
                public byte NrSV;
                public double X;
                public double Y;
                public double Z;
                public double Vx;
                public double Vy;
                public double Vz;
                public Int32 Azimuth;
                public Int32 Elevation;
                public Int32 ReferenceID;
                public Int32 CorrAge;
                public Int32 SignalInfo;
            };
        }
        /// <summary>
        /// Uses the same layout and bounds rule as BaseVectorCart, with east, north and up in place
        /// of X, Y and Z.
        /// </summary>
        struct BaseVectorGeod
        {
            byte N;
            byte SBLength;
            VectorInfoGeod[] SubBlocks;
            int TOW;
            short WNc;

            public void Parse(byte[] MsgBlock)
            {
                TOW = BitConverter.ToInt32(MsgBlock, 8);
                WNc = BitConverter.ToInt16(MsgBlock, 12);
                N = MsgBlock[14];
                SBLength = MsgBlock[15];

                SubBlocks = new VectorInfoGeod[N];

                for (int i = 0; i < N; i++)
                {
                    int index = i * SBLength + 16;
                    if (index + 52 > MsgBlock.Length)
                    {
                        return;
                    }
                    SubBlocks[i].NrSV = MsgBlock[index];
                    SubBlocks[i].Error = MsgBlock[index + 1];
                    SubBlocks[i].Mode = MsgBlock[index + 2];
                    if (SubBlocks[i].Error == 0)
                    {
                        SubBlocks[i].East = BitConverter.ToDouble(MsgBlock, index + 4);
                        SubBlocks[i].North = BitConverter.ToDouble(MsgBlock, index + 12);
                        SubBlocks[i].Up = BitConverter.ToDouble(MsgBlock, index + 20);
                        SubBlocks[i].Ve = BitConverter.ToDouble(MsgBlock, index + 28);
                        SubBlocks[i].Vn = BitConverter.ToDouble(MsgBlock, index + 32);
                        SubBlocks[i].Vu = BitConverter.ToDouble(MsgBlock, index + 36);
                        SubBlocks[i].Azimuth = BitConverter.ToInt16(MsgBlock, index + 40);
                        SubBlocks[i].Elevation = BitConverter.ToInt16(MsgBlock, index + 42);
                        SubBlocks[i].ReferenceID = BitConverter.ToInt16(MsgBlock, index + 44);
                        SubBlocks[i].CorrAge = BitConverter.ToInt16(MsgBlock, index + 46);
                        SubBlocks[i].SignalInfo = BitConverter.ToInt32(MsgBlock, index + 48);
                    }
                }
            }
            struct VectorInfoGeod
            {
                public byte Mode;
                public byte Error;
                public byte NrSV;
                public double East;
                public double North;
                public double Up;
                public double Ve;
                public double Vn;
                public double Vu;
                public Int32 Azimuth;
                public Int32 Elevation;
                public Int32 ReferenceID;
                public Int32 CorrAge;
                public Int32 SignalInfo;
            };
        }
        /// <summary>
        /// Reads the counts at bytes 14 to 16, then type-1 sub-blocks spaced SB1Length apart from
        /// byte 17. Each type-1 sub-block's type-2 sub-blocks start right after it, at SB2Length
        /// steps. Each bounds check returns early and leaves unread entries at their defaults.
        /// </summary>
        struct MeasEpoch_v2
        {
            byte N1;
            byte N2;
            byte SB1Length;
            byte SB2Length;
            ChannelData1[] SubBlocks1;
            ChannelData2[] SubBlocks2;
            int TOW;
            short WNc;

            public void Parse(byte[] MsgBlock)
            {
                TOW = BitConverter.ToInt32(MsgBlock, 8);
                WNc = BitConverter.ToInt16(MsgBlock, 12);
                N1 = MsgBlock[14];
                SB1Length = MsgBlock[15];
                SB2Length = MsgBlock[16];

                SubBlocks1 = new ChannelData1[N1];

                for (int i = 0; i < N1; i++)
                {
                    int index = i * SB1Length + 17;
                    if (index + 20 > MsgBlock.Length)
                    {
                        return;
                    }
                    SubBlocks1[i].RxChannel = MsgBlock[index];
                    SubBlocks1[i].Type = MsgBlock[index + 1];
                    SubBlocks1[i].SVID = MsgBlock[index + 2];
                    SubBlocks1[i].Misc = MsgBlock[index + 3];
                    SubBlocks1[i].CodeLSB = BitConverter.ToInt32(MsgBlock, index + 4);
                    SubBlocks1[i].Doppler = BitConverter.ToInt32(MsgBlock, index + 8);
                    SubBlocks1[i].CarrierLSB = BitConverter.ToInt16(MsgBlock, index + 12);
                    SubBlocks1[i].CarrierMSB = MsgBlock[index + 14];
                    SubBlocks1[i].CN0 = BitConverter.ToInt16(MsgBlock, index + 15);
                    SubBlocks1[i].LockTime = BitConverter.ToInt16(MsgBlock, index + 16);
                    SubBlocks1[i].ObsInfo = MsgBlock[index + 18];
                    N2 = MsgBlock[index + 19];

                    SubBlocks2 = new ChannelData2[N2];
                    for (int j = 0; j < N2; j++)
                    {
                        // For example, with SB1Length 20 and SB2Length 12, the second type-2
                        // sub-block of the first type-1 sub-block starts at 17 + 20 + 12 = 49.
                        int index2 = j * SB2Length + index + SB1Length;
                        if (index2 + 12 > MsgBlock.Length)
                        {
                            return;
                        }
                        SubBlocks2[j].Type = MsgBlock[index2];
                        SubBlocks2[j].LockTime = BitConverter.ToInt16(MsgBlock, index2 + 1);
                        SubBlocks2[j].CN0 = BitConverter.ToInt16(MsgBlock, index2 + 2);
                        SubBlocks2[j].OffsetsMSB = MsgBlock[index2 + 3];
                        SubBlocks2[j].CarrierMSB = MsgBlock[index2 + 4];
                        SubBlocks2[j].ObsInfo = MsgBlock[index2 + 5];
                        SubBlocks2[j].CodeOffsetLSB = BitConverter.ToInt16(MsgBlock, index2 + 6);
                        SubBlocks2[j].CarrierLSB = BitConverter.ToInt16(MsgBlock, index2 + 8);
                        SubBlocks2[j].DopplerOffsetLSB = BitConverter.ToInt16(MsgBlock, index2 + 10);
                    }
                }
            }
            struct ChannelData1
            {
                public byte RxChannel;
                public byte Type;
                public byte SVID;
                public byte Misc;
                public Int32 CodeLSB;
                public Int32 Doppler;
                public Int16 CarrierLSB;
                public byte CarrierMSB;
                public Int16 CN0;
                public Int16 LockTime;
                public byte ObsInfo;
            }
            struct ChannelData2
            {
                public byte Type;
                public Int16 LockTime;
                public Int16 CN0;
                public byte OffsetsMSB;
                public byte CarrierMSB;
                public byte ObsInfo;
                public Int32 CodeOffsetLSB;
                public Int16 CarrierLSB;
                public Int32 DopplerOffsetLSB;
            }
        }
        /// <summary>
        /// Reads fixed offsets from the block start. Unlike PVTGeodetic_v2, it keeps position and
        /// velocity even when pError is nonzero.
        /// </summary>
        struct PVTCartesian_v2
        {
            Int32 SignalInfo;
            UInt16 MeanCorrAge;
            byte Mode;
            byte NrSV;
            byte pError;
            Int16 ReferenceID;
            Int32 TOW;
            float Undulation;
            float Vx;
            float Vy;
            float Vz;
            Int16 WNc;
            double X;
            double Y;
            double Z;
            float COG;
            double RxClkBias;
            float RxClkDrift;
            byte TimeSystem;
            byte Datum;
            byte WACorrInfo;
            byte AlertFlag;
            byte NrBases;

            public void Parse(byte[] MsgBlock)
            {
                TOW = BitConverter.ToInt32(MsgBlock, 8);
                WNc = BitConverter.ToInt16(MsgBlock, 12);
                Mode = MsgBlock[14];
                pError = MsgBlock[15];
                X = BitConverter.ToDouble(MsgBlock, 16);
                Y = BitConverter.ToDouble(MsgBlock, 24);
                Z = BitConverter.ToDouble(MsgBlock, 32);
                Undulation = BitConverter.ToSingle(MsgBlock, 40);
                Vx = BitConverter.ToSingle(MsgBlock, 44);
                Vy = BitConverter.ToSingle(MsgBlock, 48);
                Vz = BitConverter.ToSingle(MsgBlock, 52);
                COG = BitConverter.ToSingle(MsgBlock, 56);
                RxClkBias = BitConverter.ToDouble(MsgBlock, 60);
                RxClkDrift = BitConverter.ToSingle(MsgBlock, 68);
                TimeSystem = MsgBlock[72];
                Datum = MsgBlock[73];
                NrSV = MsgBlock[74];
                WACorrInfo = MsgBlock[75];
                ReferenceID = BitConverter.ToInt16(MsgBlock, 76);
                MeanCorrAge = BitConverter.ToUInt16(MsgBlock, 78);
                SignalInfo = BitConverter.ToInt16(MsgBlock, 80);

                AlertFlag = MsgBlock[84];
                NrBases = MsgBlock[85];
            }


        }
        /// <summary>
        /// Only this block's public fields reach callers, through Main, Aux1 and GeoidUndulation.
        /// </summary>
        struct PVTGeodetic_v2
        {
            public double Alt;
            float COG;
            public float GeoidUndulation;
            byte Info;
            public double Lat;
            Int16 Length;
            public double Lon;
            public UInt16 MeanCorrAge;
            public Byte Mode;
            public byte NrSV;
            public byte pError;
            UInt16 ReferenceID;
            byte System;
            public Int32 TOW;
            public float Ve;
            public float Vn;
            public float Vu;
            public Int16 WNc;
            public void Parse(byte[] MsgBlock)
            {
                Length = BitConverter.ToInt16(MsgBlock, 6);
                TOW = BitConverter.ToInt32(MsgBlock, 8);
                WNc = BitConverter.ToInt16(MsgBlock, 12);
                Mode = MsgBlock[14];
                pError = MsgBlock[15];
                // With a nonzero pError, position, undulation and velocity are zeroed instead of
                // read, so Main reports zeros rather than the previous values. Mode, error,
                // satellite count and correction age are still updated.
                if (pError == 0)
                {
                    Lat = BitConverter.ToDouble(MsgBlock, 16);
                    Lon = BitConverter.ToDouble(MsgBlock, 24);
                    Alt = BitConverter.ToDouble(MsgBlock, 32);
                    GeoidUndulation = BitConverter.ToSingle(MsgBlock, 40);
                    // North velocity comes before east in the block, the reverse of the field
                    // order used by Main.
                    Vn = BitConverter.ToSingle(MsgBlock, 44);
                    Ve = BitConverter.ToSingle(MsgBlock, 48);
                    Vu = BitConverter.ToSingle(MsgBlock, 52);

                }
                else
                {
                    Lat = 0.0;
                    Lon = 0.0;
                    Alt = 0.0;
                    GeoidUndulation = 0.0f;
                    Vn = 0.0f;
                    Ve = 0.0f;
                    Vu = 0.0f;
                }
                COG = BitConverter.ToSingle(MsgBlock, 56);
                System = MsgBlock[72];
                NrSV = MsgBlock[74];
                Info = MsgBlock[75];
                ReferenceID = BitConverter.ToUInt16(MsgBlock, 76);
                MeanCorrAge = BitConverter.ToUInt16(MsgBlock, 78);
            }
        }
        /// <summary>
        /// The DOP values are kept as the raw scaled integers; the DOP property divides them by
        /// 100.
        /// </summary>
        struct XDOP_v2
        {
            public Int16 HDOP;
            float HPL;
            byte NrSV;
            public Int16 PDOP;
            Int16 TDOP;
            public Int32 TOW;
            public Int16 VDOP;
            float VPL;
            Int16 WNc;

            public void Parse(byte[] MsgBlock)
            {
                TOW = BitConverter.ToInt32(MsgBlock, 8);
                WNc = BitConverter.ToInt16(MsgBlock, 12);
                NrSV = MsgBlock[14];
                // PDOP is at byte 16, after the unread byte 15, and the four DOPs then follow at
                // two-byte steps, with the protection levels after them.
                PDOP = BitConverter.ToInt16(MsgBlock, 16);
                TDOP = BitConverter.ToInt16(MsgBlock, 18);
                HDOP = BitConverter.ToInt16(MsgBlock, 20);
                VDOP = BitConverter.ToInt16(MsgBlock, 22);
                HPL = BitConverter.ToSingle(MsgBlock, 24);
                VPL = BitConverter.ToSingle(MsgBlock, 28);
            }
        }
        struct ReceiverStatus_v2
        {
            public byte CPULoad;
            public int RxState;
            public int RxError;
            public Int32 TOW;
            Int32 Uptime;
            Int16 WNc;

            public void Parse(byte[] MsgBlock)
            {
                TOW = BitConverter.ToInt32(MsgBlock, 8);
                WNc = BitConverter.ToInt16(MsgBlock, 12);
                CPULoad = MsgBlock[14];
                Uptime = BitConverter.ToInt32(MsgBlock, 16);
                // State and error are read as full 32-bit values; the RxError property hands them
                // on unchanged.
                RxState = BitConverter.ToInt32(MsgBlock, 20);
                RxError = BitConverter.ToInt32(MsgBlock, 24);
            }
        }
        /// <summary>
        /// Builds per-antenna satellite lists from nested sub-blocks. Each satellite sub-block of
        /// SB1Length bytes is followed by its N2 state sub-blocks of SB2Length bytes each, and
        /// index walks through them in that order from byte 20.
        /// </summary>
        struct ChannelStatus
        {
            byte N1;
            byte N2;
            byte SB1Length;
            byte SB2Length;
            ChannelSatInfo[] SubBlocks1;
            public Int32 TOW;
            Int16 WNc;
            int index;
            public SatUsage Main;
            public SatUsage Aux;

            public void Parse(byte[] MsgBlock)
            {
                index = 0;
                TOW = BitConverter.ToInt32(MsgBlock, 8);
                WNc = BitConverter.ToInt16(MsgBlock, 12);
                N1 = MsgBlock[14];
                SB1Length = MsgBlock[15];
                SB2Length = MsgBlock[16];

                SubBlocks1 = new ChannelSatInfo[N1];
                index = 20;

                // Main and Aux start empty on every parse, so they describe only the latest block.
                Main = new SatUsage() { Info = new System.Collections.Generic.List<SatInfo>() };
                Aux = new SatUsage() { Info = new System.Collections.Generic.List<SatInfo>() };

                for (int i = 0; i < N1; i++)
                {
                    // Each bounds check returns early, keeping the satellites already added and
                    // leaving the rest of SubBlocks1 at defaults.
                    if (index + 11 > MsgBlock.Length)
                    {
                        return;
                    }
                    SubBlocks1[i].SVID = MsgBlock[index];
                    SubBlocks1[i].FreqNr = MsgBlock[index + 1];
                    SubBlocks1[i].Azimuth_RiseSet = BitConverter.ToUInt16(MsgBlock, index + 4);
                    SubBlocks1[i].HealthStatus = BitConverter.ToUInt16(MsgBlock, index + 6);
                    // The elevation byte is read as signed, so satellites below the horizon come
                    // out negative.
                    SubBlocks1[i].Elevation = (sbyte)MsgBlock[index + 8];
                    N2 = MsgBlock[index + 9];
                    SubBlocks1[i].RxChannel = MsgBlock[index + 10];
                    SubBlocks1[i].SubBlocks2 = new ChannelStateInfo[N2];
                    // index moves past the whole satellite sub-block, using its declared size,
                    // before the state sub-blocks are read.
                    index += SB1Length;

                    // The whole run of N2 * SB2Length bytes must fit before any state is read. For
                    // example, at index 40 with N2 2 and SB2Length 8, the block must hold at least
                    // 56 bytes.
                    if (index + N2 * SB2Length > MsgBlock.Length)
                    {
                        return;
                    }
                    for (int j = 0; j < N2; j++)
                    {
                        if (index + 8 > MsgBlock.Length)
                        {
                            return;
                        }
                        SubBlocks1[i].SubBlocks2[j].Antenna = MsgBlock[index];
                        SubBlocks1[i].SubBlocks2[j].TrackingStatus = BitConverter.ToUInt16(MsgBlock, index + 2);
                        SubBlocks1[i].SubBlocks2[j].PVTStatus = BitConverter.ToUInt16(MsgBlock, index + 4);
                        SubBlocks1[i].SubBlocks2[j].PVTInfo = BitConverter.ToUInt16(MsgBlock, index + 6);
                        index += SB2Length;
                        // Antenna 0 feeds Main and every other antenna number feeds Aux. If
                        // SatUsage is a value type, info is a copy, and the write-back at the end
                        // of this loop is what keeps the counts in the field.
                        var info = SubBlocks1[i].SubBlocks2[j].Antenna == 0 ? Main : Aux;
                        SatInfo sat = new SatInfo();
                        sat.PRN = SubBlocks1[i].SVID;
                        // The azimuth is in bits 0 to 8 of Azimuth_RiseSet (0..359 degrees).
                        sat.Azimuth = SubBlocks1[i].Azimuth_RiseSet & 0x1FF;
                        sat.Elevation = SubBlocks1[i].Elevation;
                        // SVID ranges pick the constellation: 1–37 GPS, 38–61 GLONASS, 71–106
                        // Galileo and 120–138 SBAS; other SVIDs keep the default System and false
                        // flags but are still listed. A state counts as tracking when both low
                        // TrackingStatus bits are set, and as used when the low PVTStatus bits
                        // equal binary 10. For example, TrackingStatus 0x0013 counts as tracking
                        // and PVTStatus 0x0002 as used.
                        if (SubBlocks1[i].SVID >= 1 & SubBlocks1[i].SVID <= 37)
                        {
                            sat.System = SatelliteSystem.GPS;
                            sat.Tracking = (SubBlocks1[i].SubBlocks2[j].TrackingStatus & 0x03) == 0x03;
                            sat.UsedInPvt = (SubBlocks1[i].SubBlocks2[j].PVTStatus & 0x03) == 0x02;
                            if (sat.Tracking) info.gpsAvail++;
                            if (sat.UsedInPvt) info.gpsUsed++;
                        }
                        else if (SubBlocks1[i].SVID >= 38 & SubBlocks1[i].SVID <= 61)
                        {
                            sat.System = SatelliteSystem.GLO;
                            // GLONASS also accepts the same patterns in bits 4 and 5; for example,
                            // TrackingStatus 0x0030 gives 3 after masking and shifting, so it
                            // counts as tracking.
                            sat.Tracking = (SubBlocks1[i].SubBlocks2[j].TrackingStatus & 0x03) == 0x03 ||
                                ((SubBlocks1[i].SubBlocks2[j].TrackingStatus & 0x30) >> 4) == 0x03;
                            sat.UsedInPvt = (SubBlocks1[i].SubBlocks2[j].PVTStatus & 0x03) == 0x02 ||
                                ((SubBlocks1[i].SubBlocks2[j].PVTStatus & 0x30) >> 4) == 0x02;
                            if (sat.Tracking) info.gloAvail++;
                            if (sat.UsedInPvt) info.gloUsed++;
                        }
                        else if (SubBlocks1[i].SVID >= 71 & SubBlocks1[i].SVID <= 106)
                        {
                            // Galileo entries are listed with their flags but add to no per-system
                            // counter.
                            sat.System = SatelliteSystem.GAL;
                            sat.Tracking = (SubBlocks1[i].SubBlocks2[j].TrackingStatus & 0x03) == 0x03;
                            sat.UsedInPvt = (SubBlocks1[i].SubBlocks2[j].PVTStatus & 0x03) == 0x02;
                        }
                        else if (SubBlocks1[i].SVID >= 120 & SubBlocks1[i].SVID <= 138)
                        {
                            sat.System = SatelliteSystem.SBAS;
                            sat.Tracking = (SubBlocks1[i].SubBlocks2[j].TrackingStatus & 0x03) == 0x03;
                            sat.UsedInPvt = (SubBlocks1[i].SubBlocks2[j].PVTStatus & 0x03) == 0x02;
                            if (sat.Tracking) info.sbasAvail++;
                            if (sat.UsedInPvt) info.sbasUsed++;
                        }
                        info.Info.Add(sat);

                        if (SubBlocks1[i].SubBlocks2[j].Antenna == 0)
                        {
                            Main = info;
                        }
                        else
                        {
                            Aux = info;
                        }
                    }
                }
            }
            public struct ChannelSatInfo
            {
                public byte SVID;
                public byte FreqNr;
                public UInt16 Azimuth_RiseSet;
                public UInt16 HealthStatus;
                public sbyte Elevation;
                public byte N2;
                public byte RxChannel;
                public ChannelStateInfo[] SubBlocks2;
            }
            public struct ChannelStateInfo
            {
                public byte Antenna;
                public UInt16 TrackingStatus;
                public UInt16 PVTStatus;
                public UInt16 PVTInfo;
            }
        }
        /// <summary>
        /// Status and Access come from bytes 16 and 17, and PAC is rebuilt from a byte range later
        /// in the block.
        /// </summary>
        struct LBAS1DecoderStatus
        {
            public int TOW;
            public short WNc;
            public byte Status;
            public byte Access;
            public string PAC;
            public void Parse(byte[] MsgBlock)
            {
                TOW = BitConverter.ToInt32(MsgBlock, 8);
                WNc = BitConverter.ToInt16(MsgBlock, 12);
                Status = MsgBlock[16];
                Access = MsgBlock[17];

                // The 20 bytes from offset 44 become a dash-separated hex string that is then
                // split. The loop starts at element 1, so byte 44 is skipped; every 00 byte is
                // dropped, and each remaining byte is appended as the character with that code
                // point.
                string hex = BitConverter.ToString(MsgBlock, 44, 20);
                string[] elements = hex.Split('-');
                PAC = "";
                for (int i = 1; i < elements.Length; i++)
                {
                    if (!elements[i].Equals("00"))
                    {
                        int iPAC = Convert.ToInt32(elements[i], 16);
                        string sPAC = Char.ConvertFromUtf32(iPAC);
                        PAC += sPAC;
                    }
                }
            }
        }
        /// <summary>
        /// Reads only the header and the sub-block count and length; no sub-block is decoded.
        /// </summary>
        struct LBandTrackerStatus
        {
            public Int32 TOW;
            public Int16 WNc;
            public byte N;
            public byte SBLength;
            public void Parse(byte[] MsgBlock)
            {
                TOW = BitConverter.ToInt32(MsgBlock, 8);
                WNc = BitConverter.ToInt16(MsgBlock, 12);
                N = MsgBlock[14];
                SBLength = MsgBlock[15];
            }
        }
        #endregion
    }
}
