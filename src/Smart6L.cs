using System;
using System.Globalization;

namespace Mivatix.Gps
{
    /// <summary>
    /// A receiver interface for the BAE Smart 6L OEM reveiver.
    /// The receiver baudrates changes between 4800 to 9600 baud.
    /// </summary>
    /// 
    public class Smart6L : NmeaReceiver
    {
        /// <summary>
        /// The correction input and NMEA output ports are fixed here. The DiCoPort arguments passed
        /// to the setup methods never change them.
        /// </summary>
        private const string dicoInputPort = "COM3";
        private const string nmeaOutputPort = "COM2";
            
        /// <summary>
        /// Set once at construction. It decides which L-band beam setting and interface mode
        /// ChangeOperationMode queues for PPP.
        /// </summary>
        private readonly bool usesSlingshotGS;
        private int mInterval;


        public Smart6L(string logPath, bool diagnosticLogging, bool usesSlingshotGS)
            : base(logPath, diagnosticLogging)
        {
            this.usesSlingshotGS = usesSlingshotGS;

            // Starts in RTK, so Main reports a fix only for RTKFIXED until ChangeOperationMode
            // selects another mode.
            FixMode = Common.PositionFixMode.RTK;
        }

        /// <summary>
        /// Reset only queues commands, which are sent later. Hard and Attitude queue nothing.
        /// Invalidate clears the parsed data locally and sends nothing.
        /// </summary>
        public override void Reset(ResetType Type)
        {
            switch (Type)
            {
                case ResetType.Hard:
                    // Option not working
                    break;
                case ResetType.Soft:
                    commandStack.Add("freset standard");
                    break;
                case ResetType.StoredPosition:
                    commandStack.Add("freset last_position");
                    break;
                case ResetType.Configuration:
                    commandStack.Add("freset command");
                    break;
                case ResetType.Ephemeris:
                    commandStack.Add("freset gpsephem");
                    break;
                // Only DGPS resets the pdp filter. Every other mode, PPP included, gets the RTK
                // filter reset.
                case ResetType.RTK:
                    //Reset the RTK filter, if RTK is used
                    commandStack.Add(FixMode == Common.PositionFixMode.DGPS ?
                        "pdpfilter reset" : "rtkcommand reset");
                    break;
                case ResetType.Attitude:
                    break;
                case ResetType.Invalidate:
                    Invalidate();
                    break;
            }
        }

        public override int Interval
        {
            get
            {
                return mInterval;
            }
            set
            {
                mInterval = value;
            }
        }

        /// <summary>
        /// PositionFix is recomputed on every read from the current FixMode, so a mode change
        /// alters how the same solution is judged. For example, PSRDIFF counts as a fix in DGPS and
        /// PPP but not in RTK.
        /// </summary>
        public override PVT Main
        {
            get
            {
                PVT Pvt = base.Main;

                switch (FixMode)
                {
                    case Common.PositionFixMode.DGPS:
                        Pvt.PositionFix = (Pvt.Mode == Common.SolutionType.SBAS ||
                                         Pvt.Mode == Common.SolutionType.PSRDIFF);
                        break;
                    case Common.PositionFixMode.PPP:
                        Pvt.PositionFix = (Pvt.Mode == Common.SolutionType.PSRDIFF ||
                                         Pvt.Mode == Common.SolutionType.PPP);
                        break;
                    default:
                        Pvt.PositionFix = Pvt.Mode == Common.SolutionType.RTKFIXED;
                        break;
                }
                
                return Pvt;
            }
        }




        /// <summary>
        /// Always returns a new, empty PVT, because this receiver has no auxiliary antenna data
        /// here.
        /// </summary>
        public override PVT Aux1
        {
            get
            {
                return new PVT();
            }
        }


        /// <summary>
        /// Constant zero; this receiver reports no state word.
        /// </summary>
        public override int RxState
        {
            get
            {
                return 0;
            }
        }

