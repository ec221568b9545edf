/*
 * Feeds hand-built SBF blocks to the PolaRx and AsteRx decoders through an emulated serial device
 * and checks what they decode. Frame writes each field at a fixed byte offset. SbfWithoutCrc and
 * Sbf wrap a frame as a numbered block; the PolaRx tests use the first and the AsteRx tests the
 * second. Each test connects a receiver to the port from Device.Program, waits on the device for
 * its setup command, writes the blocks, then lets Device.Wait call Update until a target TOW shows
 * the blocks were decoded. Shared builders give both receivers the same base station, auxiliary
 * antenna, DOP and time blocks.
 */
using System;
using System.Collections.Generic;
using Mivatix.Common;
using Xunit;

namespace Mivatix.Gps.Tests
{
    public class SeptentrioTests
    {
        private const double DEG = Math.PI / 180;
        private const double Lat = 50.5 * DEG;
        private const double Lon = 4.25 * DEG;
        private const int Tow = 345600000;

        /// <summary>
        /// WGS84 ECEF of a point, for the base station blocks.
        /// </summary>
        internal static double[] Ecef(double lat, double lon, double alt)
        {
            // n is the radius term at latitude lat. The z component uses n·(1 − e2) instead of n,
            // as the standard geodetic to ECEF conversion does.
            double n = Constants.a / Math.Sqrt(1 - Constants.e2 * Math.Sin(lat) * Math.Sin(lat));
            return new[] { (n + alt) * Math.Cos(lat) * Math.Cos(lon), (n + alt) * Math.Cos(lat) * Math.Sin(lon),
                (n * (1 - Constants.e2) + alt) * Math.Sin(lat) };
        }

        private static Frame BaseStation(short id, byte source)
        {
            // 1000 / 6371000 rad of latitude puts the base about 1 km north of the fix, which is
            // why the tests accept a baseline from 990 to 1010 m.
            double[] xyz = Ecef(Lat + 1000.0 / 6371000, Lon, 100);
            // The id at offset 14 comes back as BaseID. The source byte at 17 is 4 in the PolaRx
            // test and 0 in the AsteRx test, and the two tests expect different DiffCorrType
            // values.
            return new Frame(44).Put(8, Tow).Put(12, (short)2400).Put(14, id).Put(17, source)
                .Put(20, xyz[0]).Put(28, xyz[1]).Put(36, xyz[2]);
        }

        private static Frame AuxAntPositions()
        {
            // one auxiliary antenna 1 m north of the main one, ambiguities fixed
            return new Frame(16 + 52).Put(8, Tow).Put(12, (short)2400).Put(14, (byte)1).Put(15, (byte)52)
                .Put(16, (byte)10).Put(18, (byte)0).Put(28, 1.0);
        }

        /// <summary>
        /// XDOP, the same layout in SBF v1 and v2: PDOP 1.8, HDOP 0.9, VDOP 1.5 scaled by 100.
        /// </summary>
        private static Frame Xdop()
        {
            // The shorts at 16, 20 and 22 come back divided by 100: 180 gives 1.8, 90 gives 0.9
            // and 150 gives 1.5.
            return new Frame(32).Put(8, Tow).Put(16, (short)180).Put(20, (short)90).Put(22, (short)150);
        }

        /// <summary>
        /// Checks a decoded fix of the receiver tests.
        /// </summary>
        internal static void AssertFix(PVT main, double lat, double lon, double alt, SolutionType mode, int nrSv)
        {
            // Position values are compared exactly, so decoding must reproduce the written doubles
            // and the computed altitude bit for bit.
            Assert.Equal(lat, main.geoPos.lat);
            Assert.Equal(lon, main.geoPos.lon);
            Assert.Equal(alt, main.geoPos.alt);
            Assert.Equal(mode, main.Mode);
            Assert.True(main.PositionFix);
            Assert.Equal(nrSv, main.NrSV);
        }

        private static Frame ReceiverTime()
        {
            // The six bytes from offset 14 are the year within the century, month, day, hour,
            // minute and second that the UTC assertions read back.
            return new Frame(24).Put(8, Tow).Put(12, (short)2400).Put(14, (byte)26).Put(15, (byte)12).Put(16, (byte)14)
                .Put(17, (byte)10).Put(18, (byte)15).Put(19, (byte)30);
        }

