/*
 * Drives a receiver through the NMEA parsing base. Each setup, mode or reset request becomes
 * receiver command strings added to commandStack, while position data is read back from parsed
 * NMEA. FixMode, set by ChangeOperationMode, links the two sides: it selects the command an RTK
 * reset queues and the solution types Main counts as a fix. Two fixed port names route correction
 * input and NMEA output in the queued commands.
 */
using System;
using System.IO.Ports;
using System.Globalization;
using Mivatix.Common;

namespace Mivatix.Gps
{
    public class OEM628 : NmeaReceiver
    {
        #region Communication ports

        /// <summary>
        /// Port names inserted into receiver commands: correction input is configured on
        /// dicoInputPort, and NMEA logs are directed to nmeaOutputPort.
        /// </summary>
        private const string dicoInputPort = "COM2";
        private const string nmeaOutputPort = "COM3";

        #endregion

        #region Private fields

        /// <summary>
        /// Stored only; setting Interval queues no command.
        /// </summary>
        private int fixInterval;

        #endregion

        #region Constructors

        /// <summary>
        /// Only sets FixMode and queues nothing, so Main and Reset act as in RTK mode until
        /// ChangeOperationMode runs.
        /// </summary>
        public OEM628(string logPath, bool diagnosticLogging)
            : base(logPath, diagnosticLogging)
        {
            // set default fix mode
            this.FixMode = Common.PositionFixMode.RTK;
        }

        #endregion

        #region Overridden Members

        /// <summary>
        /// Maps each ResetType to at most one queued command; Hard and Attitude queue nothing. An
        /// RTK reset depends on FixMode: in DGPS mode it resets the pdp filter, in RTK or PPP mode
        /// it sends rtkcommand reset. Invalidate is handled by the base class method.
        /// </summary>
        public override void Reset(Gps.ResetType Type)
        {
            // convert ResetType to Novatel reset commands
            switch (Type)
            {
                case ResetType.Hard:
                    break; // feature not supported
                case ResetType.Soft:
                    // Soft, StoredPosition, Configuration and Ephemeris each map to an freset
                    // command with a different target word.
                    this.commandStack.Add("freset standard");
                    break;
                case ResetType.StoredPosition:
                    this.commandStack.Add("freset last_position");
                    break;
                case ResetType.Configuration:
                    this.commandStack.Add("freset command");
                    break;
                case ResetType.Ephemeris:
                    this.commandStack.Add("freset gpsephem");
                    break;
                case ResetType.RTK:
                    if (this.FixMode == Mivatix.Common.PositionFixMode.DGPS)
                        this.commandStack.Add("pdpfilter reset");
                    else
                        this.commandStack.Add("rtkcommand reset");
                    break;
                case ResetType.Attitude:
                    break; // feature not supported
                case ResetType.Invalidate:
                    this.Invalidate();
                    break;
            }
        }

        public override int Interval
        {
            get { return this.fixInterval; }
            set { this.fixInterval = value; }
        }

        /// <summary>
        /// Like the simulator, recomputes PositionFix from Mode and FixMode on each read, with an
        /// extra PPP case where a DGPS or PPP solution counts as a fix. For example, a PPP solution
        /// gives false in DGPS mode and true in PPP mode.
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
                    case Mivatix.Common.PositionFixMode.PPP:
                        m.PositionFix = m.Mode == Mivatix.Common.SolutionType.DGPS || m.Mode == Mivatix.Common.SolutionType.PPP;
                        break;
                    default:
                        m.PositionFix = m.Mode == Mivatix.Common.SolutionType.RTKFixed;
                        break;
                }

