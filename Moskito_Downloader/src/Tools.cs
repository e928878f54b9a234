using System.Windows.Forms;

namespace Moskito_Downloader
{
  public static class Tools
  {
    /// <summary>
    /// Function to show a modal dialog in a thread safe manner.
    /// 
    /// While executing the modal dialog no return is sitting in newer Mono implementations.
    /// 
    /// Note: this function uses recursive calling, please be aware.
    /// </summary>
    /// <param name="dialog">the modal dialog</param>
    /// <param name="parent">the form that is the parent of the dialog</param>
    /// <returns>the result of the dialog</returns>
    public static DialogResult ShowModalDialogThreadSafe(Form dialog, Form parent)
    {
      // When called off the UI thread, the call is marshalled to the parent's thread and re-enters
      // this method there, where InvokeRequired is false and the dialog is shown.
      if (parent.InvokeRequired)
      {
        DialogResult result = DialogResult.None;
        // Invoke blocks until the delegate finishes, so result holds the dialog's answer when it
        // is returned.
        parent.Invoke(new MethodInvoker(delegate { result = ShowModalDialogThreadSafe(dialog, parent); }));
        return result;
      }
      return dialog.ShowDialog(parent);
    }

  }
}
