/*
 * Checks against a virtual serial device that each receiver's setup methods send exactly the
 * expected command lines, in call order, and no faster than one command per 250 ms. Configure
 * connects a receiver, waits until its start-up commands have been received and the queue is
 * empty, and clears the device. It then runs the configuration and returns only the new lines. One
 * test runs several receivers in turn on one device. The last two receivers run under a
 * temporarily switched culture.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Mivatix.Common;
using Xunit;

namespace Mivatix.Gps.Tests
{
    public class ConfigurationTests
    {
        /// <summary>
        /// Connects the receiver, runs configure once its messages are enabled and returns the
        /// lines the device received; the queue must drain at one command per 250 ms.
        /// </summary>
        private static string[] Configure(Device device, GpsReceiver receiver, string lastEnableCommand, Action configure)
        {
            // Device.Program gives the program's side of the port, /dev/ttyUSB80, which pairs with
            // the /tmp/serial side the Device opened.
            receiver.Port = Device.Program(Device.Gps);
            receiver.Connect();
            // The caller passes the line that marks the end of the start-up commands. Waiting for
            // it, and then for an empty queue, keeps start-up commands out of the comparison.
            device.WaitFor(lastEnableCommand + "\n");
            Device.Wait(() => receiver.CommandsInQueue == 0, 5000, "the enable commands");
            // From here on, the device text holds only what configure causes.
            device.Clear();

            configure();
            // The count is taken as soon as configure returns, for the pacing check below.
            int queued = receiver.CommandsInQueue;
            Stopwatch watch = Stopwatch.StartNew();
            Device.Wait(() => receiver.CommandsInQueue == 0, 15000, "the configuration commands");
            // Commands leave at most one per 250 ms, so n queued commands need at least (n - 1) ×
            // 250 ms, less 50 ms slack. For example, 23 queued commands give a minimum of 5450 ms.
            Assert.True(watch.ElapsedMilliseconds >= (queued - 1) * 250 - 50, watch.ElapsedMilliseconds + " ms for " + queued);
            // The pause lets the bytes of the last command arrive before the device text is read.
            System.Threading.Thread.Sleep(100);
            string[] lines = device.Text.Split('\n');
            receiver.Dispose();
            // Splitting on '\n' leaves the text after the final newline as the last element, so
            // that element is dropped.
            return lines.Take(lines.Length - 1).ToArray();
        }

        [Fact]
        public void ConfigurationCommandsReachTheDeviceInOrder()
        {
            using (Device device = new Device(Device.Gps))
            {
                // Null log paths are passed. Each receiver is disposed inside Configure, so one
                // Device serves all of them in sequence.
                Smart6L smart6L = new Smart6L(null, false, false);
                // The expected lines follow call order: SetupAsRover's lines up to saveconfig,
                // then the NMEA output, then the mode change, the elevation mask and the RTK
                // reset.
                Assert.Equal(new[] {
                    "unlogall true", "sbascontrol enable auto 0", "psrdiffsource auto any", "rtksource auto any",
                    "serialconfig COM3 19200", "pdpfilter enable", "pdpmode relative auto", "pdpvelocityout psr",
                    "pppdynamics auto", "pppconvergedcriteria horizontal_stddev 0.20", "ppptimeout 300", "pppseed auto",
                    "ggaquality 3 ppp 10 ppp_converging 2 waas 9", "saveconfig",
                    "serialconfig COM2 38400 n 8 1 n off", "unlogall COM2", "log COM2 gpggalong ontime 0.5", "log COM2 gpvtg ontime 0.5",
                    "rtksource none", "psrdiffsource sbas", "ppptimeout 5", "ecutoff 12", "pdpfilter reset" },
                    Configure(device, smart6L, "nmeatalker auto", () =>
                    {
                        smart6L.SetupAsRover(DiffCorrType.RTCMv3, ChannelConfiguration.DualFreq, "COM3", 15, false, true, true, false, true, false);
                        // The GGA and VTG flags are combined by bitwise OR, and one log line per
                        // flag is expected.
                        smart6L.SetupNMEAoutput(38400, 0.5f, (int)(NmeaMessageType.GGA | NmeaMessageType.VTG));
                        smart6L.ChangeOperationMode(PositionFixMode.DGPS);
                        smart6L.ElevationMask = 12;
                        smart6L.Reset(ResetType.RTK);
                    }));

                PolaRx polaRx = new PolaRx(null, false);
                // The lines after RST 1 are expected from SetupNtripConnection, the last call.
                Assert.Equal(new[] {
                    "SNO curr off", "SSO curr off", "SCC HDF auto", "SPM 321", "SEM 10", "SMI 0.5", "SPI 1.0",
                    "SST GPS ON", "SSU GPS ON", "SFR RTK 0.1 4.4", "SCN COM2 all 15", "SCS COM2 19200 8 N 1 OFF", "SCF boot current",
                    "SOD COM4 1 5", "SNO COM4 2", "SCR COM4 off", "SCS COM4 38400",
                    "SST GPS+SBAS ON", "SPM 5", "SEM 12", "RST 1",
                    "SCS COM2 19200", "SCS COM3 19200", "SCN COM2 all 20", "SOD COM3 1 50", "SNO COM3 GGA" },
                    Configure(device, polaRx, "SSO CURR " + 0x40089200, () =>
                    {
                        polaRx.SetupAsRover(DiffCorrType.RTCMv3, ChannelConfiguration.HeadingDF, "COM2", 15, true, false, false, false, false, false);
                        polaRx.SetupNMEAoutput(38400, 0.5f, (int)NmeaMessageType.GGA);
                        polaRx.ChangeOperationMode(PositionFixMode.FIXMODE_SBAS);
                        polaRx.ElevationMask = 12;
                        polaRx.Reset(ResetType.Soft);
                        polaRx.SetupNtripConnection("COM2", DiffCorrType.RTCMv3, "COM3", 5);
                    }));
                // The multi-antenna flag is asserted after the setup with
                // ChannelConfiguration.HeadingDF.
                Assert.True(polaRx.IsMultiAntenna);

                AsteRx asteRx = new AsteRx(null, "USB1", false, PositionFixMode.RTK);
                Assert.Equal(new[] {
                    "sdio,USB1,,none", "sno,Stream1,,none,off", "sso,Stream1+Stream2+Stream3+Stream4,USB1,none,off",
                    "spm,Rover,StandAlone+SBAS+DGPS+RTKFixed", "sem,PVT,10", "sga,MultiAntenna", "sst,GPS+SBAS+GLONASS",
                    "ssu,GPS+SBAS+GLONASS", "snrc,auto", "sdca,1800,15", "sdcu,,3600", "sdio,COM2,RTCMv3", "scs,COM2,baud19200",
                    "eccf,Current,Boot",
                    "sdio,COM1,none,NMEA", "sno,Stream1,COM1,GGA+VTG,msec500", "scs,COM1,baud38400", "snp,2",
                    "sst,+SBAS", "spm,Rover,StandAlone+DGPS+SBAS", "sem,PVT,12", "ernf,PVT+AmbRTK",
                    "sdio,COM2,RTCMv3", "sdio,COM2,,NMEA", "sno,Stream2,COM2,GGA,sec1", "scs,COM2,baud19200" },
                    Configure(device, asteRx, "esoc,USB1,ChannelStatus+ReceiverStatus", () =>
                    {
                        asteRx.SetupAsRover(DiffCorrType.RTCM3, ChannelConfiguration.HeadingDF, "COM2", 15, false, true, true, false, false, false);
                        asteRx.SetupNMEAoutput(38400, 0.5f, (int)(NmeaMessageType.GGA | NmeaMessageType.VTG));
                        asteRx.ChangeOperationMode(PositionFixMode.SBAS);
                        asteRx.ElevationMask = 12;
                        asteRx.Reset(ResetType.RTK);
                        asteRx.SetupNtripConnection("COM2", DiffCorrType.RTCM3, "COM2", 1);
                    }));

                LegacyE legacyE = new LegacyE(null);
                // The two resets end the list in call order: the hard reset line, then the RTK
                // reset line.
                Assert.Equal(new[] {
                    "dm", "set,/par/rover/mode/,off", "set,/par/base/mode/,off", "dm,dev/ser/c", "set,/par/dev/ser/c/imode,cmr",
                    "set,/par/dev/ser/c/rate,19200", "set,/par/pos/mode/cur,pd", "set,/par/lock/gps/sat,on", "set,/par/lock/glo/fcn,on",
                    "set,/par/pos/gps/sat,on", "set,/par/pos/glo/fcn,on", "set,/par/pos/sys,{on,on}", "set,/par/pos/pd/inuse,-1",
                    "set,/par/pos/pd/nrs/mode,on", "set,/par/pos/pd/nrs/lim,1000", "set,/par/pos/elm,10", "set,/par/pos/pd/mode,extrap",
                    "set,/par/raw/corr/ca/code,mpnew", "set,/par/raw/corr/ca/carrier,mpnew", "set,/par/raw/clp/loops,on",
                    "set,/par/raw/clp2/loop,on", "set,/par/pos/elm,12", "set,/par/reset,yes", "set,/par/pos/pd/reset,on" },
                    Configure(device, legacyE, "em,,/msg/jps/DL:2", () =>
                    {
                        legacyE.SetupAsRover(DiffCorrType.CMR, ChannelConfiguration.DualFreq, "c", 15, false, false, true, false, false, false);
                        legacyE.SetupNMEAoutput(38400, 0.5f, (int)NmeaMessageType.GGA);
                        legacyE.ChangeOperationMode(PositionFixMode.RTK_Fix_Hold);
                        legacyE.ElevationMask = 12;
                        legacyE.Reset(ResetType.Hard);
                        legacyE.Reset(ResetType.RTK);
                    }));

                // The NMEA interval is written with a decimal point on a comma-decimal machine too.
                CultureInfo culture = CultureInfo.CurrentCulture;
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                try
                {
                    SmartAG smartAG = new SmartAG(null, false);
                    Assert.Equal(new[] { "com com2 38400 n 8 1 n off on", "log com2 gpgga ontime 0.5", "log com2 gpvtg ontime 0.5" },
                        Configure(device, smartAG, "log gpgsv ontime 5", () => smartAG.SetupNMEAoutput(38400, 0.5f, (int)(NmeaMessageType.GGA | NmeaMessageType.VTG))));
                    SmartMR10 smartMR10 = new SmartMR10(null, false);
                    Assert.Equal(new[] { "com com2 38400 n 8 1 n off on", "log com2 gpgga ontime 0.5" },
                        Configure(device, smartMR10, "log gpgsv ontime 5", () => smartMR10.SetupNMEAoutput(38400, 0.5f, (int)NmeaMessageType.GGA)));
                }
                finally
                {
                    // The culture is restored in finally, so a failed assertion cannot leave later
                    // tests in the German culture.
                    CultureInfo.CurrentCulture = culture;
                }
            }
        }
    }
}
