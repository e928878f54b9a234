/*
 * Drives one Start or Version run through the main window and records what it showed. Run.Click
 * fills the path field, picks the port, posts the click, then polls. Each visible modal form is
 * described and answered, and once no dialog is open the loop ends as soon as the button is
 * enabled again. The log text and its back colour are read after a short wait, and Green and Red
 * compare that colour.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Tests
{
    /// <summary>
    /// A dialog the program showed during a run: its kind, title and texts.
    /// </summary>
    class Dialog
    {
        /// <summary>
        /// Kind is the dialog's type name. Title and Text come from its exception when it carries
        /// one, otherwise from the title bar and its labels.
        /// </summary>
        public string Kind, Title, Text;

        public override string ToString()
        {
            return Kind + ": " + Title + ": " + Text;
        }
    }

    /// <summary>
    /// What a click on Start or Version led to: the log, its colour and the dialogs shown.
    /// </summary>
    class Run
    {
        public string Log;
        public Color Color;
        public readonly List<Dialog> Dialogs = new List<Dialog>();

        /// <summary>
        /// The result is read from the log's back colour alone: LightGreen makes Green true,
        /// LightPink makes Red true, and any other colour makes both false.
        /// </summary>
        public bool Green { get { return Color == Color.LightGreen; } }
        public bool Red { get { return Color == Color.LightPink; } }

        public override string ToString()
        {
            // Used as the assertion message: the colour name, one line per dialog, then the full
            // log.
            return Color.Name + "\n" + string.Join("\n", Dialogs) + "\n" + Log;
        }

        /// <summary>
        /// Puts the package path in the path field, chooses the port, clicks the button, answers
        /// each dialog with the button that answer names (OK when it returns null) and waits for
        /// the run to end.
        /// </summary>
        public static Run Click(string button, string package, string port, Func<Dialog, string> answer = null, Action<Run> during = null)
        {
            Form form = TestProgram.Form;
            TestProgram.Ui(() =>
            {
                // A null package leaves whatever the path field already holds.
                if (package != null)
                    TestProgram.Find<TextBox>(form, t => !t.Multiline).Text = package;
                ToolStripMenuItem ports = (ToolStripMenuItem)form.MainMenuStrip.Items[2];
                // Single throws if the Port menu has no entry with that text.
                ports.DropDownItems.Cast<ToolStripMenuItem>().Single(i => i.Text == port).PerformClick();
            });
            Button start = TestProgram.Ui(() => TestProgram.Find<Button>(form, b => b.Text == button));
            // The click is posted rather than made inside Ui, because a run can open modal dialogs
            // that would block that call until they close.
            form.BeginInvoke(new MethodInvoker(start.PerformClick));
            // Gives the click time to start the run; otherwise the first idle check could still
            // find the button enabled and end the loop at once.
            Thread.Sleep(300);

            Run run = new Run();
            Exception failure = null;
            // After three minutes the loop gives up, and the log is read as it stands.
            DateTime end = DateTime.Now.AddMinutes(3);
            while (DateTime.Now < end)
            {
                Form dialog = TestProgram.Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form && f.Visible && f.Modal));
                if (dialog != null)
                {
                    Dialog seen = Describe(dialog);
                    run.Dialogs.Add(seen);
                    // With no answer function, or one that returns null, the answer is OK.
                    string choice = (answer == null ? null : answer(seen)) ?? "OK";
                    TestProgram.Ui(() =>
                    {
                        // OK also matches a Retry button, so by default a failed step is retried;
                        // a dialog without the chosen button is closed instead.
                        Button target = TestProgram.Find<Button>(dialog, b => b.Text == choice || (choice == "OK" && b.Text == "Retry"));
                        if (target != null)
                            target.PerformClick();
                        else
                            dialog.Close();
                    });
                    Thread.Sleep(300);
                    // While dialogs keep appearing, the idle check is skipped.
                    continue;
                }
                // The during action runs once, on the first pass that finds no dialog open. Its
                // exception is kept and rethrown only after the log is read, with the run text as
                // the message.
                if (during != null)
                {
                    try
                    {
                        during(run);
                    }
                    catch (Exception e)
                    {
                        failure = e;
                    }
                    during = null;
                }
                bool idle = TestProgram.Ui(() => TestProgram.Find<Button>(form, b => b.Text == button).Enabled);
                if (idle)
                    break;
                Thread.Sleep(200);
            }
            // The log timer appends the rest within half a second.
            Thread.Sleep(700);
            TestProgram.Ui(() =>
            {
                TextBox log = TestProgram.Find<TextBox>(form, t => t.Multiline);
                run.Log = log.Text;
                run.Color = log.BackColor;
            });
            if (failure != null)
                throw new InvalidOperationException(run.ToString(), failure);
            return run;
        }

        private static Dialog Describe(Form dialog)
        {
            return TestProgram.Ui(() =>
            {
                Dialog seen = new Dialog { Kind = dialog.GetType().Name, Title = dialog.Text };
                // When the dialog has a private _exception field, title and text come from that
                // MoskitoException, giving the "Error n: reason" form the tests compare; the cast
                // throws if the field holds another type.
                FieldInfo exception = dialog.GetType().GetField("_exception", BindingFlags.NonPublic | BindingFlags.Instance);
                if (exception != null)
                {
                    var error = (Moskito_Library.MoskitoException)exception.GetValue(dialog);
                    seen.Title = error.ErrorIdText;
                    seen.Text = error.ReasonText;
                }
                else
                {
                    // Otherwise the text is every label in the dialog, at any depth, joined with "
                    // | ".
                    seen.Text = string.Join(" | ", All(dialog).Where(c => c is Label).Select(c => c.Text));
                }
                return seen;
            });
        }

        /// <summary>
        /// Walks the control tree depth first, yielding each control before its children.
        /// </summary>
        private static IEnumerable<Control> All(Control parent)
        {
            foreach (Control control in parent.Controls)
            {
                yield return control;
                foreach (Control child in All(control))
                    yield return child;
            }
        }
    }
}
