// Stand-in for the Moskito device, for tests and tries without the hardware. It answers on a
// pseudo-terminal as the device's application firmware, its application bootloader, and, in
// transparency, its Nucleus module (Nucleus.cs) and DMC bootloader (Dmc.cs), from the state it
// keeps: application image, configuration, WMM set, versions and mode. Its start options give the
// product type, the reported versions and the bootloader versions; faults can be switched on to
// reach the program's error paths. After a flash, a part reports as its version the text that
// follows "VERS:" in its image, if there is one.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace DeviceSimulator
{
    public enum Mode { Firmware, Bootloader, Nucleus, Dmc }

    public class Device : IDisposable
    {
        public const string ServicePassword = "0198E5D3h,F021E30Eh,502DE90Fh";
        public const string ProductionPassword = "0000F039h,FC032060h,7238E03Ah";
        public const string OptionPassword = "74AEFFB7h,CE1E21C0h,43441F9Eh";
        static readonly string[] VersionTags = { "PROD", "ART", "OPTART", "SERIALNR", "SW", "OPT", "BTL", "HW", "LRFSW", "LRFDSP", "DMCSW" };

        public readonly Dictionary<string, string> Versions = new Dictionary<string, string>();
        public string BootloaderName = "MOSKBL";
        public string BootloaderVersion = "1.2.0";
        public readonly HashSet<string> Faults = new HashSet<string>();

        public Mode Mode { get; private set; }
        /// <summary>Application flash: address to byte, as the bootloader wrote it.</summary>
        public readonly SortedDictionary<long, byte> Application = new SortedDictionary<long, byte>();
        public bool ApplicationValid { get; private set; }
        public readonly Dictionary<string, string> Configuration = new Dictionary<string, string>();
        public readonly List<string> WmmCoefficients = new List<string>();
        public string WmmSet = "2010.0f,\"WMM-2010\",12,09,2009";
        public readonly Nucleus Nucleus;
        public readonly Dmc Dmc;
        /// <summary>Every command line the firmware took, in order.</summary>
        public readonly List<string> Commands = new List<string>();

        Pty pty;
        Thread thread;
        volatile bool running;
        readonly StringBuilder line = new StringBuilder();
        bool unlocked, loading, imageComplete;
        List<string> pendingCoefficients = new List<string>();
        DateTime lastInput = DateTime.Now;
        int escapeCount;
        string pendingSet;

        public Device()
        {
            foreach (string tag in VersionTags)
                Versions[tag] = "1.0.0";
            Versions["PROD"] = "MOSKITO";
            Versions["SERIALNR"] = "12345";
            Nucleus = new Nucleus(this);
            Dmc = new Dmc(this);
        }

        public void Start(string portPath)
        {
            pty = new Pty(portPath);
            running = true;
            thread = new Thread(Run) { IsBackground = true, Name = "Device " + portPath };
            thread.Start();
        }

        public void Dispose()
        {
            running = false;
            if (thread != null)
                thread.Join();
            if (pty != null)
                pty.Dispose();
        }

        void Run()
        {
            while (running)
            {
                byte[] data = pty.Read(10);
                TimeSpan silence = DateTime.Now - lastInput;
                if (data.Length == 0)
                {
                    OnSilence(silence);
                    continue;
                }
                lastInput = DateTime.Now;
                if (!Faults.Contains("silent"))
                    OnInput(data, silence);
            }
        }

        internal void Send(byte[] data)
        {
            pty.Write(data);
        }

        internal void Send(string text)
        {
            Send(Encoding.ASCII.GetBytes(text));
        }

        void OnSilence(TimeSpan silence)
        {
            if (Mode == Mode.Dmc)
                Dmc.OnSilence(silence);
            if (escapeCount == 3 && silence.TotalMilliseconds >= 500)
            {
                // "%%%" between two silences ends transparency.
                escapeCount = 0;
                Mode = Mode.Firmware;
                line.Clear();
            }
        }

        void OnInput(byte[] data, TimeSpan silence)
        {
            if (Mode == Mode.Nucleus || Mode == Mode.Dmc)
            {
                List<byte> passed = new List<byte>();
                for (int i = 0; i < data.Length; i++)
                {
                    if (data[i] == '%' && escapeCount < 3 && (escapeCount > 0 || (i == 0 && silence.TotalMilliseconds >= 1000)))
                    {
                        escapeCount++;
                        continue;
                    }
                    // Not the escape sequence: the held characters pass on.
                    passed.AddRange(Enumerable.Repeat((byte)'%', escapeCount));
                    escapeCount = 0;
                    passed.Add(data[i]);
                }
                if (passed.Count > 0)
                    Pass(passed.ToArray());
                return;
            }
            foreach (byte b in data)
            {
                if (Mode == Mode.Firmware)
                    FirmwareByte((char)b);
                else
                    BootloaderByte((char)b);
            }
        }

        void Pass(byte[] data)
        {
            if (Mode == Mode.Nucleus)
                Nucleus.OnInput(data);
            else
                Dmc.OnInput(data);
        }

        /// <summary>Replies "&lt;" + body + "*XX\r", XX the low byte of the body's character sum.</summary>
        internal static string Reply(string body)
        {
            int sum = 0;
            foreach (char c in body)
                sum += c;
            return "<" + body + "*" + (sum & 0xFF).ToString("X2") + "\r";
        }

        const string Ok = "<OK*9A\r";
        static readonly string Error = Reply("ERR");

        void FirmwareByte(char c)
        {
            if (c != '\r')
            {
                line.Append(c);
                return;
            }
            string text = line.ToString();
            line.Clear();
            int start = text.LastIndexOf('>');
            if (start < 0)
                return;
            string command = text.Substring(start + 1);
            Match checksum = Regex.Match(command, @"\*([0-9A-F]{2})$");
            if (checksum.Success)
            {
                command = command.Substring(0, checksum.Index);
                int sum = command.Sum(ch => (int)ch) & 0xFF;
                if (sum != Convert.ToInt32(checksum.Groups[1].Value, 16))
                {
                    Send(Error);
                    return;
                }
            }
            Commands.Add(command);
            Send(Firmware(command));
        }

        string Firmware(string command)
        {
            int comma = command.IndexOf(',');
            string name = comma < 0 ? command : command.Substring(0, comma);
            string argument = comma < 0 ? "" : command.Substring(comma + 1);
            switch (name)
            {
                case "SYS;INFO":
                    return Reply("SYS;INFO," + Versions["PROD"] + "," + Versions["SERIALNR"]);
                case "SYS;VERS":
                    StringBuilder report = new StringBuilder();
                    int index = 1;
                    foreach (string tag in VersionTags)
                        report.Append(Reply(string.Format("SYS;VERS,{0},\"{1}\",\"{2}\"", index++, tag, Version(tag))));
                    return report + Ok;
                case "SYS;NMEA":
                    return Ok;
                case "SYS;SERV":
                    unlocked = argument == ServicePassword;
                    return unlocked ? Ok : Error;
                case "SYS;PROD":
                    return unlocked && argument == ProductionPassword ? Ok : Error;
                case "SYS;OPT":
                    return unlocked && argument == OptionPassword ? Ok : Error;
                case "WMM;INFO":
                    return Reply("WMM;INFO," + WmmSet) + Ok;
            }
            if (!unlocked)
                return Error;
            switch (name)
            {
                case "SYS;BTL":
                    Mode = Mode.Bootloader;
                    return Ok;
                case "LRF;TRNS":
                    Mode = Mode.Nucleus;
                    Nucleus.Enter();
                    return Ok;
                case "DMC;TRNS":
                    Mode = Mode.Dmc;
                    Dmc.Enter();
                    return Ok;
                case "WMM;CLR":
                    pendingCoefficients = new List<string>();
                    return Ok;
                case "WMM;SET":
                    if (!Regex.IsMatch(argument, @"^\d+,\d+(,[+-]?\d+\.\d+f){4}$"))
                        return Error;
                    pendingCoefficients.Add(argument);
                    return Ok;
                case "WMM;SIFO":
                    pendingSet = argument;
                    return Ok;
                case "WMM;STOR":
                    WmmCoefficients.Clear();
                    WmmCoefficients.AddRange(pendingCoefficients);
                    if (pendingSet != null)
                        WmmSet = pendingSet;
                    return Ok;
            }
            // Any other SYS setting is configuration: SYS;<NAME>,<value>.
            if (Regex.IsMatch(name, @"^SYS;[A-Z]+$") && comma > 0)
            {
                Configuration[name.Substring(4)] = argument;
                return Ok;
            }
            return Error;
        }

        string Version(string tag)
        {
            switch (tag)
            {
                case "LRFSW": return Nucleus.FirmwareVersion ?? Versions[tag];
                case "LRFDSP": return Nucleus.DspVersion ?? Versions[tag];
                case "DMCSW": return Dmc.FirmwareVersion ?? Versions[tag];
                case "BTL": return BootloaderVersion;
            }
            return Versions[tag];
        }

        void BootloaderByte(char c)
        {
            if (line.Length == 0 && c == 'U')
            {
                Send("U");
                return;
            }
            if (line.Length == 0 && (c == 'X' || c == '\r'))
                return;
            if (c != '\n')
            {
                if (c != '\r')
                    line.Append(c);
                return;
            }
            string command = line.ToString().Trim();
            line.Clear();
            if (loading && command.StartsWith("S"))
            {
                // A record line is echoed first; its answer follows once it is written.
                Send(command + "\n");
                Thread.Sleep(20);
            }
            if (command.Length > 0)
                Send(Bootloader(command) + "\n");
        }

        string Bootloader(string command)
        {
            if (loading && command.StartsWith("S"))
                return Record(command);
            switch (command)
            {
                case "helo guest":
                    return "+OK welcome";
                case "pass 313":
                    return "+OK";
                case "sysv":
                    return "+OK ARM7 " + BootloaderName + " " + BootloaderVersion;
                case "ease applic":
                    Application.Clear();
                    ApplicationValid = false;
                    imageComplete = false;
                    return "+OK";
                case "load":
                    loading = true;
                    return "+OK";
                case "mapp set":
                    ApplicationValid = imageComplete;
                    return ApplicationValid ? "+OK" : "-ERR no image";
                case "exec applic":
                    if (!ApplicationValid)
                        return "-ERR no application";
                    string version = FindVersion(Application.Values.ToArray());
                    if (version != null)
                        Versions["SW"] = version;
                    Mode = Mode.Firmware;
                    unlocked = false;
                    return "";
            }
            return "-ERR unknown command";
        }

        string Record(string record)
        {
            byte[] bytes;
            try
            {
                bytes = Enumerable.Range(0, (record.Length - 2) / 2).Select(i => Convert.ToByte(record.Substring(2 + 2 * i, 2), 16)).ToArray();
            }
            catch (FormatException)
            {
                return "-ERR format";
            }
            int sum = 0;
            for (int i = 0; i < bytes.Length - 1; i++)
                sum += bytes[i];
            if (bytes.Length < 2 || bytes[0] != bytes.Length - 1 || (byte)~sum != bytes[bytes.Length - 1])
                return "-ERR checksum";
            char type = record[1];
            int addressLength = "019".IndexOf(type) >= 0 ? 2 : "28".IndexOf(type) >= 0 ? 3 : 4;
            long address = 0;
            for (int i = 0; i < addressLength; i++)
                address = address << 8 | bytes[1 + i];
            if (type == '1' || type == '2' || type == '3')
            {
                for (int i = 1 + addressLength; i < bytes.Length - 1; i++)
                    Application[address++] = bytes[i];
            }
            else if (type == '7' || type == '8' || type == '9')
            {
                loading = false;
                imageComplete = true;
            }
            return "+OK";
        }

        /// <summary>The text after "VERS:" in an image (letters, digits, '.', '-', '/').</summary>
        public static string FindVersion(byte[] image)
        {
            Match match = Regex.Match(Encoding.ASCII.GetString(image), @"VERS:([A-Z0-9.\-/]+)");
            return match.Success ? match.Groups[1].Value : null;
        }
    }
}
