/*
 * Validates Motorola S-record text and turns S2 records into a paged binary image.
 * IsValidMoskitoApplicationFile checks for a fixed S0 record, a CRC-32 carried in the last S6
 * line, the record order and each record's checksum. ConvertS2FileToBinFile runs the order and
 * checksum checks again and collects the 256-byte pages touched by S2 records in address order. It
 * fills those pages from the records, leaving unwritten bytes at 0xFF, and writes each page below
 * 0xFE000 as a three-byte little-endian address followed by its data. The page list stays sorted
 * by PageComparer, which the binary searches rely on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Moskito_Library
{
    public class SRecordFileHandler
    {
        /// <summary>
        /// Orders pages by address, with null first. The subtraction cannot overflow, because page
        /// addresses come from at most six hex digits.
        /// </summary>
        private class PageComparer : IComparer<Page>
        {
            public int Compare( Page page1, Page page2 )
            {
                if( page1 == null && page2 == null )
                    return 0;
                if( page1 == null )
                    return -1;
                if( page2 == null )
                    return 1;

                return page1.address - page2.address;
            }
        }

        static PageComparer comparer = new PageComparer();

        /// <summary>
        /// The checks short-circuit in this order, so a later check runs only once the earlier ones
        /// pass.
        /// </summary>
        public static bool IsValidMoskitoApplicationFile(string fileContents)
        {
            return S0RecordValid(fileContents) &&
                   S6ChecksumValid(fileContents) &&
                   LineOrderValid(fileContents) &&
                   LineChecksumsValid(fileContents);
        }


        public static string WithoutS6Lines(string fileContents)
        {
            // Multiline makes ^ and $ match on each line. Each S6 line becomes empty but its line
            // break stays, which leaves a blank line behind.
            return Regex.Replace(fileContents, "^S6.*$", "", RegexOptions.Multiline);
        }


        private static bool S0RecordValid(string fileContent)
        {
            // Only tests that this record text appears somewhere in the file, not that it is on
            // the first line.
            return fileContent.Contains("S04D4F534B49544F");            // S0 record always has the same adress
        }


        /// <summary>
        /// Computes CRC-32 over the ASCII text before the last "S6" and compares it, most
        /// significant byte first, with the number after "S6". That number is parsed as a decimal
        /// integer taken from everything after "S6" to the end of the text. Text without any "S6"
        /// gives false.
        /// </summary>
        private static bool S6ChecksumValid(string fileContent)
        {
            // Find last record length.
            // A record starts with 'S'
            int lastS6Index = fileContent.LastIndexOf("S6");
            if( lastS6Index < 0 )
                return false;

            VtxUtils.Crc32 crc32 = new VtxUtils.Crc32();
            byte[] content = Encoding.ASCII.GetBytes(fileContent.Substring(0, lastS6Index).ToCharArray());
            byte[] hash = crc32.ComputeHash(content);

            if( hash.Length != 4 )
                return false;

            uint chksum = uint.Parse(fileContent.Substring(lastS6Index + 2));

            // For a stored value of 305419896 (0x12345678), the hash bytes must be 0x12, 0x34,
            // 0x56 and 0x78 in that order.
            return (hash[0] == ((chksum >> 24) & 0xFF) &&
                    hash[1] == ((chksum >> 16) & 0xFF) &&
                    hash[2] == ((chksum >> 8) & 0xFF) &&
                    hash[3] == (chksum & 0xFF));
        }


        /// <summary>
        /// Blank lines and S6 lines are ignored and not counted. The first counted line must be S0
        /// and no other counted line may be. An S7, S8 or S9 line marks the end; only S6 or blank
        /// lines may follow it, and text with no such terminator fails.
        /// </summary>
        private static bool LineOrderValid(string fileContent)
        {
            StringReader sr = new StringReader(fileContent);

            int lineNo = 0;
            bool lastLineReached = false;

            while(true)
            {
                string line = sr.ReadLine();
                if( line == null )
                {
                    if( !lastLineReached )
                        return false;

                    break;
                }

                if( line.Trim() == "" )
                    continue;

                // Lines are not trimmed here, so a record indented by spaces fails.
                if( line[0] != 'S' )
                    return false;

                if( line[1] != '6' )
                {
                    if( lastLineReached )
                        return false;

                    if( lineNo == 0 && line[1] != '0' )
                        return false;
                    switch(line[1])
                    {
                        case '0':
                            if( lineNo != 0 )
                                return false;
                            break;
                        case '7':
                        case '8':
                        case '9':
                            lastLineReached = true;
                            break;
                    }

                    lineNo++;
                }
            }

            return true;
        }


        /// <summary>
        /// Checks only S2 and S3 records and skips all other lines. A mismatch breaks out of the
        /// loop and returns false, while reaching the end of the text returns true.
        /// </summary>
        private static bool LineChecksumsValid(string fileContent)
        {
            StringReader sr = new StringReader(fileContent);

            while(true)
            {
                string line = sr.ReadLine();
                if( line == null )
                {
                    return true;
                }

                line = line.Trim();
                if( line == "" )
                    continue;

                if( !line.StartsWith("S3") && !line.StartsWith("S2") )
                    continue;

                // Get checksum
                byte checksum = 0;
                // (Length - 4) / 2 is the number of bytes from the count byte to the last data
                // byte, leaving out the "Sn" type and the two checksum digits. The byte sum wraps
                // modulo 256.
                for( int i = 0; i < (line.Length - 4) / 2; i++ )
                {
                    checksum += byte.Parse( line.Substring(2 + (i * 2), 2), System.Globalization.NumberStyles.HexNumber );
                }

                // A record's checksum is the one's complement of that sum: bytes summing to 0x1F3
                // keep 0xF3, whose complement 0x0C must equal the record's last two hex digits.
                checksum = (byte)~checksum;

                byte lineChecksum = byte.Parse( line.Substring( line.Length - 2 ), System.Globalization.NumberStyles.HexNumber );
                if( checksum != lineChecksum )
                    break;
            }

            return false;
        }


        /// <summary>
        /// The count byte covers the address, the data and the checksum, so the data length is
        /// count - 1 - (type + 1). For example, an S2 record with count 0x14 (20) carries 20 - 1 -
        /// 3 = 16 data bytes. Short lines, non-records, and types other than 1 and 2 give 0.
        /// </summary>
        private static int GetDataLength(string line)
        {
            // e.g. S237AF60 87 E5 EF F5 F0 E5 F0 54
            // 3 + 2 + 8 + 32 + 1 = 46
            if (line.Length < 6 || line[0] != 'S') return (0); // too short or not an industry standard record
            int type = int.Parse(line.Substring(1, 1));
            if (type != 1 && type != 2) return (0);    // not S2 or S1, we can't handle addresses > 0xFFFF with this
            string l = line.Substring(2, 2);
            return (int.Parse(l, System.Globalization.NumberStyles.HexNumber) - 1 - (type + 1));	    // data length
        }


        /// <summary>
        /// Reads the 4-digit S1 address or the 6-digit S2 address that follows the count byte.
        /// Lines shorter than 10 characters give 0, and other record types give -1.
        /// </summary>
        private static int GetAddress(string line)
        {
            // e.g. S237AF60 87 E5 EF F5 F0 E5 F0 54
            if (line.Length < 10)
                return (0); // too short

            if (line[1] == '1')
            {
                string adrTag = line.Substring(4, 4);
                return int.Parse(adrTag, System.Globalization.NumberStyles.HexNumber);
            }
            else if (line[1] == '2')
            {
                string adrTag = line.Substring(4, 6);
                return int.Parse(adrTag, System.Globalization.NumberStyles.HexNumber);
            }

            return -1;
        }


        /// <summary>
        /// One 256-byte block of the image at a page-aligned address.
        /// </summary>
        private class Page
        {
            public int address;
            public byte[] data;

            /// <summary>
            /// Starts every byte at 0xFF, so addresses that no record writes stay 0xFF in the
            /// image.
            /// </summary>
            public Page()
            {
                data = new byte[256];
                for(int i = 0; i < data.Length; i++)
                {
                    data[i] = 0xFF;
                }
            }

            /// <summary>
            /// Leaves data null; this constructor is used only to build a BinarySearch key.
            /// </summary>
            public Page(int addr)
            {
                address = addr;
            }
        }


        /// <summary>
        /// Copies one S2 record's data into the page holding its address. When the data runs past
        /// that page's end, the rest goes into the following page. Returns false when either page
        /// is missing from the list, which ConvertS2FileToBinFile builds beforehand. For address
        /// 0x0123F8 with 16 bytes, page 0x012300 gets 8 bytes at offsets 248 to 255 and page
        /// 0x012400 gets the other 8 at offsets 0 to 7.
        /// </summary>
        private static bool WriteLineS2(string line, List<Page> pages)
        {
            // e.g. S237AF60 87 E5 EF F5 F0 E5 F0 54
            //                  ^----------------
            int adr = GetAddress(line);
            int len = GetDataLength(line);
            // Clearing the low eight bits gives the start of the page.
            int pageAddress = (int)(adr & 0xFFFFFF00);
            int page_index = pages.BinarySearch(new Page(pageAddress), comparer);
            if (page_index < 0)
                return false;

            Page page = pages[page_index];
            int offset = (adr & 255);
            // Data hex starts at character 10, after "S2", two count digits and six address
            // digits.
            int j = 10;
            for (int i = offset; i < 256 && i < offset + len; i++)
            {
                page.data[i] = byte.Parse(line.Substring(j, 2), System.Globalization.NumberStyles.HexNumber);
                j += 2;
            }

            adr += len;
            pageAddress += 256;
            // Data that ends exactly on the page boundary leaves adr equal to pageAddress, so no
            // second page is needed.
            if (adr > pageAddress)
            {
                page = pages[page_index + 1];
                if (page.address != pageAddress)
                    return false;

                offset = (adr & 255);
                for (int i = 0; i < offset; i++)
                {
                    page.data[i] = byte.Parse(line.Substring(j, 2), System.Globalization.NumberStyles.HexNumber);
                    j += 2;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns false with a null binContent if the order or checksum checks fail, or if a
        /// non-blank line does not start with 'S'. Only S2 records contribute; S1, S3 and all other
        /// types are skipped.
        /// </summary>
        public static bool ConvertS2FileToBinFile(string s2FileContent, out byte[] binContent)
        {
            binContent = null;

            if( !LineOrderValid(s2FileContent) || !LineChecksumsValid(s2FileContent) )
                return false;

            List<Page> addressList = new List<Page>();

            // Get page information.
            List<string> fileLines = new List<string>();
            using( StringReader sr = new StringReader(s2FileContent) )
            {
                string line;
                while( (line = sr.ReadLine()) != null )
                {
                    // Blank lines, which the validation accepts, are skipped.
                    if( line.Length > 0 )
                        fileLines.Add(line);
                }
            }

            foreach( string line in fileLines )
            {
                if( line[0] != 'S' )
                    return false;

                if( line[1] != '2' )
                    continue;

                int lineAddress = GetAddress( line );
                // If a page at this address is already in the list, this new one is dropped and
                // the existing page is kept.
                Page newPage = new Page();
                newPage.address = (int)(lineAddress & 0xFFFFFF00);

                int index = addressList.BinarySearch(newPage, comparer);
                // ~index is the insertion point returned by BinarySearch, which keeps the list
                // sorted for the searches that follow.
                if( index < 0 )
                    addressList.Insert( ~index, newPage );

                int newOffset = lineAddress + GetDataLength(line);
                // A record that crosses a page end also needs the next page, which WriteLineS2
                // later looks up at page_index + 1.
                if( newOffset > newPage.address + 256 )
                {
                    newPage = new Page();
                    newPage.address = (int)(newOffset & 0xFFFFFF00);

                    index = addressList.BinarySearch(newPage, comparer);
                    if( index < 0 )
                        addressList.Insert( ~index, newPage );
                }
            }


            // Fill pages in.
            foreach( String line in fileLines )
            {
                if( line[1] != '2' )
                    continue;

                // The result is not checked, because the first pass has already added every page
                // this call looks up.
                WriteLineS2(line, addressList);
            }


            // Fill image.
            MemoryStream ms = new MemoryStream();
            foreach(Page page in addressList)
            {
                int addr = page.address;
                // Pages at 0xFE000 and above are left out of the image.
                if( addr < 0xFE000 )
                {
                    // Write the address.
                    ms.WriteByte( (byte)(addr % 256) );
                    // The page address is written low byte first: page 0x012300 gives 0x00, 0x23,
                    // 0x01, then its 256 data bytes, for 259 bytes per page.
                    addr /= 256;
                    ms.WriteByte( (byte)(addr % 256) );
                    addr /= 256;
                    ms.WriteByte( (byte)(addr % 256) );

                    // Write the data.
                    ms.Write( page.data, 0, page.data.Length );
                }
            }

            binContent = ms.ToArray();
            return true;
        }
    }
}
