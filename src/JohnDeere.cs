/*
 * Turns an NMEA-fed receiver's main solution into RTK states. The Main getter takes the inherited
 * solution and reinterprets a DGPS result from the trailing digits of the base station ID. It then
 * decides PositionFix from the FixMode set by the constructor or by ChangeOperationMode. Message
 * and CRC error counts are read from the inherited nmea counters, and the report interval is only
 * held in a local field. The auxiliary, L-band and receiver state queries return defaults.
 */
using System;
using Mivatix.Common;
using Mivatix.Crs;

namespace Mivatix.Gps
{
    public class JohnDeere : NmeaReceiver
    {
        /// <summary>
        /// Backing value for Interval; setting it only stores the number and sends nothing to the
        /// receiver.
        /// </summary>
        int reportInterval = 0;

        public JohnDeere(string logPath) : base(logPath, false)
        {
            FixMode = PositionFixMode.Normal;
        }

        public override void Reset(ResetType Type)
        {
            switch (Type)
            {
                case ResetType.Hard:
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

        public override void SetupAsRover
            (DiffCorrType DiCoType, ChannelConfiguration ChannelConfig, string DiCoPort
            , int MaxAge, bool HighFixReliability
            , bool SBAS
            , bool GLONASS
            , bool GALILEO
            , bool PPP
            , bool VRS)
        {
        }

        public override void SetupNtripConnection(string DiCoPort, DiffCorrType DiCoType, string GgaPort, int GgaInterval)
        {
        }

        public override void SetupDiffCorr(string DiCoPort, DiffCorrType DiffCorrType)
        {
        }

        public override void SetupMaxDiffAge(int MaxAge)
        {
        }

        public override void SetupNMEAoutput(int Baudrate, float Interval, int Messages)
        {
        }

        public override void SaveCurrentConfiguration()
        {
        }

        public override void ChangeOperationMode(PositionFixMode Mode)
        {
            // FixMode is read on every Main access, so a change here alters PositionFix from the
            // next read onward.
            FixMode = Mode;
        }

        public override void EnableMessages()
        {
        }

        public override void DisableMessages()
        {
        }
        public override PVT Main
        {
            get
            {
                // The inherited solution is the starting point; only a DGPS mode is reinterpreted,
                // and any other mode goes unchanged to the PositionFix step.
                PVT result = base.Main;

                if (result.Mode == SolutionType.DGPS)
                {
                    // The suffix tests run in order on the ID's decimal text: 17 ends in 7 and
                    // becomes RTK, 28 becomes RTKFix, 110 becomes RTKFloat, while 20 ends in 0 but
                    // not in 10 and stays DGPS.
                    string baseID = base.Base.BaseID.ToString();
                    if(baseID.EndsWith("7"))
                    {
                        result.Mode = SolutionType.RTK;
                    }
                    else if(baseID.EndsWith("8"))
                    {
                        result.Mode = SolutionType.RTKFix;
                    }
                    else if (baseID.EndsWith("10"))
                    {
                        result.Mode = SolutionType.RTKFloat;
                    }
                    else
                    {
                        result.Mode = SolutionType.DGPS;
                    }
                }

                // In RTK_Fix_Hold mode only RTK and RTKFix count as a fix, so a float result is
                // rejected; in every other mode Fixed and RTKFloat are accepted as well, so an ID
                // ending in 10 gives a fix only outside that mode.
                if (FixMode == PositionFixMode.RTK_Fix_Hold)
                {
                    result.PositionFix = result.Mode == SolutionType.RTK || result.Mode == SolutionType.RTKFix;
                }
                else
                {
                    result.PositionFix = result.Mode == SolutionType.Fixed || result.Mode == SolutionType.RTKFloat || result.Mode == SolutionType.RTKFix || result.Mode == SolutionType.RTK;
                }

                return result;
            }
        }
        public override PVT Aux1
        {
            get
            {
                return new PVT();
            }
        }
        public override SatUsage Sats_Aux
        {
            get
            {
                return new SatUsage();
            }
        }

        public override int ElevationMask
        {
            set
            {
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
            get
            {
                // Read from the inherited nmea object's counter rather than kept here; the GGA,
                // GSV, VTG and GSA counts below come from the same object.
                return base.nmea.cntCRCErrors;
            }
        }
        public override int Interval
        {
            get
            {
                return reportInterval;
            }

            set
            {
                reportInterval = value;
            }
        }

        public int GGACount { get { return base.nmea.cntGPGGA; } }
        public int GSVCount { get { return base.nmea.cntGPGSV; } }
        public int VTGCount { get { return base.nmea.cntGPVTG; } }
        public int GSACount { get { return base.nmea.cntGPGSA; } }

        public override LBandInfo LBAS
        {
            get
            {
                return new LBandInfo();
            }
        }
    }
}
