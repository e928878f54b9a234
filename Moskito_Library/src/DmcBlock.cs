/*
 * Holds a fixed lookup of the seven DMC flash blocks, built once by the static constructor and
 * indexed by casting a DmcBlock value. DmcDownloader reads highestEvenAddress from it to aim erase
 * and lock-bit commands. Those three-byte addresses pass through PrepareCommand, which sends
 * element 0 first and keeps only the low four bits of element 2, merged with the command bits.
 */
namespace Moskito_Library
{
    /// <summary>
    /// These values double as indices into flash, so their order must match the array slots.
    /// </summary>
    internal enum DmcBlock { BLOCK_0, BLOCK_1, BLOCK_2, BLOCK_3, BLOCK_4, BLOCK_5, BLOCK_6 };

    internal class DmcBlockAddressTable
    {
        /// <summary>
        /// Length of every address array; element 0 is the lowest byte, since Verify rebuilds a
        /// full address as [2]&lt;&lt;16 + [1]&lt;&lt;8 + [0].
        /// </summary>
        const int SIZE_OF_ADDRESS = 3;
        public DmcBlock blockNo;
        public byte[] startAddress;
        /// <summary>
        /// EraseBlock and LockBlock send their commands to this address.
        /// </summary>
        public byte[] highestEvenAddress;

        // The actual table
        public static DmcBlockAddressTable[] flash;

        // Constructor
        public DmcBlockAddressTable(DmcBlock cBlockNo, byte[] cStartAddress, byte[] cHighestEvenAddress)
        {
            blockNo = cBlockNo;
            startAddress = cStartAddress;
            highestEvenAddress = cHighestEvenAddress;
        }

        // Constructor
        static DmcBlockAddressTable()
        {
            // Seven slots, one per DmcBlock member, so a new block also needs a larger array here.
            flash = new DmcBlockAddressTable[7];
            flash[(int)DmcBlock.BLOCK_0] = new DmcBlockAddressTable(
                DmcBlock.BLOCK_0,
                new byte[SIZE_OF_ADDRESS] { 0x00, 0xC0, 0x0F },
                new byte[SIZE_OF_ADDRESS] { 0xFE, 0xFF, 0x0F });
            flash[(int)DmcBlock.BLOCK_1] = new DmcBlockAddressTable(
                DmcBlock.BLOCK_1,
                new byte[SIZE_OF_ADDRESS] { 0x00, 0xA0, 0x0F },
                new byte[SIZE_OF_ADDRESS] { 0xFE, 0xBF, 0x0F });
            flash[(int)DmcBlock.BLOCK_2] = new DmcBlockAddressTable(
                DmcBlock.BLOCK_2,
                new byte[SIZE_OF_ADDRESS] { 0x00, 0x80, 0x0F },
                new byte[SIZE_OF_ADDRESS] { 0xFE, 0x9F, 0x0F });
            flash[(int)DmcBlock.BLOCK_3] = new DmcBlockAddressTable(
                DmcBlock.BLOCK_3,
                new byte[SIZE_OF_ADDRESS] { 0x00, 0x00, 0x0F },
                new byte[SIZE_OF_ADDRESS] { 0xFE, 0x7F, 0x0F });
            flash[(int)DmcBlock.BLOCK_4] = new DmcBlockAddressTable(
                DmcBlock.BLOCK_4,
                new byte[SIZE_OF_ADDRESS] { 0x00, 0x00, 0x0E },
                new byte[SIZE_OF_ADDRESS] { 0xFE, 0xFF, 0x0E });
            flash[(int)DmcBlock.BLOCK_5] = new DmcBlockAddressTable(
                DmcBlock.BLOCK_5,
                new byte[SIZE_OF_ADDRESS] { 0x00, 0x00, 0x0D },
                new byte[SIZE_OF_ADDRESS] { 0xFE, 0xFF, 0x0D });
            flash[(int)DmcBlock.BLOCK_6] = new DmcBlockAddressTable(
                DmcBlock.BLOCK_6,
                new byte[SIZE_OF_ADDRESS] { 0x00, 0x00, 0x0C },
                new byte[SIZE_OF_ADDRESS] { 0xFE, 0xFF, 0x0C });
        }
    }
}