        [Fact]
        public void PolaRxDecodesSbfVersion1()
        {
            using (Device device = new Device(Device.Gps))
            {
                PolaRx receiver = new PolaRx(Device.LogFolder(), false);
                receiver.IsMultiAntenna = true;
                List<string> events = new List<string>();
                // Each mode change is recorded as antenna:mode byte and each fix change as
                // fix:value, in the order they are raised.
                receiver.GpsModeChanged += (mode, antenna) => events.Add(antenna + ":" + (byte)mode);
                receiver.PositionFixChanged += (fix, e) => events.Add("fix:" + fix);
                receiver.Port = Device.Program(Device.Gps);
                receiver.Connect();
                // Waiting for this command on the device means Connect has opened the port before
                // any block is written.
                device.WaitFor("SSO CURR " + (0x40089200 + 0x10000000) + "\n");

                // Three 12-byte channel sub-blocks start at offset 16. The decoder turns the
                // status bytes 0x32, 0x02 and 0x01, at +3 in each, into two GPS satellites
                // available and one used, as asserted below.
                byte[] tracking = new Frame(16 + 3 * 12).Put(8, Tow).Put(14, (byte)3).Put(15, (byte)12)
                    .Put(16 + 3, (byte)0x32).Put(28 + 3, (byte)0x02).Put(40 + 3, (byte)0x01).SbfWithoutCrc(5912);
                // All blocks go out in one write. In the first, 11 at offset 14 becomes NrSV, 4 at
                // 16 the mode and the float at 48 the east velocity, and 47.5 at 68 is subtracted
                // from altitude 100 to give 52.5.
                device.Write(Frame.Join(
                    new Frame(80).Put(8, Tow).Put(12, (short)2400).Put(14, (byte)11).Put(16, (byte)4)
                        .Put(20, Lat).Put(28, Lon).Put(36, 100.0).Put(48, 2f).Put(68, 47.5f).SbfWithoutCrc(5904),
                    Xdop().SbfWithoutCrc(5909),
                    ReceiverTime().SbfWithoutCrc(5914),
                    new Frame(24).Put(8, Tow).Put(14, (byte)37).SbfWithoutCrc(5913),
                    tracking,
                    BaseStation(321, 4).SbfWithoutCrc(5949),
                    new Frame(36).Put(8, Tow).Put(24, 100).Put(28, 98).Put(32, 1.5f).SbfWithoutCrc(5948),
                    AuxAntPositions().SbfWithoutCrc(5942)));
                // The base id is awaited as well as the TOW because its block comes late in the
                // batch. Update is passed in for the wait to call while it polls.
                Device.Wait(() => receiver.Main.TOW == Tow && receiver.Base.BaseID == 321, 5000, "the SBF blocks", receiver.Update);

                PVT main = receiver.Main;
                AssertFix(main, Lat, Lon, 52.5, SolutionType.FloatRTK, 11);
                Assert.Equal(2f, main.geoVel.Ve);
                // The main antenna's mode event comes first, then the fix event, then the Aux1
                // mode event.
                Assert.Equal(new[] { "Main:4", "fix:True", "Aux1:4" }, events);

                PVT aux = receiver.Aux1;
                // One metre north is about 1.57e-7 rad of latitude, and longitude stays the main
                // antenna's.
                Assert.Equal(1.0 / 6.37e6, aux.geoPos.lat - Lat, 8);
                Assert.Equal(Lon, aux.geoPos.lon);
                Assert.True(aux.PositionFix);

                Assert.Equal(new[] { 1.8f, 0.9f, 1.5f }, receiver.DOP);
                Assert.Equal(new DateTime(2026, 12, 14, 10, 15, 30), receiver.UTC);
                Assert.Equal(37, receiver.CPULoad);
                Assert.Equal(1, receiver.Sats_Main.gpsUsed);
                Assert.Equal(2, receiver.Sats_Main.gpsAvail);
                BaseInfo baseInfo = receiver.Base;
                Assert.Equal(DiffCorrType.RTCMv3, baseInfo.DiffCorrType);
                Assert.Equal(100, baseInfo.DiffCorrReceived);
                Assert.Equal(98, baseInfo.DiffCorrAccepted);
                Assert.Equal(1.5f, baseInfo.DiffCorrAge);
                Assert.InRange(baseInfo.BaseLine, 990f, 1010f);
                receiver.Dispose();
            }
        }

