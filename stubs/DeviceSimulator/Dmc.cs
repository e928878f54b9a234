// Part of the device stand-in: the DMC bootloader behind ">DMC;TRNS". It echoes every byte, takes
// 3-byte commands (address low, middle, high nibble with the command in the high nibble), and
// keeps the flash from 0x0C0000 to 0x0FFFFF.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceSimulator
{
    public class Dmc
    {
        public enum State { BeforeBreak, Commands, Firmware }
        public const int FlashStart = 0x0C0000;

        readonly Device device;
        public State Mode { get; private set; }
        public readonly byte[] Flash = Enumerable.Repeat((byte)0xFF, 0x40000).ToArray();
        public bool LockBit = true;
        public string FirmwareVersion;

        readonly List<byte> pending = new List<byte>();
        byte lastWriteByte;
        int lastWriteAddress = -1;
        bool statusMode, pageProgram;
        bool verifyAltered;

        public Dmc(Device pdevice)
        {
            device = pdevice;
        }

        internal void Enter()
        {
            // The DMC starts its bootloader when transparency opens.
            Mode = State.BeforeBreak;
            pending.Clear();
            verifyAltered = false;
        }

        bool Silent
        {
            get { return device.Faults.Contains("dmc-silent"); }
        }

        internal void OnInput(byte[] data)
        {
            if (Silent || Mode == State.Firmware)
                return;
            foreach (byte b in data)
            {
                if (Mode == State.BeforeBreak)
                {
                    if (b == 'U')
                        device.Send("U");
                    else if (b == 0)
                        pending.Add(b);
                    continue;
                }
                device.Send(new[] { b });
                pending.Add(b);
                Execute();
            }
        }

        internal void OnSilence(TimeSpan silence)
        {
            if (pending.Count == 1 && pending[0] == 0 && silence.TotalMilliseconds >= 30 && !Silent && Mode != State.Firmware)
            {
                // A break.
                pending.Clear();
                Mode = State.Commands;
                device.Send("2");
            }
        }

        void Execute()
        {
            if (pending.Count < 3)
                return;
            int command = pending[2] & 0xF0;
            int address = (pending[2] & 0x0F) << 16 | pending[1] << 8 | pending[0];
            int length = command == 0x10 ? 4 : command == 0x40 ? 5 : 3;
            if (pending.Count < length)
                return;
            byte[] args = pending.Skip(3).ToArray();
            pending.Clear();
            switch (command)
            {
                case 0x00:
                    LockBit = address != 0;
                    if (address == 0)
                        device.Send("$");
                    break;
                case 0x10:
                    WriteByte(address, args[0]);
                    break;
                case 0x20:
                    device.Send(new[] { statusMode ? (byte)0x80 : Read(address) });
                    break;
                case 0x40:
                    if (pageProgram)
                    {
                        Program(address, args[0]);
                        Program(address + 1, args[1]);
                    }
                    break;
                case 0x80:
                    byte[] word = { Read(address), Read(address + 1) };
                    if (device.Faults.Contains("dmc-verify") && !verifyAltered && word[0] != 0xFF)
                    {
                        verifyAltered = true;
                        word[0] ^= 0x01;
                    }
                    device.Send(word);
                    break;
                case 0xF0:
                    Mode = State.Firmware;
                    FirmwareVersion = Device.FindVersion(Flash) ?? FirmwareVersion;
                    break;
            }
        }

        void WriteByte(int address, byte value)
        {
            switch (value)
            {
                case 0x70: statusMode = true; pageProgram = false; break;
                case 0xFF: statusMode = false; pageProgram = false; break;
                case 0x41: pageProgram = true; statusMode = true; break;
                case 0xD0:
                    if (lastWriteByte == 0x20 && lastWriteAddress == address)
                        Erase(address);
                    statusMode = true;
                    break;
            }
            lastWriteByte = value;
            lastWriteAddress = address;
        }

        static readonly int[][] Blocks =
        {
            new[] { 0x0FC000, 0x0FFFFF }, new[] { 0x0FA000, 0x0FBFFF }, new[] { 0x0F8000, 0x0F9FFF }, new[] { 0x0F0000, 0x0F7FFF },
            new[] { 0x0E0000, 0x0EFFFF }, new[] { 0x0D0000, 0x0DFFFF }, new[] { 0x0C0000, 0x0CFFFF },
        };

        void Erase(int address)
        {
            foreach (int[] block in Blocks)
            {
                if (address >= block[0] && address <= block[1])
                {
                    for (int a = block[0]; a <= block[1]; a++)
                        Flash[a - FlashStart] = 0xFF;
                }
            }
        }

        void Program(int address, byte value)
        {
            if (address >= FlashStart && address - FlashStart < Flash.Length)
                Flash[address - FlashStart] &= value;
        }

        byte Read(int address)
        {
            return address >= FlashStart && address - FlashStart < Flash.Length ? Flash[address - FlashStart] : (byte)0xFF;
        }
    }
}
