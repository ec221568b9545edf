/*
 * Decodes a binary stream of tagged receiver packets and turns the decoded values into shared
 * solution, base, DOP, satellite and time views. LegacyE.Parse walks rxBuffer and recognises a
 * packet by a two-byte TPSid followed by a three-character hex body length. It hands each complete
 * packet to the matching struct's Parse and keeps any unfinished tail for the next call. The
 * getters then read whatever those structs last held, and Invalidate replaces them all with
 * defaults. Receiver settings are changed by adding text commands to commandStack, while Topcon
 * supplies the header size, ID list and field decoders.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Mivatix.Common;
using Mivatix.Crs;

namespace Mivatix.Gps
{
    public class LegacyE : Topcon
    {
        /// <summary>
        /// One decoded record per message kind. Parse overwrites a record each time its packet
        /// arrives and the getters combine the latest values, so fields from different packets can
        /// come from different moments.
        /// </summary>
        private TpsBaseInfo sBaseInfo = new TpsBaseInfo();
        private TpsBaseLine sBaseLine = new TpsBaseLine();
        private TpsDataLink sDataLink = new TpsDataLink();
        private TpsGeoPosition sGeoPosition = new TpsGeoPosition();
        private TpsGeoVelocity sGeoVelocity = new TpsGeoVelocity();
        private TpsGpsTime sGpsTime = new TpsGpsTime();
        private TpsDops sDops = new TpsDops();
        private TpsPosStat sPosStat = new TpsPosStat();
        private TpsRcvTime sRcvTime = new TpsRcvTime();

        /// <summary>
        /// Cache of the last base position and its converted form; Base compares against it so
        /// ECEFtoLLA runs only when the decoded position changes. Invalidate does not reset it.
        /// </summary>
        private positionXYZ storedBaseECEF = new positionXYZ();
        private positionLLA storedBaseLLA = new positionLLA();

        private int reportInterval = 0;

        public LegacyE(string logPath) : base(logPath)
        {
            FixMode = PositionFixMode.Normal;
        }

        /// <summary>
        /// Commands are only added to commandStack here: Hard, StoredPosition and RTK each queue
        /// one receiver command, Invalidate resets local decoded state, and the other types leave
        /// everything as it is.
        /// </summary>
        public override void Reset(ResetType Type)
        {
            switch (Type)
            {
                case ResetType.Hard:
                    commandStack.Add("set,/par/reset,yes");
                    break;
                case ResetType.Soft:
                    break;
                case ResetType.StoredPosition:
                    commandStack.Add("set,/par/pos/filt/reset,on");
                    break;
                case ResetType.RTK:
                    commandStack.Add("set,/par/pos/pd/reset,on");
                    break;
                case ResetType.Attitude:
                    break;
                case ResetType.Invalidate:
                    Invalidate();
                    break;
                default:
                    break;
            }
        }

        public override void SetupAsRover(DiffCorrType DiCoType, ChannelConfiguration ChannelConfig, string DiCoPort, int MaxAge, bool HighFixReliability, bool SBAS, bool GLONASS, bool GALILEO, bool PPP, bool VRS)
        {
            // Queues the rover setup in a fixed order. Message output is stopped and rover and
            // base modes are switched off first, then serial port c gets its input mode and rate,
            // and then tracking, positioning and raw-data options follow.
            commandStack.Add("dm");
            commandStack.Add("set,/par/rover/mode/,off");
            commandStack.Add("set,/par/base/mode/,off");
            commandStack.Add("dm,dev/ser/c");
            // CMR and RTCM2 each set port c's input mode; RTCM3 and any other type queue no mode
            // command, so the port keeps its current input mode.
            switch (DiCoType)
            {
                case DiffCorrType.CMR:
                    commandStack.Add("set,/par/dev/ser/c/imode,cmr");
                    break;
                case DiffCorrType.RTCM2:
                    commandStack.Add("set,/par/dev/ser/c/imode,rtcm");
                    break;
                case DiffCorrType.RTCM3:
                    break;
            }
            commandStack.Add("set,/par/dev/ser/c/rate,19200");
            commandStack.Add("set,/par/pos/mode/cur,pd");
            commandStack.Add("set,/par/lock/gps/sat,on");
            // GPS tracking and positioning are always enabled, while the matching GLONASS commands
            // are added only when GLONASS is true.
            if (GLONASS) commandStack.Add("set,/par/lock/glo/fcn,on");
            commandStack.Add("set,/par/pos/gps/sat,on");
            if (GLONASS) commandStack.Add("set,/par/pos/glo/fcn,on");
            commandStack.Add("set,/par/pos/sys,{on,on}");
            commandStack.Add("set,/par/pos/pd/inuse,-1");
            commandStack.Add("set,/par/pos/pd/nrs/mode,on");
            commandStack.Add("set,/par/pos/pd/nrs/lim,1000");
            // The elevation mask is set to 10 here; a later positive ElevationMask value queues
            // another command with its own value.
            commandStack.Add("set,/par/pos/elm,10");
            commandStack.Add("set,/par/pos/pd/mode,extrap");
            commandStack.Add("set,/par/raw/corr/ca/code,mpnew");
            commandStack.Add("set,/par/raw/corr/ca/carrier,mpnew");
            commandStack.Add("set,/par/raw/clp/loops,on");
            commandStack.Add("set,/par/raw/clp2/loop,on");
        }

        public override void SetupNtripConnection(string DiCoPort, DiffCorrType DiCoType, string GgaPort, int GgaInterval)
        {

        }

        public override void SetupDiffCorr(string DiCoPort, DiffCorrType DiffCorrType)
        {
        }

        public override void SetupMaxDiffAge(int MaxAge)
        {
        }

        public override void SetupNMEAoutput(int Baudrate, float Interval, int Messages)
        {
        }

        public override void SaveCurrentConfiguration()
        {
        }

        public override void ChangeOperationMode(PositionFixMode Mode)
        {
            switch (Mode)
            {
                case PositionFixMode.Normal:
                    break;
                case PositionFixMode.RTK_Fix_Hold:
                    break;
                case PositionFixMode.Test:
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Each command enables one packet type, with the number after the colon as its output
        /// setting: PG, GT and VG use 0.1, PS, DP, BL and DL use 2, and BI uses 5. Parse has a
        /// decoder for each of these IDs.
        /// </summary>
        public override void EnableMessages()
        {
            commandStack.Add("em,,/msg/jps/PG:0.1");
            commandStack.Add("em,,/msg/jps/GT:0.1");
            commandStack.Add("em,,/msg/jps/VG:0.1");
            commandStack.Add("em,,/msg/jps/PS:2");
            commandStack.Add("em,,/msg/jps/DP:2");
            commandStack.Add("em,,/msg/jps/BL:2");
            commandStack.Add("em,,/msg/jps/BI:5");
            commandStack.Add("em,,/msg/jps/DL:2");
        }

        public override void DisableMessages()
        {
            // A bare dm command, the same one SetupAsRover queues first.
            commandStack.Add("dm");
        }

        /// <summary>
        /// This receiver keeps no message counters.
        /// </summary>
        public override void ResetMsgCounters()
        {
        }

        /// <summary>
        /// Scans rxBuffer from the start for a byte pair that forms a defined TPSid and skips
        /// non-matching bytes one at a time. A matched packet is copied out with its header and
        /// dispatched, and index jumps past it. Scanning stops at an incomplete packet or when
        /// HEADERSIZE or fewer bytes remain. Everything from index on is kept as the new rxBuffer.
        /// </summary>
        protected override void Parse()
        {
            // Position of the next candidate packet; after the loop it marks the first byte not
            // yet consumed.
            int index = 0;
            TPSid tpsID;

            // Loop until we run out of data
            while (index < rxBuffer.Length - HEADERSIZE)
            {
                // Get ID
                tpsID = (TPSid)(((rxBuffer[index] & 0xFF) << 8) | rxBuffer[index + 1]);

                //Check if this is a valid ID
                if (Enum.IsDefined(tpsID.GetType(), tpsID))
                {
                    int start = index;

                    // Make sure that the header is complete.
                    if (rxBuffer.Length < start + HEADERSIZE) { break; } // Exit if we don't have the whole packet to finish processing

                    // Read the length of the packet: three hex characters; an ID without them is no packet
                    int length;
                    // A failed parse advances a single byte, so an ID match found by chance inside
                    // other data does not stop the scan.
                    if (!int.TryParse(Encoding.ASCII.GetString(rxBuffer, index + 2, 3), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out length)) { index++; continue; }
                    // The hex value counts only the body, so the header is added: a length field
                    // of 01C is 28, and with HEADERSIZE 5 the packet spans 33 bytes from start.
                    length += HEADERSIZE;

                    // Make sure we have the entire specified packet, else stop the loop.
                    if (rxBuffer.Length < start + length) break; // Exit

                    // Copy this packet out from the main list into a separate array.
                    byte[] msgBlock = new byte[length];
                    // msgBlock keeps the five header bytes, which is why every struct decoder
                    // reads its first field at offset 5.
                    Array.Copy(rxBuffer, index, msgBlock, 0, length);

                    // Send the byte array off to the appropriate decoder
                    switch (tpsID)
                    {
                        // Each decoder overwrites its record in place. A defined ID without a case
                        // here, such as RD, is still skipped as a whole packet by the length step
                        // below.
                        case TPSid.GT: sGpsTime.Parse(msgBlock); break;
                        case TPSid.RT: sRcvTime.Parse(msgBlock); break;
                        case TPSid.PG: sGeoPosition.Parse(msgBlock); break;
                        case TPSid.PS: sPosStat.Parse(msgBlock); break;
                        case TPSid.DL: sDataLink.Parse(msgBlock); break;
                        case TPSid.BI: sBaseInfo.Parse(msgBlock); break;
                        case TPSid.DP: sDops.Parse(msgBlock); break;
                        case TPSid.BL: sBaseLine.Parse(msgBlock); break;
                        case TPSid.VG: sGeoVelocity.Parse(msgBlock); break;
                        // EE packets are recognised so that they are skipped as whole packets, but
                        // they are not decoded.
                        case TPSid.EE: break;
                    }

                    // Adjust index to the next packet
                    index += length;
                }
                else index++;
            }

            // The unconsumed tail is kept so that the next Parse starts with the first bytes of a
            // packet cut off here; a 40-byte buffer that stops at index 33 leaves its last 7 bytes
            // as the new rxBuffer.
            int bytesRemaining = rxBuffer.Length - index;

            byte[] remainingBuffer = new byte[bytesRemaining];

            Array.Copy(rxBuffer, index, remainingBuffer, 0, bytesRemaining);

            rxBuffer = remainingBuffer;
        }

        /// <summary>
        /// Fresh structs set every decoded value to zero, so Main reports NoFix and Base reads an
        /// all-zero base position until new packets arrive.
        /// </summary>
        protected override void Invalidate()
        {
            sBaseInfo = new TpsBaseInfo();
            sBaseLine = new TpsBaseLine();
            sDataLink = new TpsDataLink();
            sGeoPosition = new TpsGeoPosition();
            sGeoVelocity = new TpsGeoVelocity();
            sGpsTime = new TpsGpsTime();
            sPosStat = new TpsPosStat();
            sRcvTime = new TpsRcvTime();
            sDops = new TpsDops();
        }

        public override PVT Main
        {
            get
            {
                // A new PVT is filled on each read from the latest records; the correction age,
                // position error and Cartesian position are set to zero because no decoder
                // supplies them.
                PVT main = new PVT();
                    
                main.geoPos.lat = sGeoPosition.lat;
                main.geoPos.lon = sGeoPosition.lon;
                main.geoPos.alt = sGeoPosition.alt;

                main.TOW = sGpsTime.tow;
                main.WNc = sGpsTime.wn;

                // Satellites used are the GPS and GLONASS counts from the last PS packet added
                // together, e.g. 9 and 6 give 15.
                main.NrSV = (byte)(sPosStat.gpsUsed + sPosStat.gloUsed);
                main.MeanCorrAge = 0;

                main.pError = 0;

                main.geoVel.Ve = sGeoVelocity.Ve;
                main.geoVel.Vn = sGeoVelocity.Vn;
                main.geoVel.Vu = sGeoVelocity.Vu;

                main.carPos.x = 0;
                main.carPos.y = 0;
                main.carPos.z = 0;

                // The position type byte maps 0 to 4 onto NoFix, Standalone, DGPS, Float and
                // Fixed; any other value falls back to NoFix.
                switch (sGeoPosition.type)
                {
                    case 0:
                        main.Mode = SolutionType.NoFix;
                        break;
                    case 1:
                        main.Mode = SolutionType.Standalone;
                        break;
                    case 2:
                        main.Mode = SolutionType.DGPS;
                        break;
                    case 3:
                        main.Mode = SolutionType.Float;
                        break;
                    case 4:
                        main.Mode = SolutionType.Fixed;
                        break;
                    default:
                        main.Mode = SolutionType.NoFix;
                        break;
                }

                // Only a fixed solution counts as a position fix; Float and DGPS do not.
                main.PositionFix = main.Mode == SolutionType.Fixed;

                return main;
            }
        }
        public override BaseInfo Base
        {
            get
            {
                // Built on each read from the latest BI, DL and GT records; it also reads Main to
                // measure the baseline.
                BaseInfo result = new BaseInfo();

                positionXYZ baseECEF = new positionXYZ();

                result.TOW = sGpsTime.tow;
                result.WNc = sGpsTime.wn;

                baseECEF.x = sBaseInfo.ECEFx;
                baseECEF.y = sBaseInfo.ECEFy;
                baseECEF.z = sBaseInfo.ECEFz;

                result.BaseID = (short)sDataLink.RefID;

                // Accepted counts only the good corrections, while received adds the corrupt ones,
                // e.g. 95 good and 5 corrupt give 95 accepted of 100 received.
                result.DiffCorrAccepted = sDataLink.nReceived;
                result.DiffCorrReceived = sDataLink.nReceived + sDataLink.nCorrupt;
                result.DiffCorrAge = sDataLink.TimeElapsed;

                // TpsDataLink.Parse sets Mode to 1 for decoder C and to 0 otherwise, so this maps
                // to CMR or RTCM2.
                switch ((int)sDataLink.Mode)
                {
                    case 0:
                        result.DiffCorrType = DiffCorrType.RTCM2;
                        break;
                    case 1:
                        result.DiffCorrType = DiffCorrType.CMR;
                        break;
                }

                // Conversion runs only when the decoded position differs from the cached one, and
                // the cache is then updated with both forms.
                if (!baseECEF.Equals(storedBaseECEF))
                {
                    result.BaseECEF = baseECEF;
                    result.BaseLLA = ECEFtoLLA(baseECEF);

                    storedBaseLLA = result.BaseLLA;
                    storedBaseECEF = baseECEF;

                }
                else
                {
                    // When the position has not changed, the stored ECEF and LLA are reused.
                    result.BaseECEF = storedBaseECEF;
                    result.BaseLLA = storedBaseLLA;
                }

                // The baseline is computed whenever a base position is known.
                if (!result.BaseECEF.Equals(new positionXYZ()))
                    result.BaseLine = (float)calcDistance(Main.geoPos, result.BaseLLA);

                return result;
            }
        }
        public override float[] DOP
        {
            get
            {
                // Slot 0 is always 0; slot 1 holds hdop and slot 2 vdop from the last DP packet.
                float[] dopValues = new float[3];

                dopValues[0] = 0;
                dopValues[1] = sDops.hdop;
                dopValues[2] = sDops.vdop;

                return dopValues;
            }
        }
        public override SatUsage Sats_Main
        {
            get
            {
                // Counts come straight from the last PS packet; they stay zero until one is
                // decoded or after Invalidate.
                SatUsage rSatUsage = new SatUsage();
                rSatUsage.gpsAvail = sPosStat.gpsAvail;
                rSatUsage.gpsUsed = sPosStat.gpsUsed;
                rSatUsage.gloAvail = sPosStat.gloAvail;
                rSatUsage.gloUsed = sPosStat.gloUsed;

                return rSatUsage;
            }
        }
        public override PVT Aux1
        {
            get
            {
                return new PVT();
            }
        }
        public override SatUsage Sats_Aux
        {
            get
            {
                return new SatUsage();
            }
        }
        public override byte CPULoad
        {
            get
            {
                return 0;
            }
        }
        public override int RxState
        {
            get
            {
                return 0;
            }
        }
        public override int RxError
        {
            get
            {
                return 0;
            }
        }
        public override int CrcErrors
        {
            get
            {
                return 0;
            }
        }
        public override DateTime UTC
        {
            get
            {
                DateTime result = new DateTime();

                // The local hour minus the UTC hour is added to the time of day. The result is
                // therefore local clock time, wrapped into the day, and the date part stays at the
                // default.
                int hoursOffset = DateTime.Now.Hour - DateTime.UtcNow.Hour;
                // tod is split with integer arithmetic: 45296789 gives 789 ms and 45296 s, then
                // 754 min and 56 s.
                int milliSeconds = sRcvTime.tod % 1000;
                long totalSeconds = Convert.ToInt64((sRcvTime.tod - milliSeconds) / 1000);
                int minutes = Convert.ToInt32((totalSeconds - (totalSeconds % 60)) / 60);
                totalSeconds = totalSeconds % 60;
                // Adding 24 before the modulo keeps the hour non-negative: 754 min gives 12 h, so
                // an offset of 2 yields (2 + 24 + 12) % 24 = 14 and an offset of -14 yields 22.
                int hours = Convert.ToInt32(hoursOffset + 24 + (minutes - (minutes % 60)) / 60) % 24;
                minutes = minutes % 60;

                result = result.AddHours(hours);
                result = result.AddMinutes(minutes);
                result = result.AddSeconds(totalSeconds);
                result = result.AddMilliseconds(milliSeconds);

                return result;
            }
        }
        public override int ElevationMask
        {
            set
            {
                // Zero and negative values are ignored; a value of 15 queues set,/par/pos/elm,15.
                if (value > 0)
                {
                    commandStack.Add(string.Format("set,/par/pos/elm,{0}", value));
                }
            }
        }
        public override float GeoidUndulation
        {
            get
            {
                return 0;
            }
        }
        public override LBandInfo LBAS
        {
            get
            {
                return new LBandInfo();
            }
        }
        public override float Speed
        {
            get
            {
                // Speed and both headings are read from the inherited SpeedAndHeading values, not
                // from decoded packets.
                return SpeedAndHeading_Main.Speed;
            }
        }
        public override float Heading_Main
        {
            get
            {
                return SpeedAndHeading_Main.Heading;
            }
        }
        public override float Heading_Aux1
        {
            get
            {
                return SpeedAndHeading_Aux1.Heading;
            }
        }
        public override int Interval
        {
            get
            {
                return reportInterval;
            }

            set
            {
                reportInterval = value;
            }
        }
    }

    public abstract class Topcon : GpsReceiver
    {
        protected Topcon(string logPath) : base(logPath, false) { }

        /// <summary>
        /// Header length shared by Parse and every decoder: two ID bytes followed by three hex
        /// length characters, so packet fields start at offset 5.
        /// </summary>
        protected const int HEADERSIZE = 5;

        /// <summary>
        /// Parse builds a value from the first byte shifted left eight bits ORed with the second,
        /// and accepts it only if it is one of these members; any other pair is treated as stray
        /// data.
        /// </summary>
        public enum TPSid : int
        {
            GT = 18260,
            RT = 32382,
            EE = 31868,
            RD = 21060,
            PG = 20551,
            VG = 22087,
            PS = 20563,
            DL = 17484,
            BI = 16969,
            DP = 17488,
            BL = 16972
        }
        /// <summary>
        /// Each struct holds the last decoded packet of its kind. Because they are value types,
        /// Parse must be called on the field itself, as LegacyE does, for the values to persist.
        /// </summary>
        protected struct TpsBaseInfo
        {
            public void Parse(Byte[] MsgBlock)
            {
                // A null or too-short block returns early and keeps the previous values; 30 bytes
                // cover three doubles from offset 5 and the type byte at 29. BitConverter reads in
                // the machine's byte order.
                if (MsgBlock == null || MsgBlock.Length < 30) return;

                ECEFx = BitConverter.ToDouble(MsgBlock, 5);
                ECEFy = BitConverter.ToDouble(MsgBlock, 13);
                ECEFz = BitConverter.ToDouble(MsgBlock, 21);
                type = MsgBlock[29];
            }
            public Double ECEFx;
            public Double ECEFy;
            public Double ECEFz;
            public Byte type;
        }
        protected struct TpsBaseLine
        {
            public void Parse(Byte[] MsgBlock)
            {
                // 34 bytes are needed to reach the type byte at 33; the four bytes from 29 to 32
                // are not read.
                if (MsgBlock == null || MsgBlock.Length < 34) return;

                Dx = BitConverter.ToDouble(MsgBlock, 5);
                Dy = BitConverter.ToDouble(MsgBlock, 13);
                Dz = BitConverter.ToDouble(MsgBlock, 21);
                BaseType = MsgBlock[33];
            }

            public Double Dx;
            public Double Dy;
            public Double Dz;
            public Double Dxyz;
            public Byte BaseType;
        }
        protected struct TpsDataLink
        {
            public void Parse(Byte[] MsgBlock)
            {
                // Unlike the binary decoders, this packet is treated as comma-separated text, and
                // the whole block including its header is split.
                string str = System.Text.Encoding.ASCII.GetString(MsgBlock);

                if (str != null)
                {
                    var fields = str.Split(',');

                    // Fewer than ten fields, an empty field 3 or no closing brace in field 9
                    // returns without changing any value.
                    if (fields.Length < 10 || fields[3].Length < 1 || fields[9].IndexOf("}") < 0) return;

                    // The first character of field 3 is dropped and the rest must be a single
                    // character. Convert.ToChar and Convert.ToInt32 throw on other text, leaving
                    // fields already set in this call updated.
                    Port = Convert.ToChar(fields[3].Remove(0, 1));
                    Decoder = Convert.ToChar(fields[4]);
                    Mode = (Byte)(Decoder.ToString() == "C" ? 1 : 0);
                    RefID = Convert.ToInt32(fields[5]);
                    TimeElapsed = Convert.ToInt32(fields[6]);
                    nReceived = Convert.ToInt32(fields[7]);
                    nCorrupt = Convert.ToInt32(fields[8]);
                    // The first closing brace is removed from field 9 before it is read as a
                    // Single.
                    LinkQuality = Convert.ToSingle(fields[9].Remove(fields[9].IndexOf("}"), 1));
                }
            }

            public Char Decoder;
            public Single LinkQuality;
            public Byte Mode;
            public Int32 nCorrupt;
            public Int32 nReceived;
            public Char Port;
            public Int32 RefID;
            public Int32 TimeElapsed;
        }
        protected struct TpsGeoPosition
        {
            public void Parse(Byte[] MsgBlock)
            {
                // The type byte at offset 33 is what Main maps to a SolutionType.
                if (MsgBlock == null || MsgBlock.Length < 34) return;

                lat = BitConverter.ToDouble(MsgBlock, 5);
                lon = BitConverter.ToDouble(MsgBlock, 13);
                alt = BitConverter.ToDouble(MsgBlock, 21);
                pSigma = BitConverter.ToSingle(MsgBlock, 29);
                type = MsgBlock[33];
            }

            public double alt;
            public double lat;
            public double lon;
            public Single pSigma;
            public Byte type;
        }
        protected struct TpsGeoVelocity
        {
            public void Parse(Byte[] MsgBlock)
            {
                // The packet carries Vn before Ve; Main assigns the values by name, so the order
                // matters only for these offsets.
                if (MsgBlock == null || MsgBlock.Length < 22) return;

                Vn = BitConverter.ToSingle(MsgBlock, 5);
                Ve = BitConverter.ToSingle(MsgBlock, 9);
                Vu = BitConverter.ToSingle(MsgBlock, 13);
                pSigma = BitConverter.ToSingle(MsgBlock, 17);
                type = MsgBlock[21];
            }

            public Single Vn;
            public Single Ve;
            public Single Vu;
            public Single pSigma;
            public Byte type;
            public Byte cs;
        }
        protected struct TpsGpsTime
        {
            public void Parse(Byte[] MsgBlock)
            {
                // tow is a four-byte value at offset 5 and wn a two-byte value at 9, hence the
                // 11-byte minimum; utc is derived right after.
                if (MsgBlock == null || MsgBlock.Length < 11) return;

                tow = BitConverter.ToInt32(MsgBlock, 5);
                wn = BitConverter.ToInt16(MsgBlock, 9);
                utc = getUTC();
            }
            private Single getUTC()
            {
                Int32 offsetHours = DateTime.Now.Hour - DateTime.UtcNow.Hour;
                offsetHours = 0;
                // tow is split as milliseconds: 45296789 gives hours 12, minutes 34, seconds 56
                // and 789 ms, returned as 12 * 10000 + 34 * 100 + 56 + 0.789, about 123456.789.
                Int32 milli = tow % 1000;
                Int64 secTotal = Convert.ToInt64((tow - milli) / 1000);
                Int32 minTotal = Convert.ToInt32((secTotal - (secTotal % 60)) / 60);
                secTotal = secTotal % 60;
                Int32 hours = Convert.ToInt32((offsetHours + (minTotal - (minTotal % 60)) / 60));
                minTotal = minTotal % 60;
                hours = hours % 24;
                return Convert.ToSingle(hours * 10000 + minTotal * 100 + secTotal + ((double)milli / 1000));
            }
            public Int32 tow;
            public Single utc;
            public Int16 wn;
        }
        protected struct TpsDops
        {
            public void Parse(Byte[] MsgBlock)
            {
                // hdop, vdop and tdop are read from offsets 5, 9 and 13, and the type byte from
                // 17.
                if (MsgBlock == null || MsgBlock.Length < 18) return;

                hdop = BitConverter.ToSingle(MsgBlock, 5);
                vdop = BitConverter.ToSingle(MsgBlock, 9);
                tdop = BitConverter.ToSingle(MsgBlock, 13);
                type = MsgBlock[17];
            }

            public Single hdop;
            public Single vdop;
            public Single tdop;
            public Byte type;
            public Byte cs;
        }
        protected struct TpsPosStat
        {
            public void Parse(Byte[] MsgBlock)
            {
                // Each count is one byte from offsets 5 to 12, in the order type, GPS and GLONASS
                // locked, available and used, then fix progress.
                if (MsgBlock == null || MsgBlock.Length < 13) return;

                type = MsgBlock[5];
                gpsLocked = MsgBlock[6];
                gloLocked = MsgBlock[7];
                gpsAvail = MsgBlock[8];
                gloAvail = MsgBlock[9];
                gpsUsed = MsgBlock[10];
                gloUsed = MsgBlock[11];
                fixProg = MsgBlock[12];
            }

            public Byte fixProg;
            public Byte gloAvail;
            public Byte gloLocked;
            public Byte gloUsed;
            public Byte gpsAvail;
            public Byte gpsLocked;
            public Byte gpsUsed;
            public Byte type;
        }
        protected struct TpsRcvTime
        {
            public void Parse(Byte[] MsgBlock)
            {
                // tod, the value LegacyE.UTC turns into a time of day, is a four-byte value at
                // offset 5.
                if (MsgBlock == null || MsgBlock.Length < 9) return;
                tod = BitConverter.ToInt32(MsgBlock, 5);
            }
            public Int32 tod;
        }
    }
}