        [Fact]
        public void AsteRxDecodesSbfVersion2AndChecksTheCrc()
        {
            using (Device device = new Device(Device.Gps))
            {
                AsteRx receiver = new AsteRx(Device.LogFolder(), "USB1", false, PositionFixMode.RTK);
                receiver.IsMultiAntenna = true;
                receiver.Port = Device.Program(Device.Gps);
                receiver.Connect();
                // As in the PolaRx test, the blocks are sent only after this setup command appears
                // on the device.
                device.WaitFor("esoc,USB1,ChannelStatus+ReceiverStatus\n");

                // GPS 5 used, GLONASS 40 used, SBAS 125 tracked only: 12-byte satellite and 8-byte
                // antenna sub-blocks from offset 20
                Frame channels = new Frame(20 + 3 * 20).Put(8, Tow).Put(14, (byte)3).Put(15, (byte)12).Put(16, (byte)8);
                // Offset 16 holds 8, the antenna sub-block length, so each satellite takes 12 + 8
                // = 20 bytes from offset 20. At 20 + 20·i come the svid, then the azimuth at +4
                // (100, 200, 300), bytes at +9 and +14, and the PVT status at +16, where 2 marks
                // GPS and GLONASS as used and 0 leaves SBAS tracked only.
                byte[] svid = { 5, 40, 125 };
                short[] pvt = { 2, 2, 0 };
                for (int i = 0; i < 3; i++)
                    channels.Put(20 + 20 * i, svid[i]).Put(24 + 20 * i, (short)(100 * i + 100)).Put(29 + 20 * i, (byte)1).Put(34 + 20 * i, (short)3).Put(36 + 20 * i, pvt[i]);
                // The decoder drops the leading x, as ProductActivationCode shows.
                byte[] pac = Frame.Ascii("xABC123");

                // Every block here carries a CRC, which this decoder checks.
                device.Write(Frame.Join(
                    PvtGeodetic(Tow, Lat),
                    Xdop().Sbf(4001),
                    ReceiverTime().Sbf(5914),
                    new Frame(32).Put(8, Tow).Put(14, (byte)42).Sbf(4014),
                    channels.Sbf(4013),
                    BaseStation(321, 0).Sbf(5949),
                    new Frame(16).Put(8, Tow).Put(14, (byte)2).Sbf(5919),
                    new Frame(64).Put(8, Tow).Put(16, (byte)2).Put(17, (byte)1).Put(44, pac).Sbf(4202),
                    AuxAntPositions().Sbf(5942)));
                // The LBAS TOW is awaited too, since its block sits near the end of the batch.
                Device.Wait(() => receiver.Main.TOW == Tow && receiver.LBAS.TOW == Tow, 5000, "the SBF blocks", receiver.Update);

                // For this receiver mode byte 4 decodes as RTK, not the FloatRTK PolaRx gives.
                // NrSV 14 comes from offset 74, and altitude 52.5 is 100 − 47.5.
                AssertFix(receiver.Main, Lat, Lon, 52.5, SolutionType.RTK, 14);
                PVT aux = receiver.Aux1;
                Assert.Equal(1.0 / 6.37e6, aux.geoPos.lat - Lat, 8);
                Assert.Equal(SolutionType.RTK, aux.Mode);

                Assert.Equal(new[] { 1.8f, 0.9f, 1.5f }, receiver.DOP);
                Assert.Equal(new DateTime(2026, 12, 14, 10, 15, 30), receiver.UTC);
                Assert.Equal(42, receiver.CPULoad);
                SatUsage sats = receiver.Sats_Main;
                // Each system has one satellite available; GPS and GLONASS are used and SBAS is
                // not.
                Assert.Equal(new[] { 1, 1, 1, 1, 1, 0 }, new int[] { sats.gpsAvail, sats.gpsUsed, sats.gloAvail, sats.gloUsed, sats.sbasAvail, sats.sbasUsed });
                Assert.Equal(new[] { SatelliteSystem.GPS, SatelliteSystem.GLO, SatelliteSystem.SBAS }, sats.Info.ConvertAll(s => s.System));
                Assert.Equal(new[] { 100, 200, 300 }, sats.Info.ConvertAll(s => s.Azimuth));
                BaseInfo baseInfo = receiver.Base;
                Assert.Equal(321, baseInfo.BaseID);
                Assert.Equal(DiffCorrType.RTCM3, baseInfo.DiffCorrType);
                Assert.InRange(baseInfo.BaseLine, 990f, 1010f);
                LBandInfo lband = receiver.LBAS;
                Assert.Equal(LBandDecoderStatus.Locked, lband.Status);
                Assert.Equal(LBandAccessStatus.Enabled, lband.Access);
                Assert.Equal("ABC123", lband.ProductActivationCode);
                // Each category counts the blocks decoded so far, and a category that received no
                // block stays at 0.
                Assert.Equal("PVT:1, ATT:1, RCV:1, DIF:1, CHA:1, EOP:0, EOA:0", receiver.GetMessageCounterInfo());

                // A block whose CRC does not match is counted and not decoded.
                byte[] corrupt = PvtGeodetic(Tow + 100, Lat + DEG);
                // Flipping all bits of byte 20, inside the latitude at 16 to 23, makes the block's
                // CRC wrong.
                corrupt[20] ^= 0xFF;
                int before = receiver.BytesReceived;
                device.Write(corrupt);
                Device.Wait(() => receiver.CrcErrors == 1, 5000, "the CRC error", receiver.Update);
                // The rejected block changes neither the TOW nor the PVT count.
                Assert.Equal(Tow, receiver.Main.TOW);
                Assert.StartsWith("PVT:1,", receiver.GetMessageCounterInfo());

                // A block split across two reads is decoded once it is whole.
                byte[] next = PvtGeodetic(Tow + 200, Lat + DEG);
                before = receiver.BytesReceived;
                // The first 40 bytes are not a whole block, so TOW must not change yet.
                device.Write(next.AsSpan(0, 40).ToArray());
                Device.Wait(() => receiver.BytesReceived >= before + 40, 5000, "the first part", receiver.Update);
                Assert.Equal(Tow, receiver.Main.TOW);
                device.Write(next.AsSpan(40).ToArray());
                Device.Wait(() => receiver.Main.TOW == Tow + 200, 5000, "the whole block", receiver.Update);
                Assert.Equal(Lat + DEG, receiver.Main.geoPos.lat);
                // A block split over two reads must not count as a CRC error.
                Assert.Equal(1, receiver.CrcErrors);
                receiver.Dispose();
            }
        }

