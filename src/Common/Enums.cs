namespace Mivatix.Common
{
    /// <summary>
    /// Antenna a solution belongs to.
    /// </summary>
    public enum AntennaType
    {
        Main,
        Aux1
    }

    /// <summary>
    /// Satellite navigation system of a tracked satellite.
    /// </summary>
    public enum SatelliteSystem
    {
        GPS,
        Gps = GPS,
        GLO,
        GAL,
        SBAS
    }

    /// <summary>
    /// Country of an NTRIP caster.
    /// </summary>
    public enum CountryCode
    {
        CC_Other,
        CC_BE,
        CC_DE,
        CC_DK,
        CC_GB,
        CC_LU,
        CC_NL
    }

    /// <summary>
    /// Network solution an NTRIP stream delivers.
    /// </summary>
    public enum NtripSolutionType
    {
        VRS,
        FKP
    }
}
