/*
 * Holds the process-wide link settings for talking to the device and builds channels from them.
 * Initialize must run first: it stores the USB and block settings and registers one serial profile
 * for each Config value. SetupSession then chooses serial or USB and the port, and CreateChannel
 * combines both into a MoskitoChannel. MoskitoChannel forwards every call to the wrapped channel
 * and adds SendCommand, which inserts a one-byte checksum before a command's last character.
 * CheckUsbDevice nudges a running firmware over USB and then waits up to six seconds for the
 * device to be detected.
 */
using System;
using System.IO.Ports;
using VtxUtils;
using CommLib;
using static CommLib.CommConfig;

namespace Moskito_Library
{
    public static class MoskitoComm
    {
        /// <summary>
        /// Keys into cfgManager; each int value is the item id that Initialize registers.
        /// </summary>
        public enum Config
        {
            Default                         = 0,
            MoskitoFirmware                 = 1,
            MoskitoBootloader               = 2,
            NucleusTransparency             = 3,
            Dmc                             = 4,
        };

        /// <summary>
        /// Only the bootloader profile runs at 115200 baud; the other four use 9600. All five use 8
        /// data bits, no parity and one stop bit.
        /// </summary>
        private const int DefaultBootloaderSpeed = 115200;
        private const int DefaultFirmwareSpeed = 9600;
        private const int DefaultCommSpeed = 9600;

        private static CommLib.CommConfig.CommType commType;
        /// <summary>
        /// For USB sessions this holds a display text built by SetupSession for error messages, not
        /// a port that gets opened.
        /// </summary>
        private static string portName;

        private static CommLib.CommConfig.UsbConfig usbConfig;
        private static BlockUsbConfig blockConfig;

        private static ConfigManager cfgManager = new ConfigManager();

        public static CommLib.CommConfig.CommType CommType
        {
            get
            {
                return commType;
            }
        }
        
        public static String PortName
        {
            get
            {
                return portName;
            }
        }

        public static BlockUsbConfig BlockConfig
        {
            get
            {
                return blockConfig;
            }
        }

        /// <summary>
        /// DMC and DSP block sizes and wait times, passed on unchanged to the download steps;
        /// CreateChannel does not use them.
        /// </summary>
        public struct BlockUsbConfig
        {
            public int dmcBlockSize;
            public int dmcBlockWaitTime;

            public int dspBlockSize;
            public int dspBlockWaitTime;
        }

        /// <summary>
        /// Every profile shares the same USB config; only the serial settings differ between them.
        /// </summary>
        public static void Initialize(CommLib.CommConfig.UsbConfig pusbConfig, BlockUsbConfig pblockConfig)
        {
            usbConfig = pusbConfig;
            blockConfig = pblockConfig;

            cfgManager.CreateConfigItem( (int)Config.Default, new SerialConfig( DefaultCommSpeed, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One), usbConfig);
            cfgManager.CreateConfigItem( (int)Config.MoskitoFirmware, new SerialConfig( DefaultFirmwareSpeed, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One), usbConfig);
            cfgManager.CreateConfigItem( (int)Config.MoskitoBootloader, new SerialConfig( DefaultBootloaderSpeed, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One), usbConfig);
            cfgManager.CreateConfigItem( (int)Config.NucleusTransparency, new SerialConfig( DefaultCommSpeed, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One), usbConfig);
            cfgManager.CreateConfigItem( (int)Config.Dmc, new SerialConfig( DefaultCommSpeed, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One), usbConfig);
        }

        /// <summary>
        /// For USB sessions this must follow Initialize, because the display name comes from
        /// usbConfig.FormatDevices(). The port name then has the form "USB (...)", with the
        /// formatted device list inside the parentheses.
        /// </summary>
        public static void SetupSession(CommLib.CommConfig.CommType pcommType, String pportName)
        {
            commType = pcommType;
            portName = pportName;

            if( commType == CommLib.CommConfig.CommType.Usb )
            {
                portName = String.Format( "USB ({0})", usbConfig.FormatDevices() );
            }
        }
        
