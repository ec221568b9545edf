/*
 * Drives a LegacyE receiver against a simulated device. Once the receiver asks for its messages,
 * the test writes TPS frames for status, dilution, receiver time, the differential link and the
 * base position, then three position epochs, and checks the decoded results. The host time zone is
 * forced west of UTC so the time-of-day check crosses midnight.
 */
using System;
using Mivatix.Common;
using Xunit;

namespace Mivatix.Gps.Tests
{
    public class TopconTests
    {
        private const double Lat = 50.5 * Math.PI / 180;
        private const double Lon = 4.25 * Math.PI / 180;

        [Fact]
        public void LegacyEDecodesTpsMessages()
        {
            // A host west of UTC, in the early hours
            string zone = Environment.GetEnvironmentVariable("TZ");
            // Etc/GMT+5 means UTC−5 under the POSIX sign convention, and clearing the cache makes
            // TimeZoneInfo.Local pick it up.
            Environment.SetEnvironmentVariable("TZ", "Etc/GMT+5");
            TimeZoneInfo.ClearCachedData();
            using (Device device = new Device(Device.Gps))
            {
                LegacyE receiver = new LegacyE(Device.LogFolder());
                receiver.Port = Device.Program(Device.Gps);
                receiver.Connect();
                // Frames are written only after the receiver has sent this request, so the
                // injected data follows its subscription.
                device.WaitFor("em,,/msg/jps/DL:2\n");

                // a base 1 km north of the rover
                double[] baseEcef = SeptentrioTests.Ecef(Lat + 1000.0 / 6371000, Lon, 100);
                // The DL frame length 5 + 24 fits the 24-character link string placed at offset 5.
                device.Write(Frame.Join(
                    new Frame(13).Put(5, (byte)1).Put(8, (byte)12).Put(9, (byte)7).Put(10, (byte)10).Put(11, (byte)5).Tps("PS"),
                    new Frame(18).Put(5, 0.9f).Put(9, 1.4f).Tps("DP"),
                    new Frame(9).Put(5, 8430500).Tps("~~"),
                    new Frame(5 + 24).Put(5, Frame.Ascii(",1,2,{A,C,27,2,500,3,99}")).Tps("DL"),
                    new Frame(30).Put(5, baseEcef[0]).Put(13, baseEcef[1]).Put(21, baseEcef[2]).Tps("BI")));

                // Epochs 100 ms apart, moving north-east at 3 m/s each way; each one read on its own
                for (int epoch = 0; epoch < 3; epoch++)
                {
                    int tow = 345600000 + 100 * epoch;
                    device.Write(Frame.Join(
                        new Frame(11).Put(5, tow).Put(9, (short)2400).Tps("GT"),
                        new Frame(34).Put(5, Lat).Put(13, Lon).Put(21, 100.0).Put(33, (byte)4).Tps("PG"),
                        new Frame(22).Put(5, 3f).Put(9, 3f).Tps("VG")));
                    // Update is passed so the receiver is polled while waiting, and each epoch
                    // must be decoded within 5000 ms before the next is written.
                    Device.Wait(() => receiver.Main.TOW == tow, 5000, "epoch " + epoch, receiver.Update);
                }

                PVT main = receiver.Main;
                SeptentrioTests.AssertFix(main, Lat, Lon, 100.0, SolutionType.Fixed, 15);
                Assert.Equal(3f, main.geoVel.Ve);
                Assert.Equal(3f, main.geoVel.Vn);
                Assert.True(receiver.Speed > 0);
                // Equal east and north speeds give a heading of π/4, or 45 degrees.
                Assert.Equal(Math.PI / 4, receiver.Heading_Main, 5);

                // Only two dilution values are sent, so the first element stays 0.
                Assert.Equal(new[] { 0f, 0.9f, 1.4f }, receiver.DOP);
                SatUsage sats = receiver.Sats_Main;
                Assert.Equal(new[] { 12, 10, 7, 5 }, new int[] { sats.gpsAvail, sats.gpsUsed, sats.gloAvail, sats.gloUsed });
                // The receiver's 02:20:30.5 in local time of day, wrapped back into the day
                TimeSpan local = new TimeSpan(0, 2, 20, 30, 500) + TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow);
                // With the UTC−5 offset, 02:20:30.5 becomes −02:39:29.5, and adding a day then
                // taking the remainder gives 21:20:30.5.
                Assert.Equal(TimeSpan.FromTicks((local.Ticks + TimeSpan.TicksPerDay) % TimeSpan.TicksPerDay), receiver.UTC.TimeOfDay);
                BaseInfo baseInfo = receiver.Base;
                Assert.Equal(27, baseInfo.BaseID);
                Assert.Equal(DiffCorrType.CMR, baseInfo.DiffCorrType);
                Assert.Equal(500, baseInfo.DiffCorrAccepted);
                // The test expects the received count to be the 500 accepted plus the 3 in the
                // link string.
                Assert.Equal(503, baseInfo.DiffCorrReceived);
                Assert.Equal(2f, baseInfo.DiffCorrAge);
                Assert.Equal(Lat + 1000.0 / 6371000, baseInfo.BaseLLA.lat, 6);
                // The base was placed 1000 m north along a 6371000 m radius, so the baseline
                // should be near 1 km.
                Assert.InRange(baseInfo.BaseLine, 990f, 1010f);
                // A second read of the unchanged base keeps its ECEF and baseline.
                BaseInfo again = receiver.Base;
                Assert.Equal(baseEcef, new[] { again.BaseECEF.x, again.BaseECEF.y, again.BaseECEF.z });
                Assert.Equal(baseInfo.BaseLine, again.BaseLine);
                receiver.Dispose();
            }
            // Restoring a null original removes the variable, and clearing the cache again lets
            // later code see the host zone.
            Environment.SetEnvironmentVariable("TZ", zone);
            TimeZoneInfo.ClearCachedData();
        }
    }
}
