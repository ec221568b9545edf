using System;
using System.IO;
using System.Timers;

namespace Mivatix.Gps
{
    /// <summary>
    /// <para>GPS Simulator used as a placeholder until real receiver can be connected.</para>
    /// Currently only WGS84 position is reported that is specified in the simulator settings file.
    /// <br />
    /// All other reported values are fixed.
    /// Hence, most algorithms will not work yet.
    /// </summary>
    public class GpsSim : GpsReceiver
    {
        /// <summary>
        /// The radius is in kilometres, which is why distance2D multiplies by 1000 to return
        /// metres.
        /// </summary>
        private const double R = 6.371e3; // Earth radius
        private const double DEG2RAD = Math.PI / 180;
        private int simPtr;
        private int simIterations;
        private float dLat, dLon;
        private float simSpeed;
        private PVT simMainPvt;
        private BaseInfo simBaseInfo;
        private positionLLA goalCoord;
        private System.Timers.Timer simTimer;

        private enum RuleType { COORD, SPEED, BASE, INVALID, EOF };
        private string[] fileContents;
        private readonly string simFile;

        public event EventHandler SimulatorReset;
        private int mInterval;

        public GpsSim(string simulatorFile)
        {
            simFile = simulatorFile;
            initSimulator();
        }

        private void initSimulator()
        {
            int simCoordCount = 0;

            // When the file is missing, the simulator stays unset and no timer is started.
            if (!File.Exists(simFile))
                return;

            TextReader tr = new StreamReader(simFile);
            string allFile = tr.ReadToEnd();
            // Every newline and every '$' in the file starts a new rule.
            allFile = allFile.Replace("\n", "$"); //convert newlines to special chars
            fileContents = allFile.Split('$');
            tr.Close();
            // Fewer than two entries leaves the simulator without data or a timer.
            if (fileContents.Length < 2)
                return;

            // Reading starts again at the first rule each time the file is reloaded.
            simPtr = 0;
            simSpeed = 3; //Speed in km/h

            simMainPvt = new PVT();
            simMainPvt.WNc = 1522;
            simMainPvt.TOW = 134240000;
            simMainPvt.pError = 0;
            simMainPvt.Mode = Common.SolutionType.RTKFIXED;
            simMainPvt.NrSV = 9;
            simMainPvt.MeanCorrAge = 0;
            simMainPvt.geoPos.lon = 0;
            simMainPvt.geoPos.lat = 0 ;
            simMainPvt.geoPos.alt = 0;

            simBaseInfo = new BaseInfo();
            simBaseInfo.WNc = 1522;
            simBaseInfo.TOW = 134240000;
            simBaseInfo.BaseID = 1;
            simBaseInfo.DiffCorrAge = 1;
            simBaseInfo.DiffCorrReceived = 978;
            simBaseInfo.DiffCorrAccepted = 956;
            simBaseInfo.DiffCorrType = Common.DiffCorrType.CMR;
            simBaseInfo.BaseLLA = new positionLLA();
            simBaseInfo.BaseLLA.lat = 0;
            simBaseInfo.BaseLLA.lon = 0;
            simBaseInfo.BaseLLA.alt = 0;

            //Read the first two COORD rules
            do
            {
                RuleType type = readSimulatorRule();
                if (type == RuleType.COORD)
                {
                    if (simCoordCount == 0)
                    {
                        simMainPvt.geoPos = goalCoord;
                    }
                    simCoordCount++;
                }
            } while (simCoordCount != 2 && simPtr < fileContents.Length);
            // Fewer than two COORD rules leave the simulator without a route or a timer.
            if (simCoordCount != 2)
                return;


            updateSimulator();

            // The timer is created only once. Reloads at the end of the file reuse it.
            if (simTimer == null)
            {
                simTimer = new System.Timers.Timer(100); //Position will update in 10Hz
                simTimer.Elapsed += new ElapsedEventHandler(simTimer_Elapsed);
                simTimer.Start();
            }

        }


