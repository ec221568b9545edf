/*
 * Enumerations for receiver settings and status: data link radio parameters, channel layouts,
 * solution error codes, L-band status, reset kinds, NMEA sentence selection and timer modes. Most
 * are byte-backed, so each value fits in 0 to 255. IReceiver takes ChannelConfiguration in
 * SetupAsRover and ResetType in Reset.
 */
namespace Mivatix.Gps
{
    public enum AdlBandwidth : byte
    {
        kHz12_5 = 0x00,
        kHz25_0 = 0x01
    }

    // Types of available data link protocols
    public enum AdlProtocol : byte
    {
        TransparentEOTtimeout = 0,
        TransparentEOTcharacter = 1,
        Packet = 2,
        Digipeater = 3,
        FastAsynchronous = 4,
        TrimMarkII = 5,
        TrimTalk = 6,
        Satel = 7,
        TT450S = 8,
        TrimMarkIII = 9,
        TransparentFST = 10,

        /// <summary>
        /// UnKnown sits directly after the last real protocol, so 0 to 10 each name a protocol and
        /// 11 is the only other member.
        /// </summary>
        UnKnown = 11
    }

    // Types of available Diffcorr Channel Configurations
    public enum ChannelConfiguration : byte
    {
        DualFreq = 0,
        HeadingDF = 1,
        AttitudeDF = 2,
        HeadingAllDF = 3,
    }

    // Error Codes
    public enum GpsError : byte
    {
        NoError = 0,
        InsuffMeas = 1,
        InsuffEmpemeredes = 2,
        LargeDOP = 3,
        LargeSumSqRes = 4,
        NoConvergence = 5,
        InsuffMeasAfterOutlier = 6,
        OutOfLaw = 7,
        InsuffDiffCorr = 8,
        BaseUnavailable = 9
    }

    /// <summary>
    /// All three start values fit in 16 bits, and Zeros is the only one with every bit clear.
    /// </summary>
    public enum InitialCrcValue
    {
        Zeros = 0x0000,
        NonZero1 = 0xffff,
        NonZero2 = 0x1d0f
    }

    public enum LBandAccessStatus
    {
        Disabled = 0,
        Enabled = 1
    }

    public enum LBandDecoderStatus
    {
        NoSignal = 0,
        Searching = 1,
        Locked = 2
    }

    /// <summary>
    /// Each sentence except OFF owns a single bit, so several can be OR-ed into one int, the type
    /// SetupNMEAoutput takes for Messages. For example, GGA | RMC gives 0x0082, and OFF is the
    /// empty set.
    /// </summary>
    public enum NmeaMessageType
    {
        OFF = 0x0000,
        ALM = 0x0001,
        GGA = 0x0002,
        GLL = 0x0004,
        GNS = 0x0008,
        GRS = 0x0010,
        GSA = 0x0020,
        GSV = 0x0040,
        RMC = 0x0080,
        VTG = 0x0100,
        ZDA = 0x0200,
        GBS = 0x0400,
        GST = 0x0800,
        HDT = 0x1000,
        HRP = 0x2000,
        DTM = 0x4000,
        MIVATIX = 0x8000
    }

    // data link modulation
    public enum PdlModulation : byte
    {
        GMSK = 0,
        FSK_4Level = 1,
        Unknown = 2
    }

    // data link parity
    public enum PdlParity : byte
    {
        None = 0,
        Even = 1,
        Odd = 2
    }

    // data link protocol
    public enum PdlProtocol : byte
    {
        TransparentEOTtimeout = 0,
        TransparentEOTcharacter = 1,
        Packet = 2,
        Digipeater = 3,
        FastAsynchronous = 4,
        TrimMark = 5,
        TrimTalk = 6,
        /// <summary>
        /// PdlProtocol uses the same numbers as AdlProtocol for 0 to 6, so casting between the two
        /// keeps those members. Above 6 they differ: 7 is UnKnown here but Satel in AdlProtocol.
        /// </summary>
        UnKnown = 7
    }

    // data link squelch
    public enum PdlSquelch : byte
    {
        High = 0,
        Moderate = 1,
        Low = 2,
        Off = 3
    }

    /// <summary>
    /// Reset takes one of these eight kinds, numbered 0 to 7 in a byte.
    /// </summary>
    public enum ResetType : byte
    {
        Hard = 0,
        Soft = 1,
        StoredPosition = 2,
        RTK = 3,
        Attitude = 4,
        Ephemeris = 5,
        Invalidate = 6,
        Configuration = 7
    }

    // Satel Transmission Parameters
    public enum SatelChannelSpacing
    {
        kHz12_5 = 1250,
        kHz25 = 2500
    }

    public enum SatelProtocol
    {
        Satel_3AS = 0x0000,
        TrimTalk_GMSK_450s_P = 0x0003,
    }

    // Timer Modes
    public enum TimerMode
    {
        OneShot = 0,	// event fires once
        Periodic = 1	// event fires periodically
    }
}
