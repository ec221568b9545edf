/*
 * Tests the NMEA side of the GPS layer through a simulated serial device. It covers a transmitter
 * that sends enabled sentences at a set rate, and each receiver model's connect, decode and
 * disconnect cycle with its own setup and teardown commands. It also covers the rules that decide
 * when a solution counts as a fix, and the error for a missing port. The receiver tests follow one
 * order: set Port, Connect, wait for setup commands, write sentences, then pump Update until the
 * decoded value appears.
 */
using System;
using System.Threading;
using Mivatix.Common;
using Xunit;

namespace Mivatix.Gps.Tests
{
    public class NmeaReceiverTests
    {
        /// <summary>
        /// GGA writes latitude as ddmm.mmmm, so 5052.3456 is 50 degrees plus 52.3456 minutes, which
        /// is 50.872427 degrees. The decoder reports radians, so the asserts compare against
        /// Nmea.Rad.
        /// </summary>
        private const double Lat = 50 + 52.3456 / 60;
        private const double Lon = 4 + 42.1234 / 60;

        /// <summary>
        /// Builds one full epoch of five checksummed sentences, each ending in CRLF. Only the GGA
        /// quality field varies, so callers choose which solution the receiver sees. ZDA comes
        /// last, and one test waits on its year 2026 to know the epoch was decoded.
        /// </summary>
        private static string Epoch(int quality)
        {
            return Nmea.Sentence(string.Format("GPGGA,101530.00,5052.3456,N,00442.1234,E,{0},09,0.8,35.20,M,46.10,M,1.0,0024", quality)) + "\r\n" +
                Nmea.Sentence("GPVTG,045.0,T,043.2,M,005.4,N,010.0,K,D") + "\r\n" +
                Nmea.Sentence("GPGSA,A,3,02,05,07,40,,,,,,,,,1.6,0.8,1.4") + "\r\n" +
                Nmea.Sentence("GPGSV,1,1,04,02,45,120,44,05,30,060,41,07,65,200,47,40,20,310,38") + "\r\n" +
                Nmea.Sentence("GPZDA,101530.00,14,12,2026,00,00") + "\r\n";
        }

        [Fact]
        public void TransmitterSendsGgaAtTheIntervalUntilTheLastMessageIsDisabled()
        {
            using (Device device = new Device(Device.Gps))
            {
                NmeaTransmitter transmitter = new NmeaTransmitter(Device.Program(Device.Gps));
                transmitter.GGA = new GPGGA { Latitude = Lat, Longitude = Lon, Altitude = 35.2, Mode = SolutionType.RTK, NrSV = 9 };
                transmitter.Interval = 5;
                transmitter.EnableMessage(NmeaMessageType.GGA);
                transmitter.EnableMessage(NmeaMessageType.VTG);
                Assert.True(transmitter.IsTransmitting);

                // At 5 sentences per second, this 2 s sleep should give about ten GGA sentences.
                // The asserted range of 8 to 12 allows for timing at start and stop.
                System.Threading.Thread.Sleep(2000);
                transmitter.DisableMessage(NmeaMessageType.GGA);
                // Transmission continues while any message stays enabled; disabling the last one
                // stops it.
                Assert.True(transmitter.IsTransmitting);
                transmitter.DisableMessage(NmeaMessageType.VTG);
                Assert.False(transmitter.IsTransmitting);

                NmeaDecoder decoder = new NmeaDecoder();
                string[] lines = device.Text.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string line in lines) Assert.True(decoder.Parse(line), line);
                // 5 Hz for 2 s
                Assert.InRange(decoder.cntGPGGA, 8, 12);
                Assert.InRange(decoder.cntGPVTG, decoder.cntGPGGA - 1, decoder.cntGPGGA + 1);
                Assert.Equal(Nmea.Rad(Lat), decoder.sGPGGA.Latitude, 6);
                Assert.Equal(SolutionType.RTK, decoder.sGPGGA.Mode);
            }
        }