        private static byte[] PvtGeodetic(int tow, double lat)
        {
            // Mode 4 sits at 14, latitude at 16, longitude at 24, altitude 100 at 32, 47.5 at 40
            // (subtracted to give 52.5) and 14 satellites at 74, in a 96-byte frame with CRC.
            return new Frame(96).Put(8, tow).Put(12, (short)2400).Put(14, (byte)4).Put(16, lat).Put(24, Lon)
                .Put(32, 100.0).Put(40, 47.5f).Put(48, 2f).Put(74, (byte)14).Sbf(4007);
        }

        [Fact]
        public void SeptentrioFixAndErrorRules()
        {
            using (Device device = new Device(Device.Gps))
            {
                PolaRx polaRx = new PolaRx(null, false);
                polaRx.Port = Device.Program(Device.Gps);
                polaRx.Connect();
                polaRx.ChangeOperationMode(PositionFixMode.FIXMODE_SBAS);

                // In SBAS mode a differential solution (mode 2) from a base (upper nibble of System)
                // is a fix, one from SBAS alone is not; a block with pError keeps the last position.
                Func<int, byte, byte, double, byte[]> pvt = (tow, system, error, lat) => new Frame(80).Put(8, tow)
                    .Put(12, (short)2400).Put(15, error).Put(16, (byte)2).Put(17, system).Put(20, lat).Put(28, Lon).SbfWithoutCrc(5904);
                // The lambda puts pError at 15, mode 2 at 16 and System at 17. 0x10 sets System's
                // upper nibble and 0x00 leaves it clear.
                device.Write(pvt(Tow, 0x10, 0, Lat));
                Device.Wait(() => polaRx.Main.TOW == Tow, 5000, "the first block", polaRx.Update);
                Assert.Equal(SolutionType.DGNSS, polaRx.Main.Mode);
                Assert.True(polaRx.Main.PositionFix);
                device.Write(pvt(Tow + 100, 0x00, 0, Lat));
                Device.Wait(() => polaRx.Main.TOW == Tow + 100, 5000, "the second block", polaRx.Update);
                Assert.Equal(SolutionType.SbasNf, polaRx.Main.Mode);
                Assert.False(polaRx.Main.PositionFix);
                device.Write(pvt(Tow + 200, 0x10, 1, Lat + DEG));
                Device.Wait(() => polaRx.Main.TOW == Tow + 200, 5000, "the third block", polaRx.Update);
                // TOW still moves on to Tow + 200, but latitude stays at Lat instead of Lat + DEG.
                Assert.Equal(Lat, polaRx.Main.geoPos.lat);
                polaRx.Dispose();

                // AsteRx clears the position of a block with pError instead.
                AsteRx asteRx = new AsteRx(null, "USB1", false, PositionFixMode.RTK);
                asteRx.Port = Device.Program(Device.Gps);
                asteRx.Connect();
                device.Write(PvtGeodetic(Tow, Lat));
                Device.Wait(() => asteRx.Main.TOW == Tow, 5000, "the first block", asteRx.Update);
                // Apart from the TOW, this block differs from a normal one only by the 1 at offset
                // 15.
                byte[] failed = new Frame(96).Put(8, Tow + 100).Put(12, (short)2400).Put(14, (byte)4).Put(15, (byte)1)
                    .Put(16, Lat).Put(24, Lon).Sbf(4007);
                device.Write(failed);
                Device.Wait(() => asteRx.Main.TOW == Tow + 100, 5000, "the failed block", asteRx.Update);
                // The TOW still advances to Tow + 100 while the latitude is zeroed.
                Assert.Equal(0.0, asteRx.Main.geoPos.lat);
                asteRx.Dispose();
            }
        }
    }
}
