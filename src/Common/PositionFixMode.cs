namespace Mivatix.Common
{
    /// <summary>
    /// Position fix mode a receiver is set to; it decides which solution counts as a fix.
    /// </summary>
    public enum PositionFixMode
    {
        StandAlone,
        Normal,
        DGPS,
        DifferentialGps,
        SBAS,
        FIXMODE_SBAS,
        RTK,
        FIXMODE_RTK,
        RTK_Fix_Hold,
        Float,
        PPP,
        PPP_RTK,
        L_Band,
        Combined,
        Test
    }
}
