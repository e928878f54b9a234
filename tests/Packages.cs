/*
 * Builds test packages: zip files with a meta.xml that lists the parts set on a Package, plus
 * generators for each part's file text. Each file field holds a whole file, and null leaves that
 * part out of both the zip and meta.xml. Every generated image is a pattern with the "VERS:"
 * marker of its version written at offset 16. Write hashes the present contents in one fixed
 * order, writes meta.xml first and then the files, and returns the path of a new zip in a fresh
 * temp folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Tests
{
    /// <summary>
    /// Writes a package (.zip with meta.xml) holding the parts that are set, with the md5 of the
    /// files in the order the program reads them.
    /// </summary>
    class Package
    {
        /// <summary>
        /// Written as the product attribute of the package element.
        /// </summary>
        public string Product = "MOSKITO";
        /// <summary>
        /// When set, adds a minSwVersion element to the moskito section.
        /// </summary>
        public string MinSwVersion;
        /// <summary>
        /// The version fields only go into meta.xml; they do not change the file text, which
        /// carries its own marker from the generator.
        /// </summary>
        public string Application, ApplicationVersion = "2.0.0", BootloaderName = "MOSKBL", MinBootloaderVersion = "1.1.0";
        public string Options, Wmm;
        public string NucleusApplication, NucleusApplicationVersion = "3.0.0";
        public string Dsp, DspVersion = "4.0.0";
        public string NucleusOptions;
        public string Dmc, DmcVersion = "5.0.0";
        /// <summary>
        /// False leaves the md5 element out; Md5, when set, is written in place of the computed
        /// hash.
        /// </summary>
        public bool WithMd5 = true;
        public string Md5;
        /// <summary>Written through a stream that cannot seek, so the entries carry data descriptors.</summary>
        public bool Streamed;

        public static string ApplicationFile(string version, int size = 200)
        {
            return SRecordFiles.Application(0x00100000, WithVersion(SRecordFiles.Pattern(size, 3), version));
        }

        /// <summary>
        /// Intel HEX: 256 bytes from 0x0800 holding "VERS:" and the version, and the configuration
        /// bytes 0x300001 = 0x22 and 0x300005 = 0x81.
        /// </summary>
        public static string NucleusApplicationFile(string version)
        {
            byte[] image = WithVersion(SRecordFiles.Pattern(256, 5), version);
            StringBuilder file = new StringBuilder();
            // Sixteen data bytes per record, each addressed from 0x0800, so 256 bytes give 16
            // records.
            for (int offset = 0; offset < image.Length; offset += 16)
                file.Append(HexRecord(0x0800 + offset, 0, image.Skip(offset).Take(16).ToArray()));
            // An extended linear address record holding 0x0030 sets the upper address bits, so the
            // next two records land at 0x300001 and 0x300005.
            file.Append(HexRecord(0, 4, new byte[] { 0x00, 0x30 }));
            file.Append(HexRecord(0x0001, 0, new byte[] { 0x22 }));
            file.Append(HexRecord(0x0005, 0, new byte[] { 0x81 }));
            // The end-of-file record: with no data its checksum is 0xFF, giving ":00000001FF".
            file.Append(HexRecord(0, 1, new byte[0]));
            return file.ToString();
        }

        /// <summary>
        /// Builds one Intel HEX line: byte count, 16-bit address high byte first, record type,
        /// data, then the two's complement of the byte sum. Only the low 16 bits of the address are
        /// written, so higher addresses need a type 4 record before them.
        /// </summary>
        private static string HexRecord(int address, int type, byte[] data)
        {
            byte[] body = new[] { (byte)data.Length, (byte)(address >> 8), (byte)address, (byte)type }.Concat(data).ToArray();
            // Byte addition wraps, so the sum stays modulo 256. For example, the body 01 00 01 00
            // 22 sums to 0x24, and the checksum is 0x100 - 0x24 = 0xDC.
            byte sum = 0;
            foreach (byte b in body)
                sum += b;
            return ":" + string.Concat(body.Select(b => b.ToString("X2"))) + ((byte)(0x100 - sum)).ToString("X2") + "\r\n";
        }

        /// <summary>
        /// Copies ASCII "VERS:", the version and a space into the image from offset 16, in place,
        /// and returns the same array. For "3.0.0" the marker is 11 bytes and covers offsets 16 to
        /// 26; an image shorter than 16 plus the marker length makes Array.Copy throw.
        /// </summary>
        public static byte[] WithVersion(byte[] image, string version)
        {
            byte[] marker = Encoding.ASCII.GetBytes("VERS:" + version + " ");
            Array.Copy(marker, 0, image, 16, marker.Length);
            return image;
        }

        /// <summary>
        /// S1 records of 100 bytes from 0x1000, given out of order (the program sorts them).
        /// </summary>
        public static string DspFile(string version)
        {
            byte[] image = WithVersion(SRecordFiles.Pattern(100, 9), version);
            // Five records of 20 bytes, at 0x1000, 0x1014, 0x1028, 0x103C and 0x1050.
            string[] records = Enumerable.Range(0, 5).Select(i => SRecordFiles.Record('1', 0x1000 + 20 * i, image.Skip(20 * i).Take(20).ToArray())).ToArray();
            // The S0 header comes first and the S9 record last; record 1 is placed before record
            // 0, so the data is out of address order.
            return SRecordFiles.Record('0', 0, Encoding.ASCII.GetBytes("DSP")) + "\r\n" + records[1] + "\r\n" + records[0] + "\r\n" +
                string.Join("\r\n", records.Skip(2)) + "\r\n" + SRecordFiles.Record('9', 0x1000, new byte[0]) + "\r\n";
        }

        /// <summary>
        /// Each line sets one parameter id to a value; the download test expects ids 1, 2 and 10 to
        /// hold 100, 200 and 7.
        /// </summary>
        public const string ParameterFile = "* Nucleus parameters\r\n>Zs1,100\r\n>Zs2,200\r\n>Zs10,7\r\n";

        /// <summary>
        /// S2 records: one 256-byte page at 0x0E0000 holding the version.
        /// </summary>
        public static string DmcFile(string version)
        {
            byte[] image = WithVersion(SRecordFiles.Pattern(256, 11), version);
            StringBuilder file = new StringBuilder(SRecordFiles.Record('0', 0, Encoding.ASCII.GetBytes("DMC")) + "\r\n");
            // Eight S2 records of 32 bytes, at 0x0E0000 through 0x0E00E0, followed by an S8
            // record.
            for (int offset = 0; offset < image.Length; offset += 32)
                file.Append(SRecordFiles.Record('2', 0x0E0000 + offset, image.Skip(offset).Take(32).ToArray()) + "\r\n");
            file.Append(SRecordFiles.Record('8', 0x0E0000, new byte[0]) + "\r\n");
            return file.ToString();
        }

        public const string OptionsFile =
            "<?xml version=\"1.0\"?>\r\n<config>\r\n" +
            "  <configuration cmd=\"&gt;SYS;NAME,\"><item>MOSKITO-7</item></configuration>\r\n" +
            "  <configuration cmd=\"&gt;SYS;UNIT,\"><item no_quotation_marks=\"true\">2</item></configuration>\r\n" +
            "</config>\r\n";

        public const string WmmFile =
            "    2015.0            WMM-2015        12/15/2014\r\n" +
            "  1  0  -29438.5       0.0       10.7        0.0\r\n" +
            "  1  1   -1501.1    4796.2       17.9      -26.8\r\n" +
            "  2  0   -2445.3       0.0       -8.6        0.0\r\n" +
            "999999999999999999999999999999999999999999999999\r\n";

        public const string WmmSet = "2015.0f,\"WMM-2015\",12,15,2014";

        public string Write()
        {
            // A new folder per call gives every package its own path, so an earlier package is
            // never overwritten.
            string folder = Path.Combine(Path.GetTempPath(), "moskito-package-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "package.zip");
            // The order of this array is both the hash order and the order of the entries after
            // meta.xml; parts left null drop out here.
            var files = new[]
            {
                Tuple.Create("app.s19", Application), Tuple.Create("options.xml", Options), Tuple.Create("wmm.cof", Wmm),
                Tuple.Create("nucleus.hex", NucleusApplication), Tuple.Create("dsp.s19", Dsp),
                Tuple.Create("parameters.txt", NucleusOptions), Tuple.Create("dmc.s2", Dmc),
            }.Where(f => f.Item2 != null).ToList();

            StringBuilder meta = new StringBuilder("<?xml version=\"1.0\"?>\r\n<package product=\"" + Product + "\">\r\n  <moskito>\r\n");
            if (Application != null)
                meta.Append("    <application version=\"" + ApplicationVersion + "\">app.s19</application>\r\n    <minBootloaderVersion>" + MinBootloaderVersion +
                    "</minBootloaderVersion>\r\n    <bootloaderName>" + BootloaderName + "</bootloaderName>\r\n");
            if (MinSwVersion != null)
                meta.Append("    <minSwVersion>" + MinSwVersion + "</minSwVersion>\r\n");
            if (Options != null)
                meta.Append("    <options>options.xml</options>\r\n");
            if (Wmm != null)
                meta.Append("    <wmm>wmm.cof</wmm>\r\n");
            meta.Append("  </moskito>\r\n  <nucleus>\r\n");
            if (NucleusApplication != null)
                meta.Append("    <application version=\"" + NucleusApplicationVersion + "\">nucleus.hex</application>\r\n");
            if (Dsp != null)
                meta.Append("    <dsp version=\"" + DspVersion + "\">dsp.s19</dsp>\r\n");
            if (NucleusOptions != null)
                meta.Append("    <options>parameters.txt</options>\r\n");
            meta.Append("  </nucleus>\r\n");
            if (Dmc != null)
                meta.Append("  <dmc version=\"" + DmcVersion + "\">dmc.s2</dmc>\r\n");
            if (WithMd5)
            {
                // The hash covers the UTF-8 bytes of all present files, joined in that order with
                // no separators.
                byte[] all = files.SelectMany(f => Encoding.UTF8.GetBytes(f.Item2)).ToArray();
                string md5 = string.Concat(MD5.Create().ComputeHash(all).Select(b => b.ToString("x2")));
                meta.Append("  <md5>" + (Md5 ?? md5) + "</md5>\r\n");
            }
            meta.Append("</package>\r\n");

            // A hash passes the bytes through unchanged; the stream it is in cannot seek.
            using (ZipArchive zip = Streamed ? new ZipArchive(new CryptoStream(File.Create(path), MD5.Create(), CryptoStreamMode.Write), ZipArchiveMode.Create) : ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // meta.xml is always the first entry.
                foreach (var file in new[] { Tuple.Create("meta.xml", meta.ToString()) }.Concat(files))
                {
                    // UTF-8 without a byte order mark, so each entry's bytes equal the bytes
                    // hashed above.
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry(file.Item1).Open(), new UTF8Encoding(false)))
                        writer.Write(file.Item2);
                }
            }
            return path;
        }
    }
}
