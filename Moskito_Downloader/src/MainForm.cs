/*
 * Builds the main window from a package path box with a browse button, the downloader panel, and a
 * menu with exit, port selection and the warranty and about dialogs. The constructor picks the
 * initial path from the saved settings, a defaults XML file, zip files in the current directory or
 * the documents folder, unless a command-line path overrides it. With a command-line path, a
 * one-second timer clicks Start automatically. USB parameters are read from UsbConfig.xml before
 * the comm library is initialised. On closing, the window position and selected port are saved.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.IO;
using System.Xml;
using CommLib;
using System.Collections.Generic;
using static CommLib.CommConfig;

namespace Moskito_Downloader
{
  /// <summary>
  /// Main form of the GUI application.
  /// </summary>
  [DesignerCategory("")]
  class MainForm : Form
  {
    DownloaderInterface _downloaderInterface;
    TextBox _path;
    Label _pathLabel;
    Button _browse;
    OpenFileDialog _openFileDialog;

    /// <summary>
    /// Port menu whose PortName gives both the port and, when it equals USB, the USB comm type.
    /// </summary>
    AutomaticComPort _comPort;
    Timer _startUpTimer;

    public string Path
    {
      get { return _path.Text; }
    }

    public string PortName
    {
      get { return _comPort.PortName; }
    }

    /// <summary>
    /// Only the exact name USB selects USB; any other port name means serial.
    /// </summary>
    public CommConfig.CommType CommType
    {
      get
      {
        if (_comPort.PortName == "USB")
        {
          return CommConfig.CommType.Usb;
        }
        return CommConfig.CommType.Serial;
      }
    }
    
    public MainForm()
    {
      _openFileDialog = new OpenFileDialog();
      _openFileDialog.Filter = Localization.Instance.GetText(Localization.Key.Browse_Filter);

      _pathLabel = new Label();
      _pathLabel.Location = new Point(35, 48);
      _pathLabel.AutoSize = true;
      Localization.Instance.RegisterControl(_pathLabel, Localization.Key.Path);

      var packageName = LoadDefaultPackageName();

      _path = new TextBox();
      _path.Size = new Size(250, 20);
      _path.Location = new Point(105, _pathLabel.Location.Y - 3);

      // Runs only when no path is saved. A package named in DownloaderDefaults.xml, joined to the
      // startup folder, comes first. Otherwise a single zip in the current directory is chosen;
      // several zips give that directory, and none gives the documents folder.
      if (String.IsNullOrEmpty(Moskito_Downloader.Properties.Settings.Default.Path))
      {
        if (!String.IsNullOrEmpty(packageName))
        {
          Moskito_Downloader.Properties.Settings.Default.Path = Application.StartupPath + "\\" + packageName;
        }
        else
        {
          string[] zipFiles = Directory.GetFiles(Environment.CurrentDirectory, "*.zip");
          if (zipFiles.Length == 1)
          {
            Moskito_Downloader.Properties.Settings.Default.Path = zipFiles[0];
          }
          else if (zipFiles.Length > 0)
          {
            Moskito_Downloader.Properties.Settings.Default.Path = Environment.CurrentDirectory + "\\";
          }
          else
          {
            Moskito_Downloader.Properties.Settings.Default.Path = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\";
          }
        }
      }

      // A command-line package path is only shown, never written to the settings, so it does not
      // replace the saved path.
      if (Program._commandLinePackagePath == null)
      {
        //no values from commandline are considered
        _path.Text = Moskito_Downloader.Properties.Settings.Default.Path;
      }
      else
      {
        _path.Text = Program._commandLinePackagePath;           
      }

      _browse = new Button();
      _browse.Location = new Point(_path.Location.X + _path.Size.Width + 10, _path.Location.Y);
      _browse.Size = new Size(90, 21);
      // Opens the dialog on the saved file, or in the saved folder if the setting is a directory;
      // a chosen file updates both the setting and the text box. Text typed into the box is used
      // by Path but not saved.
      _browse.Click += (sender, e) =>
        {
          if (System.IO.File.Exists(Moskito_Downloader.Properties.Settings.Default.Path))
          {
            _openFileDialog.FileName = Moskito_Downloader.Properties.Settings.Default.Path;
          }
          else if (System.IO.Directory.Exists(Moskito_Downloader.Properties.Settings.Default.Path))
          {
            _openFileDialog.InitialDirectory = Moskito_Downloader.Properties.Settings.Default.Path;
          }

          DialogResult res = _openFileDialog.ShowDialog();
          if (res != DialogResult.OK)
            return;

          Moskito_Downloader.Properties.Settings.Default.Path = _openFileDialog.FileName;
          _path.Text = _openFileDialog.FileName;
          
        };
      Localization.Instance.RegisterControl(_browse, Localization.Key.Browse);


      // With a command-line package, browsing is hidden and the path locked. The startup timer can
      // only tick once the message loop runs, after this constructor has finished.
      if (Program._commandLinePackagePath != null)
      {
        _browse.Enabled = false;
        _browse.Visible = false;
        _path.ReadOnly = true;

        _startUpTimer = new System.Windows.Forms.Timer();
        _startUpTimer.Enabled = false;
        _startUpTimer.Interval = 1000;
        _startUpTimer.Tick += new EventHandler(startDownload);
        _startUpTimer.Start();
      }     

      _downloaderInterface = new DownloaderInterface();
      _downloaderInterface.Location = new Point(5, _path.Bottom + 22);

      AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;

      Controls.AddRange(new Control[] { _pathLabel, _path, _browse, _downloaderInterface });

      ClientSize = new System.Drawing.Size(_downloaderInterface.Right + 3, _downloaderInterface.Bottom + 2);
      MaximizeBox = false;
      FormClosing += new FormClosingEventHandler(OnFormClosing);
      FormBorderStyle = FormBorderStyle.FixedDialog;
        
      Text = Program.AppNameVersion;

      //dialogs for the main menu
      WarrantyDialog.Instance.Owner = this;
      AboutDialog.Instance.Owner = this;

      //Exit
      ToolStripMenuItem miExit = new ToolStripMenuItem();
      miExit.Click += new EventHandler(delegate(object sender, EventArgs e) { Application.Exit(); });
      Localization.Instance.RegisterControl(miExit, Localization.Key.Main_Menu_Exit);

      // The saved port is applied first. A command-line port then only changes the Checked flags:
      // all items are cleared, and the first item whose text equals the argument is checked; if
      // none matches, none stays checked.
      _comPort = new AutomaticComPort();
      _comPort.Initialize();
      _comPort.PortName = Moskito_Downloader.Properties.Settings.Default.Port;
      if (Program._commandLineComPort != null)
      {
        foreach (ToolStripMenuItem other in _comPort.DropDownItems) other.Checked = false;
        foreach (ToolStripMenuItem item in _comPort.DropDownItems)
        {
          if (item.Text == Program._commandLineComPort)
          {
            item.Checked = true;
            break;
          }
        }
      }

      //main menu
      MenuStrip mainMenu = new MenuStrip();
      mainMenu.Size = new Size(527, 24);
      mainMenu.Items.AddRange(new ToolStripItem[] { miExit });
      Localization.Instance.Register(mainMenu.Items);
      mainMenu.Items.Add(_comPort);
      WarrantyDialog.Instance.Register(mainMenu.Items);
      AboutDialog.Instance.Register(mainMenu.Items);
      Controls.Add(mainMenu);
      MainMenuStrip = mainMenu;

      //a window will not be moved entirely out of the visible screen
      Point p = Moskito_Downloader.Properties.Settings.Default.WindowLocation;
      // If either saved coordinate is -1, the form is centred. Otherwise it is re-centred on that
      // screen when it overflows vertically or keeps under 60 pixels on screen horizontally. For
      // example, on a 1920-wide screen a 500-wide form at Left 1870 fails (1870 + 60 > 1920) and
      // moves to Left 710.
      if (p.X != -1 && p.Y != -1)
      {
        StartPosition = FormStartPosition.Manual;
        this.Location = p;
        // Reading Handle creates the window handle so the screen under the saved location can be
        // found.
        Screen screen = Screen.FromHandle(this.Handle);
        if (this.Top < screen.Bounds.Top || this.Top + this.Height > screen.Bounds.Top + screen.Bounds.Height)
        {
          this.Location = new Point(screen.Bounds.Left + (screen.Bounds.Width - this.Width) / 2, screen.Bounds.Top + (screen.Bounds.Height - this.Height) / 2);
        }
        if (this.Left + this.Width - 60 < screen.Bounds.Left || this.Left + 60 > screen.Bounds.Left + screen.Bounds.Width)
        {
          this.Location = new Point(screen.Bounds.Left + (screen.Bounds.Width - this.Width) / 2, screen.Bounds.Top + (screen.Bounds.Height - this.Height) / 2);
        }
      }
      else
      {
        StartPosition = FormStartPosition.CenterScreen;
      }     

      this.Icon = Properties.Resources.Icon;

      InitCommLib();
    }

    /// <summary>
    /// Returns the Package text from DownloaderDefaults.xml in the current directory, or null when
    /// the file is missing, fails to load, or has no Defaults/Package element.
    /// </summary>
    private string LoadDefaultPackageName()
    {
      XmlDocument doc = new XmlDocument();
      doc.XmlResolver = null;
      if (!System.IO.File.Exists("DownloaderDefaults.xml"))
      {
        return null;
      }

      try
      {
        doc.Load("DownloaderDefaults.xml");
      }
      catch
      {
        return null;
      }

      XmlNode package = doc.SelectSingleNode("//Defaults/Package");
      return package == null ? null : package.InnerText;
    }

    /// <summary>
    /// Device ids, interface and endpoints are parsed as hex and the block sizes and wait times as
    /// decimal; a vendorId of 0403 becomes 1027. Any failure, such as a missing file or element,
    /// shows UsbConfigFailedToLoad, and Initialize still runs with the values read before the
    /// failure.
    /// </summary>
    private void InitCommLib()
    {
      XmlDocument doc = new XmlDocument();
      doc.XmlResolver = null;
      CommLib.CommConfig.UsbConfig usbConf = new CommLib.CommConfig.UsbConfig();
      Moskito_Library.MoskitoComm.BlockUsbConfig moskBlockUsbConf = new Moskito_Library.MoskitoComm.BlockUsbConfig();

      try
      {
        doc.Load("UsbConfig.xml");
        XmlNodeList devices = doc.DocumentElement.SelectNodes("devices/device");
        foreach (XmlNode device in devices)
        {
          int vendorId = Convert.ToInt32(device.SelectSingleNode("vendorId").InnerText, 16);
          int productId = Convert.ToInt32(device.SelectSingleNode("deviceId").InnerText, 16);
          usbConf.devices.Add(new KeyValuePair<int, int>(vendorId, productId));
        }

        usbConf.interfaceIdx = Convert.ToInt32(doc.DocumentElement.SelectSingleNode("dataInterface").InnerText, 16);
        usbConf.readEndPoint = Convert.ToInt32(doc.DocumentElement.SelectSingleNode("dataReadEndpoint").InnerText, 16);
        usbConf.writeEndPoint = Convert.ToInt32(doc.DocumentElement.SelectSingleNode("dataWriteEndpoint").InnerText, 16);

        moskBlockUsbConf.dmcBlockSize = Convert.ToInt32(doc.DocumentElement.SelectSingleNode("dmcBlockSize").InnerText);
        moskBlockUsbConf.dmcBlockWaitTime = Convert.ToInt32(doc.DocumentElement.SelectSingleNode("dmcBlockWaitTime").InnerText);
        moskBlockUsbConf.dspBlockSize = Convert.ToInt32(doc.DocumentElement.SelectSingleNode("dspBlockSize").InnerText);
        moskBlockUsbConf.dspBlockWaitTime = Convert.ToInt32(doc.DocumentElement.SelectSingleNode("dspBlockWaitTime").InnerText);
      }
      catch (Exception)
      {
        ErrorBox.ShowModal(new Moskito_Library.MoskitoException(Moskito_Library.MoskitoException.ErrorCode.UsbConfigFailedToLoad), null);
      }
      Moskito_Library.MoskitoComm.Initialize(usbConf, moskBlockUsbConf);
    }

    /// <summary>
    /// Locks the path and browse controls while a run is active and forwards the state to the
    /// panel, which switches its buttons.
    /// </summary>
    public bool DownloadingMode
    {
      set
      {
        _path.Enabled = !value;
        _browse.Enabled = !value;
        _downloaderInterface.DownloadingMode = value;
      }
    }

    /// <summary>
    /// Stops the startup timer before clicking Start, so the automatic start happens only once.
    /// </summary>
    public void startDownload(Object sender, EventArgs e)
    {
      _startUpTimer.Stop();
      _startUpTimer.Enabled = false;
      _downloaderInterface.start();
    }

    /// <summary>
    /// If a run is active, asks the user first: No keeps the window open, Yes cancels the download
    /// and closes. On close, the position is saved, using the restore bounds when minimised or
    /// maximised so the next start reopens at the normal position, and the selected port is saved
    /// too.
    /// </summary>
    void OnFormClosing(object sender, FormClosingEventArgs e)
    {
      if (_downloaderInterface.Downloader != null && _downloaderInterface.Downloader.IsRunning())
      {
        DialogResult result = MessageBox.Show(
          Localization.Instance.GetText(Localization.Key.ExitBox_Content),
          Localization.Instance.GetText(Localization.Key.ExitBox_Title),
          MessageBoxButtons.YesNo,
          MessageBoxIcon.Question,
          MessageBoxDefaultButton.Button1);
        if (result == DialogResult.No)
        {
          e.Cancel = true;
          return;
        }
        else
          _downloaderInterface.Downloader.Cancel();
      }
      
      if (WindowState == FormWindowState.Normal)
        Moskito_Downloader.Properties.Settings.Default.WindowLocation = Location;
      else
        Moskito_Downloader.Properties.Settings.Default.WindowLocation = RestoreBounds.Location;

      Moskito_Downloader.Properties.Settings.Default.Port = _comPort.PortName;
      Moskito_Downloader.Properties.Settings.Default.Save();      
    }
  }
}
