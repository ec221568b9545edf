using System;

namespace Mivatix.Gps
{
    /// <summary>
    /// A receiver interface for the BAE FmX OEM reveiver.
    /// The default baudrate for the receiver is 19200 baud. Setup uses 4800 for safety.
    /// This range is supported 4800 - 19200.
    /// </summary>
    /// 
    public class FmX : NmeaReceiver
    {
        private int mInterval;

        /// <summary>
        /// FmX<br />
        /// </summary>
        /// <param name="logPath">Path to logging directory.</param>
        public FmX(string logPath)
            : base(logPath, false)
        {
            // Starts in RTK, so Main counts only RTKFIXED as a fix until ChangeOperationMode is
            // called.
            FixMode = Common.PositionFixMode.RTK;
        }
        #region Implementation of Receiver
        /// <summary>
        /// Reset the receiver
        /// </summary>
        /// <param name="Type">Specify type of reset</param>
        public override void Reset(ResetType Type)
        {
            // No reset command is queued for any type. Only Invalidate has an effect, and it
            // clears the parsed data locally.
            switch (Type)
            {
                case ResetType.Hard:
                    // Option not working
                    break;
                case ResetType.Soft:
                    break;
                case ResetType.StoredPosition:
                    break;
                case ResetType.Configuration:
                    break;
                case ResetType.Ephemeris:
                    break;
                case ResetType.RTK:
                    break;
                case ResetType.Attitude:
                    break;
                case ResetType.Invalidate:
                    Invalidate();
                    break;
            }
        }

        #region Commands - GpsPort
        /// <summary>
        /// Sets up the receiver to work as a rover against Real-Time-Corrections.
        /// </summary>
        /// <param name="DiCoType">Specifies which message type to use. Baseid is read from RTCM only.</param>
        /// <param name="ChannelConfig">Specifies satellite system to use</param>
        /// <param name="DiCoPort">Specifies inputstream to listen for at receiver</param>
        /// <param name="MaxAge">Specifies a max time limit for using RTK</param>
        /// <param name="HighFixReliability">Disables certain RTK-tracking features</param>
        public override void SetupAsRover(Common.DiffCorrType DiCoType, ChannelConfiguration ChannelConfig, string DiCoPort, int MaxAge,
                                        bool HighFixReliability, bool SBAS, bool GLONASS, bool GALILEO, bool PPP, bool VRS)
        {
            

        }

        /// <summary>
        /// Sends a complete NTRIP connect command to the receiver
        /// </summary>
        /// <param name="DiCoPort"></param>
        /// <param name="DiCoType"></param>
        /// <param name="GgaPort"></param>
        /// <param name="GgaInterval"></param>
        public override void SetupNtripConnection(                       
                                string DiCoPort,
                                Common.DiffCorrType DiCoType,
                                string GgaPort,
                                int GgaInterval)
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
            
        }

        /// <summary>
        /// Low cutoff value (seconds)
        /// </summary>
        /// <param name="MaxAge"></param>
        public override void SetupMaxDiffAge(int MaxAge)
        {
            
        }

        /// <summary>
        /// Setup NMEA output
        /// Supported sentences
        /// gpalm, gpgga, gpgll, gpgrs, gpgsa, gpgsv, gprmc, gpvtg, gpzda
        /// </summary>
        /// <param name="interval">
        /// to tune NMEA transmission</param>
        public override void SetupNMEAoutput(int Baudrate, float Interval, int Messages)
        {
        }

        /// <summary>
        /// Saves current configuration
        /// </summary>
        public override void SaveCurrentConfiguration()
        {
            
        }

        #endregion

        /// <summary>
        /// Tells the receiver the Positional Reference mode for calculating position.
        /// The default is GPS.
        /// </summary>
        /// <param name="Mode">Specify the mode to use.</param>
        public override void ChangeOperationMode(Common.PositionFixMode Mode)
        {
            // Only records the mode. No command is queued, but Main uses the mode to decide
            // PositionFix.
            FixMode = Mode;
        }

        /// <summary>
        /// Activates tracking messages.
        /// PVT, SVInfo, Skyplot, Time, Posvel
        /// </summary>
        public override void EnableMessages()
        {
        }

        /// <summary>
        /// Disables all logging except the firmware updates.
        /// </summary>
        public override void DisableMessages()
        {
        }
        #endregion

        #region Properties
        /// <summary>
        /// Returns the Main antenna information
        /// </summary>
        public override PVT Main
        {
            get
            {
                PVT Pvt = base.Main;

                // In DGPS only an SBAS solution counts as a fix. Every other mode requires
                // RTKFIXED.
                if (FixMode == Common.PositionFixMode.DGPS)
                {
                    Pvt.PositionFix = (Pvt.Mode == Common.SolutionType.SBAS);
                }
                else
                {
                    Pvt.PositionFix = (Pvt.Mode == Common.SolutionType.RTKFIXED);
                }

                return Pvt;
            }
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
                // The value is checked and then discarded, so nothing reaches the receiver.
                if (value > 0)
                {
                }
            }
        }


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

        public override int CrcErrors
        {
            // Taken straight from the NMEA parser's checksum failure counter.
            get { return this.nmea.cntCRCErrors; }
        }

        /// <summary>
        /// Sets and gets the requested Sleeptime in ms
        /// </summary>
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
        /// These counters come from the NMEA parser. With no logs enabled here, they move only if
        /// the receiver outputs NMEA on its own.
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
        #endregion
    }
}
