using System;
using System.Collections.Generic;
using System.Text;

namespace Tests
{
    /// <summary>
    /// Builds S-record files for the tests: records with their checksums, the application header
    /// and the S6 CRC-32 trailer.
    /// </summary>
    static class SRecordFiles
    {
        /// <summary>
        /// The S0 record every application file starts with: 0x4D bytes from address 0x4F53, so
        /// that it reads "S04D4F534B49544F…" ("MOSKITO").
        /// </summary>
        public static readonly string ApplicationHeader = Record('0', 0x4F53, Encoding.ASCII.GetBytes("KITO-APPLICATION".PadRight(74)));

        /// <summary>
        /// One record of the given type ('0' to '9') holding data at address.
        /// </summary>
        public static string Record(char type, int address, byte[] data)
        {
            int addressBytes = type == '0' || type == '1' || type == '9' ? 2 : type == '2' || type == '8' ? 3 : 4;
            List<byte> body = new List<byte>();
            body.Add((byte)(addressBytes + data.Length + 1));
            for (int i = addressBytes - 1; i >= 0; i--)
                body.Add((byte)(address >> (8 * i)));
            body.AddRange(data);
            byte sum = 0;
            foreach (byte b in body)
                sum += b;
            body.Add((byte)~sum);
            StringBuilder line = new StringBuilder("S" + type);
            foreach (byte b in body)
                line.Append(b.ToString("X2"));
            return line.ToString();
        }

        /// <summary>
        /// An application image: header, S3 records of 16 bytes from address, S7 terminator and
        /// the S6 trailer holding the CRC-32 of everything before it, in decimal.
        /// </summary>
        public static string Application(int address, byte[] image)
        {
            StringBuilder file = new StringBuilder(ApplicationHeader + "\r\n");
            for (int offset = 0; offset < image.Length; offset += 16)
            {
                byte[] chunk = new byte[Math.Min(16, image.Length - offset)];
                Array.Copy(image, offset, chunk, 0, chunk.Length);
                file.Append(Record('3', address + offset, chunk) + "\r\n");
            }
            file.Append(Record('7', address, new byte[0]) + "\r\n");
            return WithS6(file.ToString());
        }

        public static string WithS6(string content, uint offset = 0)
        {
            byte[] hash = new VtxUtils.Crc32().ComputeHash(Encoding.ASCII.GetBytes(content));
            uint crc = (uint)(hash[0] << 24 | hash[1] << 16 | hash[2] << 8 | hash[3]);
            return content + "S6" + (crc + offset) + "\r\n";
        }

        public static byte[] Pattern(int length, int seed)
        {
            byte[] data = new byte[length];
            for (int i = 0; i < length; i++)
                data[i] = (byte)(i * 7 + seed);
            return data;
        }
    }
}
