/*
 * Tests helpers of the GPS code: a speed and heading filter fed with ENU velocities, a CRC-16 over
 * byte ranges, a destination point along a bearing, the validity rule of a geodetic position, and
 * an SBF trace recorder with its file clean-up. The trace test works in a fresh temporary folder
 * that it deletes afterwards.
 */
using System;
using System.IO;
using System.Text;
using Mivatix.Common;
using Mivatix.Crs;
using Mivatix.Dbg;
using Xunit;

namespace Mivatix.Gps.Tests
{
    public class RulesTests
    {
        [Fact]
        public void SpeedAndHeadingFromEastVelocityIgnoringNoSolution()
        {
            SpeedAndHeadingFromVelocity filter = new SpeedAndHeadingFromVelocity(0.1f, 0.85f);
            velocityENU east = new velocityENU { Ve = 2f };
            // Eleven identical RTK samples of 2 m/s east must give speed 2 and heading π/2 within
            // four decimals, so heading is measured from north toward east.
            for (int i = 0; i < 11; i++) filter.Update(east, SolutionType.RTK);

            Assert.Equal(2f, filter.Speed, 4);
            Assert.Equal(Math.PI / 2, filter.Heading, 4);

            velocityENU north = new velocityENU { Vn = 5f };
            // Twenty samples marked NoSolution, here 5 m/s north, must change neither value.
            for (int i = 0; i < 20; i++) filter.Update(north, SolutionType.NoSolution);
            Assert.Equal(2f, filter.Speed, 4);
            Assert.Equal(Math.PI / 2, filter.Heading, 4);
        }

        [Fact]
        public void Crc16CcittCheckValue()
        {
            byte[] check = Encoding.ASCII.GetBytes("123456789");
            Crc16Ccitt crc = new Crc16Ccitt(InitialCrcValue.Zeros);
            // With a zero start the digits 1 to 9 give 0x31C3, and the byte form puts the low byte
            // first: C3, then 31.
            Assert.Equal(0x31C3, crc.ComputeChecksum(check, 0, check.Length));
            Assert.Equal(new byte[] { 0xC3, 0x31 }, crc.ComputeChecksumBytes(check));

            // From an offset, as AsteRx skips the sync and CRC fields: the end is an index.
            byte[] block = Encoding.ASCII.GetBytes("$@xx123456789");
            // Start 4 and end 13 cover the same nine digits after the four-byte prefix, so the sum
            // is unchanged.
            Assert.Equal(0x31C3, crc.ComputeChecksum(block, 4, block.Length));

            Assert.Equal(0x29B1, new Crc16Ccitt(InitialCrcValue.NonZero1).ComputeChecksum(check, 0, check.Length));
        }

        [Fact]
        public void DestinationIsThreeMetresAlongTheBearing()
        {
            Geodetic start = new Geodetic();
            start.FromRadians(50.0 * Math.PI / 180, 4.0 * Math.PI / 180, 120.0);

            // 450° must act like 90°, so the bearing wraps by full turns.
            foreach (float bearing in new[] { 90f, 450f })
            {
                double[] deg = CrsDefs.Destination(start, bearing, 3f).ToDegrees();
                Assert.Equal(50.0, deg[0], 7);
                // The longitude shift in metres on a 6371 km sphere at 50° (radius times cos 50°,
                // about 4095 km) must be 3 m to the millimetre.
                Assert.Equal(3.0, (deg[1] - 4.0) * Math.PI / 180 * 6371000 * Math.Cos(50.0 * Math.PI / 180), 3);
                Assert.Equal(120.0, deg[2]);
            }

            double[] south = CrsDefs.Destination(start, 180f, 3f).ToRadians();
            // Going south, latitude drops by 3 m, about 4.7e-7 rad, and longitude does not change.
            Assert.Equal(-3.0, (south[0] - 50.0 * Math.PI / 180) * 6371000, 3);
            Assert.Equal(4.0 * Math.PI / 180, south[1], 12);
        }

        [Fact]
        public void GeodeticIsValidOnlyForASetPositionInRange()
        {
            Geodetic geo = new Geodetic();
            // A new position is invalid, and so is one at latitude and longitude zero even with an
            // altitude. Latitude 2.0 rad is beyond π/2 and fails, while -0.5 and -3.0 rad pass.
            Assert.False(geo.IsValid);
            geo.FromRadians(0, 0, 100);
            Assert.False(geo.IsValid);
            geo.FromRadians(2.0, 0.1, 0);
            Assert.False(geo.IsValid);
            geo.FromRadians(-0.5, -3.0, 0);
            Assert.True(geo.IsValid);
            Assert.Equal(-0.5 * 180 / Math.PI, geo.ToDegrees()[0], 12);
        }

        [Fact]
        public void SbfTraceRecordsIntoOneFileAndCleansUpOldOnes()
        {
            string folder = Path.Combine(Path.GetTempPath(), "sbftrace-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                // Writes before Start and after Stop are dropped, and a second Start keeps the
                // same file. The file therefore holds 2, 3, 4 (offset 1, count 3) and 6, and
                // LogFileCreated fires once.
                SbfTrace trace = new SbfTrace(folder);
                string created = null;
                int events = 0;
                trace.LogFileCreated += (sender, name) => { created = name; events++; };

                trace.Write(new byte[] { 9, 9 }, 0, 2);
                trace.Start();
                trace.Write(new byte[] { 1, 2, 3, 4, 5 }, 1, 3);
                trace.Start();
                trace.Write(new byte[] { 6 }, 0, 1);
                trace.Stop();
                trace.Write(new byte[] { 7 }, 0, 1);

                Assert.Equal(1, events);
                Assert.Equal(folder, Path.GetDirectoryName(created));
                Assert.Equal(new byte[] { 2, 3, 4, 6 }, File.ReadAllBytes(created));

                // The old file's name is the trace file's with 20 replaced by 19. Clean-up must
                // delete only that 31-day-old file, keeping notes.txt of the same age and the
                // current file.
                string old = Path.Combine(folder, Path.GetFileName(created).Replace("20", "19"));
                File.WriteAllBytes(old, new byte[1]);
                File.SetLastWriteTime(old, DateTime.Now.AddDays(-31));
                string other = Path.Combine(folder, "notes.txt");
                File.WriteAllBytes(other, new byte[1]);
                File.SetLastWriteTime(other, DateTime.Now.AddDays(-31));

                trace.HistoryCleanUp();
                Assert.False(File.Exists(old));
                Assert.True(File.Exists(created));
                Assert.True(File.Exists(other));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
