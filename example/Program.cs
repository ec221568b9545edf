/*
 * Runs one receiver from the command line. Main reads the receiver name, the port and an optional
 * run time. Create turns the name into a GpsReceiver. The loop calls Update every 50 ms, and Print
 * writes the latest solution about once a second. Connect must succeed before the loop starts, and
 * at the end Disconnect runs before Dispose.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Mivatix.Common;
using Mivatix.Gps;

namespace Mivatix.Gps.Example
{
    /// <summary>
    /// Does a host application's part: connects one receiver to a serial port, updates it every 50 ms
    /// and prints its solution once a second.
    /// </summary>
    public static class Program
    {
        private const string Usage = "usage: Example RECEIVER PORT [SECONDS]\n" +
            "RECEIVER: AgGPS262, FmX, HiPerM, JohnDeere, OEM628, Smart6L, SmartAG, SmartMR10, NmeaSimulator, PolaRx, AsteRx, LegacyE";

        public static int Main(string[] args)
        {
            // Every receiver constructor gets this temp subfolder as its log path.
            string logPath = Path.Combine(Path.GetTempPath(), "mivatix-example");
            GpsReceiver receiver = args.Length >= 2 ? Create(args[0], logPath) : null;
            int seconds = 10;
            // Usage is printed when there are fewer than two arguments, the receiver name is
            // unknown, or a third argument is not an integer. With exactly two arguments the run
            // lasts the default 10 s.
            if (receiver == null || (args.Length > 2 && !int.TryParse(args[2], out seconds)))
            {
                Console.Error.WriteLine(Usage);
                return 1;
            }

            receiver.Port = args[1];
            try
            {
                receiver.Connect();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }

            Stopwatch watch = Stopwatch.StartNew();
            long nextPrint = 1000;
            // Multiplying by 1000L does the sum in long, so a large seconds value cannot overflow
            // int.
            while (watch.ElapsedMilliseconds < seconds * 1000L)
            {
                receiver.Update();
                if (watch.ElapsedMilliseconds >= nextPrint)
                {
                    Print(receiver);
                    // The mark advances from the schedule, not from the current time, so a late
                    // print does not shift the later ones. After a stall, successive iterations
                    // print until the mark catches up.
                    nextPrint += 1000;
                }
                Thread.Sleep(50);
            }

            receiver.Disconnect();
            receiver.Dispose();
            return 0;
        }

        /// <summary>
        /// Names match case-sensitively. An unknown name yields null, which Main reports as a usage
        /// error.
        /// </summary>
        private static GpsReceiver Create(string name, string logPath)
        {
            switch (name)
            {
                case "AgGPS262": return new AgGPS262(logPath);
                case "FmX": return new FmX(logPath);
                case "HiPerM": return new HiPerM(logPath);
                case "JohnDeere": return new JohnDeere(logPath);
                case "OEM628": return new OEM628(logPath, false);
                case "Smart6L": return new Smart6L(logPath, false, false);
                case "SmartAG": return new SmartAG(logPath, false);
                case "SmartMR10": return new SmartMR10(logPath, false);
                case "NmeaSimulator": return new NmeaSimulator(logPath);
                case "PolaRx": return new PolaRx(logPath, false);
                case "AsteRx": return new AsteRx(logPath, "USB1", false, PositionFixMode.RTK);
                case "LegacyE": return new LegacyE(logPath);
                default: return null;
            }
        }

        private static void Print(GpsReceiver receiver)
        {
            // The geoPos latitude and longitude are multiplied by 180/π, so they are read as
            // radians. Mode is printed both by name and as its numeric byte value.
            PVT main = receiver.Main;
            SatUsage sats = receiver.Sats_Main;
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss.f} lat {1:F8} lon {2:F8} alt {3:F2} m mode {4} ({5}) fix {6} speed {7:F2} m/s sats {8}",
                receiver.UTC, main.geoPos.lat * 180 / Math.PI, main.geoPos.lon * 180 / Math.PI, main.geoPos.alt,
                main.Mode, (byte)main.Mode, main.PositionFix, receiver.Speed, sats.gpsUsed + sats.gloUsed + sats.sbasUsed);
        }
    }
}
