using System;
using System.IO.Ports;

namespace Mivatix.Gps
{
    // Interface for IP connections
    public interface IReceiver
    {
        // events
        event EventHandler PositionFixChanged;

        // fires in case of a watchdog event
        event WatchdogEventHandler ConnectionLost;

        // event forwarding from gps3.cs
        event GpsModeChangedEventHandler GpsModeChanged;

        // for NTRIP
        event ConnectionChangedEventHandler BaseStationLinkChanged;
        /// <summary>
        /// Handlers receive the new state as a bool, true when connected.
        /// </summary>
        event ConnectionChangedEventHandler SerialConnectionChanged;


        // persistent parameters for the connection
        string Port { get; set; }
        Parity Parity { get; set; }
        int Baudrate { get; set; }
        bool IsLogging { get; set; }
        string NmeaPort { get; set; }
        bool Watchdog { get; set; }
        int Interval { get; set; }

        // version of the device
        string Version { get; }

        // ### high level commands ############################################################################
        // configure the rover to a basic configuration
        // DiCoType:            Type of the DiffCorr stream
        // ChannelConfig:       Channel configuration of the receiver
        // DiCoPort:            Port where to listen for the DiffCorr stream
        // MaxAge:              Maximum age of the DiffCorr data
        // SBAS, GLONASS, GALILEO: Use these satellite systems in the PVT 
        void SetupAsRover(
            Common.DiffCorrType DiCoType, ChannelConfiguration ChannelConfig, string DiCoPort,
            int MaxAge, bool HighFixReliability, bool SBAS, bool GLONASS, bool GALILEO, bool PPP, bool VRS);

        // define settings for a Ntrip/NMEA client/server connection
        void SetupNtripConnection(string DiCoPort, Mivatix.Common.DiffCorrType DiCoType,
            string GgaPort, int GgaInterval);

        // set diffcorr type and port
        void SetupDiffCorr(string DiCoPort, Common.DiffCorrType DiffCorrType);

        // set diffcorr max age
        void SetupMaxDiffAge(int MaxAge);

        // configure the NMEA generator
        // Messages:    A list of NMEA sentences which will be activated
        // Interval:    The NMEA output interval in seconds
        // Baudrate:    The baudrate of the NMEA port
        void SetupNMEAoutput(int Baudrate, float Interval, int Messages);

        // store the current parameter set to the devices parameter memory
        void SaveCurrentConfiguration();

        // set multiple options for a specific mode of operation
        void ChangeOperationMode(Common.PositionFixMode Mode);

        // Restore NMEA
        void EnableMessages();

        // Disable NMEA
        void DisableMessages();

        // ### low level commands ##################################################################################
        void Connect();
        void Disconnect();
        void Update();	// process data in the receive buffer, should be called from foreground
        /// <summary>
        /// Declared here rather than through IDisposable, so a using block over an IReceiver
        /// variable does not compile.
        /// </summary>
        void Dispose();

        // hard reset, soft reset, reset internal state machines
        void Reset(ResetType Type);

        // send a science mode command
        void Send(string command);

        // send raw data to the receiver
        void Write(byte[] data);

        void WriteDebugInfo(string message);

        // ### diagnostic counters #################################################################################
        int BytesInBuffer { get; }		// current input buffer useage
        int BytesReceived { get; }		// total received bytes
        int DataRate { get; } 			// current data rate in bytes/s
        Common.PositionFixMode FixMode { get; }		// current position fix mode

        // ### receiver status information ########################################################################
        bool IsMultiAntenna { get; set; } // double antenna or heading ?
        bool IsConnected { get; }	// connection status to the device

        int CommandsInQueue { get; } // number of commands in the output queue

        PVT Main { get; }		// single or "C/A_FDMA" in a Double Frequency Receiver
        PVT Aux1 { get; } 	// additional pvt info in a double antenna receiver, or DF rcv. with L1 FDMA & C/A FDMA

        /// <summary>
        /// Radians; multiply by 180/π for degrees, e.g. π/2 is 90.
        /// </summary>
        float Heading_Main { get; } // heading in rads
        float Heading_Aux1 { get; } // heading in rads

        float Speed { get; }		 // overall vehicle speed from the main antenna

        /// <summary>
        /// BaseInfo is a struct, so this returns a copy; changing its fields does not change the
        /// receiver's state.
        /// </summary>
        BaseInfo Base { get; }		// basestation information
        float[] DOP { get; }		// dilution of precision
        /// <summary>
        /// Copies of SatUsage share the same Info list, so a change to the list made through one
        /// copy is seen through every copy.
        /// </summary>
        SatUsage Sats_Main { get; }	// main satellites
        SatUsage Sats_Aux { get; }	// satellites in in a double frequency or double antenna receiver

        byte CPULoad { get; }
        int RxState { get; }
        int RxError { get; }
        int CrcErrors { get; }

        System.DateTime UTC { get; }	// GPS UTC time

        // ### general configuration ##########################################################################
        int ElevationMask { set; }

        // ### information shown in the right part of the IP GUI #########################################################
        // value of geoid undulation of present location
        float GeoidUndulation { get; }

        // LBAS/OmniSTAR status
        LBandInfo LBAS { get; }
    }
}
