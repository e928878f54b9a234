using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the program itself (Program.Main on a UI thread of its own) once per test run, from a
    /// working folder holding the shipped data files plus a second language, "Deutsch", whose
    /// texts are the English ones with "DE " in front.
    /// </summary>
    static class TestProgram
    {
        public const string SecondLanguage = "Deutsch";
        private static Moskito_Downloader.MainForm form;

        public static Moskito_Downloader.MainForm Form
        {
            get
            {
                lock (typeof(TestProgram))
                {
                    if (form == null)
                        Start();
                    return form;
                }
            }
        }

        private static void Start()
        {
            string output = AppDomain.CurrentDomain.BaseDirectory;
            string workingFolder = Path.Combine(Path.GetTempPath(), "moskito-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(workingFolder);
            foreach (string name in new[] { "Downloader_Localization.xml", "Moskito_Library_Localization.xml" })
                File.WriteAllText(Path.Combine(workingFolder, name), WithSecondLanguage(File.ReadAllText(Path.Combine(output, name))));
            File.Copy(Path.Combine(output, "UsbConfig.xml"), Path.Combine(workingFolder, "UsbConfig.xml"));
            Directory.SetCurrentDirectory(workingFolder);
            // The device's port is there before the program lists the ports, and goes when the tests end.
            ReplaceDevice(null);
            AppDomain.CurrentDomain.DomainUnload += (sender, e) => StopDevice();
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => StopDevice();

            Exception failure = null;
            Thread uiThread = new Thread(() => { try { Run(output); } catch (Exception e) { failure = e; } });
            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.IsBackground = true;
            uiThread.Start();

            DateTime end = DateTime.Now.AddSeconds(30);
            while (DateTime.Now < end)
            {
                var started = typeof(Moskito_Downloader.MainForm).Assembly.GetType("Moskito_Downloader.Program")
                    .GetField("mainForm", BindingFlags.Public | BindingFlags.Static).GetValue(null) as Moskito_Downloader.MainForm;
                if (started != null && started.IsHandleCreated && started.Visible)
                {
                    form = started;
                    return;
                }
                if (failure != null)
                    throw new InvalidOperationException("The program stopped at its start.", failure);
                Thread.Sleep(50);
            }
            throw new TimeoutException("The main window did not open (a localization error box or an exception stopped it).");
        }

        /// <summary>
        /// What Program.Main and Program.RunApplication do, with the Nucleus texts read from the
        /// test's folder (the program reads them from its own folder, which here is the test host's).
        /// </summary>
        private static void Run(string output)
        {
            Nucleus_Library.LanguageData.Instance.LoadFromFile(Path.Combine(output, "Nucleus_Library_Localization.xml"));
            Nucleus_Library.LanguageData.Instance.activeLanguage = "English";
            Application.EnableVisualStyles();
            var program = typeof(Moskito_Downloader.MainForm).Assembly.GetType("Moskito_Downloader.Program");
            var main = new Moskito_Downloader.MainForm();
            program.GetField("mainForm", BindingFlags.Public | BindingFlags.Static).SetValue(null, main);
            Application.Run(main);
        }

        /// <summary>
        /// Calls the program's entry point, as a start from the command line does.
        /// </summary>
        public static void Main(string[] args)
        {
            typeof(Moskito_Downloader.MainForm).Assembly.GetType("Moskito_Downloader.Program")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
        }

        private static string WithSecondLanguage(string xml)
        {
            XDocument document = XDocument.Parse(xml);
            XElement english = document.Root.Elements("Localization").First();
            XElement second = new XElement(english);
            second.SetAttributeValue("language", SecondLanguage);
            foreach (XElement text in second.Elements("String"))
                text.Value = "DE " + text.Value;
            document.Root.Add(second);
            return document.ToString();
        }

        public const string DevicePort = "/dev/ttyUSB90";
        private static DeviceSimulator.Device device;

        /// <summary>
        /// Replaces the device stand-in on DevicePort with a new one, set up by setup.
        /// </summary>
        public static DeviceSimulator.Device StartDevice(Action<DeviceSimulator.Device> setup = null)
        {
            Form.ToString();
            return ReplaceDevice(setup);
        }

        private static DeviceSimulator.Device ReplaceDevice(Action<DeviceSimulator.Device> setup)
        {
            StopDevice();
            device = new DeviceSimulator.Device();
            if (setup != null)
                setup(device);
            device.Start(DevicePort);
            return device;
        }

        public static void StopDevice()
        {
            if (device != null)
                device.Dispose();
            device = null;
        }

        /// <summary>
        /// Waits until the condition holds, for at most the given seconds.
        /// </summary>
        public static void WaitUntil(Func<bool> condition, int seconds = 60)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < end)
                Thread.Sleep(50);
            Assert.True(condition());
        }

        /// <summary>
        /// Waits until find, run on the UI thread, finds something, and returns it.
        /// </summary>
        public static T WaitFor<T>(Func<T> find) where T : class
        {
            T found = null;
            WaitUntil(() => (found = Ui(find)) != null, 20);
            return found;
        }

        /// <summary>
        /// Runs the action on the program's UI thread.
        /// </summary>
        public static T Ui<T>(Func<T> action)
        {
            return (T)Form.Invoke(action);
        }

        public static void Ui(Action action)
        {
            Form.Invoke(action);
        }

        public static T Find<T>(Control parent, Func<T, bool> match) where T : Control
        {
            foreach (Control control in parent.Controls)
            {
                T found = control as T;
                if (found != null && match(found))
                    return found;
                found = Find(control, match);
                if (found != null)
                    return found;
            }
            return null;
        }
    }
}
