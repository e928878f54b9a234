/*
 * Shows a MoskitoException in a resizable modal dialog: a heading, an HTML reason pane, an HTML
 * possible-actions pane, an OK button and a button that pops up the stack trace. The constructor
 * lays out every control in code with texts from Localization.Instance, but the exception's own
 * content is only filled in by the Shown handler. ShowModal is the entry point: it picks the
 * parent form, moves to the parent's UI thread if needed and builds the dialog there.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Moskito_Library;

namespace Moskito_Downloader
{
  /// <summary>
  /// An empty designer category keeps the Visual Studio designer from opening this form, since its
  /// layout is built entirely in code.
  /// </summary>
  [DesignerCategory("")]
  internal class ErrorBox : Form
  {
    /// <summary>
    /// Kept so the Shown handler can fill the heading and both HTML panes from the exception.
    /// </summary>
    private MoskitoException _exception;

    private PictureBox _errorPicture;
    private Label _errorLabel;
    private Label _reasonLabel;
    private Label _actionsLabel;
    private Button _okButton;
    private WebBrowser _reason;
    private WebBrowser _actions;

    /// <summary>
    /// Control texts are read once here and not registered with Localization, so a later language
    /// switch does not change an open dialog.
    /// </summary>
    public ErrorBox(MoskitoException exception)
    {
      _exception = exception;

      _errorPicture = new System.Windows.Forms.PictureBox();
      _errorPicture.Image = global::Moskito_Downloader.Properties.Resources.ErrorIcon;
      _errorPicture.Location = new System.Drawing.Point(15, 12);
      _errorPicture.Size = new System.Drawing.Size(90, 90);
      _errorPicture.TabIndex = 0;
      _errorPicture.TabStop = false;

      _errorLabel = new System.Windows.Forms.Label();
      _errorLabel.AutoSize = true;
      _errorLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
      _errorLabel.Location = new System.Drawing.Point(106, 41);
      _errorLabel.TabIndex = 1;
      _errorLabel.Text = Localization.Instance.GetText(Localization.Key.ErrorBox_Error);

      _reasonLabel = new System.Windows.Forms.Label();
      _reasonLabel.AutoSize = true;
      _reasonLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
      _reasonLabel.Location = new System.Drawing.Point(12, 105);
      _reasonLabel.Size = new System.Drawing.Size(66, 16);
      _reasonLabel.TabIndex = 2;
      _reasonLabel.Text = Localization.Instance.GetText(Localization.Key.ErrorBox_Reason);

      _actionsLabel = new System.Windows.Forms.Label();
      _actionsLabel.AutoSize = true;
      _actionsLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
      _actionsLabel.Location = new System.Drawing.Point(12, 264);
      _actionsLabel.TabIndex = 3;
      _actionsLabel.Text = Localization.Instance.GetText(Localization.Key.ErrorBox_PossibleActions);

      _okButton = new System.Windows.Forms.Button();
      _okButton.Location = new System.Drawing.Point(12, 432);
      _okButton.Size = new System.Drawing.Size(312, 23);
      _okButton.TabIndex = 6;
      _okButton.Text = Localization.Instance.GetText(Localization.Key.Ok);
      // Clicking OK closes the modal dialog with an OK result without any click handler.
      _okButton.DialogResult = DialogResult.OK;
      _okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

      _reason = new WebBrowser();
      _reason.IsWebBrowserContextMenuEnabled = false;
      _reason.Location = new System.Drawing.Point(12, 124);
      _reason.MinimumSize = new System.Drawing.Size(20, 20);
      _reason.Size = new System.Drawing.Size(312, 137);
      _reason.TabIndex = 7;
      _reason.WebBrowserShortcutsEnabled = true;
      // Anchored on all four sides, the reason pane takes up all extra height when the window is
      // resized.
      _reason.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

      _actions = new System.Windows.Forms.WebBrowser();
      _actions.Location = new System.Drawing.Point(12, 283);
      _actions.MinimumSize = new System.Drawing.Size(20, 20);
      _actions.Size = new System.Drawing.Size(312, 143);
      _actions.TabIndex = 8;
      // Anchored to the bottom only, the actions pane moves with the lower edge and keeps its
      // height while its width stretches.
      _actions.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

      Button stackTrace = new Button();
      stackTrace.Location = new System.Drawing.Point(240, 100);
      stackTrace.Size = new System.Drawing.Size(85, 20);
      stackTrace.Text = Localization.Instance.GetText(Localization.Key.ErrorBox_StackTrace);
      // The handler uses the constructor parameter, not the field, and shows the raw stack trace
      // in a plain message box.
      stackTrace.Click += delegate
      {
        MessageBox.Show(exception.StackTrace, Localization.Instance.GetText(Localization.Key.ErrorBox_StackTrace));
      };
      stackTrace.Anchor = AnchorStyles.Top | AnchorStyles.Right;

      // Pressing Enter acts like clicking OK.
      AcceptButton = _okButton;
      AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      ClientSize = new System.Drawing.Size(336, 464);
      Controls.Add(_actions);
      Controls.Add(_reason);
      Controls.Add(_okButton);
      Controls.Add(_actionsLabel);
      Controls.Add(_reasonLabel);
      Controls.Add(_errorLabel);
      Controls.Add(_errorPicture);
      Controls.Add(stackTrace);
      FormBorderStyle = FormBorderStyle.SizableToolWindow;
      MaximizeBox = false;
      MinimizeBox = false;
      ShowIcon = false;
      Text = Localization.Instance.GetText(Localization.Key.ErrorBox_Title);
      Shown += new EventHandler(ErrorBox_Shown);
      MinimumSize = new System.Drawing.Size(336, 464);
      StartPosition = FormStartPosition.CenterParent;
      this.PerformLayout();
    }

    /// <summary>
    /// The heading first shows the generic localized error text and is then replaced by the
    /// exception's id text. Assigning DocumentText loads each HTML string into its browser pane.
    /// </summary>
    private void ErrorBox_Shown(object sender, EventArgs e)
    {
      _errorLabel.Text = _exception.ErrorIdText;
      _reason.DocumentText = _exception.ReasonHtml;
      _actions.DocumentText = _exception.ActionHtml;
    }

    public static void ShowModal(MoskitoException exception, Form parent = null)
    {
      // With no parent given, the main form from Program.Form becomes the parent, so it must exist
      // before this is called.
      if (parent == null)
      {
        parent = Program.Form;
      }
      // Calling back into ShowModal on the parent's thread means the dialog's controls are created
      // on the UI thread.
      if (parent.InvokeRequired)
      {
        // Invoke waits until the dialog, shown modally on the UI thread, has closed.
        parent.Invoke(new MethodInvoker(delegate { ShowModal(exception, parent); }));
        return;
      }

      // At this point the code is on the parent's thread, so Tools.ShowModalDialogThreadSafe calls
      // ShowDialog directly.
      ErrorBox box = new ErrorBox(exception);
      Tools.ShowModalDialogThreadSafe(box, parent);
    }
  }
}