        /// <summary>
        /// At the end of the file, the file is reloaded, reading starts over, SimulatorReset is
        /// raised, and EOF is returned.
        /// </summary>
        private RuleType readSimulatorRule()
        {
            if (simPtr >= fileContents.Length)
            {
                initSimulator();

                //send simulator reset event
                if (SimulatorReset != null) SimulatorReset(this, null);

                return RuleType.EOF;
            }

            // Fields are separated by ';' and the keyword is case-insensitive. Numbers are parsed
            // with the current culture.
            string[] ruleline = fileContents[simPtr++].Split(';');
            switch (ruleline[0].ToUpper())
            {
                case "BASE":
                    if (ruleline.Length != 5)
                        throw new Exception(String.Format("Invalid BASE rule on line {0}.", simPtr));
                    
                    simBaseInfo.BaseID = Int16.Parse(ruleline[1]);
                    // The field order is lon;lat;alt. Angles are converted from degrees to
                    // radians, and altitude is kept as given.
                    simBaseInfo.BaseLLA.lon  = double.Parse(ruleline[2]) * DEG2RAD;
                    simBaseInfo.BaseLLA.lat  = double.Parse(ruleline[3]) * DEG2RAD; ;
                    simBaseInfo.BaseLLA.alt  = double.Parse(ruleline[4]);

                    return RuleType.BASE;

                case "SPEED":
                    if (ruleline.Length != 2)
                        throw new Exception(String.Format("Invalid SPEED rule on line {0}.", simPtr));

                    simSpeed = Single.Parse(ruleline[1]);

                    // if a wrong value sneaks in, this will 
                    // possibly cause values to be inf or NaN,
                    // and the receiver will stop reporting position
                    //
                    // Limit it to a range from 1 to 20 km/h 
                    simSpeed = Math.Max(simSpeed, 1);
                    // The speed is clamped to 1..20 km/h. For example, 0 becomes 1 and 50 becomes
                    // 20.
                    simSpeed = Math.Min(simSpeed, 20);
                    
                    return RuleType.SPEED;

                case "COORD":
                    if (ruleline.Length != 4)
                        throw new Exception(String.Format("Invalid COORD rule on line {0}.", simPtr));

                    // Only goalCoord changes. The current position moves toward it in
                    // updateSimulator.
                    goalCoord.lon = double.Parse(ruleline[1]) * DEG2RAD;
                    goalCoord.lat = double.Parse(ruleline[2]) * DEG2RAD;
                    goalCoord.alt = double.Parse(ruleline[3]);
                    return RuleType.COORD;
            }

            // Unknown keywords and empty lines return INVALID, and callers skip them.
            return RuleType.INVALID;
        }

        private void updateSimulator()
        {
            float dist = distance2D(simMainPvt.geoPos, goalCoord);
            // The speed is converted from km/h to m/s, and the time is multiplied by 10 ticks per
            // second. For example, 100 m at 3 km/h is about 0.833 m/s, which is 120 s or 1200
            // ticks, so dLat is one 1200th of the latitude difference.
            float simTime = (float)(dist / (simSpeed / 3.6));
            simIterations = (int)(simTime * 10);
            dLat = (float)(goalCoord.lat - simMainPvt.geoPos.lat) / simIterations;
            dLon = (float)(goalCoord.lon - simMainPvt.geoPos.lon) / simIterations;
        }

        /// <summary>
        /// Haversine great-circle distance on radian inputs, returned in metres. Altitude is
        /// ignored.
        /// </summary>
        private static float distance2D(positionLLA p1, positionLLA p2)
        {
            double dLat = p2.lat - p1.lat;
            double dLon = p2.lon - p1.lon;

            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                      Math.Cos(p1.lat) * Math.Cos(p2.lat) *
                      Math.Sin(dLon / 2) * Math.Sin(dLon / 2);

            double c = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));

