/*
 * Starts the downloader as a single instance: a second launch hands control to the running process
 * and then exits. The first instance loads the Nucleus library strings, sets their language to
 * English and runs MainForm, which Form then exposes as the default parent for dialogs such as
 * ErrorBox. AppName builds a display name from the executable's file name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using VtxUtils;
using Nucleus_Library;

namespace Moskito_Downloader
{
  static class Program
  {
    public static MainForm mainForm;

    /// <summary>
    /// These stay null unless exactly two arguments are given: the package path first, then the COM
    /// port.
    /// </summary>
    public static string _commandLinePackagePath;
    public static string _commandLineComPort;
        
    [STAThread]
    private static void Main(string[] args)
    {
      // read command line arguments
      if (args.Length == 2)
      {
        _commandLinePackagePath = args[0];
        _commandLineComPort = args[1];
      }

      // start application only if there is no other instance running
      using (SingleProgramInstance instance = new SingleProgramInstance("PelrodorMoskitoDl"))
      {
        if (instance.IsSingleInstance)
        {
          RunApplication();
        }
        else
        {
          instance.RaiseOtherProcess();
        }
      }
    }

    private static void RunApplication()
    {
      LanguageData.Instance.LoadFromFile(Application.StartupPath + @"\Nucleus_Library_Localization.xml");
      // The library language is always English here, whatever language the user setting holds.
      LanguageData.Instance.activeLanguage = "English";

      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      mainForm = new MainForm();
      Application.Run(mainForm);
    }
    public static MainForm Form
    {
      get { return mainForm; }
    }
    /// <summary>
    /// The application name.
    /// </summary>
    public static string AppName
    {
      get
      {
        string exeName = Process.GetCurrentProcess().MainModule.FileName;
        // Calling GetFileNameWithoutExtension twice removes up to two extensions. For example,
        // "Moskito_Downloader.exe" becomes "Moskito_Downloader", and then the underscore
        // replacement gives "Moskito Downloader".
        string fileName = Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(exeName));

        // replace all '_' to ' '
        return fileName.Replace('_', ' ');
      }
    }
    /// <summary>
    /// The application name together with version number
    /// </summary>
    public static string AppNameVersion
    {
      get { return AppName + " " + Application.ProductVersion; }
    }

  }
}
