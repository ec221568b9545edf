/*
 * Tests two simulated receivers. NmeaSimulator decodes NMEA sentences from an emulated port into
 * Main, places Aux1 3 m from it, has a manual override flag that reads true once, and writes
 * steering and reference sentences back out. GpsSim reads a rule file of BASE, SPEED and COORD
 * lines and moves along the COORD route in real time at the SPEED value. It raises SimulatorReset
 * when the route ends and names the line of a malformed rule.
 */
using System;
using System.IO;
using Mivatix.Common;
using Xunit;

namespace Mivatix.Gps.Tests
{
    public class SimulatorTests
    {
        private const double DEG = Math.PI / 180;

        /// <summary>
        /// Great-circle distance in metres between two positions in radians.
        /// </summary>
        private static double Distance(positionLLA a, positionLLA b)
        {
            // Haversine on a sphere of radius 6371000 m; for example, 0.0002° of longitude at 50°
            // gives about 14.3 m.
            double h = Math.Pow(Math.Sin((b.lat - a.lat) / 2), 2) + Math.Cos(a.lat) * Math.Cos(b.lat) * Math.Pow(Math.Sin((b.lon - a.lon) / 2), 2);
            return 2 * 6371000 * Math.Asin(Math.Sqrt(h));
        }

        [Fact]
        public void NmeaSimulatorGivesMainAux1OverrideAndWritesSbg()
        {
            using (Device device = new Device(Device.Gps))
            {
                NmeaSimulator simulator = new NmeaSimulator(Device.LogFolder());
                simulator.Port = Device.Program(Device.Gps);
                simulator.Connect();

                // 5030.0000,N is 50° 30′, that is 50.5°. GGA fix quality 4 is RTK, and VTG gives a
                // true course of 090 at 10 km/h.
                device.Write(Nmea.Sentence("GPGGA,101530.00,5030.0000,N,00415.0000,E,4,12,0.7,80.00,M,47.00,M,1.0,0007") + "\r\n" +
                    Nmea.Sentence("GPVTG,090.0,T,088.0,M,005.4,N,010.0,K,D") + "\r\n" + Nmea.Sentence("GPSIM,1") + "\r\n");
                // Latitude leaving zero shows the GGA sentence has been decoded.
                Device.Wait(() => simulator.Main.geoPos.lat != 0, 5000, "the position", simulator.Update);

                PVT main = simulator.Main;
                Assert.Equal(Nmea.Rad(50.5), main.geoPos.lat, 9);
                Assert.True(main.PositionFix);
                PVT aux = simulator.Aux1;
                // Aux1 lies 3 m west of Main, at the same latitude, altitude and TOW.
                Assert.Equal(3.0, Distance(main.geoPos, aux.geoPos), 3);
                Assert.True(aux.geoPos.lon < main.geoPos.lon);
                Assert.Equal(main.geoPos.lat, aux.geoPos.lat, 9);
                Assert.Equal(main.geoPos.alt, aux.geoPos.alt);
                Assert.Equal(main.TOW, aux.TOW);

                // ManualOverride reads true and then false, so reading it clears it.
                Assert.True(simulator.ManualOverride);
                Assert.False(simulator.ManualOverride);

                // In DGPS mode an RTK solution is no longer a fix.
                simulator.ChangeOperationMode(PositionFixMode.DGPS);
                // The fix is judged again under the new mode straight away, with no new sentence.
                Assert.False(simulator.Main.PositionFix);

                simulator.SendSteeringMsg(-12.5f, true);
                simulator.SendReferenceCoordMsg(new[] { 50.5, 4.25, 100.0 });
                // Steering goes out as GPSBG type 1 with one decimal and A for the true flag.
                // Reference coordinates go out as type 3, with 8 decimals for latitude and
                // longitude and 3 for altitude.
                string expected = Nmea.Sentence("GPSBG,1,-12.5,A") + "\r\n" + Nmea.Sentence("GPSBG,3,50.50000000,4.25000000,100.000") + "\r\n";
                Assert.Equal(expected, device.WaitFor(expected));
                simulator.Dispose();
            }
        }

