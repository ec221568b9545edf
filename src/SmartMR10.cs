/*
 * Drives a receiver that can use an L-band correction channel, through the shared NMEA base class,
 * by adding text commands to commandStack for resets, rover setup, NMEA output and logging.
 * FixMode starts as L_Band and is switched by ChangeOperationMode, which also adds the matching
 * assignlband command. The Main getter then reads FixMode to decide which solution modes count as
 * a position fix, so the two must be changed together. Counters and CrcErrors come from the nmea
 * parser, and Interval only stores a value.
 */
using System;
using System.Drawing.Design;
using System.Globalization;
using System.IO.Ports;
using System.Timers;

using Microsoft.Win32;

using Mivatix.Common;

namespace Mivatix.Gps
{
    public class SmartMR10 : NmeaReceiver
    {
        /// <summary>
        /// Backing store for Interval; EnableMessages does not read it and always logs at fixed
        /// rates.
        /// </summary>
        private int interval;

        public SmartMR10(string logPath, bool diagnosticLogging)
            : base(logPath, diagnosticLogging)
        {
            // Starting in L_Band means Main counts only float solutions as a fix until
            // ChangeOperationMode switches to StandAlone.
            FixMode = PositionFixMode.L_Band;
        }

        override public void Reset(ResetType Type)
        {
            // Resets use named freset targets; RTK and Attitude add nothing, and Invalidate acts
            // locally without sending a command.
            switch (Type)
            {
                case ResetType.Hard:
                    commandStack.Add("reset 0");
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
                case ResetType.RTK:
                    break;
                case ResetType.Attitude:
                    break;
                case ResetType.Invalidate:
                    Invalidate();
                    break;
            }
        }

        override public void SetupAsRover(DiffCorrType DiCoType, ChannelConfiguration ChannelConfig, string DiCoPort, int MaxAge, bool HighFixReliability, bool SBAS, bool GLONASS, bool GALILEO, bool PPP, bool VRS)
        {
            // Parameters are ignored; after the filter and mode commands, an L-band channel
            // assignment is added, then saveconfig.
            commandStack.Add("unlogall");
            commandStack.Add("sbascontrol enable");
            commandStack.Add("pdpfilter enable");
            commandStack.Add("pdpmode normal auto");
            commandStack.Add("assignlband omnistar 1537440 1200");
            commandStack.Add("saveconfig");
        }
        override public void SetupNtripConnection(string DiCoPort, DiffCorrType DiCoType, string GgaPort, int GgaInterval)
        {
        }

        override public void SetupDiffCorr(string DiCoPort, DiffCorrType DiffCorrType)
        {
        }

        override public void SetupMaxDiffAge(int MaxAge)
        {
        }

        /// <summary>
        /// Same message bit flags as SmartAG; the interval is written with a decimal point.
        /// </summary>
        override public void SetupNMEAoutput(int Baudrate, float Interval, int Messages)
        {
            // With Messages zero, only the com2 port setting and unlogall com2 are added.
            commandStack.Add(string.Format("com com2 {0} n 8 1 n off on", Baudrate));
            if (Messages == 0)
            {
                commandStack.Add("unlogall com2");
            }
            else
            {
                // With only the GSA and GSV bits set and Interval 1, this adds "log com2 gpgsa
                // ontime 1.0" then "log com2 gpgsv ontime 1.0"; commands always follow the order
                // of these lines, not the bit order.
                if ((Messages & (int)NmeaMessageType.ALM) == (int)NmeaMessageType.ALM) commandStack.Add(string.Format(CultureInfo.InvariantCulture, "log com2 gpalm ontime {0:F1}", Interval));
                if ((Messages & (int)NmeaMessageType.GGA) == (int)NmeaMessageType.GGA) commandStack.Add(string.Format(CultureInfo.InvariantCulture, "log com2 gpgga ontime {0:F1}", Interval));
                if ((Messages & (int)NmeaMessageType.GLL) == (int)NmeaMessageType.GLL) commandStack.Add(string.Format(CultureInfo.InvariantCulture, "log com2 gpgll ontime {0:F1}", Interval));
                if ((Messages & (int)NmeaMessageType.GRS) == (int)NmeaMessageType.GRS) commandStack.Add(string.Format(CultureInfo.InvariantCulture, "log com2 gpgrs ontime {0:F1}", Interval));
                if ((Messages & (int)NmeaMessageType.GSA) == (int)NmeaMessageType.GSA) commandStack.Add(string.Format(CultureInfo.InvariantCulture, "log com2 gpgsa ontime {0:F1}", Interval));
                if ((Messages & (int)NmeaMessageType.GSV) == (int)NmeaMessageType.GSV) commandStack.Add(string.Format(CultureInfo.InvariantCulture, "log com2 gpgsv ontime {0:F1}", Interval));
                if ((Messages & (int)NmeaMessageType.RMC) == (int)NmeaMessageType.RMC) commandStack.Add(string.Format(CultureInfo.InvariantCulture, "log com2 gprmc ontime {0:F1}", Interval));
                if ((Messages & (int)NmeaMessageType.VTG) == (int)NmeaMessageType.VTG) commandStack.Add(string.Format(CultureInfo.InvariantCulture, "log com2 gpvtg ontime {0:F1}", Interval));
                if ((Messages & (int)NmeaMessageType.ZDA) == (int)NmeaMessageType.ZDA) commandStack.Add(string.Format(CultureInfo.InvariantCulture, "log com2 gpzda ontime {0:F1}", Interval));
                if ((Messages & (int)NmeaMessageType.GST) == (int)NmeaMessageType.GST) commandStack.Add(string.Format(CultureInfo.InvariantCulture, "log com2 gpgst ontime {0:F1}", Interval));
            }
        }

