/*
 * Builds the panel that starts a package download or a device version query, shows the run's log
 * and progress, and lets the user cancel it. Start and Version each create a fresh Downloader, put
 * the main form into downloading mode, start a half-second polling timer, queue steps and call
 * StartDownload. For Start, the package's meta.xml decides which files are read from the archive
 * and which steps are queued. The bytes of the files read are hashed and must match the package's
 * md5 entry before the device session is opened. The timer polls the downloader for log text,
 * progress and completion, then colours the log and restores the controls.
 */
using System;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using Moskito_Library;
using System.Security.Cryptography;
namespace Moskito_Downloader
{
  /// <summary>
  /// User interface of the MOSKITO Downloader.
  /// </summary>
  [DesignerCategory("")]
  class DownloaderInterface : UserControl
  {
    /// <summary>
    /// Exposes the current downloader so the main form can check for a running download and cancel
    /// it on close; it stays null until Start or Version is clicked or the setter is used.
    /// </summary>
    public Downloader Downloader
    {
      set
      {
        _downloader = value;
      }
      get
      {
        return _downloader;
      }
    }

    Button _start;
    Button _version;
    Button _cancel;
    TextBox _textBox;
    ProgressBar _progressTotal;
    Downloader _downloader;
    /// <summary>
    /// Polls the active downloader; started by the Start and Version handlers and disabled in
    /// TimerTick once the downloader stops running.
    /// </summary>
    Timer _timer;

    public DownloaderInterface()
    { 
      // Created disabled with a 500 ms interval, so it only ticks while a run is in progress.
      _timer = new System.Windows.Forms.Timer();
      _timer.Enabled = false;
      _timer.Interval = 500;
      _timer.Tick += TimerTick;

      // Buttons sit in a row 10 pixels apart, each 150 wide: Start spans 10..160, Version 170..320
      // and Cancel 330..480.
      _start = new Button();
      _start.Left = 10;
      _start.Width = 150;
      Localization.Instance.RegisterControl(_start, Localization.Key.Downloader_Start);
      _start.Click += StartButtonClick;
      
      _version = new Button();
      _version.Width = 150;
      _version.Left = _start.Right + 10;
      Localization.Instance.RegisterControl(_version, Localization.Key.Downloader_Version);
      _version.Click += VersionButtonClick;
      
      _cancel = new Button();
      _cancel.Width = 150;
      _cancel.Left = _version.Right + 10;
      Localization.Instance.RegisterControl(_cancel, Localization.Key.Downloader_Cancel);
      // Cancel starts disabled; DownloadingMode enables it only while a run is active.
      _cancel.Enabled = false;
      _cancel.Click += CancelButtonClick;
      
      _textBox = new TextBox();
      _textBox.ReadOnly = true;
      _textBox.Multiline = true;
      _textBox.ScrollBars = ScrollBars.Vertical;
      _textBox.Font = new Font("Courier New", 9.75f);
      // The log box spans the button row plus a 10-pixel margin: 480 + 10 = 490 pixels, which also
      // sets the progress bar width (486) and the panel width (492).
      _textBox.Width = _cancel.Right + 10;
      _textBox.Height = 180;
      _textBox.Top = _cancel.Bottom + 10;
      _textBox.BackColor = Color.White;


      _progressTotal = new ProgressBar();
      _progressTotal.Left = 2;
      _progressTotal.Width = _textBox.Width - 4;
      _progressTotal.Top = _textBox.Bottom + 6;
      _progressTotal.Height = 20;

      Controls.AddRange(new Control[] { _start, _version, _cancel, _textBox, _progressTotal });

      Width = _textBox.Right + 2;
      Height = _progressTotal.Bottom + 4;
    }


    /// <summary>
    /// Reading IsRunning before the log and progress means any text written before the run ended is
    /// appended in the same tick that stops the timer.
    /// </summary>
    void TimerTick(object sender, EventArgs e)
    {
      bool running = _downloader.IsRunning();
      _textBox.AppendText(_downloader.Log.PackToString());
      _progressTotal.Value = _downloader.GetCurrentProgress();

      // Once the run has ended, polling stops, the log turns green on success or pink on failure,
      // and the main form leaves downloading mode, which re-enables Start and Version here.
      if (!running)
      {
        _timer.Enabled = false;
        if (_downloader.Success)
          _textBox.BackColor = Color.LightGreen;
        else
          _textBox.BackColor = Color.LightPink;
        Program.Form.DownloadingMode = false;
        ProgressUI(false);
      }
      // SuccessChanged lets the colour update while the run is still going, so a result reported
      // early shows without waiting for completion.
      if (_downloader.SuccessChanged)
      {
        if (_downloader.Success)
          _textBox.BackColor = Color.LightGreen;
        else
          _textBox.BackColor = Color.LightPink;
      }
    }

