using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DeviceSimulator;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The Version and Start jobs as a user runs them: the main window's buttons, against the
    /// device stand-in on a pseudo-terminal.
    /// </summary>
    public class DownloadTests
    {
        private const string Port = TestProgram.DevicePort;

        /// <summary>
        /// Builds a package with only an application file of version 2.0.0, passing size on to
        /// Package.ApplicationFile. It lets setup change the package before it is written and
        /// returns what Write gives, which the tests pass to Run.Click as the package path. The
        /// 200000 the cancel tests use keeps the download running long enough to be interrupted.
        /// </summary>
        private static string ApplicationPackage(Action<Package> setup = null, int size = 200)
        {
            Package package = new Package { Application = Package.ApplicationFile("2.0.0", size) };
            if (setup != null)
                setup(package);
            return package.Write();
        }

        [Fact]
        public void VersionReadsTheDeviceReportIntoTheLog()
        {
            TestProgram.StartDevice(d => d.Versions["SW"] = "1.5.0");

            Run run = Run.Click("Version", null, Port);

            Assert.True(run.Green, run.ToString());
            Assert.Contains("5,\"SW\",\"1.5.0\"", run.Log);
            Assert.Contains("1,\"PROD\",\"MOSKITO\"", run.Log);
            Assert.Contains("WMM INFO: 2010.0f,\"WMM-2010\",12,09,2009", run.Log);
            Assert.Empty(run.Dialogs);
        }

        [Fact]
        public void StartFlashesTheApplicationTheOptionsAndTheWmm()
        {
            Device device = TestProgram.StartDevice();
            // Streamed: the sizes of the files are known only once they are read.
            string package = new Package { Application = Package.ApplicationFile("2.0.0"), MinSwVersion = "0.9.0", Options = Package.OptionsFile, Wmm = Package.WmmFile, Streamed = true }.Write();

            Run run = Run.Click("Start", package, Port);

            Assert.True(run.Green, run.ToString());
            Assert.True(device.ApplicationValid);
            // Application maps addresses to bytes. The bytes from 0x00100000 up must be exactly
            // the 200 the application file holds, with version 2.0.0 readable in them.
            byte[] image = device.Application.Where(b => b.Key >= 0x00100000).Select(b => b.Value).ToArray();
            Assert.Equal(200, image.Length);
            Assert.Equal("2.0.0", Device.FindVersion(image));
            Assert.Equal(Mode.Firmware, device.Mode);
            // NAME keeps its quotes and UNIT has none, as the options file gives them to the
            // device.
            Assert.Equal("\"MOSKITO-7\"", device.Configuration["NAME"]);
            Assert.Equal("2", device.Configuration["UNIT"]);
            Assert.Equal(Package.WmmSet, device.WmmSet);
            Assert.Equal(new[] { "1,0,-29438.5f,0.0f,10.7f,0.0f", "1,1,-1501.1f,4796.2f,17.9f,-26.8f", "2,0,-2445.3f,0.0f,-8.6f,0.0f" }, device.WmmCoefficients);
            foreach (string part in new[] { "Moskito application", "Device check passed.", "Moskito device configuration", "WMM", "Device information" })
                Assert.Contains(part, run.Log);
            // The version report at the end shows the new application.
            Assert.Contains("\"SW\",\"2.0.0\"", run.Log);
        }

        [Fact]
        public void PartsTheDeviceAlreadyHasAreSkipped()
        {
            // The device already runs 2.0.0 and holds the package's WMM set, so neither part may
            // be sent. No application bytes arrive, and neither SYS;BTL nor WMM;CLR appears among
            // the commands.
            Device device = TestProgram.StartDevice(d => { d.Versions["SW"] = "2.0.0"; d.WmmSet = Package.WmmSet; });

            Run run = Run.Click("Start", ApplicationPackage(p => p.Wmm = Package.WmmFile), Port);

            Assert.True(run.Green, run.ToString());
            Assert.Contains("Version 2.0.0 is already on the device: skipped.", run.Log);
            Assert.Empty(device.Application);
            Assert.DoesNotContain("SYS;BTL", device.Commands);
            Assert.DoesNotContain("WMM;CLR", device.Commands);
        }

        [Fact]
        public void PackageErrorsShowTheirReason()
        {
            TestProgram.StartDevice();
            // A file that is not a zip; the error 4 dialog must name its path. The same running
            // device serves all three packages of this test.
            string notAPackage = Path.Combine(Path.GetTempPath(), "moskito-not-a-package.txt");
            File.WriteAllText(notAPackage, "no zip");

            Run run = Run.Click("Start", notAPackage, Port);
            Assert.True(run.Red, run.ToString());
            Assert.Equal("Error 4", run.Dialogs.Single().Title);
            Assert.Contains(notAPackage, run.Dialogs.Single().Text);

            run = Run.Click("Start", ApplicationPackage(p => p.WithMd5 = false), Port);
            Assert.Equal("Error 22: The package has no checksum.", run.Dialogs.Single().Title + ": " + run.Dialogs.Single().Text);

            // A checksum the contents do not have gives error 23 and a red run, where a missing
            // one gave error 22.
            run = Run.Click("Start", ApplicationPackage(p => p.Md5 = "0123456789abcdef0123456789abcdef"), Port);
            Assert.Equal("Error 23", run.Dialogs.Single().Title);
            Assert.True(run.Red);
        }

        [Fact]
        public void APortWithoutDeviceAsksTwiceToRetryThenFails()
        {
            TestProgram.StopDevice();
            try
            {
                // Every prompt is answered Retry. Two prompts say the device was not detected, and
                // the third dialog is error 27 naming the port.
                Run run = Run.Click("Start", ApplicationPackage(), Port, d => "Retry");

                Assert.True(run.Red, run.ToString());
                Assert.Equal(3, run.Dialogs.Count);
                Assert.All(run.Dialogs.Take(2), d => Assert.Contains("Device not detected", d.Text));
                Assert.Equal("Error 27", run.Dialogs[2].Title);
                Assert.Contains(Port, run.Dialogs[2].Text);
            }
            finally
            {
                TestProgram.StartDevice();
            }
        }

        [Fact]
        public void ADeviceThatDoesNotAnswerIsPromptedForAndTheRunEndsRed()
        {
            TestProgram.StartDevice(d => d.Faults.Add("silent"));

            Run run = Run.Click("Version", null, Port, d => "Retry");

            Assert.True(run.Red, run.ToString());
            Assert.Equal(3, run.Dialogs.Count);
            Assert.All(run.Dialogs.Take(2), d => Assert.Contains("Unable to connect", d.Text));
            Assert.Equal("Error 8: Unable to connect to the device on " + Port + ".", run.Dialogs[2].Title + ": " + run.Dialogs[2].Text);
        }

        [Fact]
        public void AWrongProductOrTooOldSoftwareIsRefused()
        {
            // The product does not match, so error 17 stops the run before any option reaches the
            // device.
            Device device = TestProgram.StartDevice(d => d.Versions["PROD"] = "OTHER");
            Run run = Run.Click("Start", new Package { Options = Package.OptionsFile }.Write(), Port);
            Assert.True(run.Red, run.ToString());
            Assert.Equal("Error 17", run.Dialogs.Single().Title);
            Assert.Empty(device.Configuration);

            // A product ending in '*' takes only the products that start with the rest.
            run = Run.Click("Start", new Package { Options = Package.OptionsFile, Product = "MOSK*" }.Write(), Port);
            Assert.Equal("Error 17", run.Dialogs.Single().Title);
            Assert.Empty(device.Configuration);

            // A fresh device with the right product but SW 0.5.0. The package needs 0.9.0, so
            // error 18 names both versions and again no option arrives.
            device = TestProgram.StartDevice(d => d.Versions["SW"] = "0.5.0");
            run = Run.Click("Start", new Package { Options = Package.OptionsFile, MinSwVersion = "0.9.0" }.Write(), Port);
            Assert.Equal("Error 18: The device software version 0.5.0 is too old; at least 0.9.0 is needed.", run.Dialogs.Single().Title + ": " + run.Dialogs.Single().Text);
            Assert.Empty(device.Configuration);
        }

        [Fact]
        public void ATooOldBootloaderIsRefused()
        {
            // A bootloader version below the 1.1.0 the message names refuses the application
            // before any byte of it is written.
            Device device = TestProgram.StartDevice(d => d.BootloaderVersion = "1.0.0");

            Run run = Run.Click("Start", ApplicationPackage(), Port);

            Assert.True(run.Red, run.ToString());
            Assert.Equal("Error 19: The device bootloader version 1.0.0 is too old; at least 1.1.0 is needed.", run.Dialogs.Single().Title + ": " + run.Dialogs.Single().Text);
            Assert.Empty(device.Application);
        }

        [Fact]
        public void ARecordTheBootloaderRefusesIsRetriedTwiceThenFails()
        {
            Device device = TestProgram.StartDevice();
            string application = Package.ApplicationFile("2.0.0");
            string[] lines = application.Split(new[] { "\r\n" }, StringSplitOptions.None);
            // The fourth line of the application file gets different last two characters: a line
            // ending in 00 gets 01, any other gets 00. They always change, so the bootloader
            // refuses that record on every try.
            lines[3] = lines[3].Substring(0, lines[3].Length - 2) + (lines[3].EndsWith("00") ? "01" : "00");

            // Both Retry prompts report a communication error, the third dialog is error 11, and
            // the application is left invalid.
            Run run = Run.Click("Start", new Package { Application = string.Join("\r\n", lines) }.Write(), Port, d => "Retry");

            Assert.True(run.Red, run.ToString());
            Assert.Equal(3, run.Dialogs.Count);
            Assert.All(run.Dialogs.Take(2), d => Assert.Contains("Communication error", d.Text));
            Assert.Equal("Error 11", run.Dialogs[2].Title);
            Assert.False(device.ApplicationValid);
        }

        [Fact]
        public void CancelStopsARunningDownload()
        {
            Device device = TestProgram.StartDevice();
            Form form = TestProgram.Form;

            Run run = Run.Click("Start", ApplicationPackage(null, 200000), Port, null, r =>
            {
                TestProgram.WaitUntil(() => device.Application.Count > 0);
                Button cancel = TestProgram.Ui(() => TestProgram.Find<Button>(form, b => b.Text == "Cancel"));
                Assert.True(TestProgram.Ui(() => cancel.Enabled));
                form.BeginInvoke(new MethodInvoker(cancel.PerformClick));
            });

            // A cancelled run is red, leaves the application invalid and never reaches the "Device
            // information" part of the log.
            Assert.True(run.Red, run.ToString());
            Assert.False(device.ApplicationValid);
            Assert.DoesNotContain("Device information", run.Log);
        }

        [Fact]
        public void ClosingDuringADownloadAsksFirstAndCancelsIt()
        {
            Device device = TestProgram.StartDevice();
            Form form = TestProgram.Form;
            // OnFormClosing is a non-public handler taking a sender and event arguments. Calling
            // it by reflection with UserClosing acts like the user closing the window, without
            // going through Close.
            MethodInfo closing = form.GetType().GetMethod("OnFormClosing", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(object), typeof(FormClosingEventArgs) }, null);
            MethodInvoker close = () => closing.Invoke(form, new object[] { form, new FormClosingEventArgs(CloseReason.UserClosing, false) });

            // The first question is answered No, and it starts a thread that sends another close
            // 200 ms later, so the question comes again. The second answer is Yes.
            int asked = 0;
            Run run = Run.Click("Start", ApplicationPackage(null, 200000), Port, d =>
            {
                if (++asked > 1)
                    return "Yes";
                // Asked again once this question is answered.
                new Thread(() => { Thread.Sleep(200); form.BeginInvoke(close); }).Start();
                return "No";
            }, r =>
            {
                TestProgram.WaitUntil(() => device.Application.Count > 0);
                form.BeginInvoke(close);
            });

            // Both questions are message boxes titled "Download running", and the Yes cancels the
            // run. The window must still be shown, since the tests share it.
            Assert.Equal(2, run.Dialogs.Count);
            Assert.All(run.Dialogs, d => Assert.Equal("MessageBoxForm: Download running", d.Kind + ": " + d.Title));
            Assert.True(run.Red, run.ToString());
            Assert.DoesNotContain("Device information", run.Log);
            Assert.True(form.Visible);
        }

        [Fact]
        public void TheCommandLineStartsTheDownloadByItself()
        {
            Device device = TestProgram.StartDevice();
            // Goes three levels up from the test binaries, then into the program's Debug output.
            // mono runs the program with the quoted package path and the port as arguments, so it
            // starts the download without a click.
            string program = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "Moskito_Downloader", "bin", "Debug"));
            ProcessStartInfo start = new ProcessStartInfo("mono", "Moskito_Downloader.exe \"" + ApplicationPackage() + "\" " + Port)
            {
                WorkingDirectory = program,
                UseShellExecute = false,
            };
            using (Process process = Process.Start(start))
            {
                try
                {
                    // A valid application alone does not end the wait: at least two WMM;INFO
                    // commands must also have arrived, within a limit of 120. SW must then read
                    // 2.0.0, the version the application file carries.
                    TestProgram.WaitUntil(() => device.ApplicationValid && device.Commands.Count(c => c == "WMM;INFO") >= 2, 120);
                    Assert.Equal("2.0.0", device.Versions["SW"]);
                }
                finally
                {
                    // Killed whether the wait passed or failed, so the program does not stay
                    // running on the port.
                    process.Kill();
                }
            }
        }
    }
}
