using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

using LibUsbDotNet;
using LibUsbDotNet.Main;

namespace CommLib
{
    /// <summary>
    /// Channel over LibUsbDotNet that copies each received endpoint packet into an in-memory
    /// stream, so reads are served from that stream and never straight from the device.
    /// </summary>
    class UsbChannel : ICommChannel
    {
        // Constants
        private const int ReadTimeout = 1000;         // milliseconds
        private const int WriteTimeout = 2000;        // milliseconds
        private const int BufferSize = 4096;          // bytes

        // Setup
        private CommConfig.UsbConfig config;

        // Variables
        private int vendorId;
        private int deviceId;
        private UsbDevice device;
        private IUsbDevice wholeDevice;
        private UsbEndpointReader reader;
        private UsbEndpointWriter writer;

        // It seems that LibUsbDotNet 2.2.3 has a bug: it doesn't correctly close
        // USB devices. Opened LibUsb devices are collected in a static list.
        static List<UsbDevice> devices = new List<UsbDevice>();

        // Buffer shared by reader and writer - used a buffer stream as to keep
        // and control the order of received data and number of bytes remaining.
        private MemoryStream buffer = new MemoryStream(BufferSize);

        // Instances are created by a factory.
        public UsbChannel(CommConfig.UsbConfig usbConfig)
        {
            config = usbConfig;
        }

        #region Static Part

        // Opens connection to one of USB devices provided in 'devices' and returns a device instance.
        private static UsbDevice TryOpenDevice(IEnumerable<KeyValuePair<int, int>> devices, out int vendorId, out int deviceId)
        {
            foreach (KeyValuePair<int, int> pair in devices)
            {
                vendorId = pair.Key;
                deviceId = pair.Value;

                // The finder matches on vendor and product ID, so the first pair in the list that
                // finds a registered device wins and later pairs are not tried.
                var finder = new UsbDeviceFinder(vendorId, deviceId);
                // Added due to the problem with LibUsbDotNet 2.2.3
                // When finder doens't find a device, USB channel hangs
                // for around 5 seconds, then fails without Connected property set
                var UsbRegDev = UsbDevice.AllDevices.Find(finder);
                // Checking the registered device list first lets a missing device be skipped at
                // once instead of going through OpenUsbDevice.
                if (UsbRegDev == null)
                    continue;
                // The out IDs already hold this pair, so the caller can format the device that was
                // actually opened.
                return UsbDevice.OpenUsbDevice(finder);
            }

            // Zero IDs on the out parameters mean no listed device was found; with an empty list
            // this is returned straight away.
            vendorId = 0;
            deviceId = 0;
            return null;
        }

        // Allows to detect USB device.
        public static bool DetectDevice(IEnumerable<KeyValuePair<int, int>> devices)
        {
            int vid, pid;
            // Detection opens the device for real and closes it again, so it can fail while
            // another channel holds the device open.
            var device = TryOpenDevice(devices, out vid, out pid);

            if (device != null)
            {
                device.Close();
                return true;
            }

            return false;
        }

        #endregion

        #region ICommChannel Implementation

        // Open connection to USB device.
        public void Open()
        {
            // When no device is found, vendorId and deviceId are left at 0 and the error message
            // shows VID:0000&PID:0000.
            device = TryOpenDevice(config.devices, out vendorId, out deviceId);
            var devId = CommConfig.UsbConfig.FormatDevice(vendorId, deviceId);

            if (device == null)
                throw new ChannelError("Moskito USB Device not found or disconnected: {0}", devId);
            // The device goes into the static list before the driver and interface checks; a
            // throw further down closes it and takes it out of the list again.
            devices.Add(device);
            try
            {
                wholeDevice = device as IUsbDevice;

                if (wholeDevice == null)
                    throw new ChannelError("Bad USB device driver. Not all required features are supported for device: {0}", devId);

                // Configuration 1 must be selected before the interface can be claimed.
                wholeDevice.SetConfiguration(1);
                if (!wholeDevice.ClaimInterface(config.interfaceIdx))
                    throw new ChannelError("Could not claim USB device interface. Device: {0}, interface: {1}", devId, config.interfaceIdx);

                // The endpoint numbers from the config are cast to a byte, so only the low 8 bits
                // are kept (for example 0x81 becomes ReadEndpointID 0x81).
                reader = device.OpenEndpointReader((ReadEndpointID)(byte)config.readEndPoint);
                writer = device.OpenEndpointWriter((WriteEndpointID)(byte)config.writeEndPoint);
                if (reader == null)
                    throw new ChannelError("Could not open USB device reader endpoint. Device: {0}, endpoint: {1:X2}", devId, config.readEndPoint);
                if (writer == null)
                    throw new ChannelError("Could not open USB device writer endpoint. Device: {0}, endpoint: {1:X2}", devId, config.writeEndPoint);
            }
            catch
            {
                Close();
                throw;
            }

            // Enable reception and add buffering and data receivement signaling.
            reader.DataReceivedEnabled = true;
            // The handler is added on every Open, and Close never removes it. Reopening the same
            // instance therefore adds a second subscription to a new reader, not to the disposed
            // one.
            reader.DataReceived += OnRxEndPointData;
            reader.ReadBufferSize = 8 * 1024;
            // Leftover data from a previous session is dropped so that reads start clean.
            buffer.SetLength(0);
        }

