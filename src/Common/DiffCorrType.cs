namespace Mivatix.Common
{
    /// <summary>
    /// Format of a differential correction stream.
    /// </summary>
    public enum DiffCorrType
    {
        NONE,
        RTCM,
        RTCM2,
        RTCMv2,
        RTCM3,
        RTCMv3,
        RTCM32_GNSS,
        RTCM3810,
        CMR
    }
}
