namespace Mivatix.Common
{
    /// <summary>
    /// Kind of position solution; each value is its NMEA GGA fix-quality code, and the receivers'
    /// own names for one quality share its value.
    /// </summary>
    public enum SolutionType : byte
    {
        Uninitialized = 0,
        NoSolution = 0,
        None = 0,
        NONE = 0,
        NoFix = 0,

        Commercial = 1,
        StandAlone = 1,
        Standalone = 1,
        SpsNf = 1,
        NAV = 1,

        MinorDGPS = 2,
        DGPS = 2,
        Dgps = 2,
        DiffPos = 2,
        DIFF = 2,
        DGNSS = 2,
        PSRDIFF = 2,

        RTK = 4,
        RTKFIXED = 4,
        RTKFixed = 4,
        RTKFix = 4,
        RtkFixAndProp = 4,
        Fixed = 4,
        FloatRTK = 4,

        RTKFloat = 5,
        FLOAT = 5,
        Float = 5,
        L1_Float = 5,
        Iono_Free_Float = 5,
        Kinematic = 5,

        WAAS = 9,
        SBAS = 9,
        SbasNf = 9,

        INS = 10,
        PPP = 10,
        PPP_RTK = 10
    }
}