    /// <summary>
    /// Sets the state of the downloader interface to DownloadingMode (true) or WaitingForNewDownload (false).
    /// Should be coordinated with MainForm.DownloadingMode
    /// </summary>
    public bool DownloadingMode
    {
      // Entering the mode disables Start and Version, enables Cancel and clears the log to white;
      // leaving it only swaps the button states, so the last run's coloured log stays visible.
      set
      {
        _start.Enabled = !value;
        _version.Enabled = !value;
        _cancel.Enabled = value;
        if (value)
        {
          _textBox.BackColor = Color.White;
          _textBox.Text = "";
        }
      }
    }

    /// <summary>
    /// Clicks Start programmatically; the main form's startup timer calls this when a package path
    /// came from the command line.
    /// </summary>
    public void start()
    {
      _start.PerformClick();
    }

    /// <summary>
    /// On begin, resets the bar and shows wait cursors; on end, restores default cursors. DoEvents
    /// lets these changes paint before the calling handler goes on to read the package.
    /// </summary>
    void ProgressUI(bool begin)
    {
      if (begin)
      {
        _progressTotal.Value = 0;
        Program.Form.Cursor = Cursors.WaitCursor;
        _textBox.Cursor = Cursors.WaitCursor;
      }
      else
      {
        // The bar is filled only when success was reported; otherwise it keeps the last value from
        // GetCurrentProgress.
        if (_downloader.SuccessChanged && _downloader.Success)
          _progressTotal.Value = _progressTotal.Maximum;
        Program.Form.Cursor = Cursors.Default;
        _textBox.Cursor = Cursors.Default;
      }
      Application.DoEvents();
    }


