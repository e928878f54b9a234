// The device stand-in as a program:
//   mono DeviceSimulator.exe /dev/ttyUSB7 [--version TAG=VALUE]... [--bootloader NAME VERSION]
//        [--mc-bootloader MAJOR.MINOR] [--fault NAME]...
// TAG is one of PROD, ART, OPTART, SERIALNR, SW, OPT, HW, LRFSW, LRFDSP, DMCSW; faults: silent
// (answers nothing), mc-verify, mc-config, param, dsp-echo, dmc-verify,
// dmc-silent. It runs until it is stopped (Ctrl+C or kill).
using System;
using System.Threading;

namespace DeviceSimulator
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: DeviceSimulator.exe <port link, e.g. /dev/ttyUSB7> [--version TAG=VALUE]... [--bootloader NAME VERSION] [--mc-bootloader MAJOR.MINOR] [--fault NAME]...");
                return 2;
            }
            Device device = new Device();
            for (int i = 1; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--version":
                        string[] pair = args[++i].Split(new[] { '=' }, 2);
                        device.Versions[pair[0]] = pair[1];
                        break;
                    case "--bootloader":
                        device.BootloaderName = args[++i];
                        device.BootloaderVersion = args[++i];
                        break;
                    case "--mc-bootloader":
                        string[] version = args[++i].Split('.');
                        device.Nucleus.McBootloaderMajor = int.Parse(version[0]);
                        device.Nucleus.McBootloaderMinor = int.Parse(version[1]);
                        break;
                    case "--fault":
                        device.Faults.Add(args[++i]);
                        break;
                    default:
                        Console.Error.WriteLine("unknown option " + args[i]);
                        return 2;
                }
            }
            device.Start(args[0]);
            Console.WriteLine("Device stand-in on " + args[0]);
            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => device.Dispose();
            stop.WaitOne();
            device.Dispose();
            return 0;
        }
    }
}
