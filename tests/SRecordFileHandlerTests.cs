/*
 * Checks the S-record handling of both libraries. Moskito application files built by SRecordFiles
 * should be accepted as built and refused when the CRC trailer, record order or a line checksum is
 * broken. The DMC, Nucleus and DSP converters are given files with an extra blank line or with no
 * S9 record. Good is the shared well-formed file that most tests cut or edit.
 */
using Moskito_Library;
using Xunit;

namespace Tests
{
    public class SRecordFileHandlerTests
    {
        /// <summary>
        /// Forty pattern bytes (i*7+1) at 0x00100000 make three S3 records of 16, 16 and 8 bytes,
        /// so the text before the S6 trailer is five lines: header, three data records, S7.
        /// </summary>
        private static readonly string Good = SRecordFiles.Application(0x00100000, SRecordFiles.Pattern(40, 1));

        [Fact]
        public void AcceptsAnApplicationFileWithHeaderCrcOrderAndChecksums()
        {
            // The CRC-32 check value of "123456789" is 0xCBF43926, most significant byte first.
            Assert.Equal(new byte[] { 0xCB, 0xF4, 0x39, 0x26 }, new VtxUtils.Crc32().ComputeHash(System.Text.Encoding.ASCII.GetBytes("123456789")));
            Assert.True(SRecordFileHandler.IsValidMoskitoApplicationFile(Good));
        }

        [Fact]
        public void RejectsAWrongCrcTrailer()
        {
            // Cutting at the first "S6" keeps everything from the header through the S7 line end;
            // 'S' is no hex digit, so it can only start a record.
            string content = Good.Substring(0, Good.IndexOf("S6"));
            // An offset of 1 makes the trailer's decimal CRC one too large; the second call drops
            // the trailer altogether.
            Assert.False(SRecordFileHandler.IsValidMoskitoApplicationFile(SRecordFiles.WithS6(content, 1)));
            Assert.False(SRecordFileHandler.IsValidMoskitoApplicationFile(content));
        }

        [Fact]
        public void RejectsRecordsOutOfOrder()
        {
            string[] lines = Good.Substring(0, Good.IndexOf("S6")).Split(new[] { "\r\n" }, System.StringSplitOptions.RemoveEmptyEntries);
            // Terminator before the last data record.
            string reordered = lines[0] + "\r\n" + lines[1] + "\r\n" + lines[4] + "\r\n" + lines[2] + "\r\n" + lines[3] + "\r\n";
            // WithS6 recomputes the CRC over the reordered text, so only the record order can
            // cause the refusal.
            Assert.False(SRecordFileHandler.IsValidMoskitoApplicationFile(SRecordFiles.WithS6(reordered)));
            // Data before the header.
            string headerLater = lines[1] + "\r\n" + lines[0] + "\r\n" + lines[2] + "\r\n" + lines[3] + "\r\n" + lines[4] + "\r\n";
            Assert.False(SRecordFileHandler.IsValidMoskitoApplicationFile(SRecordFiles.WithS6(headerLater)));
        }

        [Fact]
        public void BlankLinesAreSkippedOrRefusedAndAMissingTerminatorRefused()
        {
            // The DMC's S2 file converts as it does without its blank line.
            string dmc = Package.DmcFile("5.0.0");
            byte[] image, imageWithBlank;
            Assert.True(SRecordFileHandler.ConvertS2FileToBinFile(dmc, out image));
            // Inserting right after the first line end puts an empty line directly below the first
            // record.
            Assert.True(SRecordFileHandler.ConvertS2FileToBinFile(dmc.Insert(dmc.IndexOf("\r\n") + 2, "\r\n"), out imageWithBlank));
            Assert.Equal(image, imageWithBlank);

            // The Nucleus application's configuration bytes are read past a blank line.
            Assert.Equal(2, Nucleus_Library.IntelHexFileHandler.ConvertToConfigBytes(Package.NucleusApplicationFile("3.0.0") + "\r\n").Count);

            // A DSP file with a blank line, or without its S9 record, is refused.
            string dsp = Package.DspFile("4.0.0"), binary;
            foreach (string file in new[] { dsp.Insert(dsp.IndexOf("\r\n") + 2, "\r\n"), dsp.Substring(0, dsp.IndexOf("S9")) })
            {
                // Both the blank line and the missing terminator must make the conversion fail and
                // leave the output null.
                Assert.False(Nucleus_Library.SRecordFileHandler.ConvertS1FileToBinFile(file, out binary));
                Assert.Null(binary);
            }
        }

        [Fact]
        public void RejectsABadLineChecksum()
        {
            string content = Good.Substring(0, Good.IndexOf("S6"));
            // With StringSplitOptions.None the final line end yields an empty last entry, so Join
            // puts that line end back.
            string[] lines = content.Split(new[] { "\r\n" }, System.StringSplitOptions.None);
            string last = lines[2];
            // The last two hex digits are the record checksum; choosing 01 when it ends in 00
            // guarantees a change, and the fresh S6 CRC leaves only the checksum wrong.
            lines[2] = last.Substring(0, last.Length - 2) + (last.EndsWith("00") ? "01" : "00");
            Assert.False(SRecordFileHandler.IsValidMoskitoApplicationFile(SRecordFiles.WithS6(string.Join("\r\n", lines))));
        }
    }
}
