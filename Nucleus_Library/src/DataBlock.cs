namespace Nucleus_Library
{
    /// <summary>
    /// Block of data with a 32 bit start address.
    /// </summary>
    public class DataBlock
    {
        /// <summary>
        /// The four octets, lowest first, form the start address; every data octet starts as 0xFF.
        /// </summary>
        private byte _addressLow;
        private byte _addressHigh;
        private byte _addressExtLow;
        private byte _addressExtHigh;
        private byte[] _data;
        private int _size;

        /// <summary>
        /// Gets or sets the lowest address octet.
        /// </summary>
        public byte AddressLow
        {
            get { return _addressLow; }
            set { _addressLow = value; }
        }

        /// <summary>
        /// Gets or sets the second address octet.
        /// </summary>
        public byte AddressHigh
        {
            get { return _addressHigh; }
            set { _addressHigh = value; }
        }

        /// <summary>
        /// Gets or sets the third address octet.
        /// </summary>
        public byte AddressExtLow
        {
            get { return _addressExtLow; }
            set { _addressExtLow = value; }
        }

        /// <summary>
        /// Gets or sets the highest address octet.
        /// </summary>
        public byte AddressExtHigh
        {
            get { return _addressExtHigh; }
            set { _addressExtHigh = value; }
        }

        /// <summary>
        /// Gets or sets the full start address of the block.
        /// </summary>
        public int Address
        {
            get
            {
                // Example: ExtHigh 0x12, ExtLow 0x34, High 0x56, Low 0x78 give 0x12345678. An
                // ExtHigh of 0x80 or above yields a negative int.
                return (_addressExtHigh << 24) + (_addressExtLow << 16) + (_addressHigh << 8) + _addressLow;
            }
            set
            {
                // A negative value keeps its two's complement bits, so setting and reading back
                // gives the same int.
                _addressExtHigh = (byte)((value >> 24) & 0xFF);
                _addressExtLow = (byte)((value >> 16) & 0xFF);
                _addressHigh = (byte)((value >> 8) & 0xFF);
                _addressLow = (byte)(value & 0xFF);
            }
        }

        /// <summary>
        /// Gets or sets an octet of the block.
        /// </summary>
        /// <param name="index">Position in the block</param>
        public byte this[int index]
        {
            // The index is not checked here; outside 0 to Size-1 the array throws
            // IndexOutOfRangeException.
            get { return _data[index]; }
            set { _data[index] = value; }
        }

        /// <summary>
        /// Gets the size of the block.
        /// </summary>
        public int Size
        {
            get { return _size; }
        }

        /// <summary>
        /// Sets all octets of the block to 0xFF.
        /// </summary>
        public void Clear()
        {
            // Fills with 0xFF, not zero, so a new block reads 0xFF at every position until
            // written.
            for (int i = 0; i < _data.Length; i++)
            {
                _data[i] = 0xFF;
            }
        }

        /// <summary>
        /// Creates a cleared block of the specified size.
        /// </summary>
        /// <param name="size">Number of octets</param>
        public DataBlock(int size)
        {
            // The size is fixed at construction; a negative size throws when the array is
            // allocated.
            _size = size;
            _data = new byte[_size];
            Clear();
        }
    }
}
