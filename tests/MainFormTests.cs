/*
 * Exercises the main window that TestProgram.Form holds open: its menus, buttons and labels, the
 * language switch, and the Browse dialog. Each read of or click on a control is wrapped in
 * TestProgram.Ui. A click that opens a modal dialog is instead posted with BeginInvoke, so the
 * test thread stays free to find and answer that dialog. The language test switches back to
 * English in a finally block, because the other tests look controls up by their English texts.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    public class MainFormTests
    {
        /// <summary>
        /// Collects the top-level menu texts in menu order, so a test can compare the whole menu
        /// bar at once.
        /// </summary>
        private static string[] MenuTexts(MenuStrip menu)
        {
            return menu.Items.Cast<ToolStripItem>().Select(i => i.Text).ToArray();
        }

        /// <summary>
        /// Returns the top-level menu at that index; the cast throws if the item is not a
        /// ToolStripMenuItem. In the order checked below, index 1 is Language and index 2 is Port.
        /// </summary>
        internal static ToolStripMenuItem Menu(Form form, int index)
        {
            return (ToolStripMenuItem)form.MainMenuStrip.Items[index];
        }

        [Fact]
        public void StartOpensTheMainWindowWithItsMenusAndTexts()
        {
            Form form = TestProgram.Form;

            Assert.Equal(new[] { "Exit", "Language", "Port", "Warranty", "About" }, TestProgram.Ui(() => MenuTexts(form.MainMenuStrip)));
            string[] ports = TestProgram.Ui(() => Menu(form, 2).DropDownItems.Cast<ToolStripItem>().Select(i => i.Text).ToArray());
            // The port menu lists USB first, then the serial port names in the order the helper
            // returns them.
            Assert.Equal(new[] { "USB" }.Concat(VtxUtils.SerialPortUtils.GetPortNames()), ports);
            Assert.Contains("English", TestProgram.Ui(() => Menu(form, 1).DropDownItems.Cast<ToolStripItem>().Select(i => i.Text).ToArray()));
            // A predicate on both text and Enabled checks the label and the idle state together:
            // Start must be enabled and Cancel disabled.
            Assert.NotNull(TestProgram.Ui(() => TestProgram.Find<Button>(form, b => b.Text == "Start" && b.Enabled)));
            Assert.NotNull(TestProgram.Ui(() => TestProgram.Find<Button>(form, b => b.Text == "Browse...")));
            Assert.NotNull(TestProgram.Ui(() => TestProgram.Find<Button>(form, b => b.Text == "Cancel" && !b.Enabled)));
            Assert.NotNull(TestProgram.Ui(() => TestProgram.Find<Label>(form, l => l.Text == "Package:")));

            // Every text of the program and of the library is there.
            foreach (Moskito_Downloader.Localization.Key key in Enum.GetValues(typeof(Moskito_Downloader.Localization.Key)))
                Assert.NotEqual("", Moskito_Downloader.Localization.Instance.GetText(key));
            foreach (Moskito_Library.Localization.Key key in Enum.GetValues(typeof(Moskito_Library.Localization.Key)))
                Assert.NotEqual("", Moskito_Library.Localization.Instance.GetText(key));
            Assert.NotEqual("", Nucleus_Library.LanguageData.Instance.GetText("DownloadProgress"));

            // A defaults file without a package names none.
            File.WriteAllText("DownloaderDefaults.xml", "<Defaults/>");
            // The defaults file is written to the working directory, and the finally deletes it
            // even when the assertion fails, so no later test reads it.
            try
            {
                // LoadDefaultPackageName is private, so it is reached by reflection and invoked on
                // the live form; a null result means the file named no package.
                Assert.Null(TestProgram.Ui(() => typeof(Moskito_Downloader.MainForm).GetMethod("LoadDefaultPackageName", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(form, null)));
            }
            finally
            {
                File.Delete("DownloaderDefaults.xml");
            }

            // A second start, while one runs, opens no second window.
            int windows = TestProgram.Ui(() => Application.OpenForms.Count);
            // A SingleProgramInstance named PelrodorMoskitoDl is held while Main runs; the
            // open-window count taken before must be unchanged afterwards.
            using (new VtxUtils.SingleProgramInstance("PelrodorMoskitoDl"))
                TestProgram.Main(new string[0]);
            Assert.Equal(windows, TestProgram.Ui(() => Application.OpenForms.Count));
        }

        [Fact]
        public void ChoosingALanguageRelabelsTheWindowAndSetsTheLibraries()
        {
            Form form = TestProgram.Form;
            ToolStripMenuItem languages = TestProgram.Ui(() => Menu(form, 1));
            // Looks an entry up by its text; Single throws when the menu has no entry or more than
            // one entry with that text.
            Func<string, ToolStripMenuItem> entry = name => TestProgram.Ui(() => languages.DropDownItems.Cast<ToolStripMenuItem>().Single(i => i.Text == name));
            try
            {
                // After a click on the second language, the menu bar, the Start button, the check
                // mark and both libraries' active language must all follow it.
                TestProgram.Ui(() => entry(TestProgram.SecondLanguage).PerformClick());

                Assert.Equal(new[] { "DE Exit", "DE Language", "DE Port", "DE Warranty", "DE About" }, TestProgram.Ui(() => MenuTexts(form.MainMenuStrip)));
                Assert.NotNull(TestProgram.Ui(() => TestProgram.Find<Button>(form, b => b.Text == "DE Start")));
                Assert.True(TestProgram.Ui(() => entry(TestProgram.SecondLanguage).Checked));
                Assert.Equal(TestProgram.SecondLanguage, Moskito_Library.Localization.Instance.ActiveLanguageName);
                Assert.Equal("DE OK", Moskito_Library.Localization.Instance.GetText(Moskito_Library.Localization.Key.Ok));
                Assert.Equal(TestProgram.SecondLanguage, Nucleus_Library.LanguageData.Instance.activeLanguage);
            }
            finally
            {
                // Switching back to English in finally keeps the English texts that other tests
                // search for, even when an assertion above fails.
                TestProgram.Ui(() => entry("English").PerformClick());
            }
            Assert.NotNull(TestProgram.Ui(() => TestProgram.Find<Button>(form, b => b.Text == "Start")));
        }

        [Fact]
        public void BrowsePutsTheChosenPackageInThePathField()
        {
            Form form = TestProgram.Form;
            // A fresh empty file with a unique name, so the open dialog accepts an existing path
            // and no earlier test interferes.
            string package = Path.Combine(Path.GetTempPath(), "browse-" + Guid.NewGuid().ToString("N") + ".zip");
            File.WriteAllBytes(package, new byte[0]);
            Button browse = TestProgram.Ui(() => TestProgram.Find<Button>(form, b => b.Text == "Browse..."));
            // PerformClick would block until the modal dialog closes, so the click is posted to
            // the UI thread and the test goes on to look for the dialog.
            form.BeginInvoke(new MethodInvoker(browse.PerformClick));

            // The dialog is whichever visible modal form is not the main window.
            Form dialog = TestProgram.WaitFor(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form && f.Visible && f.Modal));
            TestProgram.Ui(() =>
            {
                // The file dialog's editable combo box takes the path as typed text before Open is
                // clicked.
                TestProgram.Find<ComboBox>(dialog, c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = package;
                TestProgram.Find<Button>(dialog, b => b.Text == "Open").PerformClick();
            });
            // Waits until the single-line path field holds exactly the chosen path.
            TestProgram.WaitFor(() => TestProgram.Find<TextBox>(form, t => !t.Multiline && t.Text == package));
        }
    }
}
