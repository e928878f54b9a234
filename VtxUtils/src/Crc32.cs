/*
 * Computes CRC-32 as a HashAlgorithm, so the base class's ComputeHash or TransformBlock calls
 * drive it. Initialize seeds the running value, HashCore folds the bytes in one at a time through
 * a table built once for all instances, and HashFinal inverts the value and packs it into the
 * result bytes.
 */
using System.Security.Cryptography;

namespace VtxUtils
{
    /// <summary>
    /// Standard CRC-32 (polynomial 0x04C11DB7, reflected, initial and final value 0xFFFFFFFF);
    /// the hash is the four bytes of the value, most significant first.
    /// </summary>
    public class Crc32 : HashAlgorithm
    {
        private static readonly uint[] Table = CreateTable();
        private uint _crc;

        public Crc32()
        {
            HashSizeValue = 32;
            // Seeds the running value so that the first hash does not start from zero.
            Initialize();
        }

        private static uint[] CreateTable()
        {
            uint[] table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint value = i;
                for (int bit = 0; bit < 8; bit++)
                {
                    // 0xEDB88320 is 0x04C11DB7 with its bits reversed; after eight shift rounds
                    // the value is the table entry for byte i.
                    value = (value & 1) != 0 ? (value >> 1) ^ 0xEDB88320u : value >> 1;
                }
                table[i] = value;
            }
            return table;
        }

        public override void Initialize()
        {
            _crc = 0xFFFFFFFFu;
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            for (int i = ibStart; i < ibStart + cbSize; i++)
            {
                // One lookup per byte: the low byte of the running value XOR the input byte picks
                // the entry, which is XORed into the value shifted right by eight.
                _crc = (_crc >> 8) ^ Table[(_crc ^ array[i]) & 0xFF];
            }
        }

        protected override byte[] HashFinal()
        {
            uint value = _crc ^ 0xFFFFFFFFu;
            return new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }
    }
}
