namespace Nucleus_Library
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;

    public class IntelHexFileHandler
    {
        /// <summary>
        /// Parses a hex number with the specified position and length in a string.
        /// </summary>
        /// <param name="line">The string from which the hex number is parsed.</param>
        /// <param name="position">The position where the hex number is placed in the string.</param>
        /// <returns>The parsed hex number.</returns>
        private static int GetHexNumber(string line, int position)
        {
            string s = line.Substring(position, 2);
            return int.Parse(s, NumberStyles.HexNumber);
        }

        /// <summary>
        /// Checks the validity of an Intel HEX file.
        /// </summary>
        /// <param name="fileContent">The content of the Intel HEX file.</param>
        /// <returns>True, if the Intel HEX file is valid, false if it is not.</returns>
        private static bool IsValidIntelHexFile(string fileContent)
        {
            using (StringReader stringReader = new StringReader(fileContent))
            {
                bool dataInRange = false;
                string line;

                while ((line = stringReader.ReadLine()) != null)
                {
                    if (line.Trim() != String.Empty)
                    {
                        // Check, if the line is an Intel HEX data line.
                        if (line[0] != ':')
                        {
                            return false;
                        }

                        // Checksum calculation.
                        int sum = 0;

                        // Data length.
                        int length = GetHexNumber(line, 1);
                        // The checksum covers the length, both address bytes, the record type, the
                        // data and the checksum byte itself.
                        sum += length;

                        // The upper byte of the record address.
                        int addressHigh = GetHexNumber(line, 3);
                        sum += addressHigh;

                        // The lower byte of the record address.
                        int addressLow = GetHexNumber(line, 5);
                        sum += addressLow;

                        // The record type.
                        sum += GetHexNumber(line, 7);

                        int i;

                        // Adding the data into the checksum.
                        for (i = 0; i < length; i++)
                        {
                            sum += GetHexNumber(line, 9 + (i * 2));
                        }

                        // Adding the check sum value to the sum.
                        sum += GetHexNumber(line, 9 + (length * 2));

                        // The record is valid if the sum of all the hex data in a record
                        // equals zero.
                        if ((sum & 0xff) != 0)
                        {
                            return false;
                        }

                        // Check the range of the address.
                        if (addressHigh >= 8)
                        {
                            dataInRange = true; // Data in range.
                        }
                    }
                }

                // An empty or blank-only file fails here, since no record set the flag.
                if (!dataInRange)
                {
                    return false; // No data in range.
                }
            }

            return true;
        }

        /// <summary>
        /// Returns blocks of dataBlockSize bytes, each at an address that is a multiple of
        /// dataBlockSize, sorted ascending; bytes not written in the file keep whatever DataBlock
        /// starts with.
        /// </summary>
        public static List<DataBlock> ConvertToBinary(string fileContent, int dataBlockSize)
        {
            // Validation runs first so that the parsing below can index into each line without
            // checking its length.
            if (!IsValidIntelHexFile(fileContent))
            {
                throw new NucleusException(NucleusException.ErrorCode.ParseError) { AdditionalReasonText = "Invalid Intel HEX file format." };
            }

            List<DataBlock> dataBlocks = new List<DataBlock>();

            using (StringReader stringReader = new StringReader(fileContent))
            {
                string line;
                // Holds the extended linear address already shifted into the top 16 bits, e.g. a
                // record with data 0030 sets 0x00300000.
                int addressUpper = 0; // 'a3 a2 a1 a0 00 ?? ?? ??' - only upper address [bytes].

                while ((line = stringReader.ReadLine()) != null)
                {
                    if (line.Trim() == String.Empty)
                    {
                        continue;
                    }

                    // One line in an Intel HEX record:
                    //  ":" + LL(2) + AAAA(4) + TT(2) + DD(2*LL) + CC(2)
                    //  LL = The length of the data
                    //  AAAA = The address
                    //  TT = The record type
                    //  DD... = The data
                    //  CC = The checksum
                    string recordType = line.Substring(7, 2);

                    // Handling the Intel HEX extended linear address record. Adding the
                    // current value of the upper 16-bit address to the record address.
                    if (recordType == "04") // Exended Linear Address Record
                    {
                        // uuuu is stored in bytes a3 and a2 - a3 being msb
                        addressUpper = GetHexNumber(line, 9) << 24; // Upper 32-bit address.
                        addressUpper += GetHexNumber(line, 11) << 16; // Upper 16-bit address.
                    }
                    else if (recordType == "00") // Data Record
                    {
                        string s = line.Substring(3, 4);
                        int address = int.Parse(s, NumberStyles.HexNumber); // Data block address
                        // Combines the 16-bit record address with the upper address to form the
                        // full linear address.
                        address += addressUpper;

                        // Length of the data.
                        string l = line.Substring(1, 2);
                        int length = int.Parse(l, NumberStyles.HexNumber);

                        for (int indexOffset = 0; indexOffset < length; indexOffset++)
                        {
                            // The data.
                            string data = line.Substring(9 + (2 * indexOffset), 2);
                            byte value = byte.Parse(data, NumberStyles.HexNumber);

                            int index = address + indexOffset;

                            DataBlock d = null;
                            // With a block size of 64, byte address 0x1234 falls into the block at
                            // 0x1200, offset 0x34.
                            int blockAddress = index - (index % dataBlockSize);
                            // A linear search over all blocks, so each byte costs time
                            // proportional to the number of blocks already built.
                            int dataBlockIndex = dataBlocks.FindIndex(b => b.Address == blockAddress);

                            if (dataBlockIndex < 0)
                            {
                                d = new DataBlock(dataBlockSize);
                                d.Address = index - (index % dataBlockSize); // Use only multipliers of dataBlockSize
                                d[index % dataBlockSize] = value;
                                dataBlocks.Add(d);
                            }
                            else
                            {
                                d = dataBlocks[dataBlockIndex];
                                // A later record for the same address overwrites the earlier byte.
                                d[index % dataBlockSize] = value;
                            }
                        }
                    }
                }
            }

            // Subtraction as a comparer relies on addresses staying small enough that their
            // difference does not overflow int.
            dataBlocks.Sort((a, b) => { return a.Address - b.Address; }); // sort ascending form lower address

            return dataBlocks;
        }

        /// <summary>
        /// Extracts conf memory data from an Intel HEX file.
        /// </summary>
        /// <param name="fileContent">The content of the Intel HEX file.</param>
        /// <returns>Config bytes, keyed by their address.</returns>
        public static Dictionary<byte, byte> ConvertToConfigBytes(string fileContent)
        {
            Dictionary<byte, byte> configByteList = new Dictionary<byte, byte>();

            using (StringReader stringReader = new StringReader(fileContent))
            {
                string line;
                int addressUpper = 0; // 'a3 a2 a1 a0 00 ?? ?? ??' - only upper address [bytes].

                while ((line = stringReader.ReadLine()) != null)
                {
                    if (line.Trim() == String.Empty)
                    {
                        continue;
                    }

                    // One line in an Intel HEX record:
                    //  ":" + LL(2) + AAAA(4) + TT(2) + DD(2*LL) + CC(2)
                    //  LL = The length of the data
                    //  AAAA = The address
                    //  TT = The record type
                    //  DD... = The data
                    //  CC = The checksum
                    string recordType = line.Substring(7, 2);

                    // Handling the Intel HEX extended linear address record. Adding the
                    // current value of the upper 16-bit address to the record address.
                    if (recordType == "04") // Exended Linear Address Record
                    {
                        // uuuu is stored in bytes a3 and a2 - a3 being msb
                        addressUpper = GetHexNumber(line, 9) << 24; // Upper 32-bit address.
                        addressUpper += GetHexNumber(line, 11) << 16; // Upper 16-bit address.
                    }
                    else if (recordType == "00") // Data Record
                    {
                        string s = line.Substring(3, 4);
                        int address = int.Parse(s, NumberStyles.HexNumber); // Data block address
                        address += addressUpper;

                        // Length of the data.
                        string l = line.Substring(1, 2);
                        int length = int.Parse(l, NumberStyles.HexNumber);

                        for (int indexOffset = 0; indexOffset < length; indexOffset++)
                        {
                            // The data.
                            string data = line.Substring(9 + (2 * indexOffset), 2);
                            byte value = byte.Parse(data, NumberStyles.HexNumber);

                            int index = address + indexOffset;

                            // Only the sixteen bytes from 0x300000 to 0x30000F are kept, keyed by
                            // their offset 0x00..0x0F; a repeated address keeps the last value.
                            if ((index >= 0x300000) && (index <= 0x30000f))
                            {
                                configByteList[(byte)(index - 0x300000)] = value;
                            }
                        }
                    }
                }
            }

            return configByteList;
        }
    }
}