        override public void SaveCurrentConfiguration()
        {
            commandStack.Add("saveconfig");
        }

        override public void ChangeOperationMode(PositionFixMode Mode)
        {
            // FixMode changes as soon as the command is added, before the receiver acts on it;
            // modes other than StandAlone and L_Band add nothing and leave FixMode unchanged.
            if (Mode == PositionFixMode.StandAlone)
            {
                commandStack.Add("assignlband idle");
                FixMode = PositionFixMode.StandAlone;
            }
            if (Mode == PositionFixMode.L_Band)
            {
                commandStack.Add("assignlband omnistarauto");
                FixMode = PositionFixMode.L_Band;
            }
        }

        override public void EnableMessages()
        {
            // Rates are fixed, GGA at 0.1 and GSA and GSV at 5, whatever Interval holds; unlike
            // SmartAG no ZDA log is added.
            commandStack.Add("log gpggalong ontime 0.1");
            commandStack.Add("log gpgsa ontime 5");
            commandStack.Add("log gpgsv ontime 5");
        }

        override public void DisableMessages()
        {
            commandStack.Add("unlogall");
        }

        override public PVT Main
        {
            get
            {
                PVT pvt = base.Main;

                // In StandAlone mode only DiffPos counts as a fix; in L_Band mode only L1_Float
                // and Iono_Free_Float do, so a DiffPos solution there reports no fix.
                if (FixMode == PositionFixMode.StandAlone)
                    pvt.PositionFix = pvt.Mode == SolutionType.DiffPos;
                else
                    pvt.PositionFix = (pvt.Mode == SolutionType.L1_Float || pvt.Mode == SolutionType.Iono_Free_Float);

                return pvt;
            }
        }

        override public int ElevationMask
        {
            set
            {
                // Masks of zero or below, or any mask set while disconnected, add no command.
                if (value > 0 && IsConnected)
                    commandStack.Add(string.Format("ecutoff {0}", value));
            }
        }

        /// <summary>
        /// No L-band details are filled in; a default LBandInfo is returned on every read.
        /// </summary>
        override public LBandInfo LBAS { get { return new LBandInfo(); } }

        /// <summary>
        /// Receiver state and error are always reported as 0.
        /// </summary>
        override public int RxState { get { return 0; } }

        override public int RxError { get { return 0; } }

        /// <summary>
        /// CRC errors and the sentence counters below come straight from the nmea parser.
        /// </summary>
        override public int CrcErrors { get { return nmea.cntCRCErrors; } }

        /// <summary>
        /// Setting Interval only stores the value; no command is added.
        /// </summary>
        override public int Interval { get { return interval; } set { interval = value; } }

        public int GGACount { get { return nmea.cntGPGGA; } }
        public int GSVCount { get { return nmea.cntGPGSV; } }
        public int VTGCount { get { return nmea.cntGPVTG; } }
        public int GSACount { get { return nmea.cntGPGSA; } }
        public int ZDACount { get { return nmea.cntGPZDA; } }
    }
}
