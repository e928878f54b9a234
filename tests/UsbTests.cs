/*
 * Drives the program's USB port entry against the device simulator. OverUsb lists one USB device,
 * vendor 0483 and product 5740, carried on TestProgram.DevicePort, and only for the action it
 * runs. Tests click Version or Start over USB and check the log, dialogs and simulator state. One
 * opens a channel directly, and one clicks with no device listed to check the error text.
 */
using System;
using DeviceSimulator;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The port menu's USB entry: CommLib.UsbChannel through the LibUsbDotNet stand-in, whose one
    /// device (MOSKITO_USB_DEVICE, with the ids of UsbConfig.xml) carries the device stand-in's
    /// port.
    /// </summary>
    public class UsbTests
    {
        private const string Setting = "MOSKITO_USB_DEVICE";

        /// <summary>
        /// Runs the action while the LibUsbDotNet stand-in lists its device.
        /// </summary>
        private static void OverUsb(Action action)
        {
            // The value is vendor id, product id and port joined by colons, matching the
            // 0x0483/0x5740 pair the tests configure.
            Environment.SetEnvironmentVariable(Setting, "0483:5740:" + TestProgram.DevicePort);
            try
            {
                action();
            }
            finally
            {
                // Clearing in finally means a failing assertion still leaves no device listed for
                // later tests, such as the one expecting error 26.
                Environment.SetEnvironmentVariable(Setting, null);
            }
        }

        private static Run ClickOverUsb(string button, string package)
        {
            Run run = null;
            // Run.Click runs inside the lambda, so its result is carried out through the captured
            // variable.
            OverUsb(() => run = Run.Click(button, package, "USB"));
            return run;
        }

        [Fact]
        public void VersionReadsTheDeviceOverUsb()
        {
            // The simulator reports SW as 1.7.0, which the log check below expects as a quoted
            // entry.
            TestProgram.StartDevice(d => d.Versions["SW"] = "1.7.0");

            Run run = ClickOverUsb("Version", null);

            Assert.True(run.Green, run.ToString());
            Assert.Contains("5,\"SW\",\"1.7.0\"", run.Log);
            Assert.Contains("WMM INFO: 2010.0f", run.Log);
        }

        [Fact]
        public void StartFlashesAPackageOverUsb()
        {
            Device device = TestProgram.StartDevice();
            string package = new Package { Application = Package.ApplicationFile("2.0.0"), Dsp = Package.DspFile("4.0.0"), Dmc = Package.DmcFile("5.0.0") }.Write();

            Run run = ClickOverUsb("Start", package);

            Assert.True(run.Green, run.ToString());
            // After the flash, the simulator must hold a valid application and the DSP and DMC
            // versions of the package's files, and the log must show SW 2.0.0.
            Assert.True(device.ApplicationValid);
            Assert.Equal("4.0.0", device.Nucleus.DspVersion);
            Assert.Equal("5.0.0", device.Dmc.FirmwareVersion);
            Assert.Contains("\"SW\",\"2.0.0\"", run.Log);
        }

        [Fact]
        public void AChannelWhoseInterfaceCannotBeClaimedIsLeftClosed()
        {
            TestProgram.StartDevice();
            var devices = new[] { new System.Collections.Generic.KeyValuePair<int, int>(0x0483, 0x5740) };
            CommLib.ICommChannel channel = CommLib.CommFactory.CreateUsbChannel(new CommLib.CommConfig.UsbConfig(devices, 2, 0x81, 0x01));

            OverUsb(() =>
            {
                // Open must throw ChannelError with this configuration and leave IsOpen false; the
                // following Close on the unopened channel must not throw for the test to pass.
                Assert.Throws<CommLib.ChannelError>(() => channel.Open());
                Assert.False(channel.IsOpen);
                channel.Close();
            });
        }

        [Fact]
        public void WithoutAUsbDeviceTheErrorNamesTheConfiguredDevices()
        {
            TestProgram.StartDevice();

            // Clicked outside OverUsb, so no USB device is listed.
            Run run = Run.Click("Start", new Package { Application = Package.ApplicationFile("2.0.0") }.Write(), "USB");

            Assert.True(run.Red, run.ToString());
            // The message names the configured device by its VID and PID in four hex digits each.
            Assert.Equal("Error 26: No USB device was detected: USB (VID:0483&PID:5740).", run.Dialogs[0].Title + ": " + run.Dialogs[0].Text);
        }
    }
}
