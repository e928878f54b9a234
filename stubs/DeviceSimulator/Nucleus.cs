// Part of the device stand-in: the Nucleus module behind ">LRF;TRNS", with its firmware (text
// commands, parameter table), its main controller bootloader (framed binary protocol, 64 KB
// flash, configuration bytes) and its DSP loader (echoes what it is sent).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DeviceSimulator
{
    public class Nucleus
    {
        public enum State { Firmware, McBootloader, DspLoader }
        const byte STX = 0x0F, ETX = 0x04, DLE = 0x05;
        public const int ParameterCount = 64;

        readonly Device device;
        public State Mode { get; private set; }
        public readonly byte[] Flash = Enumerable.Repeat((byte)0xFF, 0x10000).ToArray();
        public readonly Dictionary<byte, byte> ConfigurationBytes = new Dictionary<byte, byte>();
        public readonly int[] Parameters = new int[ParameterCount];
        public string DspImage;
        public string FirmwareVersion, DspVersion;
        public int McBootloaderMajor = 1, McBootloaderMinor = 1;

        readonly StringBuilder line = new StringBuilder();
        readonly List<byte> frame = new List<byte>();
        int frameState;
        readonly StringBuilder dspInput = new StringBuilder();
        bool echoAltered;

        public Nucleus(Device pdevice)
        {
            device = pdevice;
        }

        internal void Enter()
        {
            line.Clear();
        }

        internal void OnInput(byte[] data)
        {
            foreach (byte b in data)
            {
                switch (Mode)
                {
                    case State.Firmware: FirmwareByte((char)b); break;
                    case State.McBootloader: FrameByte(b); break;
                    case State.DspLoader: DspByte(b); break;
                }
            }
        }

        void FirmwareByte(char c)
        {
            if (c == '\n')
                return;
            if (c != '\r')
            {
                line.Append(c);
                if (line.ToString().EndsWith("CHANGESOFTWARE"))
                {
                    line.Clear();
                    device.Send("CHANGESOFTWARE");
                    Mode = State.DspLoader;
                    dspInput.Clear();
                    echoAltered = false;
                }
                return;
            }
            string command = line.ToString().Trim();
            line.Clear();
            device.Send(Firmware(command));
            if (command == ">Cb7")
            {
                Mode = State.McBootloader;
                frameState = 0;
            }
        }

        string Firmware(string command)
        {
            if (command == ">Is")
                return "<NUCLEUS LRF " + (FirmwareVersion ?? device.Versions["LRFSW"]) + "/DSP " + (DspVersion ?? device.Versions["LRFDSP"]) + ">\r";
            if (command == ">Iv1" || command == ">Iv")
                return "<Nucleus firmware " + (FirmwareVersion ?? device.Versions["LRFSW"]) + "\rDSP firmware " + (DspVersion ?? device.Versions["LRFDSP"]) + "\r";
            if (command == ">Z98")
                return "<>zB8\r";
            if (command == ">Zh")
            {
                StringBuilder list = new StringBuilder("<");
                for (int id = 0; id < ParameterCount; id++)
                {
                    int value = Parameters[id] + (device.Faults.Contains("param") ? 1 : 0);
                    list.AppendFormat("PARAM{0:D3}   {1}\r\n", id, value);
                }
                return list + ">";
            }
            if (command.StartsWith(">Zs"))
            {
                string[] parts = command.Substring(3).Split(',');
                int id, value;
                if (parts.Length != 2 || !int.TryParse(parts[0], out id) || !int.TryParse(parts[1], out value) || id < 0 || id >= ParameterCount)
                    return "<?\r";
                Parameters[id] = value;
                return "<";
            }
            if (command == ">Io")
                return "";
            // >Cb1, >Cb7, >Xp, >Xo, >Zf1 and every other line are taken with a prompt.
            return "<";
        }

        void FrameByte(byte b)
        {
            // 0: waiting for STX, 1: after one STX, 2: body, 3: body after DLE.
            switch (frameState)
            {
                case 0: frameState = b == STX ? 1 : 0; break;
                case 1: frameState = b == STX ? 2 : 0; frame.Clear(); break;
                case 2:
                    if (b == DLE) frameState = 3;
                    else if (b == ETX) { frameState = 0; OnFrame(frame.ToArray()); }
                    else frame.Add(b);
                    break;
                case 3: frame.Add(b); frameState = 2; break;
            }
        }

        void OnFrame(byte[] body)
        {
            if (body.Length < 2 || body.Aggregate(0, (sum, b) => sum + b) % 256 != 0)
                return;
            byte[] command = body.Take(body.Length - 1).ToArray();
            int address = command.Length >= 4 ? command[2] | command[3] << 8 : 0;
            switch (command[0])
            {
                case 0:
                    SendFrame(0, 2, (byte)McBootloaderMinor, (byte)McBootloaderMajor);
                    break;
                case 3:
                    for (int i = 0; i < command[1] * 64 && address + i < Flash.Length; i++)
                        Flash[address + i] = 0xFF;
                    SendFrame(3);
                    break;
                case 2:
                    for (int i = 0; i < command[1] * 8; i++)
                        Flash[address + i] &= command[5 + i];
                    SendFrame(2);
                    break;
                case 1:
                    byte[] data = new byte[command[1]];
                    Array.Copy(Flash, address, data, 0, data.Length);
                    if (device.Faults.Contains("mc-verify"))
                        data[0] ^= 0x01;
                    SendFrame(command.Take(5).Concat(data).ToArray());
                    break;
                case 7:
                    ConfigurationBytes[command[2]] = (byte)(command[5] ^ (device.Faults.Contains("mc-config") ? 0x01 : 0x00));
                    SendFrame(7);
                    break;
                case 6:
                    byte value;
                    ConfigurationBytes.TryGetValue(command[2], out value);
                    SendFrame(6, 1, command[2], 0, 0x30, value);
                    break;
                case 8:
                    Mode = State.Firmware;
                    FirmwareVersion = Device.FindVersion(Flash) ?? FirmwareVersion;
                    break;
            }
        }

        void SendFrame(params byte[] body)
        {
            List<byte> frameOut = new List<byte> { STX, STX };
            byte sum = 0;
            foreach (byte b in body)
                sum += b;
            foreach (byte b in body.Concat(new[] { (byte)(~sum + 1) }))
            {
                if (b == STX || b == ETX || b == DLE)
                    frameOut.Add(DLE);
                frameOut.Add(b);
            }
            frameOut.Add(ETX);
            device.Send(frameOut.ToArray());
        }

        void DspByte(byte b)
        {
            dspInput.Append((char)b);
            string text = dspInput.ToString();
            if (text.EndsWith(">Shutdown\r\n"))
            {
                DspImage = text.Substring(0, text.Length - ">Shutdown\r\n".Length);
                // The image is "C", "00", a 4-digit address, a 6-digit length, then hex data.
                if (DspImage.Length > 13)
                {
                    string hex = DspImage.Substring(13);
                    byte[] data = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
                    DspVersion = Device.FindVersion(data) ?? DspVersion;
                }
                Mode = State.Firmware;
                line.Clear();
                return;
            }
            if (device.Faults.Contains("dsp-echo") && dspInput.Length > 10 && !echoAltered)
            {
                echoAltered = true;
                b ^= 0x01;
            }
            device.Send(new[] { b });
        }
    }
}
