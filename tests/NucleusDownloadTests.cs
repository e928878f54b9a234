/*
 * Downloads the Nucleus application, DSP firmware, Nucleus parameters and DMC firmware through the
 * main window to a Device from DeviceSimulator, started fresh by TestProgram.StartDevice. The
 * tests then inspect that device's memory, mode and received commands. Each test builds a Package
 * holding only the parts it needs, writes it to a zip and clicks Start through Run.Click, which
 * returns the log, its colour and the dialogs shown. Fault names added to the device's Faults list
 * make it fail in chosen ways, and the tests check the error dialog and retry count that follow.
 */
using System;
using System.Linq;
using DeviceSimulator;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The parts that go through the device's transparency: Nucleus application, DSP, Nucleus
    /// parameters and DMC, against the stand-in's Nucleus and DMC.
    /// </summary>
    public class NucleusDownloadTests
    {
        /// <summary>
        /// Every test downloads through this port, and the connect error text in the DMC fault test
        /// must name it.
        /// </summary>
        private const string Port = TestProgram.DevicePort;

        /// <summary>
        /// A clean run means a green log, a passed device check and no dialog at all, so any
        /// warning or error fails the test.
        /// </summary>
        private static void AssertOnlyDeviceCheckAndInformation(Run run)
        {
            Assert.True(run.Green, run.ToString());
            Assert.Contains("Device check passed.", run.Log);
            Assert.Empty(run.Dialogs);
        }

        [Fact]
        public void StartFlashesTheNucleusApplicationAndItsConfigurationBytes()
        {
            Device device = TestProgram.StartDevice();

            Run run = Run.Click("Start", new Package { NucleusApplication = Package.NucleusApplicationFile("3.0.0") }.Write(), Port);

            AssertOnlyDeviceCheckAndInformation(run);
            // The 256 image bytes must land at flash offset 0x0800, as the HEX records address
            // them. Everything from 0x0900 (0x0800 + 256) on must still be 0xFF, so nothing was
            // written past the image.
            Assert.Equal(Package.WithVersion(SRecordFiles.Pattern(256, 5), "3.0.0"), device.Nucleus.Flash.Skip(0x0800).Take(256).ToArray());
            Assert.All(device.Nucleus.Flash.Skip(0x0900), b => Assert.Equal(0xFF, b));
            // The two configuration bytes come from the records at 0x300001 and 0x300005 in the
            // HEX file and must end up at indexes 1 and 5.
            Assert.Equal((byte)0x22, device.Nucleus.ConfigurationBytes[1]);
            Assert.Equal((byte)0x81, device.Nucleus.ConfigurationBytes[5]);
            Assert.Contains("Bootloader version: 1.1.", run.Log);
            Assert.Contains("\"LRFSW\",\"3.0.0\"", run.Log);
            // After flashing, the device must be back in its firmware mode.
            Assert.Equal(Mode.Firmware, device.Mode);
        }

        [Fact]
        public void StartFlashesTheDspFirmware()
        {
            Device device = TestProgram.StartDevice();

            Run run = Run.Click("Start", new Package { Dsp = Package.DspFile("4.0.0") }.Write(), Port);

            AssertOnlyDeviceCheckAndInformation(run);
            byte[] image = Package.WithVersion(SRecordFiles.Pattern(100, 9), "4.0.0");
            // The DSP image is held as a hex string: a fixed prefix followed by the 100 image
            // bytes in address order, even though the file gives its first two data records
            // swapped.
            Assert.Equal("C001000000064" + string.Concat(image.Select(b => b.ToString("X2"))), device.Nucleus.DspImage);
            Assert.Contains("\"LRFDSP\",\"4.0.0\"", run.Log);
            Assert.Equal(Nucleus.State.Firmware, device.Nucleus.Mode);
        }

        [Fact]
        public void StartWritesAndReadsBackTheNucleusParameters()
        {
            Device device = TestProgram.StartDevice();

            Run run = Run.Click("Start", new Package { NucleusOptions = Package.ParameterFile }.Write(), Port);

            AssertOnlyDeviceCheckAndInformation(run);
            Assert.Equal(100, device.Nucleus.Parameters[1]);
            Assert.Equal(200, device.Nucleus.Parameters[2]);
            Assert.Equal(7, device.Nucleus.Parameters[10]);
            Assert.Contains("Nucleus parameter file", run.Log);
        }

        [Fact]
        public void StartFlashesTheDmcFirmware()
        {
            Device device = TestProgram.StartDevice();

            Run run = Run.Click("Start", new Package { Dmc = Package.DmcFile("5.0.0") }.Write(), Port);

            AssertOnlyDeviceCheckAndInformation(run);
            // DMC flash is indexed from Dmc.FlashStart, so address 0x0E0000 is read at offset
            // 0x0E0000 - Dmc.FlashStart.
            Assert.Equal(Package.WithVersion(SRecordFiles.Pattern(256, 11), "5.0.0"), device.Dmc.Flash.Skip(0x0E0000 - Dmc.FlashStart).Take(256).ToArray());
            // The lock bit must be set after the DMC download.
            Assert.True(device.Dmc.LockBit);
            Assert.Equal(Dmc.State.Firmware, device.Dmc.Mode);
            Assert.Contains("\"DMCSW\",\"5.0.0\"", run.Log);
        }

        [Fact]
        public void AWholePackageFlashesEveryPartAndASecondRunSkipsWhatTheDeviceHas()
        {
            Device device = TestProgram.StartDevice();
            Package package = new Package
            {
                Application = Package.ApplicationFile("2.0.0"), Options = Package.OptionsFile, Wmm = Package.WmmFile,
                NucleusApplication = Package.NucleusApplicationFile("3.0.0"), Dsp = Package.DspFile("4.0.0"),
                NucleusOptions = Package.ParameterFile, Dmc = Package.DmcFile("5.0.0"),
            };
            string path = package.Write();

            Run run = Run.Click("Start", path, Port);

            Assert.True(run.Green, run.ToString());
            string[] parts = { "Moskito application", "Device check passed.", "Moskito device configuration", "WMM", "Nucleus application", "DSP firmware", "Nucleus parameter file", "DMC firmware", "Device information" };
            // Sorting the parts by first position in the log gives the listed order only if each
            // part appears, and in that order; a missing part gets -1 and sorts to the front.
            Assert.Equal(parts.OrderBy(p => run.Log.IndexOf(p)), parts);
            Assert.All(new[] { "\"SW\",\"2.0.0\"", "\"LRFSW\",\"3.0.0\"", "\"LRFDSP\",\"4.0.0\"", "\"DMCSW\",\"5.0.0\"" }, v => Assert.Contains(v, run.Log));

            // The same package is run again: every version is now on the device, so each part must
            // be skipped with that message.
            run = Run.Click("Start", path, Port);

            Assert.True(run.Green, run.ToString());
            foreach (string version in new[] { "2.0.0", "3.0.0", "4.0.0", "5.0.0" })
                Assert.Contains("Version " + version + " is already on the device: skipped.", run.Log);
        }

        [Fact]
        public void NucleusVerifyFailuresEndTheRunWithProgrammingFailed()
        {
            // Each fault name is paired with a package holding only the part that fault hits.
            foreach (var fault in new[] { Tuple.Create("mc-verify", new Package { NucleusApplication = Package.NucleusApplicationFile("3.0.0") }),
                                          Tuple.Create("mc-config", new Package { NucleusApplication = Package.NucleusApplicationFile("3.0.0") }),
                                          Tuple.Create("param", new Package { NucleusOptions = Package.ParameterFile }),
                                          Tuple.Create("dsp-echo", new Package { Dsp = Package.DspFile("4.0.0") }) })
            {
                // A new device is started per fault, so one fault does not carry over into the
                // next case.
                TestProgram.StartDevice(d => d.Faults.Add(fault.Item1));

                Run run = Run.Click("Start", fault.Item2.Write(), Port);

                Assert.True(run.Red, fault.Item1 + ": " + run);
                Assert.Equal("Error 10: Programming the device failed.", run.Dialogs.Single().Title + ": " + run.Dialogs.Single().Text);
                // Splitting on "Retrying..." gives three pieces when the text appears exactly
                // twice, that is, two retries after the first failure.
                Assert.Equal(3, run.Log.Split(new[] { "Retrying..." }, StringSplitOptions.None).Length);
            }
        }

        [Fact]
        public void DmcFailuresEndTheRunWithTheirError()
        {
            Device device = TestProgram.StartDevice(d => d.Faults.Add("dmc-verify"));
            Run run = Run.Click("Start", new Package { Dmc = Package.DmcFile("5.0.0") }.Write(), Port);
            Assert.True(run.Red, run.ToString());
            // The error names the first differing byte, at the page address 0x0E0000.
            Assert.Equal("Error 16: Byte 0 of page 0 of 0 (address 0x0E0000) of the DMC differs from the file.", run.Dialogs.Single().Title + ": " + run.Dialogs.Single().Text);

            device = TestProgram.StartDevice(d => d.Faults.Add("dmc-silent"));
            run = Run.Click("Start", new Package { Dmc = Package.DmcFile("5.0.0") }.Write(), Port);
            Assert.True(run.Red, run.ToString());
            // The first try finds no DMC bootloader and leaves the device in transparency, so the
            // retries find no firmware.
            Assert.Equal("Error 8: Unable to connect to the device on " + Port + ".", run.Dialogs.Single().Title + ": " + run.Dialogs.Single().Text);
            Assert.Equal(Mode.Dmc, device.Mode);
            // DMC;TRNS was sent only once: the retries never got as far as entering transparency
            // again.
            Assert.Equal(1, device.Commands.Count(c => c == "DMC;TRNS"));
        }

        [Fact]
        public void NucleusDeviceInformationReadsTheModuleInfo()
        {
            TestProgram.StartDevice(d => d.Versions["LRFSW"] = "3.1.0");
            // The channel is built by hand so that the test, not the program, moves the device
            // into Nucleus transparency first.
            CommLib.ICommChannel channel = CommLib.CommFactory.CreateSerialChannel(Port, new CommLib.CommConfig.SerialConfig(9600));
            var moskito = new Moskito_Library.MoskitoChannel(channel);
            moskito.Open();
            // Service mode with the device's password first, then transparency to the Nucleus.
            moskito.SendCommand(">SYS;SERV," + Device.ServicePassword + "\r");
            moskito.SendCommand(">LRF;TRNS\r");
            // The pause lets the replies arrive, and ReadExisting reads them and throws them away,
            // so DeviceInformation.Read starts with no pending input.
            System.Threading.Thread.Sleep(500);
            moskito.ReadExisting();
            // The channel is closed before the read; the last assertion checks that it is closed
            // again afterwards.
            moskito.Close();

            string info = Nucleus_Library.DeviceInformation.Read(channel);

            Assert.Contains("Nucleus firmware 3.1.0\r\n", info);
            Assert.False(channel.IsOpen);
        }
    }
}