        /// <summary>
        /// Serial sessions open portName with the profile's serial settings. USB sessions ignore
        /// portName and use the profile's USB settings.
        /// </summary>
        public static MoskitoChannel CreateChannel( Config configId )
        {
            UsbConfig usbCfg;
            SerialConfig serialCfg;
            cfgManager.GetConfig( (int)configId, out serialCfg, out usbCfg );


            ICommChannel channel;

            if( commType == CommType.Serial )
            {
                channel = CommFactory.CreateSerialChannel(portName, serialCfg);
            }
            else
            {
                channel = CommFactory.CreateUsbChannel(usbCfg);
            }

            return new MoskitoChannel( channel );
        }

        
        /// <summary>
        /// Serial sessions check the named port, and USB sessions check the device list from
        /// usbConfig.
        /// </summary>
        public static bool DetectDevice()
        {
            bool result;
            if( commType == CommLib.CommConfig.CommType.Serial )
            {
                result = CommFactory.DetectSerialDevice( MoskitoComm.portName );
            }
            else
            {
                result = CommLib.CommFactory.DetectUsbDevice( usbConfig.devices );
            }

            return result;
        }

        /// <summary>
        /// Serial sessions pass at once. For USB, a &gt;SYS;INFO command is sent with the firmware
        /// profile and any error is swallowed. DetectDevice is then polled every 100 ms until it
        /// succeeds or the six-second alarm rings.
        /// </summary>
        public static bool CheckUsbDevice()
        {
            if( CommType != CommLib.CommConfig.CommType.Usb )
                return true;            // Do not check if device is serial.

            // See if a firmware is running...
            // In case we're having the bootloader running, the send will fail and no harm will done
            MoskitoChannel channel = MoskitoComm.CreateChannel( Config.MoskitoFirmware );
            try
            {
                channel.Open();
                channel.SendCommand(">SYS;INFO\r");
                VtxUtils.Interface.Sleep(250);
            }
            catch(Exception)
            {
            }
            finally
            {
                // Closed whether Open or the send worked or threw.
                if( channel.IsOpen )
                    channel.Close();
            }

            bool usbOk = false;
            AlarmClock alarmClock = AlarmClock.WillRingIn(6).Second;
            while(!usbOk && !alarmClock.Rang())
            {
                usbOk = MoskitoComm.DetectDevice();
                VtxUtils.Interface.Sleep(100);
            }

            return usbOk;
        }
    }


    /// <summary>
    /// An adapter that forwards each ICommChannel member to the wrapped channel; SendCommand is the
    /// only addition.
    /// </summary>
    public class MoskitoChannel : CommLib.ICommChannel
    {
        private CommLib.ICommChannel channel;
        
        public MoskitoChannel( CommLib.ICommChannel commChannel )
        {
            this.channel = commChannel;
        }

        public void Open()
        {
            channel.Open();
        }

        public void Close()
        {
            channel.Close();
        }

        public bool IsOpen
        {
            get
            {
                return channel.IsOpen;
            }
        }

        public String PortName
        {
            get
            {
                return channel.PortName;
            }
        }

        public int BytesToRead
        {
            get
            {
                return channel.BytesToRead;
            }
        }

        public void DiscardInBuffer()
        {
            channel.DiscardInBuffer();
        }

        public void DiscardOutBuffer()
        {
            channel.DiscardOutBuffer();
        }

        public string ReadExisting()
        {
            return channel.ReadExisting();
        }

        public int ReadByte()
        {
            return channel.ReadByte();
        }

        public int ReadByteWithTimeout(int timeout)
        {
            return channel.ReadByteWithTimeout(timeout);
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            return channel.Read(buffer, offset, count);
        }

        public void Write(string s)
        {
            channel.Write(s);
        }

        public void Write(byte[] buffer)
        {
            channel.Write(buffer);
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            channel.Write(buffer, offset, count);
        }

        /// <summary>
        /// Sums the character codes between the first and last characters, keeps the low byte, and
        /// inserts "*" plus two uppercase hex digits before the last character. For
        /// "&gt;SYS;VERS\r", the inner text "SYS;VERS" sums to 634, whose low byte is 0x7A, which
        /// gives "&gt;SYS;VERS*7A\r". The command must be at least two characters long for the
        /// Substring call to work.
        /// </summary>
        public static string AppendChecksum(string cmd)
        {
            int l = cmd.Length;
            string inBetween = cmd.Substring(1, l - 2);
            int cs = 0;
            foreach(char c in inBetween) cs += c;
            // The byte cast wraps the sum modulo 256. "X" can give a single digit such as "A",
            // which PadLeft turns into "0A".
            string csHex = ((byte)cs).ToString("X");
            string csAppendage = "*" + csHex.PadLeft(2, '0');
            return cmd.Insert(l - 1, csAppendage);
        }

        /// <summary>
        /// Writes the command as text with its checksum added; it is otherwise sent unchanged.
        /// </summary>
        public void SendCommand(string cmd)
        {
            this.Write( AppendChecksum(cmd) );
        }
    }
}
