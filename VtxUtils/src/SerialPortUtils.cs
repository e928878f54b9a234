/*
 * Lists this machine's serial ports for display. Duplicate names from SerialPort.GetPortNames are
 * dropped, then the names sorted so that those sharing a letter prefix follow the numeric order of
 * their trailing digits.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace VtxUtils
{
    public static class SerialPortUtils
    {
        /// <summary>
        /// The serial ports of this machine, each once, in natural order (COM2 before COM10).
        /// </summary>
        public static string[] GetPortNames()
        {
            List<string> names = new List<string>();
            foreach (string name in SerialPort.GetPortNames())
            {
                if (!names.Contains(name))
                {
                    names.Add(name);
                }
            }
            names.Sort(CompareNatural);
            return names.ToArray();
        }

        private static int CompareNatural(string a, string b)
        {
            string prefixA = a.TrimEnd("0123456789".ToCharArray());
            string prefixB = b.TrimEnd("0123456789".ToCharArray());
            int result = String.CompareOrdinal(prefixA, prefixB);
            // Ordinal order decides when the prefixes differ or either name has no trailing
            // digits; for example, COM sorts before COM1.
            if (result != 0 || prefixA.Length == a.Length || prefixB.Length == b.Length)
            {
                return result != 0 ? result : String.CompareOrdinal(a, b);
            }
            // Same prefix and both end in digits, so the numbers compare: COM2 against COM10 gives
            // 2 < 10.
            return long.Parse(a.Substring(prefixA.Length)).CompareTo(long.Parse(b.Substring(prefixB.Length)));
        }
    }
}
