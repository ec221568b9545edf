/*
 * Computes a 16-bit CRC over bytes with polynomial 0x1021, processed most significant bit first.
 * The constructor builds a 256-entry lookup table once, so each checksum call handles a whole byte
 * per table lookup.
 */
using System;

namespace Mivatix.Gps
{
    /// <summary>
    /// Best fit parameters for the first variation of CRC16 encountered.
    /// </summary>
    // http://en.wikipedia.org/wiki/Cyclic_redundancy_check
    // http://en.wikipedia.org/wiki/File:Cyclical_Redundancy_Check.ogv
    public class Crc16Ccitt
    {
        const ushort poly = 0x1021;

        readonly ushort initialValue;
        /// <summary>
        /// table[i] is the CRC remainder of byte i shifted into the high eight bits; for example,
        /// table[1] is 0x1021.
        /// </summary>
        readonly ushort[] table = new ushort[256];

        public Crc16Ccitt(InitialCrcValue initialValue)
        {
            this.initialValue = (ushort)initialValue;
            for (int i = 0; i < table.Length; i++)
            {
                ushort temp = 0;
                ushort a = (ushort)(i << 8);
                for (int j = 0; j < 8; j++)
                {
                    // Tests whether the top bit of the running remainder, combined with the next
                    // data bit, is set; if so, the polynomial is subtracted after the shift.
                    if (((temp ^ a) & 0x8000) != 0)
                    {
                        temp = (ushort)((temp << 1) ^ poly);
                    }
                    else
                    {
                        temp <<= 1;
                    }
                    a <<= 1;
                }
                table[i] = temp;
            }
        }

        public ushort ComputeChecksum(byte[] bytes, int start, int length)
        {
            ushort crc = initialValue;
            // Initialization seems to vary

            for (int i = start; i < length; i++)
            {
                // The high byte of crc combined with the input byte picks the table entry. The
                // ushort cast discards bits shifted past 16.
                crc = (ushort)((crc << 8) ^
                          table[(crc >> 8) ^ bytes[i]]);
            }
            return crc;
        }

        public byte[] ComputeChecksumBytes(byte[] bytes)
        {
            ushort crc = ComputeChecksum(bytes, 0, bytes.Length);
            // The byte order follows the platform's endianness.
            return BitConverter.GetBytes(crc);
        }

    }
}