        // Close connection to USB device.
        public void Close()
        {
            // Endpoint teardown happens only while the device reports itself open, and only for the
            // parts that an Open which threw did get to. The fields are reset in every case, so
            // Close can be called more than once.
            if (IsOpen)
            {
                if (reader != null)
                    reader.DataReceivedEnabled = false;
                // Stopping reception and aborting pending transfers before Dispose keeps the data
                // event from firing into a disposed reader.
                if (reader != null)
                    reader.Abort();
                if (writer != null)
                    writer.Abort();
                
                if (reader != null)
                    reader.Dispose();
                if (writer != null)
                    writer.Dispose();
                if (wholeDevice != null)
                    wholeDevice.ReleaseInterface(config.interfaceIdx);
                device.Close();
            }
            // Removing a null device after a failed Open is harmless, because List.Remove just
            // returns false.
            devices.Remove(device);
            writer = null;
            reader = null;
            device = null;
            wholeDevice = null;
        }

        // Check if the channel opened.
        public bool IsOpen
        {
            get { return device != null && device.IsOpen; }
        }

        // Retrieve USB device IDs.
        public string PortName
        {
            get { return "USB (" + CommConfig.UsbConfig.FormatDevice(vendorId, deviceId) + ")"; }
        }

        // Retrieve not yet read data amount.
        public int BytesToRead
        {
            // The unread bytes are those between the read position and the end of the stream.
            // Received data is appended at the end, and reads move the position forward.
            get { return (int)(buffer.Length - buffer.Position); }
        }

        // Discard Rx buffer data
        public void DiscardInBuffer()
        {
            // The stream is cleared under the same lock that the receive handler uses, so a packet
            // being appended is not cut in half.
            lock (this)
            {
                buffer.SetLength(0);
            }
        }

        // Discard Tx buffer
        public void DiscardOutBuffer()
        {
            writer.Flush();
        }

        // Read whole buffer data as ASCII text
        public string ReadExisting()
        {
            string s;
            lock (this)
            {
                // GetBuffer returns the whole backing array, so the offset and count must be
                // limited to the unread part. Bytes above 0x7F are decoded as '?'.
                s = Encoding.ASCII.GetString(buffer.GetBuffer(), (int)buffer.Position, BytesToRead);
                // The lock is re-entrant, so calling the locking DiscardInBuffer from inside it
                // does not deadlock.
                DiscardInBuffer();
            }
            return s;
        }

        // Read 1 byte from the channel - not thread safe - return -1 if none is present.
        public int ReadByte()
        {
            // The count is checked under the lock that the receive handler appends under.
            var bytes = new byte[1];
            lock (this)
            {
                if (BytesToRead < 1) return -1;
                buffer.Read(bytes, 0, 1);
            }
            return bytes[0];
        }

        // Read 1 byte from USB channel with timeout. Blocking code.
        public int ReadByteWithTimeout(int timeout)
        {
            var stopWatch = new System.Diagnostics.Stopwatch();
            stopWatch.Start();

            // This busy-waits on the CPU without sleeping. A timeout of 0 or less throws at once,
            // even if data is already waiting.
            while (stopWatch.ElapsedMilliseconds < timeout)
            {
                if (BytesToRead > 0)
                    return ReadByte();
            }
            throw new TimeoutException();
        }

        // Read byte array from channel.
        public int Read(byte[] bytes, int offset, int count)
        {
            int readBytes = 0;
            lock (this)
            {
                // The count is limited by the unread bytes and by bytes.Length. The offset is not
                // included, so offset + count can still go past the end of the array.
                readBytes = Math.Min(bytes.Length, Math.Min(count, BytesToRead));
                buffer.Read(bytes, offset, readBytes);
            }
            return readBytes;
        }

        // Write string into USB channel.
        public void Write(string s)
        {
            var bytes = ASCIIEncoding.ASCII.GetBytes(s);
            Write(bytes);
        }

        // Write byte to USB channel.
        public void Write(byte[] bytes)
        {
            Write(bytes, 0, bytes.Length);
        }

        // Write byte array to USB channel.
        public void Write(byte[] bytes, int offset, int count)
        {
            // http://sourceforge.net/p/libusbdotnet/discussion/608691/thread/934926c7
            int transferred;
            ErrorCode result;
            lock (this)
            {
                // The number of bytes actually transferred is not checked; only the error code
                // decides success or failure.
                result = writer.Write(bytes, offset, count, WriteTimeout, out transferred);
            }
            if (result != ErrorCode.Success)
                throw new ChannelError("Writing to USB channel failed: {0}", Enum.GetName(typeof(ErrorCode), result));
        }

        // Receive event handler.
        private void OnRxEndPointData(object sender, EndpointDataEventArgs e)
        {
            lock (this)
            {
                // Keep the position and revert back later after writing the new data at the end.
                long pos = buffer.Position;
                // The new data is appended at the end, and then the read position is put back.
                // This keeps FIFO order without losing any unread bytes.
                buffer.Position = buffer.Length;
                buffer.Write(e.Buffer, 0, e.Count);
                buffer.Position = pos;
            }
        }
        #endregion
    }
}
