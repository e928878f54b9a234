/*
 * Drives the Warranty and About dialogs of the shared main window through its menu and checks
 * their localized texts, and orders the test collections so that this one runs last. Each dialog
 * is found by polling the open forms for a visible one of its type, is closed with its OK button,
 * and must then be hidden.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using Xunit.Abstractions;

namespace Tests
{
    /// <summary>
    /// Runs after every other test (see LastCollectionOrderer): once the Warranty dialog has been
    /// shown, Mono's WebBrowser, which has no engine, throws when a later modal dialog disables
    /// the hidden dialog, and that modal dialog never opens.
    /// </summary>
    public class DialogTests
    {
        [Fact]
        public void WarrantyAndAboutShowTheirLocalizedTextsUntilOk()
        {
            Form form = TestProgram.Form;
            TestProgram.Ui(() => MainFormTests.Menu(form, 3).PerformClick());
            Form warranty = TestProgram.WaitFor(() => Application.OpenForms.OfType<Moskito_Downloader.WarrantyDialog>().FirstOrDefault(f => f.Visible));
            Assert.Equal("Warranty", TestProgram.Ui(() => warranty.Text));
            TestProgram.Ui(() => TestProgram.Find<Button>(warranty, b => b.Text == "OK").PerformClick());
            Assert.False(TestProgram.Ui(() => warranty.Visible));

            TestProgram.Ui(() => MainFormTests.Menu(form, 4).PerformClick());
            Form about = TestProgram.WaitFor(() => Application.OpenForms.OfType<Moskito_Downloader.AboutDialog>().FirstOrDefault(f => f.Visible));
            // The version label must show Application.ProductVersion and the runtime box
            // Environment.Version, so these expected texts follow the build and the runtime rather
            // than fixed strings.
            Assert.NotNull(TestProgram.Ui(() => TestProgram.Find<Label>(about, l => l.Text == "Version " + Application.ProductVersion)));
            Assert.NotNull(TestProgram.Ui(() => TestProgram.Find<Label>(about, l => l.Text == "Copyright (c) Pelrodor")));
            Assert.NotNull(TestProgram.Ui(() => TestProgram.Find<TextBox>(about, t => t.Text == ".NET runtime version: " + Environment.Version)));
            TestProgram.Ui(() => TestProgram.Find<Button>(about, b => b.Text == "OK").PerformClick());
            Assert.False(TestProgram.Ui(() => about.Visible));
        }
    }

    public class LastCollectionOrderer : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
        {
            // The key is false for every collection but this one, so it sorts last. OrderBy is
            // stable, so the others keep the order they came in.
            return testCollections.OrderBy(c => c.DisplayName.EndsWith("." + nameof(DialogTests)));
        }
    }
}