                return m;
            }
        }

        /// <summary>
        /// Returns a new empty PVT on each read, with no second position computed.
        /// </summary>
        public override PVT Aux1
        {
            get { return new PVT(); }
        }

        public override SatUsage Sats_Aux
        {
            get { throw new NotImplementedException(); }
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
        /// Parser checksum failure count; RxState and RxError stay fixed at 0.
        /// </summary>
        public override int CrcErrors
        {
            get { return this.nmea.cntCRCErrors; }
        }

        /// <summary>
        /// Only a positive mask on a connected receiver queues 'ecutoff n'. Zero, negative or
        /// disconnected values are dropped, not kept for later.
        /// </summary>
        public override int ElevationMask
        {
            set
            {
                if (value > 0 && this.IsConnected)
                    this.commandStack.Add(string.Format("ecutoff {0}", value));
            }
        }

        public override LBandInfo LBAS
        {
            get { return new LBandInfo(); }
        }

        /// <summary>
        /// Queues a full rover setup in a fixed order. unlogall comes first, then differential
        /// sources, the correction port at 19200 baud, the pdp filter and the PPP options.
        /// SaveCurrentConfiguration is queued last, so the saved configuration includes every
        /// command before it.
        /// </summary>
        public override void SetupAsRover(DiffCorrType DiCoType, ChannelConfiguration ChannelConfig, string DiCoPort, int MaxAge, bool HighFixReliability, bool SBAS, bool GLONASS, bool GALILEO, bool PPP, bool VRS)
        {
            // configure Novatel for use as rover

            // see Novatel OEM reference guide for command descriptions
            this.commandStack.Add("unlogall true");

            // misc. setup
            this.commandStack.Add("sbascontrol enable auto 0");
            this.commandStack.Add("psrdiffsource auto any");
            this.commandStack.Add("rtksource auto any");
            this.commandStack.Add(string.Format("serialconfig {0} 19200", dicoInputPort));

            // setup Novatel for rtk
            this.commandStack.Add("pdpfilter enable");
            this.commandStack.Add("pdpmode relative auto");
            this.commandStack.Add("pdpvelocityout psr");

            // ppp options
            this.commandStack.Add("pppdynamics auto");
            this.commandStack.Add("pppconvergedcriteria horizontal_stddev 0.20");
            this.commandStack.Add("ppptimeout 300");
            this.commandStack.Add("pppseed auto");
            // Sets which GGA quality indicator the receiver reports for PPP, converging PPP and
            // WAAS solutions.
            this.commandStack.Add("ggaquality 3 ppp 10 ppp_converging 2 waas 9");

            // save config for cold start
            this.SaveCurrentConfiguration();
        }

        public override void SetupNtripConnection(string DiCoPort, DiffCorrType DiCoType, string GgaPort, int GgaInterval)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Sets the receive protocol on DiCoPort for RTCM, RTCMv3 or CMR; any other correction type
        /// sets the receive mode to none. 'rtksource auto any' is then queued in every case.
        /// </summary>
        public override void SetupDiffCorr(string DiCoPort, DiffCorrType DiffCorrType)
        {
            switch (DiffCorrType)
            {
                case DiffCorrType.RTCM:
                    this.commandStack.Add(string.Format("interfacemode {0} rtcm none off", DiCoPort));
                    break;
                case DiffCorrType.RTCMv3:
                    this.commandStack.Add(string.Format("interfacemode {0} rtcmv3 none off", DiCoPort));
                    break;
                case DiffCorrType.CMR:
                    this.commandStack.Add(string.Format("interfacemode {0} cmr none off", DiCoPort));
                    break;
                default: // ie. None, Novatel, Sbas not used by device
                    this.commandStack.Add(string.Format("interfacemode {0} none none off", DiCoPort));
                    break;
            }
            this.commandStack.Add(string.Format("rtksource auto any", DiCoPort));
        }

        /// <summary>
        /// MaxAge is passed unchanged into the rtktimeout command.
        /// </summary>
        public override void SetupMaxDiffAge(int MaxAge)
        {
            this.commandStack.Add(string.Format("rtktimeout {0}", MaxAge));
        }

        /// <summary>
        /// Reconfigures nmeaOutputPort from scratch. serialconfig sets the baud rate, unlogall on
        /// that port drops its existing logs, then one log is queued for each flag set in messages.
        /// In each format, {1} is the port and {0} the interval, printed with invariant culture and
        /// one decimal; for example, 2 becomes 'ontime 2.0'.
        /// </summary>
        public override void SetupNMEAoutput(int baudrate, float interval, int messages)
        {
            this.commandStack.Add(String.Format("serialconfig {0} {1} n 8 1 n off", OEM628.nmeaOutputPort, baudrate));
            this.commandStack.Add(String.Format("unlogall {0}", OEM628.nmeaOutputPort));

            if ((messages & (int)NmeaMessageType.ALM) == (int)NmeaMessageType.ALM)
                this.commandStack.Add(string.Format(
                    CultureInfo.InvariantCulture,
                    "log {1} gpalm ontime {0:F1}", interval, OEM628.nmeaOutputPort));

            if ((messages & (int)NmeaMessageType.GGA) == (int)NmeaMessageType.GGA)
                this.commandStack.Add(string.Format(
                    CultureInfo.InvariantCulture,
                    "log {1} gpggalong ontime {0:F1}", interval, OEM628.nmeaOutputPort));

            if ((messages & (int)NmeaMessageType.GLL) == (int)NmeaMessageType.GLL)
                this.commandStack.Add(string.Format(
                    CultureInfo.InvariantCulture,
                    "log {1} gpgll ontime {0:F1}", interval, OEM628.nmeaOutputPort));

            // GRS, and GSV below, always use ontime 2 and ignore the interval argument.
            if ((messages & (int)NmeaMessageType.GRS) == (int)NmeaMessageType.GRS)
                this.commandStack.Add(string.Format(
                    CultureInfo.InvariantCulture,
                    "log {0} gpgrs ontime 2", OEM628.nmeaOutputPort));

            if ((messages & (int)NmeaMessageType.GSA) == (int)NmeaMessageType.GSA)
                this.commandStack.Add(string.Format(
                    CultureInfo.InvariantCulture,
                    "log {1} gpgsa ontime {0:F1}", interval, OEM628.nmeaOutputPort));

            if ((messages & (int)NmeaMessageType.GSV) == (int)NmeaMessageType.GSV)
                this.commandStack.Add(string.Format(
                    CultureInfo.InvariantCulture,
                    "log {0} gpgsv ontime 2", OEM628.nmeaOutputPort));

            if ((messages & (int)NmeaMessageType.RMC) == (int)NmeaMessageType.RMC)
                this.commandStack.Add(string.Format(
                    CultureInfo.InvariantCulture,
                    "log {1} gprmc ontime {0:F1}", interval, OEM628.nmeaOutputPort));

            if ((messages & (int)NmeaMessageType.VTG) == (int)NmeaMessageType.VTG)
                this.commandStack.Add(string.Format(
                    CultureInfo.InvariantCulture,
                    "log {1} gpvtg ontime {0:F1}", interval, OEM628.nmeaOutputPort));

            if ((messages & (int)NmeaMessageType.ZDA) == (int)NmeaMessageType.ZDA)
                this.commandStack.Add(string.Format(
                    CultureInfo.InvariantCulture,
                    "log {1} gpzda ontime {0:F1}", interval, OEM628.nmeaOutputPort));

            if ((messages & (int)NmeaMessageType.GST) == (int)NmeaMessageType.GST)
                this.commandStack.Add(string.Format(
                    CultureInfo.InvariantCulture,
                    "log {1} gpgst ontime {0:F1}", interval, OEM628.nmeaOutputPort));
        }

        /// <summary>
        /// Queued like any other command, so it saves whatever the commands queued before it have
        /// set up.
        /// </summary>
        public override void SaveCurrentConfiguration()
        {
            this.commandStack.Add("saveconfig");
        }

        /// <summary>
        /// Each known mode queues its source and correction-port settings and then sets FixMode,
        /// which Main and Reset read. Any other mode queues nothing and leaves FixMode unchanged.
        /// RTK sets the correction port to RTCMv3 input, while PPP switches it to the 'novatel'
        /// protocol and adds L-band beam assignment.
        /// </summary>
        public override void ChangeOperationMode(Common.PositionFixMode Mode)
        {
            switch (Mode)
            {
                case Common.PositionFixMode.DGPS:
                    this.commandStack.Add("rtksource none");
                    this.commandStack.Add("psrdiffsource sbas");
                    this.commandStack.Add("ppptimeout 5");
                    this.FixMode = Mivatix.Common.PositionFixMode.DGPS;
                    break;
                case Common.PositionFixMode.RTK:
                    this.commandStack.Add("rtksource auto any");
                    this.commandStack.Add("psrdiffsource auto any");
                    this.commandStack.Add(string.Format("interfacemode {0} rtcmv3 none off", OEM628.dicoInputPort));
                    this.FixMode = Mivatix.Common.PositionFixMode.RTK;
                    break;
                case Common.PositionFixMode.PPP:
                    this.commandStack.Add("ppptimeout 300");
                    this.commandStack.Add("assignlbandbeam auto");
                    this.commandStack.Add(string.Format("interfacemode {0} none novatel off", OEM628.dicoInputPort));
                    this.FixMode = Mivatix.Common.PositionFixMode.PPP;
                    break;
            }
        }

        /// <summary>
        /// These log commands name no port, unlike SetupNMEAoutput, which directs every log to
        /// nmeaOutputPort.
        /// </summary>
        public override void EnableMessages()
        {
            // set the message rate of the individual messages
            this.commandStack.Add("log gpggalong ontime 0.1");
            this.commandStack.Add("log gpzda ontime 0.1");
            this.commandStack.Add("log gpgsa ontime 5");
            this.commandStack.Add("log gpgsv ontime 5");
            this.commandStack.Add("nmeatalker auto");
        }

        /// <summary>
        /// Queues the same 'unlogall true' that SetupAsRover starts with.
        /// </summary>
        public override void DisableMessages()
        {
            this.commandStack.Add("unlogall true");
        }

        #endregion

        #region OEM628 Novatel proprietary members

        /// <summary>
        /// Per-sentence counts read straight from the parser, letting callers check that each log
        /// queued by EnableMessages is arriving.
        /// </summary>
        public int GGACount { get { return this.nmea.cntGPGGA; } }

        public int GSVCount { get { return this.nmea.cntGPGSV; } }

        public int VTGCount { get { return this.nmea.cntGPVTG; } }

        public int GSACount { get { return this.nmea.cntGPGSA; } }

        public int ZDACount { get { return this.nmea.cntGPZDA; } }

        #endregion
    }
}
