using System;
using System.Collections.Generic;
using System.Text;

namespace Mivatix.Gps.Tests
{
    /// <summary>
    /// Builds binary receiver messages with their fields at the offsets the receivers' Parse
    /// methods read them from (offsets count from the first byte of the message).
    /// </summary>
    internal sealed class Frame
    {
        private readonly byte[] bytes;

        public Frame(int length)
        {
            bytes = new byte[length];
        }

        public Frame Put(int offset, byte value) { bytes[offset] = value; return this; }
        public Frame Put(int offset, short value) { return Put(offset, BitConverter.GetBytes(value)); }
        public Frame Put(int offset, ushort value) { return Put(offset, BitConverter.GetBytes(value)); }
        public Frame Put(int offset, int value) { return Put(offset, BitConverter.GetBytes(value)); }
        public Frame Put(int offset, float value) { return Put(offset, BitConverter.GetBytes(value)); }
        public Frame Put(int offset, double value) { return Put(offset, BitConverter.GetBytes(value)); }

        public Frame Put(int offset, byte[] value)
        {
            Array.Copy(value, 0, bytes, offset, value.Length);
            return this;
        }

        /// <summary>
        /// SBF block: "$@", CRC-16-CCITT of bytes 4 to the end, ID and length, each little-endian.
        /// </summary>
        public byte[] Sbf(short id)
        {
            bytes[0] = (byte)'$';
            bytes[1] = (byte)'@';
            Put(4, id);
            Put(6, (short)bytes.Length);
            Put(2, new Crc16Ccitt(InitialCrcValue.Zeros).ComputeChecksum(bytes, 4, bytes.Length));
            return (byte[])bytes.Clone();
        }

        /// <summary>
        /// SBF block for a PolaRx: the same layout, with the CRC field left zero.
        /// </summary>
        public byte[] SbfWithoutCrc(short id)
        {
            bytes[0] = (byte)'$';
            bytes[1] = (byte)'@';
            Put(4, id);
            Put(6, (short)bytes.Length);
            return (byte[])bytes.Clone();
        }

        /// <summary>
        /// TPS message: two ID characters and the body length as three hex characters.
        /// </summary>
        public byte[] Tps(string id)
        {
            bytes[0] = (byte)id[0];
            bytes[1] = (byte)id[1];
            Put(2, Ascii((bytes.Length - 5).ToString("X3")));
            return (byte[])bytes.Clone();
        }

        public static byte[] Join(params byte[][] parts)
        {
            List<byte> all = new List<byte>();
            foreach (byte[] part in parts) all.AddRange(part);
            return all.ToArray();
        }

        /// <summary>
        /// Radio modem frame: 01, id, payload and 0xFF minus the sum of id and payload.
        /// </summary>
        public static byte[] Modem(byte id, params byte[] payload)
        {
            byte[] frame = new byte[payload.Length + 3];
            frame[0] = 0x01;
            frame[1] = id;
            int sum = id;
            for (int i = 0; i < payload.Length; i++)
            {
                frame[i + 2] = payload[i];
                sum += payload[i];
            }
            frame[frame.Length - 1] = (byte)(0xFF - sum);
            return frame;
        }

        public static byte[] Ascii(string text)
        {
            return Encoding.ASCII.GetBytes(text);
        }

        public static string Latin1(byte[] bytes)
        {
            return Encoding.Latin1.GetString(bytes);
        }
    }
}