        [Fact]
        public void EveryNmeaReceiverConnectsDecodesAndDisconnects()
        {
            string folder = Device.LogFolder();
            // Each tuple holds four items. The first is the receiver. The second is the GGA
            // quality written in its epoch, chosen so that PositionFix holds for that model. The
            // third is the setup text expected after Connect, and the fourth is the text expected
            // after Disconnect; null means no model-specific text is checked.
            var receivers = new[] {
                Tuple.Create<NmeaReceiver, int, string, string>(new AgGPS262(folder), 4, "\x10\x7a\x80\x00\x00\x00\x00\x0d\x10\x03", "\x10\x7a\x80\x00\x00\x00\x00\x00\x10\x03"),
                Tuple.Create<NmeaReceiver, int, string, string>(new FmX(folder), 4, null, null),
                Tuple.Create<NmeaReceiver, int, string, string>(new HiPerM(folder), 4, "em,/dev/ser/a,/msg/nmea/{GSA,GSV}:5.0\n", "dm,/dev/ser/a,/msg/nmea/{GSA,GSV}\n\r"),
                Tuple.Create<NmeaReceiver, int, string, string>(new JohnDeere(folder), 4, null, null),
                Tuple.Create<NmeaReceiver, int, string, string>(new OEM628(folder, false), 4, "log gpggalong ontime 0.1\nlog gpzda ontime 0.1\n", "unlogall true\n\r"),
                Tuple.Create<NmeaReceiver, int, string, string>(new Smart6L(folder, false, false), 4, "log gpgsv ontime 5\nnmeatalker auto\n", "unlogall true\n\r"),
                Tuple.Create<NmeaReceiver, int, string, string>(new SmartAG(folder, false), 1, "log gpggalong ontime 0.2\nlog gpzda ontime 1\n", "unlogall\n\r"),
                Tuple.Create<NmeaReceiver, int, string, string>(new SmartMR10(folder, false), 5, "log gpggalong ontime 0.1\n", "unlogall\n\r") };

            using (Device device = new Device(Device.Gps))
            {
                foreach (var entry in receivers)
                {
                    NmeaReceiver receiver = entry.Item1;
                    string name = receiver.GetType().Name;
                    device.Clear();
                    receiver.Port = Device.Program(Device.Gps);
                    receiver.Connect();
                    Assert.True(receiver.IsConnected, name);
                    if (entry.Item3 != null) device.WaitFor(entry.Item3);
                    // Waits until every queued setup command has been sent before feeding data.
                    Device.Wait(() => receiver.CommandsInQueue == 0, 5000, name + " to send its commands");

                    device.Write(Epoch(entry.Item2));
                    // ZDA is the last sentence of the epoch, so a 2026 date means all five
                    // sentences have been decoded. Update runs on each poll so that received data
                    // gets parsed.
                    Device.Wait(() => receiver.UTC.Year == 2026, 5000, name + " to decode the epoch", receiver.Update);

                    PVT main = receiver.Main;
                    Assert.Equal(Nmea.Rad(Lat), main.geoPos.lat, 9);
                    Assert.Equal(Nmea.Rad(Lon), main.geoPos.lon, 9);
                    Assert.Equal(35.2, main.geoPos.alt);
                    Assert.Equal(9, main.NrSV);
                    Assert.True(main.PositionFix, name);
                    // The VTG speed of 010.0 km/h divided by 3.6 gives 2.7778 m/s. The true track
                    // of 045.0 degrees is π/4 radians.
                    Assert.Equal(10f / 3.6f, receiver.Speed, 4);
                    Assert.Equal(Math.PI / 4, receiver.Heading_Main, 4);
                    Assert.Equal(new DateTime(2026, 12, 14, 10, 15, 30), receiver.UTC);
                    Assert.Equal(new[] { 1.6f, 0.8f, 1.4f }, receiver.DOP);
                    // GSA lists PRNs 02, 05, 07 and 40; the first three count as GPS and 40 as
                    // SBAS.
                    Assert.Equal(new[] { 3, 1 }, new int[] { receiver.Sats_Main.gpsUsed, receiver.Sats_Main.sbasUsed });
                    // SmartAG reports no base; the others take it from GGA.
                    Assert.Equal(receiver is SmartAG ? 0 : 24, receiver.Base.BaseID);
                    Assert.Equal(receiver is SmartAG ? 0f : 1f, receiver.Base.DiffCorrAge);

                    device.Clear();
                    receiver.Disconnect();
                    Assert.False(receiver.IsConnected, name);
                    if (entry.Item4 != null) Assert.Contains(entry.Item4, device.WaitFor(entry.Item4));
                    receiver.Dispose();
                }
            }
        }

