/*
 * Drives a SmartAG receiver against a simulated serial device to check both of its logs. The raw
 * trace must hold exactly the bytes received while IsLogging was on. The text diagnostic log must
 * record connecting, the port opening, disconnecting, the port closing and disposal. Logging is
 * switched on only after Connect and off before Disconnect, so the trace should contain one GGA
 * sentence.
 */
using System;
using System.IO;
using Xunit;

namespace Mivatix.Gps.Tests
{
    public class LoggingTests
    {
        [Fact]
        public void ReceiverRecordsRawDataAndWritesADiagnosticLog()
        {
            string folder = Device.LogFolder();
            using (Device device = new Device(Device.Gps))
            {
                SmartAG receiver = new SmartAG(folder, true);
                receiver.Port = Device.Program(Device.Gps);
                receiver.Connect();
                device.WaitFor("log gpgsv ontime 5\n");
                device.Clear();

                // A new trace file enables the messages again.
                receiver.IsLogging = true;
                device.WaitFor("log gpggalong ontime 0.2\n");

                string epoch = Nmea.Sentence("GPGGA,101530.00,5030.0000,N,00415.0000,E,1,12,0.7,80.00,M,47.00,M,,") + "\r\n";
                device.Write(epoch);
                Device.Wait(() => receiver.Main.geoPos.lat != 0, 5000, "the position", receiver.Update);
                // Logging is turned off before the total is read, so the count covers only the one
                // epoch written while it was on. NMEA text is ASCII, so the sentence's character
                // count equals its byte count.
                receiver.IsLogging = false;
                Assert.Equal(epoch.Length, receiver.TotalBytesLogged);
                receiver.Disconnect();
                receiver.Dispose();
            }

            string[] traces = Directory.GetFiles(folder, "sbftrace_*.sbf");
            Assert.Single(traces);
            // The trace must hold the raw bytes of that one sentence, with nothing added before or
            // after.
            Assert.Equal(Frame.Ascii(Nmea.Sentence("GPGGA,101530.00,5030.0000,N,00415.0000,E,1,12,0.7,80.00,M,47.00,M,,") + "\r\n"),
                File.ReadAllBytes(traces[0]));

            string[] logs = Directory.GetFiles(folder, "gpslog_*.txt");
            Assert.Single(logs);
            string log = File.ReadAllText(logs[0]);
            Assert.Contains("] Connecting...", log);
            Assert.Contains("] SUCCESS (open)", log);
            Assert.Contains("] Disconnecting...", log);
            Assert.Contains("] Serial port is closed", log);
            Assert.Contains("] GPS receiver disposed", log);
        }
    }
}
