// Stand-in for the LibUsbDotNet library, which no package registry serves. It holds only the
// members CommLib.UsbChannel calls. It lists one USB device when the environment variable
// MOSKITO_USB_DEVICE names it as "<vendor id>:<product id>:<serial port>" (ids in hex, e.g.
// "0483:5740:/dev/ttyUSB7"); the device's bulk endpoints read and write that serial port, which is
// where the device stand-in (stubs/DeviceSimulator) listens. Without the variable no device is
// listed.
using System;
using System.IO.Ports;
using System.Threading;
using LibUsbDotNet.Main;

namespace LibUsbDotNet.Main
{
    public enum ErrorCode
    {
        Success = 0,
        IoTimedOut = -7,
        DeviceNotOpen = -5,
    }

    public enum ReadEndpointID : byte
    {
        Ep01 = 0x81, Ep02 = 0x82, Ep03 = 0x83, Ep04 = 0x84,
    }

    public enum WriteEndpointID : byte
    {
        Ep01 = 0x01, Ep02 = 0x02, Ep03 = 0x03, Ep04 = 0x04,
    }

    public class UsbDeviceFinder
    {
        public UsbDeviceFinder(int vid, int pid)
        {
            Vid = vid;
            Pid = pid;
        }

        public int Vid { get; private set; }
        public int Pid { get; private set; }
    }

    /// <summary>
    /// One listed device: its ids and the serial port that carries its endpoints.
    /// </summary>
    public class UsbRegistry
    {
        public int Vid;
        public int Pid;
        public string PortName;
    }

    public class UsbRegDeviceList
    {
        private readonly UsbRegistry registry;

        internal UsbRegDeviceList(UsbRegistry pregistry)
        {
            registry = pregistry;
        }

        public UsbRegistry Find(UsbDeviceFinder finder)
        {
            if (registry != null && registry.Vid == finder.Vid && registry.Pid == finder.Pid)
                return registry;
            return null;
        }
    }

    public class EndpointDataEventArgs : EventArgs
    {
        internal EndpointDataEventArgs(byte[] buffer, int count)
        {
            Buffer = buffer;
            Count = count;
        }

        public byte[] Buffer { get; private set; }
        public int Count { get; private set; }
    }
}

namespace LibUsbDotNet
{
    public interface IUsbDevice
    {
        bool SetConfiguration(byte config);
        bool ClaimInterface(int interfaceID);
        bool ReleaseInterface(int interfaceID);
    }

    public class UsbDevice : IUsbDevice
    {
        private SerialPort port;

        private UsbDevice(UsbRegistry registry)
        {
            port = new SerialPort(registry.PortName, 115200);
            port.Open();
        }

        public static UsbRegDeviceList AllDevices
        {
            get
            {
                string setting = Environment.GetEnvironmentVariable("MOSKITO_USB_DEVICE");
                if (String.IsNullOrEmpty(setting))
                    return new UsbRegDeviceList(null);
                string[] parts = setting.Split(new[] { ':' }, 3);
                return new UsbRegDeviceList(new UsbRegistry
                {
                    Vid = Convert.ToInt32(parts[0], 16),
                    Pid = Convert.ToInt32(parts[1], 16),
                    PortName = parts[2],
                });
            }
        }

        public static UsbDevice OpenUsbDevice(UsbDeviceFinder finder)
        {
            UsbRegistry registry = AllDevices.Find(finder);
            return registry == null ? null : new UsbDevice(registry);
        }

        public bool IsOpen
        {
            get { return port != null && port.IsOpen; }
        }

        public bool Close()
        {
            if (port != null)
                port.Close();
            port = null;
            return true;
        }

        /// <summary>
        /// Changes nothing and only reports whether the serial port is open, whereas LibUsbDotNet
        /// sends the configuration to the device.
        /// </summary>
        public bool SetConfiguration(byte config)
        {
            return IsOpen;
        }

        /// <summary>The device has the two interfaces of a serial device: 0 (control) and 1 (data).</summary>
        public bool ClaimInterface(int interfaceID)
        {
            return IsOpen && interfaceID >= 0 && interfaceID <= 1;
        }

        /// <summary>
        /// Reports success even for an interface that was never claimed or a closed device, whereas
        /// LibUsbDotNet releases the claim and can fail.
        /// </summary>
        public bool ReleaseInterface(int interfaceID)
        {
            return true;
        }

        /// <summary>
        /// The endpoint ID is ignored: every reader and writer here works on the same serial port,
        /// whereas LibUsbDotNet opens the endpoint with the given address.
        /// </summary>
        public UsbEndpointReader OpenEndpointReader(ReadEndpointID readEndpointID)
        {
            return IsOpen ? new UsbEndpointReader(port) : null;
        }

        public UsbEndpointWriter OpenEndpointWriter(WriteEndpointID writeEndpointID)
        {
            return IsOpen ? new UsbEndpointWriter(port) : null;
        }
    }

    /// <summary>
    /// Raises DataReceived from a thread of its own for every packet read while enabled.
    /// </summary>
    public class UsbEndpointReader : IDisposable
    {
        private readonly SerialPort port;
        private Thread thread;
        private volatile bool running;

        internal UsbEndpointReader(SerialPort pport)
        {
            port = pport;
            ReadBufferSize = 4096;
        }

        public event EventHandler<EndpointDataEventArgs> DataReceived;

        public int ReadBufferSize { get; set; }

        public bool DataReceivedEnabled
        {
            get { return running; }
            set
            {
                if (value == running)
                    return;
                running = value;
                if (value)
                {
                    thread = new Thread(ReadLoop) { IsBackground = true };
                    thread.Start();
                }
                else if (thread != null && thread != Thread.CurrentThread)
                {
                    thread.Join();
                }
            }
        }

        private void ReadLoop()
        {
            try
            {
                while (running)
                {
                    int count = port.IsOpen ? port.BytesToRead : 0;
                    if (count == 0)
                    {
                        Thread.Sleep(1);
                        continue;
                    }
                    byte[] packet = new byte[Math.Min(count, ReadBufferSize)];
                    count = port.Read(packet, 0, packet.Length);
                    EventHandler<EndpointDataEventArgs> handler = DataReceived;
                    if (handler != null)
                        handler(this, new EndpointDataEventArgs(packet, count));
                }
            }
            catch (Exception)
            {
                running = false;
            }
        }

        public void Abort()
        {
            DataReceivedEnabled = false;
        }

        public void Dispose()
        {
            Abort();
        }
    }

    public class UsbEndpointWriter : IDisposable
    {
        private readonly SerialPort port;

        internal UsbEndpointWriter(SerialPort pport)
        {
            port = pport;
        }

        public ErrorCode Write(byte[] buffer, int offset, int count, int timeout, out int transferLength)
        {
            transferLength = 0;
            if (!port.IsOpen)
                return ErrorCode.DeviceNotOpen;
            port.WriteTimeout = timeout;
            try
            {
                port.Write(buffer, offset, count);
            }
            catch (TimeoutException)
            {
                return ErrorCode.IoTimedOut;
            }
            transferLength = count;
            return ErrorCode.Success;
        }

        public void Flush()
        {
            if (port.IsOpen)
                port.DiscardOutBuffer();
        }

        /// <summary>
        /// Does nothing in this stub, whereas LibUsbDotNet's Abort cancels transfers still pending
        /// on the endpoint.
        /// </summary>
        public void Abort()
        {
        }

        public void Dispose()
        {
        }
    }
}
