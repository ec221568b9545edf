namespace Mivatix.Common
{
    /// <summary>
    /// Settings of an NTRIP connection.
    /// </summary>
    public class NtripSettings
    {
        /// <summary>
        /// Caster, mountpoint and credentials of one NTRIP connection.
        /// </summary>
        public struct NtripConnectionDetails
        {
            public CountryCode Country;
            public string Name;      // caster name
            public string Address;   // host name or IP address
            public int Port;
            public string Stream;    // mountpoint
            public string Username;
            public string Password;
        }
    }
}