        [Fact]
        public void GpsSimDrivesItsRouteRestartsAtTheEndAndReportsItsBase()
        {
            string file = Path.Combine(Device.LogFolder(), "sim.txt");
            // COORD is longitude;latitude;altitude, as the start position shows. BASE has id 7 and
            // lies 0.009° north of the start, about 1001 m.
            File.WriteAllText(file, "BASE;7;4.0;50.009;90\nSPEED;20\nCOORD;4.0;50.0;100\nCOORD;4.0002;50.0;100\n");
            GpsSim sim = new GpsSim(file);
            int resets = 0;
            sim.SimulatorReset += (sender, e) => resets++;
            PVT start = sim.Main;
            Assert.Equal(4.0 * DEG, start.geoPos.lon, 9);
            Assert.Equal(50.0 * DEG, start.geoPos.lat, 9);
            // GPS week 1522 starts on 2009-03-08.
            Assert.Equal(new DateTime(2009, 3, 9, 13, 17, 20).AddMilliseconds(start.TOW - 134240000), start.UTC);

            // 20 km/h is 5.6 m in a second.
            Device.Wait(() => Distance(start.geoPos, sim.Main.geoPos) > 3.0, 1500, "the simulator to move");
            PVT moved = sim.Main;
            Assert.InRange(moved.geoPos.lon, 4.0 * DEG, 4.0002 * DEG);
            Assert.Equal(50.0 * DEG, moved.geoPos.lat, 9);
            Assert.True(moved.TOW > start.TOW);
            // 20 km/h / 3.6 = 5.56 m/s, inside 5.5 to 5.8. The speed is polled on its own before
            // the range check.
            Device.Wait(() => sim.Speed > 5.5f, 2000, "the speed");
            Assert.InRange(sim.Speed, 5.5f, 5.8f);
            // π/2 is east, the direction from the first COORD to the second.
            Assert.Equal(Math.PI / 2, sim.Heading_Main, 3);

            BaseInfo baseInfo = sim.Base;
            Assert.Equal(7, baseInfo.BaseID);
            Assert.Equal(50.009 * DEG, baseInfo.BaseLLA.lat, 9);
            // 0.009° of latitude is about 1001 m, hence the range of 995 to 1010.
            Assert.InRange(baseInfo.BaseLine, 995f, 1010f);

            // The 14 m leg ends after 2.6 s; the route then starts over at the first COORD toward the second.
            Device.Wait(() => resets > 0, 5000, "the end of the route");
            Device.Wait(() => Distance(start.geoPos, sim.Main.geoPos) > 3.0, 1500, "the simulator to move again");
            Assert.InRange(sim.Main.geoPos.lon, 4.0 * DEG, 4.0002 * DEG);
            // Only one reset happens over the whole run.
            Assert.Equal(1, resets);
        }

        [Fact]
        public void GpsSimRejectsAMalformedRuleWithItsLine()
        {
            string file = Path.Combine(Device.LogFolder(), "sim.txt");
            File.WriteAllText(file, "SPEED;5\nCOORD;4.0;50.0;100\nCOORD;4.001;50.0\nCOORD;4.002;50.0;100\n");
            // The third line of the file has only two COORD fields, so construction throws a plain
            // Exception that names this line.
            Exception e = Assert.Throws<Exception>(() => new GpsSim(file));
            Assert.Equal("Invalid COORD rule on line 3.", e.Message);

            // With one COORD rule there is no route: the simulator stays at it.
            File.WriteAllText(file, "SPEED;5\nCOORD;4.0;50.0;100\n");
            Assert.Equal(4.0 * DEG, new GpsSim(file).Main.geoPos.lon, 9);
        }
    }
}