    /// <summary>
    /// The controls enter downloading mode and polling starts before the package is parsed. Steps
    /// are then queued in a fixed order: application, device check, options, wmm, nucleus
    /// application, dsp, nucleus options, dmc, and device information last. The session is opened
    /// only after the checksum matches, and a MoskitoException raised anywhere along the way is
    /// shown in an ErrorBox.
    /// </summary>
    void StartButtonClick(object sender, EventArgs e)
    {
      
      _downloader = new Downloader();
      Program.Form.DownloadingMode = true;
      ProgressUI(true);
      _timer.Start();

      try
      {
        String packagePath = Program.Form.Path;
        String metaXmlString;
        try
        {
          // Any failure to read meta.xml from the archive is reported as FileBadFormat with the
          // package path as parameter.
          metaXmlString = ZipReader.ReadFileAsString(packagePath, "meta.xml");
        }
        catch (Exception)
        {
          throw new MoskitoException(MoskitoException.ErrorCode.FileBadFormat) { Parameters = { packagePath } };
        }

        using (StringReader contentStringReader = new StringReader(metaXmlString))
        {
          // DTD processing is ignored and no resolver is set, so meta.xml cannot pull in external
          // entities or documents.
          var contentRoot = new XPathDocument(XmlReader.Create(contentStringReader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }));
          XPathNavigator contentNavigator = contentRoot.CreateNavigator();
          // Collects the raw bytes of each listed file in the order read; the md5 entry is checked
          // against this concatenation. For example, a package with only an application and a dmc
          // file hashes the application bytes followed by the dmc bytes.
          using (MemoryStream allFileContent = new MemoryStream())
          {
            XPathNavigator deviceTypeNav = contentNavigator.SelectSingleNode("//package/@product");
            XPathNavigator mosApplicationFileNameNav = contentNavigator.SelectSingleNode("//package/moskito/application");
            XPathNavigator mosMinBootloaderVersion = contentNavigator.SelectSingleNode("//package/moskito/minBootloaderVersion");
            XPathNavigator mosBootloaderName = contentNavigator.SelectSingleNode("//package/moskito/bootloaderName");
            XPathNavigator mosApplicationVersionNav = contentNavigator.SelectSingleNode("//package/moskito/application/@version");

            //app
            if (mosApplicationFileNameNav != null)
            {
              var mosAppData = ZipReader.ReadFile(packagePath, mosApplicationFileNameNav.Value);
              allFileContent.Write(mosAppData, 0, mosAppData.Length);
              // A missing version, product, minimum bootloader version or bootloader name becomes
              // an empty string; the last argument is true only when the selected port is named
              // USB.
              var mosAppDownload = new MoskitoApplicationDownloader(mosApplicationFileNameNav.Value, Encoding.UTF8.GetString(mosAppData)
                , mosApplicationVersionNav != null ? mosApplicationVersionNav.Value : "", deviceTypeNav != null ? deviceTypeNav.Value : "", mosMinBootloaderVersion != null ? mosMinBootloaderVersion.Value : "", mosBootloaderName != null ? mosBootloaderName.Value : "", Program.Form.PortName == "USB");
              _downloader.Add(mosAppDownload);
            }

            XPathNavigator mosOptionsFileNameNav = contentNavigator.SelectSingleNode("//package/moskito/options");
            XPathNavigator mosWmmFileNameNav = contentNavigator.SelectSingleNode("//package/moskito/wmm");
            XPathNavigator nucAppFileNameNav = contentNavigator.SelectSingleNode("//package/nucleus/application");
            XPathNavigator nucAppVersionNav = contentNavigator.SelectSingleNode("//package/nucleus/application/@version");
            XPathNavigator dspFileNameNav = contentNavigator.SelectSingleNode("//package/nucleus/dsp");
            XPathNavigator dspVersionNav = contentNavigator.SelectSingleNode("//package/nucleus/dsp/@version");
            XPathNavigator nucOptionsFileNameNav = contentNavigator.SelectSingleNode("//package/nucleus/options");
            XPathNavigator dmcFileNameNav = contentNavigator.SelectSingleNode("//package/dmc");
            XPathNavigator dmcVersionNav = contentNavigator.SelectSingleNode("//package/dmc/@version");
            XPathNavigator mosMinSwVersion = contentNavigator.SelectSingleNode("//package/moskito/minSwVersion");
            
            //required devices
            if (deviceTypeNav != null || mosMinSwVersion != null)
            {
              if (mosOptionsFileNameNav != null || mosWmmFileNameNav != null || nucAppFileNameNav != null || dspFileNameNav != null || nucOptionsFileNameNav != null || dmcFileNameNav != null)
              {
                DeviceChecker devCheckDownload = new DeviceChecker();
                if (deviceTypeNav != null)
                {
                  devCheckDownload.DeviceType = deviceTypeNav.Value;
                }
                if (mosMinSwVersion != null)
                {
                  devCheckDownload.MinimumSwVersion = mosMinSwVersion.Value;
                }
                _downloader.Add(devCheckDownload);
              }
            }

            //options
            if (mosOptionsFileNameNav != null)
            {
              var mosOptionsData = ZipReader.ReadFile(packagePath, mosOptionsFileNameNav.Value);
              allFileContent.Write(mosOptionsData, 0, mosOptionsData.Length);
              var mosOptionsDownload = new MoskitoConfigDownloader(mosOptionsFileNameNav.Value, Encoding.UTF8.GetString(mosOptionsData));
              _downloader.Add(mosOptionsDownload);
            }

            //wmm
            if (mosWmmFileNameNav != null)
            {
              var mosWmmData = ZipReader.ReadFile(packagePath, mosWmmFileNameNav.Value);
              allFileContent.Write(mosWmmData, 0, mosWmmData.Length);
              var mosWmmDownload = new WmmDownloader(mosWmmFileNameNav.Value, Encoding.UTF8.GetString(mosWmmData));
              _downloader.Add(mosWmmDownload);
            }

            //nucApp
            if (nucAppFileNameNav != null)
            {
              var nucAppData   = ZipReader.ReadFile(packagePath, nucAppFileNameNav.Value);
              allFileContent.Write(nucAppData, 0, nucAppData.Length);
              // Missing version attributes of the nucleus application, dsp and dmc files are
              // likewise passed as empty strings.
              var nucAppDownload = new NucleusApplicationDownloader(nucAppFileNameNav.Value, Encoding.UTF8.GetString(nucAppData), nucAppVersionNav != null ? nucAppVersionNav.Value : "");
              _downloader.Add(nucAppDownload);
            }

            //dsp
            if (dspFileNameNav != null)
            {
              var dspData = ZipReader.ReadFile(packagePath, dspFileNameNav.Value);
              allFileContent.Write(dspData, 0, dspData.Length);
              var dspDownload = new DspDownloader(dspFileNameNav.Value, Encoding.UTF8.GetString(dspData), dspVersionNav != null ? dspVersionNav.Value : "");
              _downloader.Add(dspDownload);
            }

            //nucOptions
            if (nucOptionsFileNameNav != null)
            {
              var nucOptionsData = ZipReader.ReadFile(packagePath, nucOptionsFileNameNav.Value);
              allFileContent.Write(nucOptionsData, 0, nucOptionsData.Length);
              var nucOptionsDownload = new NucleusParameterDownloader(nucOptionsFileNameNav.Value, Encoding.UTF8.GetString(nucOptionsData));
              _downloader.Add(nucOptionsDownload);
            }

            //dmc
            if (dmcFileNameNav != null)
            {
              var dmcData = ZipReader.ReadFile(packagePath, dmcFileNameNav.Value);
              allFileContent.Write(dmcData, 0, dmcData.Length);
              var dmcDownload = new DmcDownloader(dmcFileNameNav.Value, Encoding.UTF8.GetString(dmcData), dmcVersionNav != null ? dmcVersionNav.Value : "");            
              _downloader.Add(dmcDownload);
            }

            //check md5
            var checkSumCreator = new MD5CryptoServiceProvider();
            // Each hash byte becomes two lowercase hex digits, e.g. 0x0A gives "0a", so the
            // 16-byte MD5 becomes a 32-character string.
            var calculateHash = checkSumCreator.ComputeHash(allFileContent.ToArray());
            
            var stringBuilder = new StringBuilder();
            foreach (byte oneByte in calculateHash)
            {
              stringBuilder.Append(oneByte.ToString("x2").ToLower());
            }
            
            // The checksum is verified only after all steps are queued; a missing or wrong md5
            // throws before SetupSession and StartDownload, so no step is started.
            XPathNavigator checkSumNav = contentNavigator.SelectSingleNode("//package/md5");
            if (checkSumNav == null)
            {
              throw new MoskitoException(MoskitoException.ErrorCode.PackageChecksumMissing);
            }
            // The comparison is exact and case-sensitive: an md5 entry in uppercase hex or with
            // surrounding whitespace does not match.
            if (checkSumNav.Value != stringBuilder.ToString())
            {
              throw new MoskitoException(MoskitoException.ErrorCode.PackageChecksumInvalid);
            }        
          }
        }           
        // Device information is queued last, after every download step.
        DeviceInformation downloadDeviceInfo = new DeviceInformation();
        _downloader.Add(downloadDeviceInfo);
        
        // The session uses the comm type and port currently selected on the main form.
        MoskitoComm.SetupSession(Program.Form.CommType, Program.Form.PortName);
        
        _downloader.StartDownload();
      }
      catch (MoskitoException me)
      {
        ErrorBox box = new ErrorBox(me);
        box.ShowDialog();
      }
    }

    /// <summary>
    /// Same setup as Start but without a package: only a DeviceInformation step is queued, and the
    /// session opens with the selected comm type and port.
    /// </summary>
    void VersionButtonClick(object sender, EventArgs e)
    {
      _downloader = new Downloader();
      Program.Form.DownloadingMode = true;
      ProgressUI(true);
      _timer.Start();

      MoskitoComm.SetupSession(Program.Form.CommType, Program.Form.PortName);
      DeviceInformation downloadDeviceInfo = new DeviceInformation();
      _downloader.Add(downloadDeviceInfo);
      _downloader.StartDownload();
    }

    /// <summary>
    /// Cancel is enabled only in downloading mode, by which point Start or Version has created
    /// _downloader.
    /// </summary>
    void CancelButtonClick(object sender, EventArgs e)
    {
      _downloader.Cancel();
    }
  }
}
