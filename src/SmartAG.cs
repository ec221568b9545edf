/*
 * Drives a receiver through the shared NMEA base class by turning each configuration request into
 * text commands added to commandStack, and reads its fix state back from the parsed NMEA data.
 * Reset, rover setup, output setup and message logging only add command strings, while several
 * setup hooks and ChangeOperationMode do nothing. The Main getter reuses the base solution and
 * decides PositionFix from its solution mode. The counters and CrcErrors read straight from the
 * nmea parser, and Interval only holds a value that EnableMessages turns into the logging rate.
 */
using System;
using System.Drawing.Design;
using System.Globalization;
using System.IO.Ports;
using System.Timers;

using Mivatix.Common;
using Microsoft.Win32;

namespace Mivatix.Gps
{
    public class SmartAG : NmeaReceiver
    {
        /// <summary>
        /// Backing store for Interval; it stays zero until set, and EnableMessages replaces zero
        /// with 200.
        /// </summary>
        private int interval;

        public SmartAG(string logPath, bool diagnosticLogging)
            : base(logPath, diagnosticLogging)
        {
            // The fix mode starts as StandAlone and this class never changes it, since
            // ChangeOperationMode is empty.
            FixMode = PositionFixMode.StandAlone;
        }

        override public void Reset(ResetType Type)
        {
            // Each reset kind adds one command string; Attitude adds nothing, Invalidate acts
            // locally without sending anything, and any value not listed also adds nothing.
            switch (Type)
            {
                case ResetType.Hard:
                    commandStack.Add("reset 0");
                    break;
                case ResetType.Soft:
                    commandStack.Add("freset 0");
                    break;
                case ResetType.StoredPosition:
                    commandStack.Add("freset 21");
                    break;
                case ResetType.Configuration:
                    commandStack.Add("freset 1");
                    break;
                case ResetType.Ephemeris:
                    commandStack.Add("freset 3");
                    break;
                case ResetType.RTK:
                    commandStack.Add("pdpfilter reset");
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
            // All parameters are ignored: the same fixed sequence is added every time, starting by
            // stopping all logs and with saveconfig added after the settings.
            commandStack.Add("unlogall");
            commandStack.Add("sbascontrol enable");
            commandStack.Add("pdpfilter enable");
            commandStack.Add("pdpmode normal auto");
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

        override public void SetupNMEAoutput(int baudrate, float interval, int messages)
        {
            // The com2 port command always comes first, ahead of the unlogall or log commands that
            // follow it.
            commandStack.Add(string.Format("com com2 {0} n 8 1 n off on", baudrate));
            if (messages == 0)
            {
                commandStack.Add("unlogall com2");
            }
            else
            {
                // Interval is written with a decimal point whatever the culture, as in EnableMessages.
                if ((messages & (int)NmeaMessageType.ALM) == (int)NmeaMessageType.ALM) commandStack.Add(string.Format(CultureInfo.InvariantCulture, "log com2 gpalm ontime {0:F1}", interval));
                // Each message type is one bit in messages and adds its own log command; with GGA
                // and ZDA set and interval 0.5 this adds "log com2 gpgga ontime 0.5" and then "log
                // com2 gpzda ontime 0.5".
                if ((messages & (int)NmeaMessageType.GGA) == (int)NmeaMessageType.GGA) commandStack.Add(string.Format(CultureInfo.InvariantCulture, "log com2 gpgga ontime {0:F1}", interval));
                if ((messages & (int)NmeaMessageType.GLL) == (int)NmeaMessageType.GLL) commandStack.Add(string.Format(CultureInfo.InvariantCulture, "log com2 gpgll ontime {0:F1}", interval));
                if ((messages & (int)NmeaMessageType.GRS) == (int)NmeaMessageType.GRS) commandStack.Add(string.Format(CultureInfo.InvariantCulture, "log com2 gpgrs ontime {0:F1}", interval));
                if ((messages & (int)NmeaMessageType.GSA) == (int)NmeaMessageType.GSA) commandStack.Add(string.Format(CultureInfo.InvariantCulture, "log com2 gpgsa ontime {0:F1}", interval));
                if ((messages & (int)NmeaMessageType.GSV) == (int)NmeaMessageType.GSV) commandStack.Add(string.Format(CultureInfo.InvariantCulture, "log com2 gpgsv ontime {0:F1}", interval));
                if ((messages & (int)NmeaMessageType.RMC) == (int)NmeaMessageType.RMC) commandStack.Add(string.Format(CultureInfo.InvariantCulture, "log com2 gprmc ontime {0:F1}", interval));
                if ((messages & (int)NmeaMessageType.VTG) == (int)NmeaMessageType.VTG) commandStack.Add(string.Format(CultureInfo.InvariantCulture, "log com2 gpvtg ontime {0:F1}", interval));
                if ((messages & (int)NmeaMessageType.ZDA) == (int)NmeaMessageType.ZDA) commandStack.Add(string.Format(CultureInfo.InvariantCulture, "log com2 gpzda ontime {0:F1}", interval));
                if ((messages & (int)NmeaMessageType.GST) == (int)NmeaMessageType.GST) commandStack.Add(string.Format(CultureInfo.InvariantCulture, "log com2 gpgst ontime {0:F1}", interval));
            }
        }

        override public void SaveCurrentConfiguration()
        {
            commandStack.Add("saveconfig");
        }

        override public void ChangeOperationMode(PositionFixMode Mode)
        {
        }

        override public void EnableMessages()
        {
            // A zero Interval is replaced with 200 and kept in the field, so later reads of
            // Interval also see 200.
            if (Interval == 0) Interval = 200;
            // Interval is divided by 1000 for the ontime value, so 200 gives "log gpggalong ontime
            // 0.2"; the ZDA, GSA and GSV rates below are fixed.
            commandStack.Add(string.Format(CultureInfo.InvariantCulture, "log gpggalong ontime {0:F1}", Interval / 1000f));
            commandStack.Add("log gpzda ontime 1");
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
                // A fix is reported only for StandAlone, DiffPos and L1_Float; every other mode,
                // NoFix included, leaves PositionFix false.
                pvt.PositionFix = (pvt.Mode == SolutionType.StandAlone || pvt.Mode == SolutionType.DiffPos || pvt.Mode == SolutionType.L1_Float);
                return pvt;
            }
        }

        /// <summary>
        /// Aux1 and Base return default structs rather than any received data.
        /// </summary>
        override public PVT Aux1 { get {return new PVT();} }

        override public BaseInfo Base { get {return new BaseInfo();} }

        override public int ElevationMask { set
            {
                // Masks of zero or below, or any mask set while disconnected, add no command.
                if (value > 0 && IsConnected)
                    commandStack.Add(string.Format("ecutoff {0}", value));
            } }

        override public LBandInfo LBAS { get { return new LBandInfo(); } }
        /// <summary>
        /// Receiver state and error are always reported as 0 here.
        /// </summary>
        override public int RxState { get { return 0; } }
        override public int RxError { get { return 0; } }
        /// <summary>
        /// CRC errors and the per-sentence counters are read straight from the nmea parser's
        /// counts.
        /// </summary>
        override public int CrcErrors { get { return nmea.cntCRCErrors; } }
        /// <summary>
        /// Setting Interval only stores it; nothing is sent until EnableMessages runs.
        /// </summary>
        override public int Interval { get { return interval; } set { interval = value; } }
        public int GGACount { get { return nmea.cntGPGGA; } }
        public int GSVCount { get { return nmea.cntGPGSV; } }
        public int VTGCount { get { return nmea.cntGPVTG; } }
        public int GSACount { get { return nmea.cntGPGSA; } }
        public int ZDACount { get { return nmea.cntGPZDA; } }
    }
}
