using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace CommLib
{
    /// <summary>
    /// Thin wrapper that passes each call on to System.IO.Ports.SerialPort.
    /// </summary>
    class SerialChannel : ICommChannel
    {
        // Setup 
        private SerialPort sp;
        private string portName;

        // Instances are created by a factory.
        public SerialChannel(string pportName, CommConfig.SerialConfig config)
        {
            portName = pportName;
            sp = new SerialPort();
            sp.PortName = portName;
            sp.StopBits = config.stopBits;
            sp.Parity = config.parity;
            sp.DataBits = config.dataBits;
            sp.BaudRate = config.baudRate;
            // A ReadTimeout of -1 means infinite, so ReadByte and Read block until data arrives.
            sp.ReadTimeout = -1;
            sp.ReadBufferSize = 16384;
        }

        #region ICommChannel Implementation

        // Open connection to serial port.
        public void Open()
        {
            sp.Open();
        }

        // Close connection to serial port.
        public void Close()
        {
            // The guard lets Close be called when the port is already closed, or was never opened,
            // without throwing.
            if (IsOpen)
                sp.Close();
        }

        // Check if the channel opened.
        public bool IsOpen
        {
            get { return sp != null && sp.IsOpen; }
        }

        // Retrieve serial port name.
        public string PortName
        {
            get { return portName; }
        }

        // Get not yet read data amount.
        public int BytesToRead
        {
            get { return sp.BytesToRead; }
        }

        // Discard Rx buffer data
        public void DiscardInBuffer()
        {
            sp.DiscardInBuffer();
        }

        // Discard Tx buffer
        public void DiscardOutBuffer()
        {
            sp.DiscardOutBuffer();
        }

        // Read whole buffer data as ASCII text
        public string ReadExisting()
        {
            // Mono's SerialPort.ReadExisting waits for data when none is buffered and the read
            // timeout is infinite; .NET returns an empty string at once, as the callers expect.
            if (sp.BytesToRead == 0)
                return "";
            return sp.ReadExisting();
        }

        // Read 1 byte from the channel.
        public int ReadByte()
        {
            return sp.ReadByte();
        }

        // Read 1 byte from serial port channel with timeout. Blocking code.
        public int ReadByteWithTimeout(int timeout)
        {
            // The timeout only applies to this call. The finally block puts back the infinite
            // timeout even when ReadByte throws TimeoutException.
            sp.ReadTimeout = timeout;

            try
            {
                return sp.ReadByte();
            }
            finally
            {
                sp.ReadTimeout = -1;
            }
        }

        // Read byte array from channel.
        public int Read(byte[] bytes, int offset, int count)
        {
            // The request is limited to the bytes already buffered, so the read never waits. If
            // nothing is buffered the count is 0 and the call returns 0.
            var readBytes = Math.Min(bytes.Length, Math.Min(count, BytesToRead));
            return sp.Read(bytes, offset, readBytes);
        }

        // Write ASCII string into serial port.
        public void Write(string s)
        {
            // SerialPort encodes the text with its Encoding property, which is ASCII by default.
            sp.Write(s);
        }

        // Write byte array to serial port.
        public void Write(byte[] bytes)
        {
            sp.Write(bytes, 0, bytes.Length);
        }

        // Write byte array to serial port.
        public void Write(byte[] buffer, int offset, int count)
        {
            sp.Write(buffer, offset, count);
        }
        #endregion
        #region Static Part

        // Allows to detect serial port device.
        public static bool DetectDevice(string portName)
        {
            // This only checks that the port name exists in the system. It does not show that a
            // device is answering on it.
            var portNames = new List<string>(SerialPort.GetPortNames());
            return portNames.Contains(portName);
        }

        #endregion
    }
}
