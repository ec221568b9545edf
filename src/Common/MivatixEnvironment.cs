using System;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;

namespace Mivatix.Common
{
    /// <summary>
    /// Facts about the machine the library runs on.
    /// </summary>
    public static class MivatixEnvironment
    {
        public enum Platform
        {
            Win32NT,
            Unix,
            MacOSX
        }

        public enum DiagnosticFolder
        {
            NTRIP
        }

        /// <summary>
        /// Names of the serial ports of this machine.
        /// </summary>
        public static string[] GetSerialPortNames()
        {
            return SerialPort.GetPortNames();
        }

        /// <summary>
        /// Operating system the library runs on.
        /// </summary>
        public static Platform RunningPlatform
        {
            get
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return Platform.Win32NT;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return Platform.MacOSX;
                return Platform.Unix;
            }
        }

        /// <summary>
        /// Per-user folder for the diagnostics of one kind, created when missing.
        /// </summary>
        public static string GetFolderPath(DiagnosticFolder folder)
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Mivatix", "Diagnostics", folder.ToString());
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