            return (float)(R * c * 1000);
        }

        /// <summary>
        /// Runs on a timer thread every 100 ms.
        /// </summary>
        private void simTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // When the steps run out, the position snaps exactly to the goal, so float rounding in
            // dLat and dLon does not build up across legs. The next COORD rule then becomes the
            // goal.
            if (simIterations == 0)
            {
                simMainPvt.geoPos = goalCoord;

                //request another COORD rule; at EOF the reload has already set the first leg
                RuleType type;
                while ((type = readSimulatorRule()) != RuleType.COORD && type != RuleType.EOF)
                    ;
                updateSimulator();
            }
            else
            {
                simIterations--;

                //update current position
                simMainPvt.TOW += 100; //Position will update in 10 Hz
                simMainPvt.geoPos.lat += dLat;
                simMainPvt.geoPos.lon += dLon;

                //velocity in m/s over the 100 ms step (R is in km)
                simMainPvt.geoVel.Vn = (float)(dLat * R * 1000 * 10);
                simMainPvt.geoVel.Ve = (float)(dLon * R * 1000 * 10 * Math.Cos(simMainPvt.geoPos.lat));
                SpeedAndHeading_Main.Update(simMainPvt.geoVel, simMainPvt.Mode);
            }
        }



        #region Implementation of Receiver
        /// <summary>
        /// Reset the receiver
        /// </summary>
        /// <param name="Type">Specify type of reset</param>
        public override void Reset(ResetType Type)
        {
        }

        #region Commands - GpsPort
        /// <summary>
        /// Sets up the receiver to work as a rover against Real-Time-Corrections.
        /// </summary>
        /// <param name="DiCoType">Specifies which message type to use. Baseid is read from RTCM only.</param>
        /// <param name="ChannelConfig">There are no radio receivers, so this is not checked in the simulator.</param>
        /// <param name="DiCoPort">There are no radio receivers, so this is not checked in the simulator</param>
        /// <param name="MaxAge">There are no differential fixes, so this does nothing.</param>
        /// <param name="HighFixReliability">Disables certain RTK-tracking features</param>
        public override void SetupAsRover(Common.DiffCorrType DiCoType, ChannelConfiguration ChannelConfig,
            string DiCoPort, int MaxAge, bool HighFixReliability, bool SBAS, bool GLONASS, bool GALILEO, bool PPP, bool VRS)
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
            // Do nothing
        }

        /// <summary>
        /// Selects which input DiCo information to use in the receiver
        /// </summary>
        /// <param name="DiCoPort"></param>
        /// <param name="DiffCorrType"></param>
        public override void SetupDiffCorr(string DiCoPort, Common.DiffCorrType DiffCorrType)
        {
            // Do nothing
        }

        /// <summary>
        /// Low cutoff value (seconds)
        /// </summary>
        /// <param name="MaxAge"></param>
        public override void SetupMaxDiffAge(int MaxAge)
        {
            // Do nothing
        }

        /// <summary>
        /// Setup NMEA output
        /// Supported sentences
        /// gpalm, gpgga, gpgll, gpgrs, gpgsa, gpgsv, gprmc, gpvtg, gpzda
        /// </summary>
        public override void SetupNMEAoutput(int Baudrate, float Interval, int Messages)
        {
            // Do nothing
        }


        public override void SaveCurrentConfiguration()
        {
            // Do nothing
        }

        #endregion

        /// <summary>
        /// Tells the receiver the Positional Reference mode for calculating position.
        /// The default is GPS.
        /// </summary>
        /// <param name="Mode">Specify the mode to use.</param>
        public override void ChangeOperationMode(Common.PositionFixMode Mode)
        {
            // Do nothing
        }

        /// <summary>
        /// Activates tracking messages.
        /// </summary>
        public override void EnableMessages()
        {
            // Do nothing
        }

        /// <summary>
        /// Disables all logging except the firmware updates.
        /// </summary>
        public override void DisableMessages()
        {
            // Do nothing
        }
        /// <summary>
        /// Method resets protocol counters to zero.
        /// </summary>
        public override void ResetMsgCounters() { }

        #endregion

        #region Parse
        /// <summary>
        /// Does the parsing of data.
        /// This method must be used by derived classes
        /// </summary>
        protected override void Parse()
        {
            // do nothing..
        }

        /// <summary>
        /// Makes the data invalid
        /// </summary>
        protected override void Invalidate()
        {
            // Replaces both objects, so Main and Base return fresh, empty data until the simulator
            // sets them again.
            simMainPvt = new PVT();
            simBaseInfo = new BaseInfo();
        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets the Main antennas PVT
        /// </summary>
        public override PVT Main
        {
            get
            {
                return simMainPvt;
            }
        }

        /// <summary>
        /// Gets information from Auxiliary antenna 1
        /// </summary>
        public override PVT Aux1
        {
            get
            {
                // Returns the same object as Main, so both antennas report one position.
                return simMainPvt;
            }
        }

        /// <summary>
        /// Returns the DiCo base info
        /// </summary>
        public override BaseInfo Base
        {
            get
            {
                // The baseline is recomputed from the current position on every read.
                simBaseInfo.BaseLine = (float)calcDistance(this.Main.geoPos, simBaseInfo.BaseLLA);
                return simBaseInfo;
            }
        }

        /// <summary>
        /// No used at the moment
        /// </summary>
        public override SatUsage Sats_Main
        {
            get
            {
                return new SatUsage
                {
                    gpsAvail = 10,
                    gpsUsed = 9,
                    gloAvail = 5,
                    gloUsed = 3
                };
            }
        }

        /// <summary>
        /// No used at the moment
        /// </summary>
        public override SatUsage Sats_Aux
        {
            get
            {
                return new SatUsage
                {
                    gpsAvail = 8,
                    gpsUsed = 6,
                    gloAvail = 5,
                    gloUsed = 4
                };
            }
        }

        /// <summary>
        /// Fixed PDOP, HDOP and VDOP
        /// </summary>
        public override float[] DOP
        {
            get
            {
                return new float[] { 1.8f, 0.9f, 1.5f };
            }
        }

        /// <summary>
        /// Gets the time of the simulated position
        /// </summary>
        public override DateTime UTC
        {
            get
            {
                return Main.UTC;
            }
        }

        /// <summary>
        /// No used at the moment
        /// </summary>
        public override byte CPULoad
        {
            get
            {
                return 10;
            }
        }

        /// <summary>
        /// No used at the moment
        /// </summary>
        public override int RxState
        {
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// No used at the moment
        /// </summary>
        public override int RxError
        {
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// No used at the moment
        /// </summary>
        public override int CrcErrors
        {
            get
            {
                return 0;
            }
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
        /// Sets the masking angle
        /// This can only be done in SPMode or DGPS-mode.
        /// If not, then the value will be reset back to default.
        /// </summary>
        public override int ElevationMask
        {
            set
            {
                //Do nothing
            }
        }
        /// <summary>
        /// Gets the geoids undulation
        /// </summary>
        public override float GeoidUndulation
        {
            get
            {
                // A fixed value; it does not depend on the simulated position.
                return 44.6f;
            }
        }

        /// <summary>
        /// Returns the L-band satellites current data
        /// </summary>
        public override LBandInfo LBAS
        {
            get
            {
                return new LBandInfo();
            }
        }

        /// <summary>
        /// Returns the current speed in m/s
        /// </summary>
        public override float Speed
        {
            get
            {
                return SpeedAndHeading_Main.Speed;
            }
        }

        /// <summary>
        /// Returns the current heading from the Main antenna
        /// </summary>
        public override float Heading_Main
        {
            get
            {
                return SpeedAndHeading_Main.Heading;
            }
        }

        /// <summary>
        /// Returns the current heading from Aux1 antenna
        /// </summary>
        public override float Heading_Aux1
        {
            get
            {
                return SpeedAndHeading_Aux1.Heading;
            }
        }
        #endregion

    }
}