        public override int RxError
        {
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// Taken straight from the NMEA parser's checksum failure counter.
        /// </summary>
        public override int CrcErrors
        {
            get { return this.nmea.cntCRCErrors; }
        }

        /// <summary>
        /// Sets the masking angle
        /// This can only be done in SPMode or DGPS-mode.
        /// If not, then the value will be reset back to default.
        /// </summary>
        public override int ElevationMask
        {
            set
            {
                // Zero and negative values are dropped, and so is any value while disconnected.
                // Nothing is kept to resend after a reconnect.
                if (value > 0 && IsConnected)
                {
                    commandStack.Add(String.Format("ecutoff {0}", value));
                }
            }
        }

        /// <summary>
        /// Returns the L-band satellites current data
        /// </summary>
        public override LBandInfo LBAS
        {
            get
            {
                LBandInfo info = new LBandInfo();
                // There are no LBAS like messages so do nothing..

                return info;
            }
        }

        /// <summary>
        /// Sets up the receiver to work as a rover against Real-Time-Corrections.
        /// </summary>
        /// <param name="DiCoType">Specifies which message type to use. Baseid is read from RTCM only.</param>
        /// <param name="ChannelConfig">Specifies satellite system to use</param>
        /// <param name="DiCoPort">Specifies inputstream to listen for at receiver</param>
        /// <param name="MaxAge">Specifies a max time limit for using RTK</param>
        /// <param name="HighFixReliability">Disables certain RTK-tracking features</param>
        public override void SetupAsRover(Common.DiffCorrType DiCoType, ChannelConfiguration ChannelConfig, string DiCoPort, int MaxAge, bool HighFixReliability, bool SBAS, bool GLONASS, bool GALILEO, bool PPP, bool VRS)
        {

            // Turn off all messages
            commandStack.Add("unlogall true");

            // All arguments are ignored. The same fixed sequence is queued on every call, starting
            // from unlogall so that no earlier logs remain active.
            commandStack.Add("sbascontrol enable auto 0");

            // DGPS settings
            commandStack.Add("psrdiffsource auto any");

            // RTK settings
            commandStack.Add("rtksource auto any");
            // The correction input port is set to 19200 baud before the PPP settings are applied.
            commandStack.Add(String.Format("serialconfig {0} 19200", dicoInputPort));

            // Setup PPP
            commandStack.Add("pdpfilter enable");
            commandStack.Add("pdpmode relative auto");
            commandStack.Add("pdpvelocityout psr");
            commandStack.Add("pppdynamics auto");
            commandStack.Add("pppconvergedcriteria horizontal_stddev 0.20");
            commandStack.Add("ppptimeout 300");
            commandStack.Add("pppseed auto");


            // Sets the GGA quality values used for PPP, converging PPP and SBAS solutions. It
            // comes before saveconfig so that the saved configuration includes it.
            commandStack.Add("ggaquality 3 ppp 10 ppp_converging 2 waas 9");

            // Save this config as default
            SaveCurrentConfiguration();
        }

        /// <summary>
        /// Sends a complete NTRIP connect command to the receiver
        /// </summary>
        public override void SetupNtripConnection(string DiCoPort, Common.DiffCorrType DiCoType, string GgaPort, int GgaInterval)
        {
            // There is no NTRIP connect command
        }
        
        /// <summary>
        /// Selects which input DiCo information to use in the receiver
        /// </summary>
        /// <param name="DiCoPort"></param>
        /// <param name="DiffCorrType"></param>
        public override void SetupDiffCorr(string DiCoPort, Common.DiffCorrType DiffCorrType)
        {
            // DiCoPort is ignored and dicoInputPort is always used. A type not listed turns
            // correction input off on that port, but rtksource is still set to auto.
            switch (DiffCorrType)
            {
                case Common.DiffCorrType.RTCM:
                    commandStack.Add(String.Format("interfacemode {0} rtcm none off", dicoInputPort));
                    break;
                case Common.DiffCorrType.RTCMv3:
                    commandStack.Add(String.Format("interfacemode {0} rtcmv3 none off", dicoInputPort));
                    break;
                case Common.DiffCorrType.CMR:
                    commandStack.Add(String.Format("interfacemode {0} cmr none off", dicoInputPort));
                    break;
                default:
                    commandStack.Add(String.Format("interfacemode {0} none none off", dicoInputPort));
                    break;
            }

            commandStack.Add("rtksource auto any");
        }

        public override void SetupMaxDiffAge(int MaxAge)
        {
            // MaxAge is passed through unchanged, with no range check.
            commandStack.Add(String.Format("rtktimeout {0}", MaxAge));
        }


        /// <summary>
        /// Setup NMEA output
        /// Supported sentences
        /// gpalm, gpgga, gpgll, gpgrs, gpgsa, gpgsv, gprmc, gpvtg, gpzda, gpgst
        /// </summary>
        /// <param name="interval">
        /// to tune NMEA transmission</param>
        public override void SetupNMEAoutput(int baudrate, float interval, int messages)
        {
            // Port settings are queued first, then every log on COM2 is cleared, so only the
            // sentences selected below remain. The literal COM2 must match nmeaOutputPort.
            commandStack.Add(String.Format("serialconfig {0} {1} n 8 1 n off",
                                            nmeaOutputPort, baudrate));
            // Disable all NMEA strings first
            commandStack.Add("unlogall COM2");

            // Each bit of messages selects one sentence, and bits 0x0008 and 0x0400 select
            // nothing. For example, 0x0082 queues gpggalong and gprmc. The invariant culture keeps
            // a decimal point in the interval, and F1 rounds it to one decimal, so 0.04 becomes
            // "0.0".
            if ((messages & (int)NmeaMessageType.ALM) == (int)NmeaMessageType.ALM)
                commandStack.Add(String.Format(CultureInfo.InvariantCulture, 
                    "log {1} gpalm ontime {0:F1}", interval, nmeaOutputPort));

            if ((messages & (int)NmeaMessageType.GGA) == (int)NmeaMessageType.GGA)
                commandStack.Add(String.Format(CultureInfo.InvariantCulture,
                    "log {1} gpggalong ontime {0:F1}", interval, nmeaOutputPort));

            if ((messages & (int)NmeaMessageType.GLL) == (int)NmeaMessageType.GLL)
                commandStack.Add(String.Format(CultureInfo.InvariantCulture,
                      "log {1} gpgll ontime {0:F1}", interval, nmeaOutputPort));

            // GRS uses a fixed 2 second period and ignores interval.
            if ((messages & (int)NmeaMessageType.GRS) == (int)NmeaMessageType.GRS)
                commandStack.Add(String.Format(CultureInfo.InvariantCulture, 
                    "log {0} gpgrs ontime 2", nmeaOutputPort));

            if ((messages & (int)NmeaMessageType.GSA) == (int)NmeaMessageType.GSA)
                commandStack.Add(String.Format(CultureInfo.InvariantCulture, 
                    "log {1} gpgsa ontime {0:F1}", interval, nmeaOutputPort));

            // GSV uses a fixed 2 second period and ignores interval.
            if ((messages & (int)NmeaMessageType.GSV) == (int)NmeaMessageType.GSV)
                commandStack.Add(String.Format(CultureInfo.InvariantCulture, 
                    "log {0} gpgsv ontime 2", nmeaOutputPort));

            if ((messages & (int)NmeaMessageType.RMC) == (int)NmeaMessageType.RMC)
                commandStack.Add(String.Format(CultureInfo.InvariantCulture, 
                    "log {1} gprmc ontime {0:F1}", interval, nmeaOutputPort));

            if ((messages & (int)NmeaMessageType.VTG) == (int)NmeaMessageType.VTG)
                commandStack.Add(String.Format(CultureInfo.InvariantCulture, 
                    "log {1} gpvtg ontime {0:F1}", interval, nmeaOutputPort));

            if ((messages & (int)NmeaMessageType.ZDA) == (int)NmeaMessageType.ZDA)
                commandStack.Add(String.Format(CultureInfo.InvariantCulture, 
                    "log {1} gpzda ontime {0:F1}", interval, nmeaOutputPort));

            if ((messages & (int)NmeaMessageType.GST) == (int)NmeaMessageType.GST)
                commandStack.Add(String.Format(CultureInfo.InvariantCulture, 
                    "log {1} gpgst ontime {0:F1}", interval, nmeaOutputPort));

        }


        // Make config permanent. Save config to non-volatile memory
        public override void SaveCurrentConfiguration()
        {
            commandStack.Add("saveconfig");
        }




        /// <summary>
        /// A mode other than these three queues nothing and leaves FixMode unchanged.
        /// </summary>
        public override void ChangeOperationMode(Common.PositionFixMode Mode)
        {
            switch (Mode)
            {
                case Common.PositionFixMode.DGPS:

                    // Turns RTK corrections off, accepts pseudorange corrections from SBAS only,
                    // and shortens the PPP timeout from the 300 used in setup.
                    commandStack.Add("rtksource none");
                    commandStack.Add("psrdiffsource sbas");
                    commandStack.Add("ppptimeout 5");

                    FixMode = Common.PositionFixMode.DGPS;
                    break;
                case Common.PositionFixMode.RTK:

                    commandStack.Add("rtksource auto any");
                    commandStack.Add("psrdiffsource auto any");
                    // Forces RTCMv3 input on the correction port, replacing whatever SetupDiffCorr
                    // chose before.
                    commandStack.Add(String.Format("interfacemode {0} rtcmv3 none off", dicoInputPort));

                    FixMode = Common.PositionFixMode.RTK;
                    break;
                case Common.PositionFixMode.PPP:
                    // Restores the 300 second PPP timeout that DGPS mode lowers.
                    commandStack.Add("ppptimeout 300");

                    if (usesSlingshotGS)
                    {
                        // If auto is used then PPP can become stuck with the wrong beam settings
                        commandStack.Add("assignlbandbeam idle");

                        //If using Novatel OEM6 format then use the following LBAS format string
                        commandStack.Add(String.Format("interfacemode {0} novatelx novatel off", dicoInputPort));
                    }
                    else
                    {
                        // Uses automatic L-band beam selection and no correction input format on
                        // the correction port.
                        commandStack.Add("assignlbandbeam auto");
                        commandStack.Add(String.Format("interfacemode {0} none novatel off", dicoInputPort));
                    }

                    FixMode = Common.PositionFixMode.PPP;
                    break;
            }
        }

        /// <summary>
        /// Activates tracking messages.
        /// PVT, SVInfo, Skyplot, Time, Posvel
        /// </summary>
        public override void EnableMessages()
        {
            // No port is named, so the logs go to the port the commands arrive on. GGA and ZDA run
            // at 0.1 s, which is 10 Hz, and GSA and GSV every 5 s.
            commandStack.Add("log gpggalong ontime 0.1");
            commandStack.Add("log gpzda ontime 0.1");

            commandStack.Add("log gpgsa ontime 5");
            commandStack.Add("log gpgsv ontime 5");

            commandStack.Add("nmeatalker auto");
        }


        /// <summary>
        /// Disables all logging except the firmware updates.
        /// </summary>
        public override void DisableMessages()
        {
            commandStack.Add("unlogall true");
        }
        
        /// <summary>
        /// The message counters come from the NMEA parser and only increase while those sentences
        /// are logged.
        /// </summary>
        public int GGACount
        {
            get
            {
                return nmea.cntGPGGA;
            }
        }
        public int GSVCount
        {
            get
            {
                return nmea.cntGPGSV;
            }
        }

        public int VTGCount { get { return nmea.cntGPVTG; } }
        public int GSACount { get { return nmea.cntGPGSA; } }
        public int ZDACount { get { return nmea.cntGPZDA; } }
    }
}
