/*
 * Tests the NTRIP client in two ways: lookups in the built-in caster and stream table, and a full
 * session against a local caster run by a bash stub script. The session test starts the stub on a
 * free port and collects its stderr lines as the record of what the client sent. It connects a
 * SmartAG receiver and the NTRIP client to simulated serial devices. It then checks that
 * corrections reach the output port and that the receiver's GGA reaches the caster once a position
 * exists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Mivatix.Common;
using Xunit;

namespace Mivatix.Gps.Tests
{
    public class NtripTests
    {
        [Fact]
        public void CasterTableFindsCastersAndStreams()
        {
            NtripCaster caster = new NtripCaster();
            NtripStream stream = new NtripStream();
            NtripSettings.NtripConnectionDetails conn = new NtripSettings.NtripConnectionDetails
                { Country = CountryCode.CC_BE, Name = NTRIP.CASTER_NAME_FLEPOS, Stream = "FLEPOSNRS31GLO" };
            // FindCaster returns whether the connection details matched, and fills caster and
            // stream through the ref arguments.
            Assert.True(NTRIP.FindCaster(conn, ref caster, ref stream));
            Assert.Equal(2103, caster.Port);
            Assert.Equal(NtripSolutionType.FKP, stream.Type);
            Assert.True(stream.GlonassSupport);

            // The same caster name in another country is a different entry.
            conn = new NtripSettings.NtripConnectionDetails { Country = CountryCode.CC_BE, Name = NTRIP.CASTER_NAME_MOVERTK, Stream = "NEA_G_CMR" };
            Assert.True(NTRIP.FindCaster(conn, ref caster, ref stream));
            Assert.Equal(2102, caster.Port);
            conn.Country = CountryCode.CC_NL;
            // The call returns false here, yet caster now holds an entry with port 2101, so a
            // false result does not leave the ref arguments unchanged.
            Assert.False(NTRIP.FindCaster(conn, ref caster, ref stream));
            Assert.Equal(2101, caster.Port);

            // CC_Other matches by name alone; an unknown caster finds nothing.
            conn = new NtripSettings.NtripConnectionDetails { Country = CountryCode.CC_Other, Name = NTRIP.CASTER_NAME_LEICA, Stream = "VRS" };
            Assert.True(NTRIP.FindCaster(conn, ref caster, ref stream));
            Assert.Equal(CountryCode.CC_DK, caster.Country);
            conn.Name = "Nobody";
            Assert.False(NTRIP.FindCaster(conn, ref caster, ref stream));

            Assert.Equal(new[] { NTRIP.CASTER_NAME_MOVERTK, NTRIP.CASTER_NAME_MOVERTK_2 }, NTRIP.GetCasters(CountryCode.CC_NL).Select(c => c.Name));
            Assert.Equal(new[] { "01-AG-RTCM3-iMAX-GG", "02-AG-RTCM3-virtRef-GG", "03-AG-CMR+-virtRef-GG" },
                NTRIP.GetStreams(CountryCode.CC_DE, NTRIP.CASTER_NAME_LEICA).Select(s => s.Name));
        }

        private static string Stubs()
        {
            DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "ntrip-caster.sh"))) dir = dir.Parent;
            return Path.Combine(dir.FullName, "stubs");
        }

        private static int FreePort()
        {
            // Port 0 lets the OS pick a free loopback port, which is read back from the bound
            // endpoint before the listener is released.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void NtripClientFeedsCorrectionsAndSendsTheReceiverPosition()
        {
            string folder = Device.LogFolder();
            byte[] corrections = { 0xD3, 0x00, 0x13, 0x3E, 0xD7, 0xD3, 0x02, 0x02, 0x98, 0x0E, 0xDE, 0xEF, 0x34, 0xB4, 0xBD, 0x62 };
            File.WriteAllBytes(Path.Combine(folder, "rtcm.bin"), corrections);
            int port = FreePort();
            List<string> casterLines = new List<string>();
            // The stub takes the port, the mount point, a user:password pair and the file of
            // correction bytes to serve.
            Process caster = Process.Start(new ProcessStartInfo("bash")
            {
                ArgumentList = { Path.Combine(Stubs(), "ntrip-caster.sh"), port.ToString(), "MNT", "user:secret", Path.Combine(folder, "rtcm.bin") },
                RedirectStandardError = true
            });
            // Output arrives on another thread, so the list is locked both here and in the lines
            // snapshot.
            caster.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (casterLines) casterLines.Add(e.Data); };
            caster.BeginErrorReadLine();
            Func<string[]> lines = () => { lock (casterLines) return casterLines.ToArray(); };

            try
            {
                // Polls with a throwaway TCP connection until the stub accepts, so the client does
                // not connect before the script is listening.
                Device.Wait(() => { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch (SocketException) { return false; } },
                    5000, "the caster to listen");

                using (Device gps = new Device(Device.Gps))
                using (Device output = new Device(Device.Output))
                {
                    SmartAG receiver = new SmartAG(folder, false);
                    receiver.Port = Device.Program(Device.Gps);
                    receiver.Connect();

                    NTRIP ntrip = new NTRIP(receiver, Device.Program(Device.Output), false);
                    ntrip.TxInterval = 1;
                    int changes = 0;
                    ntrip.ConnectionChanged += (s, e) => changes++;
                    NtripSettings.NtripConnectionDetails settings = new NtripSettings.NtripConnectionDetails
                    {
                        Country = CountryCode.CC_Other, Name = NTRIP.CASTER_NAME_USER_DEEFINED, Address = "localhost",
                        Port = port, Stream = "MNT", Username = "user", Password = ""
                    };
                    // An empty password is rejected. Since changes later reaches only 1 after the
                    // real connect, this failed call raised no ConnectionChanged.
                    Assert.Throws<ArgumentException>(() => ntrip.Connect(settings, "Test"));
                    settings.Password = "secret";
                    ntrip.Connect(settings, "Test");

                    Device.Wait(() => changes == 1 && ntrip.IsConnected, 10000, "the connection");
                    // The client copies the caster's reply, including its status line, and the
                    // served corrections to the output port.
                    output.WaitFor("ICY 200 OK\r\n\r\n" + Frame.Latin1(corrections), 5000);
                    Device.Wait(() => ntrip.RxBytes > 16 + corrections.Length, 5000, "a second block of corrections");
                    Assert.Equal("GET /MNT HTTP/1.1", lines()[0]);

                    // Without a position the receiver sends no GGA.
                    Assert.DoesNotContain(lines(), l => l.StartsWith("$GPGGA"));
                    gps.Write(Nmea.Sentence("GPGGA,101530.00,5030.0000,N,00415.0000,E,4,12,0.7,80.00,M,47.00,M,1.0,0007") + "\r\n");
                    Device.Wait(() => receiver.Main.geoPos.lat != 0, 5000, "the position", receiver.Update);
                    // Update is pumped until the receiver's GGA shows up at the caster, for at
                    // most 5 s with TxInterval set to 1.
                    Device.Wait(() => lines().Any(l => l.StartsWith("$GPGGA")), 5000, "the GGA at the caster", receiver.Update);

                    NmeaDecoder decoder = new NmeaDecoder();
                    Assert.True(decoder.Parse(lines().First(l => l.StartsWith("$GPGGA"))));
                    // The forwarded GGA must carry the receiver's own position to 7 places, its
                    // altitude, and quality 4 read as RTK.
                    Assert.Equal(receiver.Main.geoPos.lat, decoder.sGPGGA.Latitude, 7);
                    Assert.Equal(receiver.Main.geoPos.lon, decoder.sGPGGA.Longitude, 7);
                    Assert.Equal(80.0, decoder.sGPGGA.Altitude);
                    Assert.Equal(SolutionType.RTK, decoder.sGPGGA.Mode);

                    ntrip.Disconnect();
                    Assert.False(ntrip.IsConnected);
                    Assert.Equal(2, changes);
                    // Disconnect raises the second ConnectionChanged and resets RxBytes to 0.
                    Assert.Equal(0, ntrip.RxBytes);
                    ntrip.Dispose();
                    receiver.Dispose();
                }
            }
            finally
            {
                // Kill(true) ends the whole process tree, including anything the bash script
                // started, even when an assert has failed.
                caster.Kill(true);
            }
        }
    }
}
