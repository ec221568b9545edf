using System.Collections.Generic;
using System.IO.Ports;

namespace Mivatix.Gps
{
    // basestation information
    public struct BaseInfo
    {
        public int TOW;
        public short WNc;
        public positionLLA BaseLLA;
        public positionXYZ BaseECEF;
        public float BaseLine;
        public short BaseID;
        public Mivatix.Common.DiffCorrType DiffCorrType;
        public float DiffCorrAge;
        public int DiffCorrAccepted;
        public int DiffCorrReceived;
    }

    public struct GPSIM
    {
        public bool ManualOverride;
    }

    // LBAS/OmniSTAR status
    public struct LBandInfo
    {
        public int TOW;
        public short WNc;
        public LBandDecoderStatus Status;
        public LBandAccessStatus Access;
        /// <summary>
        /// Null in a default-constructed struct.
        /// </summary>
        public string ProductActivationCode;
    }

    public struct SatInfo
    {
        public byte PRN;
        public int Azimuth;
        /// <summary>
        /// Signed, so values from -128 to 127 fit, negatives included.
        /// </summary>
        public sbyte Elevation;
        public Mivatix.Common.SatelliteSystem System;
        public bool Tracking;
        public bool UsedInPvt;
    };

    // list of satellite used to compute the position
    public struct SatUsage
    {
        // Number of satellites available
        public byte gpsAvail;   // GPS satellites
        public byte gpsUsed;

        // GLONASS
        public byte gloAvail;
        public byte gloUsed;

        // Sat Based augmentation system
        public byte sbasAvail;
        public byte sbasUsed;
        /// <summary>
        /// Reference inside a value type: the default is null, and copying the struct copies only
        /// the reference, so copies share one list.
        /// </summary>
        public List<SatInfo> Info;
    }

    public struct TimerCaps
    {
        public int periodMin;
        public int periodMax;
    }

    #region positions and velocities
    // position
    public struct positionLLA
    {
        // latitude (positive is north), [rad]
        public double lat;

        // longitude (positive is east), [rad]
        public double lon;

        // altitude relative to ellipsoid [m]
        public double alt;
    }

    // position
    public struct positionXYZ
    {
        // ecef in meters
        public double x;
        public double y;
        public double z;
    }

    // velocity
    public struct velocitXYZ
    {
        // ecef in meters per second
        public float Vx;
        public float Vy;
        public float Vz;
    }

    // velocity
    public struct velocityENU
    {
        // local tangent plane in meters per second
        public float Ve;
        /// <summary>
        /// All three components default to zero, which the speed filter relies on for its empty sum
        /// and history slots.
        /// </summary>
        public float Vn;
        public float Vu;
    }
    #endregion

    // event routing

    public delegate void CheckSumErrorHandler();
    public delegate void CommandModeChangeHandler(bool isCommandMode);
    public delegate void ConnectionChangedEventHandler(bool isConnected);
    public delegate void DataReceiveHandler();


    public delegate void GpsModeChangedEventHandler(Mivatix.Common.SolutionType Mode, Mivatix.Common.AntennaType Antenna);
    public delegate void SettingsReceiveHandler();
    public delegate void StatusMessageHandler(string message);

    // GPS watchdog is turned on or off
    public delegate void WatchdogEventHandler();
}
