using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using VtxUtils;
using System.Globalization;

namespace Nucleus_Library
{
    /// <summary>
    /// Utility class for S-Record file handling.
    /// </summary>
    public class SRecordFileHandler
    {
        /// <summary>
        /// Gets the total length of data to from all blocks in the file.
        /// </summary>
        /// <param name="fileContent">Content of the S-Record file</param>
        /// <returns>Total number of octets</returns>
        private static int GetTotalDataLength(string fileContent)
        {
            // Sums the data octets of S1 records only; S0 is skipped, S9 ends the count, and any
            // other record type, a line not starting with 'S' or a missing S9 gives -1.
            int totalDataLength;
            string line;
            using (StringReader sr = new StringReader(fileContent))
            {
                totalDataLength = 0;
                while ((line = sr.ReadLine()) != null && line.Length > 0 && line[0] == 'S')
                {
                    switch (line[1])
                    {
                        case '0':
                            // header record
                            break;
                        case '1':
                            totalDataLength += GetDataLength(line);
                            break;
                        case '9':
                            // termination record
                            return totalDataLength;
                        default:
                            return -1;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Gets the length of data to write from a S-Record line.
        /// </summary>
        /// <param name="line">S-Record line content</param>
        /// <returns>Number of octets</returns>
        private static int GetDataLength(string line)
        {
            // Lines shorter than 6 characters or not starting with 'S' count as 0 data octets.
            if (line.Length < 6 || line[0] != 'S')
            {
                return 0;
            }

            // read number of address octets
            int addrOct = int.Parse(line.Substring(1, 1));
            // Only S1 and S2 are accepted; they carry 2 and 3 address octets, one more than the
            // type digit.
            if (addrOct != 1 && addrOct != 2)
            {
                return 0;
            }

            string dataStr = line.Substring(2, 2);
            // The count field covers address, data and checksum octets. Example: S1 with count
            // 0x13 gives 19 - 1 - 2 = 16 data octets; S2 with count 0x14 gives 20 - 1 - 3 = 16.
            return int.Parse(dataStr, NumberStyles.HexNumber) - 1 - (addrOct + 1);
        }

        /// <summary>
        /// Gets the address from a S-Record line.
        /// </summary>
        /// <param name="line">S-Record line content</param>
        /// <returns>Address of the record</returns>
        private static int GetAddress(string line)
        {
            if (line.Length < 10)
            {
                return 0;
            }

            // The address follows type and count at position 4: 4 hex digits for S1, 6 for S2.
            // Other types give -1, lines under 10 characters give 0.
            if (line[1] == '1')
            {
                string addrStr = line.Substring(4, 4);
                return int.Parse(addrStr, NumberStyles.HexNumber);
            }
            else if (line[1] == '2')
            {
                string addrStr = line.Substring(4, 6);
                return int.Parse(addrStr, NumberStyles.HexNumber);
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// Converts a S1 format file to a special bin format.
        /// </summary>
        /// <param name="s1FileContent">S1 file content</param>
        /// <param name="binContent">Converted data</param>
        /// <returns>True if convertion succeeds, false otherwise</returns>
        public static bool ConvertS1FileToBinFile(string s1FileContent, out string binContent)
        {
            binContent = null;
            int length = GetTotalDataLength(s1FileContent);

            StringBuilder sb = new StringBuilder();
            // Output is "C", "00", the first S1 address (4 digits), the total data length (6 hex
            // digits), then the data hex of every S1 record. Example: first address 1000 and 256
            // octets give "C001000000100" then data. Later records add data only, with no address
            // of their own.
            sb.Append("C");

            using (StringReader sr = new StringReader(s1FileContent))
            {
                string line;
                bool firstLine = true;
                while ((line = sr.ReadLine()) != null && line.Length > 0 && line[0] == 'S')
                {
                    switch (line[1])
                    {
                        case '0':
                            // header record
                            break;
                        case '1':
                            int dataLength = GetDataLength(line);
                            if (firstLine)
                            {
                                firstLine = false;
                                sb.Append("00");
                                sb.Append(line.Substring(4, 4));
                                sb.AppendFormat("{0:X6}", length);
                            }
                            // Data starts at position 8 after type, count and 4 address digits;
                            // taking dataLength * 2 characters leaves out the checksum.
                            sb.Append(line.Substring(8, dataLength * 2));
                            break;
                        case '9':
                            // termination record
                            binContent = sb.ToString();
                            return true;
                        default:
                            return false;
                    }
                }
            }
            // On any failure binContent stays null.
            return false;
        }

        /// <summary>
        /// Compares two S0, S1, S2 or S9 file lines (so that lines are sort in order
        /// S0, S1..9, S9).
        /// </summary>
        private static int CompareSFileLines(string line1, string line2)
        {
            try
            {
                if (line1 == null && line2 == null)
                {
                    return 0;
                }

                if (line1 == null)
                {
                    return -1;
                }

                if (line2 == null)
                {
                    return 1;
                }

                if (line1.Equals(line2))
                {
                    return 0;
                }

                char record1Type = line1[1];
                char record2Type = line2[1];

                // Two records of the same non-data type compare equal; S1 and S2 records are
                // ordered by address.
                if (record1Type == record2Type && record1Type != '1' && record1Type != '2')
                {
                    return 0;
                }

                // S0 always sorts first and S8 or S9 last; with S0 against S9 this check runs
                // first and gives -1.
                if (record1Type == '0' || record2Type == '8' || record2Type == '9')
                {
                    return -1;
                }
                
                if (record2Type == '0' || record1Type == '8' || record1Type == '9')
                {
                    return 1;
                }

                // An address of -1 from an unknown type sorts before every S1 or S2 record.
                return GetAddress(line1) - GetAddress(line2);
            }
            catch (Exception)
            {
                // Any exception while comparing makes the two lines compare equal.
                return 0;
            }
        }

        /// <summary>
        /// Sorts an S-Record file (so that lines are S0, S1..9, S9).
        /// </summary>
        /// <param name="sFileContent">S-Record file</param>
        /// <param name="sortedContent">Sorted content of the file</param>
        /// <returns>True on success, false otherwise</returns>
        public static bool SortSFile(string sFileContent, out string sortedContent)
        {
            List<string> lines = new List<string>();

            using (StringReader sr = new StringReader(sFileContent))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    lines.Add(line);
                }
            }

            // List.Sort is not stable, so lines that compare equal may change their relative
            // order.
            lines.Sort(CompareSFileLines);

            StringBuilder sb = new StringBuilder();
            foreach (string l in lines)
            {
                sb.AppendLine(l);
            }
            sortedContent = sb.ToString();
            // Always returns true.
            return true;
        }

        /// <summary>
        /// Utility class for page handling.
        /// </summary>
        private class Page
        {
            public int address;
            public byte[] data;
            /// <summary>
            /// Creates a page without address.
            /// </summary>
            public Page()
            {
                // A page holds 256 octets, all starting at 0xFF. The address-only constructor
                // leaves data null, as it serves only as a search key.
                data = new byte[0x100];
                for (int i = 0; i < data.Length; ++i) data[i] = 0xFF;
            }
            /// <summary>
            /// Creates a page with specified address.
            /// </summary>
            /// <param name="addr">Start address of page</param>
            public Page(int addr)
            {
                address = addr;
            }
        }

        private class PageComparer : System.Collections.Generic.IComparer<Page>
        {
            #region IComparer<Page> Members
            /// <summary>
            /// Compares two Page objects on their start address attribute.
            /// </summary>
            /// <returns>difference address1-address2</returns>
            public int Compare(Page page1, Page page2)
            {
                if (page1 == null && page2 == null)
                {
                    return 0;
                }
               
                if (page1 == null)
                {
                    return -1;
                }

                if (page2 == null)
                {
                    return 1;
                }

                return page1.address - page2.address;
            }
            #endregion
        }

        private static PageComparer comparer = new PageComparer();

        /// <summary>
        /// Writes a line in file output page buffer.
        /// </summary>
        /// <param name="line">S-Record file line</param>
        /// <param name="pages">Output pages where to write</param>
        /// <returns>True on success, false otherwise</returns>
        private static bool WriteLineS2(string line, List<Page> pages)
        {
            int address = GetAddress(line);
            int length = GetDataLength(line);

            // Example: address 0x012345 lies in page 0x012300 at offset 0x45.
            int pageAddress = (int)(address & 0xFFFFFF00);
            Page page = new Page(pageAddress);
            int pageIndex;

            // find page with start address = pageAddress in list
            if (((pageIndex = pages.BinarySearch(page, comparer)) < 0))
            {
                return false;
            }

            page = pages[pageIndex];

            // write line in current page
            int offset = address & 0x000000FF;
            // For S2 lines, data starts after type (2), count (2) and 6 address digits.
            int posLine = 10; // start for data hexa chars in line

            // iterate over line data
            for (int currentLength = offset;
                currentLength <= 0xFF && currentLength < offset + length;
                currentLength++)
            {
                page.data[currentLength] =
                    byte.Parse(line.Substring(posLine, 2), System.Globalization.NumberStyles.HexNumber);
                posLine += 2;
            }

            // If line data length overtakes the page limit, write rest in next page
            address += length;
            pageAddress += 0x100;

            // overflow ?
            if (address > pageAddress)
            {
                if (pageIndex + 1 >= pages.Count)
                {
                    return false;
                }
                page = pages[pageIndex + 1];
                if (page.address != pageAddress)
                {
                    return false;
                }

                offset = address & 0x000000FF;
                for (int i = 0; i < offset; i++)
                {
                    page.data[i] = byte.Parse(line.Substring(posLine, 2), System.Globalization.NumberStyles.HexNumber);
                    posLine += 2;
                }
            }

            return true;
        }

        /// <summary>
        /// Checks if an S-Record file content is is in a valid format.
        /// File should begin with a S0 line, then data lines S2 and finish 
        /// with a S9 line.
        /// </summary>
        /// <param name="fileContent">S-record file content</param>
        /// <returns>True if in valid format, false otherwise</returns>
        private static bool IsFileValid(string fileContent)
        {
            // Valid means: every line starts with 'S', the first is the only S0, an S8 or S9 ends
            // the file, and nothing follows it. Other record types are not checked.
            using (StringReader sr = new StringReader(fileContent))
            {
                int count = 0;
                bool fileEnd = false;
                string line;

                while (true)
                {
                    line = sr.ReadLine();
                    if (line == null)
                    {
                        if (!fileEnd)
                        {
                            // if file end not found
                            return false;
                        }
                        break;
                    }

                    // test file format
                    if (line.Length == 0 || line[0] != 'S')
                    {
                        return false;
                    }
                    if (fileEnd)
                    {
                        return false;
                    }
                    if (count == 0 && line[1] != '0')
                    {
                        return false;
                    }
                    switch (line[1])
                    {
                        case '0':
                            if (count != 0)
                            {
                                return false;
                            }
                            break;
                        case '8':
                        case '9':
                            fileEnd = true;
                            break;
                    }

                    count++;
                }
            }

            return true;
        }
    }
}
