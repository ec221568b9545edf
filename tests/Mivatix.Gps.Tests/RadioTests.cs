/*
 * Tests the radio modem drivers against a simulated serial device: Satel's text commands, and the
 * ADL and PDL configurators, which use framed binary requests and replies. For ADL and PDL the
 * order matters. First, enter command mode with "+++" and wait for CommandModeChanged. Then
 * request all settings, and feed one reply at a time, waiting for each SettingsReceived before the
 * next so every reply matches its count. Replies read together, split over two reads, or with a
 * broken checksum are each checked too.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Xunit;

namespace Mivatix.Gps.Tests
{
    public class RadioTests
    {
        private static byte[] Requests(params byte[] ids)
        {
            // Concatenates one Frame.Modem request frame per id, in the given order, as the driver
            // writes them back to back.
            return ids.SelectMany(id => Frame.Modem(id)).ToArray();
        }

        /// <summary>
        /// Writes one reply, as a modem answering one request at a time does, and waits for it.
        /// </summary>
        private static void Reply(Device device, byte[] frame, Func<bool> received)
        {
            device.Write(frame);
            // The frame bytes, in hex, name the reply in the timeout message.
            Device.Wait(received, 5000, "reply " + BitConverter.ToString(frame));
        }

        /// <summary>
        /// Writes a reply split after its first count bytes, so that it arrives in two reads, and
        /// waits for it.
        /// </summary>
        private static void ReplyInTwoReads(Device device, byte[] frame, int count, Func<bool> received)
        {
            device.Write(frame.Take(count).ToArray());
            // The 300 ms pause keeps the two parts from being read as one.
            Thread.Sleep(300);
            Reply(device, frame.Skip(count).ToArray(), received);
        }

        /// <summary>
        /// Sends "+++" through CommandMode and waits for CommandModeChanged(true) after the timer's
        /// wait of about 1.6 s.
        /// </summary>
        private static void EnterCommandMode(Device device, Action<bool> setCommandMode, Func<bool> changed)
        {
            Stopwatch watch = Stopwatch.StartNew();
            setCommandMode(true);
            device.WaitFor("+++");
            Device.Wait(changed, 5000, "command mode");
            // The elapsed time must fall between 1.3 s and 3 s, so the change may not be reported
            // before the timer runs out.
            Assert.InRange(watch.ElapsedMilliseconds, 1300, 3000);
            // Clears the "+++" so later WaitFor calls see only the requests.
            device.Clear();
        }

        [Fact]
        public void SatelTakesRepliesAndWritesSlCommands()
        {
            using (Device device = new Device(Device.Radio))
            {
                Satel satel = new Satel();
                satel.Connect(Device.Program(Device.Radio), 19200);
                satel.AutoPollFieldStrength = true;
                satel.AutoPollFrequency = true;
                // Turning on both auto polls makes the driver send the field strength and
                // frequency queries.
                device.WaitFor("SL@R?");
                device.WaitFor("SL&F?");

                device.Write("-085dBm");
                Device.Wait(() => satel.FieldStrength == "-085dBm", 5000, "the field strength");
                device.Write("438.125000MHz");
                Device.Wait(() => satel.Frequency == "438.125000MHz", 5000, "the frequency");
                // Each reply type increments its own counter once.
                Assert.Equal(1, satel.cntFStrId);
                Assert.Equal(1, satel.cntFreqId);

                satel.AutoPollFieldStrength = false;
                satel.AutoPollFrequency = false;
                // The pause lets polling stop before the capture is cleared, so the capture below
                // holds only the programming commands.
                System.Threading.Thread.Sleep(300);
                device.Clear();
                satel.Frequency = "438.1250";
                satel.Protocol = SatelProtocol.TrimTalk_GMSK_450s_P;
                satel.ChannelSpacing = SatelChannelSpacing.kHz25;
                satel.Program();
                // Program writes frequency, protocol and channel spacing in that order, then ends
                // with SL**>.
                Assert.Equal("SL&F=438.1250SL@S=3SL&W=2500SL**>", device.WaitFor("SL**>"));
                // The getter still returns the last reply received, not the value just set.
                Assert.Equal("438.125000MHz", satel.Frequency);

                satel.IsSatelM3TR1 = true;
                device.Clear();
                satel.Frequency = "438.2000";
                // With IsSatelM3TR1 on, setting Frequency sends SL&C= followed by SL&F= with the
                // same value.
                Assert.Equal("SL&C=438.2000SL&F=438.2000", device.WaitFor("SL&F=438.2000"));
                satel.Disconnect();
                Assert.False(satel.IsOpen);

                // A read shorter than an identifier, and a reply cut off at the buffer start, are
                // skipped; the next whole reply is taken.
                satel.Parse(new[] { (byte)'7' });
                satel.Parse(Frame.Ascii("5dBm"));
                satel.Parse(Frame.Ascii("-090dBm"));
                Assert.Equal("-090dBm", satel.FieldStrength);
            }
        }

        [Fact]
        public void AdlConfigReadsAndWritesSettings()
        {
            using (Device device = new Device(Device.Radio))
            using (FormThread form = new FormThread())
            {
                ADLConfig adl = new ADLConfig(form);
                adl.AutoRequestRSSI = false;
                int settings = 0, checkSumErrors = 0, settingsThread = 0;
                bool commandMode = false;
                // The thread id is recorded to check that the event is raised on the form's
                // thread.
                adl.SettingsReceived += () => { settings++; settingsThread = Environment.CurrentManagedThreadId; };
                adl.CheckSumError += () => checkSumErrors++;
                adl.CommandModeChanged += on => commandMode = on;
                adl.Connect(Device.Program(Device.Radio), 19200);
                Assert.True(adl.IsOpen);
                // Program returns false before command mode is entered.
                Assert.False(adl.Program());

                EnterCommandMode(device, on => adl.CommandMode = on, () => commandMode);

                adl.RequestAllSettings();
                // Sends twelve requests in this fixed order. Each reply below uses its request id
                // with 0x80 set, so 0x02 is answered by 0x82 and 0x3C by 0xBC.
                byte[] requests = Requests(0x02, 0x04, 0x0A, 0x17, 0x2A, 0x2C, 0x55, 0x0C, 0x06, 0x08, 0x36, 0x3C);
                Assert.Equal(Frame.Latin1(requests), device.WaitFor(Frame.Latin1(requests)));

                byte[][] replies = {
                    Frame.Modem(0x82, 0x08), Frame.Modem(0x84, 0x05), Frame.Modem(0x8A, 0x01), Frame.Modem(0x97, 0x02),
                    Frame.Modem(0xAA, 0x03), Frame.Modem(0xAC, 0x01), Frame.Modem(0xD5, 0x01), Frame.Modem(0x8C, 0x01),
                    Frame.Modem(0x86, 0x04), Frame.Modem(0x88, 0x06), Frame.Modem(0xB6, 0x01),
                    Frame.Modem(0xBC, 0x00, 0x1A, 0x8D, 0xE5, 0x60) };
                // Each reply is written only after the previous one was counted, so settings == i
                // + 1 tracks replies one to one.
                for (int i = 0; i < replies.Length; i++)
                    Reply(device, replies[i], () => settings == i + 1);
                Assert.Equal(form.ThreadId, settingsThread);
                // Replies read together are all taken.
                Reply(device, Frame.Join(replies[1], replies[2]), () => settings == replies.Length + 2);

                Assert.Equal(38400, adl.Baudrate);
                Assert.Equal(5, adl.Channel);
                Assert.True(adl.ForwardErrorCorrection);
                Assert.Equal(PdlParity.Odd, adl.Parity);
                Assert.Equal(PdlSquelch.Off, adl.Squelch);
                Assert.Equal(PdlModulation.FSK_4Level, adl.Modulation);
                Assert.True(adl.CSMA);
                Assert.True(adl.Scrambling);
                Assert.Equal(19200, adl.LinkSpeed);
                Assert.Equal(AdlProtocol.TrimTalk, adl.Protocol);
                Assert.Equal(AdlBandwidth.kHz12_5, adl.Bandwidth);
                // The last four bytes of the 0xBC reply, 1A 8D E5 60, make up Frequency with the
                // high byte first.
                Assert.Equal(0x1A8DE560, adl.Frequency);
                Assert.Equal(1, adl.MsgCounter.getPar);
                Assert.Equal(1, adl.MsgCounter.getFreq);

                // A reply split across two reads is taken, and counted, once it is complete.
                ReplyInTwoReads(device, Frame.Modem(0xBC, 0x00, 0x1A, 0x8D, 0xF4, 0xA0), 5, () => adl.Frequency == 0x1A8DF4A0);
                Assert.Equal(2, adl.MsgCounter.getFreq);

                device.Clear();
                adl.Channel = 7;
                // Setting Channel writes the set command 0x03 with the new value, then requests
                // settings 0x04 and 0x3C again.
                byte[] setChannel = Frame.Join(Frame.Modem(0x03, 0x07), Requests(0x04, 0x3C));
                Assert.Equal(Frame.Latin1(setChannel), device.WaitFor(Frame.Latin1(setChannel)));

                byte[] corrupt = Frame.Modem(0x84, 0x09);
                // Flipping bits in byte 3 makes the checksum fail, yet the driver still reports
                // the reply id 0x84.
                corrupt[3] ^= 0x55;
                Reply(device, corrupt, () => checkSumErrors == 1);
                Assert.Equal(1, adl.cntCheckSumError);
                Assert.Equal(0x84, adl.checkSumErrorID);
                // The corrupt reply is dropped, so Channel keeps 5 from the earlier 0x84 reply
                // rather than 9; the requested 7 was never confirmed.
                Assert.Equal(5, adl.Channel);

                device.Clear();
                adl.RequestRSSI();
                device.WaitFor(Frame.Latin1(Requests(0x46)));
                // RequestRSSI sends request 0x46, which is answered by 0xC6.
                Reply(device, Frame.Modem(0xC6, 0xFF, 0x8C), () => adl.SignalStrength == -116);

                // Connecting again leaves command mode with a warm reset first.
                adl.Connect(Device.Program(Device.Radio), 19200);
                Assert.False(commandMode);
                // CommandModeChanged(false) has already fired by the time this frame reaches the
                // device.
                device.WaitFor(Frame.Latin1(new byte[] { 0x01, 0x1D, 0x01, 0xE1 }));

                adl.Disconnect();
                Assert.False(adl.CommandMode);
                adl.Dispose();
            }
        }

        [Fact]
        public void PdlConfigReadsAndWritesSettings()
        {
            using (Device device = new Device(Device.Radio))
            using (FormThread form = new FormThread())
            {
                PDLConfig pdl = new PDLConfig(form);
                pdl.AutoRequestRSSI = false;
                int settings = 0, checkSumErrors = 0, settingsThread = 0;
                bool commandMode = false;
                pdl.SettingsReceived += () => { settings++; settingsThread = Environment.CurrentManagedThreadId; };
                pdl.CheckSumError += () => checkSumErrors++;
                pdl.CommandModeChanged += on => commandMode = on;
                pdl.Connect(Device.Program(Device.Radio), 19200);
                Assert.True(pdl.IsOpen);

                EnterCommandMode(device, on => pdl.CommandMode = on, () => commandMode);

                pdl.RequestAllSettings();
                // PDL requests ten settings: the ADL list without 0x36 and 0x3C.
                byte[] requests = Requests(0x02, 0x04, 0x0A, 0x17, 0x2A, 0x2C, 0x55, 0x0C, 0x06, 0x08);
                Assert.Equal(Frame.Latin1(requests), device.WaitFor(Frame.Latin1(requests)));

                byte[][] replies = {
                    Frame.Modem(0x82, 0x01), Frame.Modem(0x84, 0x0C), Frame.Modem(0x8A, 0x01), Frame.Modem(0x97, 0x01),
                    Frame.Modem(0xAA, 0x02), Frame.Modem(0xAC, 0x00), Frame.Modem(0xD5, 0x01), Frame.Modem(0x8C, 0x00),
                    Frame.Modem(0x86, 0x02), Frame.Modem(0x88, 0x05) };
                for (int i = 0; i < replies.Length; i++)
                    Reply(device, replies[i], () => settings == i + 1);
                Assert.Equal(form.ThreadId, settingsThread);
                // Replies read together are all taken.
                Reply(device, Frame.Join(replies[1], replies[2]), () => settings == replies.Length + 2);

                Assert.Equal(9600, pdl.Baudrate);
                Assert.Equal(12, pdl.Channel);
                Assert.True(pdl.ForwardErrorCorrection);
                Assert.Equal(PdlParity.Even, pdl.Parity);
                Assert.Equal(PdlSquelch.Low, pdl.Squelch);
                Assert.Equal(PdlModulation.GMSK, pdl.Modulation);
                Assert.True(pdl.CSMA);
                Assert.False(pdl.Scrambling);
                Assert.Equal(4800, pdl.LinkSpeed);
                Assert.Equal(PdlProtocol.TrimMark, pdl.Protocol);
                Assert.Equal(1, pdl.MsgCounter.getPar);

                device.Clear();
                pdl.Channel = 7;
                // Unlike ADL, only 0x04 is requested again after setting the channel.
                byte[] setChannel = Frame.Join(Frame.Modem(0x03, 0x07), Requests(0x04));
                Assert.Equal(Frame.Latin1(setChannel), device.WaitFor(Frame.Latin1(setChannel)));

                byte[] corrupt = Frame.Modem(0x84, 0x09);
                corrupt[3] ^= 0x55;
                Reply(device, corrupt, () => checkSumErrors == 1);
                Assert.Equal(1, pdl.cntCheckSumError);
                Assert.Equal(0x84, pdl.checkSumErrorID);
                // The corrupt reply leaves Channel at 12, the last good 0x84 value.
                Assert.Equal(12, pdl.Channel);

                device.Clear();
                pdl.RequestRSSI();
                device.WaitFor(Frame.Latin1(Requests(0x52)));
                // The reply is split after 4 bytes; the RSSI is taken once it is whole and counted
                // once in getRSSI.
                ReplyInTwoReads(device, Frame.Modem(0xD2, 123, 0), 4, () => pdl.SignalStrength == -118);
                Assert.Equal(1, pdl.MsgCounter.getRSSI);

                // Connecting again leaves command mode with a warm reset first.
                pdl.Connect(Device.Program(Device.Radio), 19200);
                Assert.False(commandMode);
                // On reconnect, PDL writes the same reset frame as ADL.
                device.WaitFor(Frame.Latin1(new byte[] { 0x01, 0x1D, 0x01, 0xE1 }));

                pdl.Disconnect();
                Assert.False(pdl.CommandMode);
                pdl.Dispose();
            }
        }
    }
}
