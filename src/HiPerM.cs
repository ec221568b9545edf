using System;

namespace Mivatix.Gps
{
    /// <summary>
    /// A receiver interface for the NovAtel HiPer+ reference OEM reveiver.
    /// The baudrate for the receiver should be 115200 baud. We only support this baudrate!
    /// </summary>
    /// 
    public class HiPerM : NmeaReceiver
    {
        private int mInterval;

        /// <summary>
        /// HiPer+<br />
        /// </summary>
        /// <param name="logPath">Path to logging directory.</param>
        public HiPerM(string logPath)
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
            // GP talker NMEA is turned on before the messages are scheduled on serial port a. GGA
            // and VTG run every 0.1 s and GSA and GSV every 5 s.
            commandStack.Add("set,/par/nmea/gp,on");
            commandStack.Add ("em,/dev/ser/a,/msg/nmea/{GGA,VTG}:0.1");
            commandStack.Add ("em,/dev/ser/a,/msg/nmea/{GSA,GSV}:5.0");
        }

        /// <summary>
        /// Disables all logging except the firmware updates.
        /// </summary>
        public override void DisableMessages()
        {
            // Stops exactly the groups EnableMessages starts. Other output on the port is
            // untouched.
            commandStack.Add ("dm,/dev/ser/a,/msg/nmea/{GGA,VTG}");
            commandStack.Add ("dm,/dev/ser/a,/msg/nmea/{GSA,GSV}");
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

                // In DGPS only a PSRDIFF solution counts as a fix. Every other mode requires
                // RTKFIXED.
                if (FixMode == Common.PositionFixMode.DGPS)
                {
                    Pvt.PositionFix = (Pvt.Mode == Common.SolutionType.PSRDIFF);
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

        /// <summary>
        /// These counters come from the NMEA parser. This class has no ZDA counter, matching the
        /// sentences EnableMessages turns on.
        /// </summary>
        public int VTGCount { get { return nmea.cntGPVTG; } }
        public int GSACount { get { return nmea.cntGPGSA; } }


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
