/*
 * Declares an abstract receiver base that decodes fixed-layout binary message blocks into nested
 * structs. Each struct's Parse takes a whole block, including its HEADERSIZE-byte header, and
 * reads fields at fixed offsets past that header with BitConverter. The caller must therefore pass
 * a block of the matching type that is long enough. AuxAntPositions and TrackingStatus read a
 * count N and a stride SBLength and then walk that many repeated sub-blocks. Two enums give
 * output-group bit flags and numeric block identifiers. Of the parsed structs, only DiffCorrIn
 * keeps a value from one Parse call to the next.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using Mivatix.Common;


namespace Mivatix.Gps
{
    public abstract class Septentrio : GpsReceiver
    {
        /// <summary>
        /// Every Parse treats this as the offset where the block body begins, so the first body
        /// field is read at MsgBlock[8].
        /// </summary>
        protected const int HEADERSIZE = 8;
        protected const int SYNC = 0x2440;

      
        protected struct AuxAntPositions
        {
            public struct AuxAntPosition
            {
                public byte NrSV;
                public byte Error;
                public byte AmbiguityType;
                public byte AuxAntID;
                public double dEast;
                public double dNorth;
                public double dUp;
                public double EastVel;
                public double NorthVel;
                public double UpVel;
            }

            public int TOW;
            public short WNc;
            public byte N;
            byte SBLength;
            public AuxAntPosition[] SubBlocks;

            public const double ESQ_WGS84 = 0.0066943799901413165;
            public const double M_WGS84 = 2.441716318473417E-14;
            public const double SMA_WGS84 = 6378137;
            public const double F_WGS84 = 0.0033528106647474805;

            /// <summary>
            /// Sub-block i starts at i * SBLength + HEADERSIZE + 8. For example, with SBLength 52,
            /// sub-block 2 starts at 2 * 52 + 16 = 120. Each sub-block must hold at least 52 bytes,
            /// since the last double is read at pos + 44.
            /// </summary>
            public void Parse(byte[] MsgBlock)
            {
                TOW = BitConverter.ToInt32(MsgBlock, HEADERSIZE);
                WNc = BitConverter.ToInt16(MsgBlock, HEADERSIZE + 4);
                N = MsgBlock[HEADERSIZE + 6];
                SBLength = MsgBlock[HEADERSIZE + 7];
                // A fresh array is allocated on each call, so sub-blocks from an earlier block
                // never remain.
                SubBlocks = new AuxAntPosition[N];
                for (int i = 0; i < N; i++)
                {
                    int pos = i * SBLength + HEADERSIZE + 8;
                    SubBlocks[i].NrSV = MsgBlock[pos]; // 0 
                    SubBlocks[i].Error = MsgBlock[pos + 1]; // 1
                    SubBlocks[i].AmbiguityType = MsgBlock[pos + 2];
                    SubBlocks[i].AuxAntID = MsgBlock[pos + 3];
                    // When Error is nonzero, the six doubles keep the zero defaults of the newly
                    // allocated array. Callers must check Error before trusting dEast through
                    // UpVel.
                    if (SubBlocks[i].Error == 0) // only read if no errors
                    {
                        SubBlocks[i].dEast = BitConverter.ToDouble(MsgBlock, pos + 4); // 4
                        SubBlocks[i].dNorth = BitConverter.ToDouble(MsgBlock, pos + 12); // 12
                        SubBlocks[i].dUp = BitConverter.ToDouble(MsgBlock, pos + 20); // 20
                        SubBlocks[i].EastVel = BitConverter.ToDouble(MsgBlock, pos + 28);
                        SubBlocks[i].NorthVel = BitConverter.ToDouble(MsgBlock, pos + 36);
                        SubBlocks[i].UpVel = BitConverter.ToDouble(MsgBlock, pos + 44);
                    }
                }
            }
        }

        protected struct BaseStation
        {
            public int TOW;
            public short WNc;
            public byte BaseType;
            public byte Source;
            public short BaseStationID;
            public double X_L1_phase_center;
            public double Y_L1_phase_center;
            public double Z_L1_phase_center;

            /// <summary>
            /// BaseStationID is read at offset 6, ahead of the two type bytes at 8 and 9. Bytes 10
            /// and 11 are skipped, and the three doubles start at offset 12. The block must hold at
            /// least HEADERSIZE + 36 bytes.
            /// </summary>
            public void Parse(byte[] MsgBlock)
            {
                TOW = BitConverter.ToInt32(MsgBlock, HEADERSIZE);
                WNc = BitConverter.ToInt16(MsgBlock, HEADERSIZE + 4);
                BaseStationID = BitConverter.ToInt16(MsgBlock, HEADERSIZE + 6);
                BaseType = MsgBlock[HEADERSIZE + 8];
                Source = MsgBlock[HEADERSIZE + 9];
                X_L1_phase_center = BitConverter.ToDouble(MsgBlock, HEADERSIZE + 12);
                Y_L1_phase_center = BitConverter.ToDouble(MsgBlock, HEADERSIZE + 20);
                Z_L1_phase_center = BitConverter.ToDouble(MsgBlock, HEADERSIZE + 28);
            }
        }

        protected struct DiffCorrIn
        {
            public int TOW;
            public short WNc;
            public byte Mode;
            public byte Source;
            public int NrMessagesReceived;

            /// <summary>
            /// Unlike the other fields, NrMessagesReceived builds on its previous value. Because
            /// this is a struct, the count grows only when Parse is called on the same stored
            /// variable, not on a copy.
            /// </summary>
            public void Parse(byte[] MsgBlock)
            {
                TOW = BitConverter.ToInt32(MsgBlock, HEADERSIZE);
                WNc = BitConverter.ToInt16(MsgBlock, HEADERSIZE + 4);
                Mode = MsgBlock[HEADERSIZE + 6];
                Source = MsgBlock[HEADERSIZE + 7];
                // The count wraps to zero: a value of 9998 becomes (9998 + 1) % 9999 = 0.
                NrMessagesReceived = (NrMessagesReceived + 1) % 9999;
            }
        }

        protected struct EndOfAttitude
        {
            int TOW;
            short WNc;

            public void Parse(byte[] MsgBlock)
            {
                TOW = BitConverter.ToInt32(MsgBlock, HEADERSIZE);
                WNc = BitConverter.ToInt16(MsgBlock, HEADERSIZE + 4);
            }
        }

        protected struct EndOfMeas
        {
            int TOW;
            short WNc;

            public void Parse(byte[] MsgBlock)
            {
                TOW = BitConverter.ToInt32(MsgBlock, HEADERSIZE);
                WNc = BitConverter.ToInt16(MsgBlock, HEADERSIZE + 4);
            }
        }

        protected struct EndOfPVT
        {
            public int TOW;
            public short WNc;
            public void Parse(byte[] MsgBlock)
            {
                TOW = BitConverter.ToInt32(MsgBlock, HEADERSIZE);
                WNc = BitConverter.ToInt16(MsgBlock, HEADERSIZE + 4);
            }
        }

        protected struct EndOfAtt // end of att doesnt have any important stuff
        {
            public int TOW;
            public short WNc;
            public void Parse(byte[] MsgBlock)
            {
                TOW = BitConverter.ToInt32(MsgBlock, HEADERSIZE);
                WNc = BitConverter.ToInt16(MsgBlock, HEADERSIZE + 4);
            }
        }

        protected struct ReceiverStatus
        {
            public int TOW;
            public short WNc;
            public byte CPULoad;
            public int Uptime;
            public int RxState;
            public int RxError;
            
            /// <summary>
            /// CPULoad takes one byte at offset 6, and offset 7 is skipped, so Uptime and RxState
            /// line up at 8 and 12.
            /// </summary>
            public void Parse(byte[] MsgBlock)
            {
                TOW = BitConverter.ToInt32(MsgBlock, HEADERSIZE);
                WNc = BitConverter.ToInt16(MsgBlock, HEADERSIZE + 4);
                CPULoad = MsgBlock[HEADERSIZE + 6];
                Uptime = BitConverter.ToInt32(MsgBlock, HEADERSIZE + 8);
                RxState = BitConverter.ToInt32(MsgBlock, HEADERSIZE + 12);
                RxError = 0;
            }
        }

        protected struct ReceiverTime
        {
            public int TOW;
            public short WNc;
            public sbyte UTCYear;
            public sbyte UTCMonth;
            public sbyte UTCDay;
            public sbyte UTCHour;
            public sbyte UTCMin;
            public sbyte UTCSec;
            public sbyte DeltaLS;
            public byte SyncLevel;

            /// <summary>
            /// Each date and time byte is cast to sbyte, so a raw value above 127 becomes negative;
            /// for example, 200 becomes -56. SyncLevel stays unsigned.
            /// </summary>
            public void Parse(byte[] MsgBlock)
            {
                TOW = BitConverter.ToInt32(MsgBlock, HEADERSIZE);
                WNc = BitConverter.ToInt16(MsgBlock, HEADERSIZE + 4);
                UTCYear = (sbyte)MsgBlock[HEADERSIZE + 6];
                UTCMonth = (sbyte)MsgBlock[HEADERSIZE + 7];
                UTCDay = (sbyte)MsgBlock[HEADERSIZE + 8];
                UTCHour = (sbyte)MsgBlock[HEADERSIZE + 9];
                UTCMin = (sbyte)MsgBlock[HEADERSIZE + 10];
                UTCSec = (sbyte)MsgBlock[HEADERSIZE + 11];
                DeltaLS = (sbyte)MsgBlock[HEADERSIZE + 12];
                SyncLevel = MsgBlock[HEADERSIZE + 13];
            }
        }

        protected struct TrackingStatus
        {
            struct ChannelData
            {
                /// <summary>
                /// Azimuth and Elevation are declared short, but Parse fills Elevation from a
                /// single byte.
                /// </summary>
                public byte RxChannel;
                public byte SVID;
                public byte AttitudeStatus;
                public byte Status;
                public short Azimuth;
                public short Elevation;
                public byte Health;
                public sbyte ElevChange;
            }

            public int TOW;
            public short WNc;
            byte N;
            byte SBLength;
            ChannelData[] SubBlocks;

            public SatUsage Main;
            public SatUsage Aux1;

            /// <summary>
            /// Main starts with gpsAvail and gpsUsed both equal to N, and each channel decrements
            /// them according to its status nibbles. For example, with N = 3 and Status bytes 0x12,
            /// 0x01 and 0x02, two bytes have a high nibble of zero, so gpsUsed = 1. One byte has a
            /// low nibble of 1, so gpsAvail = 2.
            /// </summary>
            public void Parse(byte[] MsgBlock)
            {
                TOW = BitConverter.ToInt32(MsgBlock, HEADERSIZE);
                WNc = BitConverter.ToInt16(MsgBlock, HEADERSIZE + 4);
                N = MsgBlock[HEADERSIZE + 6];
                SBLength = MsgBlock[HEADERSIZE + 7];
                // Each sub-block is read up to offset + 8, so SBLength must be at least 9 for
                // consecutive channels not to overlap.
                SubBlocks = new ChannelData[N];
                Main = new SatUsage() { Info = new List<SatInfo>(), gpsAvail = N, gpsUsed = N };
                Aux1 = Main;

                for (int i = 0; i < N; i++)
                {
                    int offset = i * SBLength + HEADERSIZE + 8;
                    SubBlocks[i].RxChannel = MsgBlock[offset];
                    SubBlocks[i].SVID = MsgBlock[offset + 1];
                    SubBlocks[i].AttitudeStatus = MsgBlock[offset + 2];
                    SubBlocks[i].Status = MsgBlock[offset + 3];
                    // A high nibble of zero in Status marks a channel that is not used, and this
                    // matches UsedInPvt below.
                    if (SubBlocks[i].Status >> 4 == 0) Main.gpsUsed--;
                    // A low nibble of 1 marks a channel that is not available, and this matches
                    // Tracking below.
                    if ((SubBlocks[i].Status & 0x0F) == 1) Main.gpsAvail--;
                    // The Aux1 counts are driven by the low nibble of AttitudeStatus instead. A
                    // value other than 4 removes the channel from gpsUsed, and a value of 0
                    // removes it from gpsAvail.
                    if ((SubBlocks[i].AttitudeStatus & 0x0F) != 4) Aux1.gpsUsed--;
                    if ((SubBlocks[i].AttitudeStatus & 0x0F) == 0) Aux1.gpsAvail--;
                    SubBlocks[i].Azimuth = BitConverter.ToInt16(MsgBlock, offset + 4);
                    // Elevation comes from one unsigned byte, and the sbyte cast in the SatInfo
                    // initializer turns raw values above 127 negative.
                    SubBlocks[i].Elevation = MsgBlock[offset + 6];
                    SubBlocks[i].Health = MsgBlock[offset + 7];
                    SubBlocks[i].ElevChange = (sbyte)MsgBlock[offset + 8];
                    // Every entry is tagged as SatelliteSystem.Gps, whatever the SVID.
                    SatInfo info = new SatInfo()
                    {
                        PRN = SubBlocks[i].SVID,
                        System = SatelliteSystem.Gps,
                        Azimuth = SubBlocks[i].Azimuth,
                        Elevation = (sbyte)SubBlocks[i].Elevation,
                        Tracking = (SubBlocks[i].Status & 0x0F) != 1,
                        UsedInPvt = SubBlocks[i].Status >> 4 != 0
                    };
                    // Only Main.Info receives entries in this loop.
                    Main.Info.Add(info);
                }
            }
        }

        protected struct ReceiverSetup
        {
            public string RxSerialNumber;
            public string RxName;
            public string RxVersion;
            public string AntType;
            public string ProductName;

            /// <summary>
            /// The fields sit at fixed offsets with gaps between them, at 148, 168, 188, 228 and
            /// 320. The block must hold at least HEADERSIZE + 360 bytes. TrimEnd removes only
            /// trailing zero bytes.
            /// </summary>
            public void Parse(byte[] MsgBlock)
            {
                // Each field is ASCII text padded with zero bytes: 20 bytes, and 40 for the product
                // name.
                RxSerialNumber = Encoding.ASCII.GetString(MsgBlock, HEADERSIZE + 148, 20).TrimEnd('\0');
                RxName = Encoding.ASCII.GetString(MsgBlock, HEADERSIZE + 168, 20).TrimEnd('\0');
                RxVersion = Encoding.ASCII.GetString(MsgBlock, HEADERSIZE + 188, 20).TrimEnd('\0');
                AntType = Encoding.ASCII.GetString(MsgBlock, HEADERSIZE + 228, 20).TrimEnd('\0');
                ProductName = Encoding.ASCII.GetString(MsgBlock, HEADERSIZE + 320, 40).TrimEnd('\0');
            }
        }

        /// <summary>
        /// Each member is a single bit, so groups can be combined with bitwise OR and tested with
        /// AND. The type has no Flags attribute, so ToString prints combined values as plain
        /// numbers.
        /// </summary>
        protected enum SBF
        {
            Meas = 1 << 0,
            ShortMeas = 1 << 1,
            Nav = 1 << 2,
            Alm = 1 << 3,
            IonUtc = 1 << 4,
            GeoRaw = 1 << 5,
            MeoRaw = 1 << 6,
            RxInfo = 1 << 7,
            PVTcar = 1 << 8,
            PVTgeo = 1 << 9,
            CovCar = 1 << 10,
            CovGeo = 1 << 11,
            DOP = 1 << 12,
            PVTRes = 1 << 13,
            PPS = 1 << 14,
            Status = 1 << 15,
            RAIM = 1 << 16,
            BaseLine = 1 << 17,
            GeoInfo = 1 << 18,
            EndOfEpoch = 1 << 19,
            DiffCorr = 1 << 20,
            ExtEvent = 1 << 21,
            GeoCorr = 1 << 22,
            Commands = 1 << 23,
            AttEuler = 1 << 24,
            CovEuler = 1 << 25,
            AttQuat = 1 << 26,
            CovQuat = 1 << 27,
            AuxPos = 1 << 28,
            GenMeas = 1 << 29,
            BaseInfo = 1 << 30,
            /// <summary>
            /// Rinex ORs together the bits of GenMeas, PVTcar, RxInfo, IonUtc and Nav, giving
            /// 536870912 + 256 + 128 + 16 + 4 = 536871316.
            /// </summary>
            Rinex = 1 << 29 | 1 << 8 | 1 << 7 | 1 << 4 | 1 << 2
        }

        /// <summary>
        /// The enum is backed by short, so every identifier must fit in 16 bits.
        /// </summary>
        protected enum SBFid : short
        {
            // block names with ‘Epoch’ at the end contain a block of measurements
            // block names with NO ‘Epoch’ at the end contain ONE measurement
            MeasEpoch = 5889,
            ShortMeasEpoch = 5890,
            GenMeasEpoch = 5944,
            EndOfMeas = 5922,
            GPSNav = 5891,
            GPSAlm = 5892,
            GPSIon = 5893,
            GPSUtc = 5894,
            GPSRaw = 5895,
            CNAVRaw = 5947,

            GEOAlm = 5897,
            GEORaw = 5898,
            PVTCartesian = 5903,
            PVTGeodetic = 5904,
            PosCovCartesian = 5905,
            PosCovGeodetic = 5906,
            VelCovCartesian = 5907,
            VelCovGeodetic = 5908,
            XDOP = 5909,
            PVTResiduals = 5910,
            RAIMStatistics = 5915,
            GEOCorrections = 5935,
            BaseLine = 5950,
            EndOfPVT = 5921,

            AuxAntPositions = 5942,
            EndOfAttitude = 5943,

            ReceiverTime = 5914,
            XPPSOffset = 5911,
            ExtEvent = 5924,
            DiffCorrIn = 5919,
            BaseStation = 5949,
            BaseLink = 5948,
            TrackingStatus = 5912,
            ReceiverStatus = 5913,
            ReceiverSetup = 5902,

            // Version 2
            PVTGeodetic_v2 = 4007,
            MeasExtra = 4000,
            XDOP_v2 = 4001,
            PVTCartesian_v2 = 4006,
            MeasEpoch_v2 = 4027,
            BaseVectorCart = 4043,
            BaseVectorGeod = 4028,
            ChannelStatus = 4013,
            ReceiverStatus_v2 = 4014,
            Commands = 4015,

            // messages from secondary stream
            GPSRawCA = 4017,
            GPSRawL2C = 4018,
            GPSRawL5 = 4019,
            GLORawCA = 4026,
            GALRawFNAV = 4022,
            GALRawINAV = 4023,
            GALRawCNAV = 4024,
            GEORawL1 = 4020,

            // LBAND receiver messages
            LBandTrackerStatus = 4201,
            LBAS1DecoderStatus = 4202,
            LBAS1Messages = 4203,
            LBandbeams = 4204
        }

        /// <summary>
        /// The constructor only forwards the log path and the diagnostic flag to GpsReceiver, and
        /// it adds no state of its own.
        /// </summary>
        protected Septentrio(string logPath, bool diagnosticLogging)
            : base(logPath, diagnosticLogging)
        {
        }
    }
}