        [Fact]
        public void ReceiverModesAndFixRules()
        {
            using (Device device = new Device(Device.Gps))
            {
                SmartAG receiver = new SmartAG(Device.LogFolder(), false);
                receiver.Port = Device.Program(Device.Gps);
                receiver.Connect();
                // A handler that throws once does not stop later updates.
                bool thrown = false;
                receiver.GpsModeChanged += (mode, antenna) => { if (!thrown) { thrown = true; throw new InvalidOperationException(); } };

                // Quality 2 is DiffPos, a fix for this model; quality 4 is RTK, which it does not count.
                device.Write(Epoch(2));
                // The handler's exception escapes Update once and is caught here, so the wait goes
                // on. The next wait then checks that DiffPos still arrives.
                Device.Wait(() => thrown, 5000, "the handler", () => { try { receiver.Update(); } catch (InvalidOperationException) { } });
                Device.Wait(() => receiver.Main.Mode == SolutionType.DiffPos, 5000, "DGPS", receiver.Update);
                Assert.True(receiver.Main.PositionFix);
                device.Write(Epoch(4));
                Device.Wait(() => receiver.Main.Mode == SolutionType.RTK, 5000, "RTK", receiver.Update);
                Assert.False(receiver.Main.PositionFix);

                // A sentence whose line end comes in the next read is parsed once, when it is whole.
                int count = receiver.GGACount;
                // Six updates 50 ms apart give about 300 ms of reads. Within that time the half
                // sentence, or later the completed one, could be parsed more than once.
                Action pump = () => { for (int i = 0; i < 6; i++) { receiver.Update(); Thread.Sleep(50); } };
                device.Write(Epoch(4).Split('\n')[0]);
                pump();
                device.Write("\n");
                Device.Wait(() => receiver.GGACount > count, 5000, "the GGA", receiver.Update);
                pump();
                // Exactly one more GGA after both pumps shows that the partial line was held until
                // its end arrived, then parsed once.
                Assert.Equal(count + 1, receiver.GGACount);
                receiver.Dispose();

                // Without a storage path there is no raw log; closed, DisableMessages writes nothing;
                // in DifferentialGps mode a DGPS solution is a fix.
                AgGPS262 trimble = new AgGPS262(null);
                trimble.IsLogging = true;
                // With a null storage path, enabling logging is refused and the flag stays false.
                Assert.False(trimble.IsLogging);
                trimble.DisableMessages();
                trimble.Port = Device.Program(Device.Gps);
                trimble.Connect();
                trimble.ChangeOperationMode(PositionFixMode.DifferentialGps);
                device.Write(Epoch(2));
                // In DifferentialGps mode, quality 2 decodes as Dgps and counts as a fix.
                Device.Wait(() => trimble.Main.Mode == SolutionType.Dgps, 5000, "DGPS", trimble.Update);
                Assert.True(trimble.Main.PositionFix);
                trimble.Dispose();
            }

            JohnDeere deere = new JohnDeere(null);
            // Fix mode can be read and changed on a receiver that was never connected.
            Assert.Equal(PositionFixMode.Normal, deere.FixMode);
            deere.ChangeOperationMode(PositionFixMode.RTK_Fix_Hold);
            Assert.Equal(PositionFixMode.RTK_Fix_Hold, deere.FixMode);
        }

        [Fact]
        public void ConnectOnAPortThatIsNotListedThrows()
        {
            SmartAG receiver = new SmartAG(null, false);
            receiver.Port = "/dev/ttyUSB99";
            // Assert.Throws requires the exact type Exception, not a subclass, and the message
            // names the missing port.
            Exception e = Assert.Throws<Exception>(() => receiver.Connect());
            Assert.Equal("/dev/ttyUSB99 does not exist.", e.Message);
            Assert.False(receiver.IsConnected);
        }
    }
}
