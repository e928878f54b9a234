/*
 * Holds plain-field serial and USB settings and lets a ConfigManager register them under an
 * integer id and look them up later. A config must be registered with CreateConfigItem before
 * GetConfig can return it. UsbConfig also turns its vendor/product id pairs into hex text.
 */
using System;
using System.IO.Ports;
using System.Collections.Generic;

namespace CommLib
{
    // Comm configuration class.
    public class CommConfig
    {
        // Serial configuration public part.
        public class SerialConfig
        {
            public string portName;
            public int baudRate;
            public Parity parity;
            public int dataBits;
            public StopBits stopBits;

            /// <summary>
            /// portName is not set here and stays null until assigned directly.
            /// </summary>
            public SerialConfig(int pbaudRate, Parity pparity = Parity.None, int pdataBits = 8, StopBits pstopBits = StopBits.One)
            {
                baudRate = pbaudRate;
                parity = pparity;
                dataBits = pdataBits;
                stopBits = pstopBits;
            }
        }

        // Type of comm
        public enum CommType
        {
            Serial,
            Usb,
        }

        // USB configuration public part.
        public class UsbConfig
        {
            /// <summary>
            /// Each pair is a vendor id as Key and a product id as Value; the parameterless
            /// constructor leaves the list empty.
            /// </summary>
            public List<KeyValuePair<int, int>> devices = new List<KeyValuePair<int, int>>();
            public int interfaceIdx;
            public int readEndPoint;
            public int writeEndPoint;

            public UsbConfig() { }

            public UsbConfig(IEnumerable<KeyValuePair<int, int>> pdevices, int pinterfaceIdx, int preadEndPoint, int pwriteEndPoint)
            {
                devices.AddRange(pdevices);
                interfaceIdx = pinterfaceIdx;
                readEndPoint = preadEndPoint;
                writeEndPoint = pwriteEndPoint;
            }

            public static string FormatDevice(int vid, int pid)
            {
                // X4 pads to at least four uppercase hex digits, so vid 0x1234 and pid 0xAB give
                // "VID:1234&PID:00AB".
                return String.Format("VID:{0:X4}&PID:{1:X4}", vid, pid);
            }

            public string FormatDevices()
            {
                var lst = new List<string>();
                foreach (var dev in devices)
                    lst.Add(FormatDevice(dev.Key, dev.Value));
                // An empty device list yields an empty string.
                return string.Join(",", lst.ToArray());
            }
        }

        // Config item which selects communication type and its configuration
        internal class ConfigItem
        {
            private int id;
            private SerialConfig serialConfig;
            private UsbConfig usbConfig;

            public ConfigItem(int pid, SerialConfig pserialCfg, UsbConfig pusbCfg)
            {
                id = pid;
                serialConfig = pserialCfg;
                usbConfig = pusbCfg;
            }
            public int Id { get { return id; } }
            public SerialConfig SerialConfig { get { return serialConfig; } }
            public UsbConfig UsbConfig { get { return usbConfig; } }
        }


        // Config manager class which contains and manages supported device types with parameters.
        public class ConfigManager
        {
            public void CreateConfigItem(int id, SerialConfig serialCfg, UsbConfig usbCfg)
            {
                var item = new ConfigItem(id, serialCfg, usbCfg);
                // Dictionary.Add throws ArgumentException if the id is already registered, so each
                // id can be created only once.
                items.Add(id, item);
            }

            public void GetConfig(int id, out SerialConfig serialCfg, out UsbConfig usbCfg)
            {
                // An unregistered id makes the indexer throw KeyNotFoundException; either config
                // may come back null if it was stored as null.
                var item = items[id];
                serialCfg = item.SerialConfig;
                usbCfg = item.UsbConfig;
            }

            IDictionary<int, ConfigItem> items = new Dictionary<int, ConfigItem>();
        }

    }
}
