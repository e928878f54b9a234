using System;
using System.Collections.Generic;
using System.Security.Cryptography;

// Unified abstraction for serial port and USB channels.
// Based on LibUsbDotNet and standard System.IO.Ports libraries.
namespace CommLib
{
    // An exception class abstracting underlying exception types.
    public class ChannelError : Exception
    {
        /// <summary>
        /// The message is built with String.Format, so any braces in msgFmt that are not format
        /// items must be doubled.
        /// </summary>
        public ChannelError(string msgFmt, params object[] fmtParams)
            : base(String.Format(msgFmt, fmtParams))
        { }
    }

    // A factory class for creating communication channels.
    public static class CommFactory
    {
        // Creates a serial port communication channel.
        public static ICommChannel CreateSerialChannel(string portName, CommConfig.SerialConfig config)
        {
            return new SerialChannel(portName, config);
        }

        // Creates a USB communication channel.
        public static ICommChannel CreateUsbChannel(CommConfig.UsbConfig config)
        {
            return new UsbChannel(config);
        }

        // Determines if device is connected to serial port.
        public static bool DetectSerialDevice(string portName)
        {
            return SerialChannel.DetectDevice(portName);
        }

        // Determines if device is plugged into USB port.
        // Device is one of supported configurations.
        public static bool DetectUsbDevice(IEnumerable<KeyValuePair<int, int>> devices)
        {
            // Detection opens and closes the first matching device to prove it is present.
            return UsbChannel.DetectDevice(devices);
        }
    }

    // An interface for communication channel family.
    public interface ICommChannel
    {
        // Start of read-write session.
        void Open();

        // End of read-write session.
        void Close();

        // Determines if device is connected.
        bool IsOpen { get; }

        // Device name [COM#|VID#&PID#].
        string PortName { get; }

        // Bytes to read from incoming buffer.
        int BytesToRead { get; }

        // Discard device incoming buffer.
        void DiscardInBuffer();

        // Discard device outgoing buffer.
        void DiscardOutBuffer();

        // Reads data from incoming buffer with all available data.
        string ReadExisting();

        // Reads one byte of incoming data.
        int ReadByte();

        // Reads one byte of incoming data with timeout.
        int ReadByteWithTimeout(int timeout);

        // Reads number of bytes from incoming data.
        int Read(byte[] buffer, int offset, int count);

        // Writes string to device.
        void Write(string s);

        // Writes bytes to device.
        void Write(byte[] buffer);

        // Writes part of a byte array to device.
        void Write(byte[] buffer, int offset, int count);
    }
}
