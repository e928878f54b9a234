using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml.XPath;
using Moskito_Downloader.Properties;
using System.Windows.Forms;

namespace Moskito_Downloader
{
  /// <summary>
  /// This class is loading the language xml file and provides a method to get the translated text.
  /// This class is realized as singleton to provide fast access.
  /// </summary>
  public class Localization
  {
    #region Structures

    /// <summary>
    ///  Structure that holds the possible keys for localized strings in one language
    /// </summary>
    public class Language
    {
      private string name;
      public string Name { get { return name; } set { name = value; } }
      /// <summary>
      /// Dictionary that maps a key (e.g. statusBar_SynchronizeFileButton) to the 
      /// translated text
      /// </summary>
      public Dictionary<Key, string> Strings { get { return strings; } }

      /// <summary>
      /// Adds a string to the Strings dictionary.
      /// </summary>
      /// <param name="key">the key for the string</param>
      /// <param name="value">the string</param>
      public void Add(string key, string value, ErrorList errors)
      {
        // Replace version wildcard with actual version number
        value = value.Replace("{version}", Application.ProductVersion);
        // Replace generic newline and tab characters placeholders with actual characters ("\\r" = @"\r" and "\\n" = @"\n")
        value = value.Replace(@"\r", "\r");
        // \r is replaced before \n, so the literal pair \r\n in the XML becomes a real CR LF.
        value = value.Replace(@"\n", "\n");

        // Enum.IsDefined is case-sensitive, so an id that differs from a Key name only in case is
        // reported as redundant and never parsed.
        if (Enum.IsDefined(typeof(Key), key))
        {
          Key newKey = (Key)Enum.Parse(typeof(Key), key, true);
          // An id given twice within one language is reported as redundant.
          if (strings.ContainsKey(newKey))
            errors.AddRedundantString(name, key);
          else
            strings.Add(newKey, value);
        }
        else
        {
          errors.AddRedundantString(name, key);
        }
      }
      public void FillErrorListWithMissingKeys(ErrorList errors)
      {
        // Check if the String enum is exactly filled with the same keys as the strings dictionary.
        foreach (Key e in Enum.GetValues(typeof(Key)))
        {
          if (!strings.ContainsKey(e))
          {
            // Each Key with no entry in this language is reported once, by its enum name.
            errors.AddMissingString(name, e.ToString("G"));
          }
        }
      }

      public string GetText(Key key)
      {
        // A missing key yields an empty text rather than an exception.
        if (!Strings.ContainsKey(key)) { return ""; }

        return Strings[key];
      }

      public string HelpFileName
      {
        // For example the language "German" gives "help_german.html".
        get { return "help_" + Name.ToLower() + ".html"; }
      }

      private Dictionary<Key, string> strings = new Dictionary<Key, string>();
    }

    /// <summary>
    /// Class wrapping a control or menu item or web browser control or something.
    /// It is used so that the localization class can change the text of the page, menu, button,
    /// or web browser control.
    /// Therefore it can be accessed from the Localization class.
    /// </summary>
    private class LocalizedControl
    {
      private Control control = null;
      private ToolStripItem toolStripItem = null;
      private WebBrowser webBrowser = null;
      private Key key;

      public Control Control { get { return control; } set { control = value; } }
      public ToolStripItem ToolStripItem { get { return toolStripItem; } set { toolStripItem = value; } }
      public WebBrowser WebBrowser { get { return webBrowser; } set { webBrowser = value; } }
      public Key Key { get { return key; } set { key = value; } }

      /// <summary>
      /// Sets the text of the wrapped control to the text of the key in the given language.
      /// </summary>
      /// <param name="language">The language that provides the text</param>
      public void Localize(Language language)
      {
        if (language == null)
        {
          return;
        }

        if (Control != null)
        {
          // One wrapper may hold several targets; every target that is set gets the same key's
          // text.
          Control.Text = language.GetText(Key);
        }
        if (ToolStripItem != null)
        {
          ToolStripItem.Text = language.GetText(Key);
        }
        if (WebBrowser != null)
        {
          // The browser gets the text as its HTML document.
          WebBrowser.DocumentText = language.GetText(Key);
        }
      }
    }

    public class ErrorList
    {
      public void AddMissingString(string language, string key)
      {
        // Entries are grouped per language name; the first report for a name creates its group.
        foreach (Language el in languages)
        {
          if (el.Name != language) { continue; }

          el.MissingKeys.Add(key);
          return;
        }

        Language newLanguage = new Language();
        newLanguage.Name = language;
        newLanguage.MissingKeys.Add(key);
        languages.Add(newLanguage);
      }
      public void AddRedundantString(string language, string key)
      {
        foreach (Language el in languages)
        {
          if (el.Name != language) { continue; }

          el.RedundantKeys.Add(key);
          return;
        }

        Language newLanguage = new Language();
        newLanguage.Name = language;
        newLanguage.RedundantKeys.Add(key);
        languages.Add(newLanguage);
      }
      public void AddMessage(string message)
      {
        messages.Add(message);
      }
      public void DisplayMessageBox()
      {
        MessageBox.Show(ToString(), "Localization Error!");
      }
      public void DisplayMessageBoxIfContainsData()
      {
        // The box is shown only when something was reported.
        if (languages.Count == 0 && messages.Count == 0)
        {
          return;
        }

        DisplayMessageBox();
      }
      public override string ToString()
      {
        StringBuilder result = new StringBuilder();
        if (messages.Count > 0)
        {
          result.AppendLine("Messages:");
          foreach (var msg in messages)
          {
            result.AppendLine(" - " + msg);
          }
        }
        foreach (var lang in languages)
        {
          result.Append(lang.ToString());
        }

        return result.ToString();
      }

      private class Language
      {
        private string name;

        public string Name { get { return name; } set { name = value; } }
        public List<string> MissingKeys { get { return missingKeys; } }
        public List<string> RedundantKeys { get { return redundantKeys; } set { redundantKeys = value; } }

        public override string ToString()
        {
          StringBuilder result = new StringBuilder();
          if (MissingKeys.Count > 0)
          {
            result.AppendLine("Language " + Name + " missing keys:");
            foreach (var key in MissingKeys)
            {
              result.AppendLine(" - " + key);
            }
          }
          if (RedundantKeys.Count > 0)
          {
            result.AppendLine("Language " + Name + " redundant keys:");
            foreach (var key in RedundantKeys)
            {
              result.AppendLine(" - " + key);
            }
          }

          return result.ToString();
        }

        private List<string> missingKeys = new List<string>();
        private List<string> redundantKeys = new List<string>();
      }
      private List<Language> languages = new List<Language>();
      private List<string> messages = new List<string>();
    }

    #endregion // End of Structures

    #region Properties

    /// <summary>
    /// The enum value of the localized text.
    /// All text must be listed here.
    /// </summary>
    public enum Key
    {
      Ok,

      /// <summary>Menu entry to exit the application.</summary>
      Main_Menu_Exit,
      ExitBox_Title,
      ExitBox_Content,

      /// <summary>Menu entry which allows to change the language of the GUI.</summary>
      Localization_Menu,

      Downloader_Start,
      Downloader_Cancel,
      Downloader_Version,
      Downloader_UsbUnplug,
      Downloader_UsbUnplugCaption,
      Downloader_Retry,

      Port,
      Path,
      Browse,
      Browse_Filter,

      About_Version,
      About_Copyright,
      About_Button,
      About_Menu,
      About_DotNetVersion,
      About_MoskitoLibraryVersion,
      About_NucleusLibraryVersion,

      Warranty_Title,
      Warranty_Text,
      Warranty_Button,
      Warranty_Menu,

      ErrorBox_Title,
      ErrorBox_Error,
      ErrorBox_Reason,
      ErrorBox_StackTrace,
      ErrorBox_PossibleActions,

      Msg_UnableToDetectUsb_Title,
      Msg_UnableToDetectUsb_Details,

      Msg_UnableToConnect_Title,
      Msg_UnableToConnect_Details,

      Msg_CommunicationError_Title,
      Msg_CommunicationError_Details,
    }

    #endregion // End of Properties

    #region Methods

    /// <summary>
    /// The constructor that is loading the xml data.
    /// </summary>
    private Localization()
    {
      // Load all strings from the language xml file

      RegisterControl(menuItem, Key.Localization_Menu);

      ErrorList errors = new ErrorList();

      // The path is relative, so the file is looked up in the current working directory, not the
      // program folder.
      XPathDocument doc = new XPathDocument(@"Downloader_Localization.xml");
      XPathNavigator localizationNavigator = doc.CreateNavigator();
      XPathNodeIterator localizationIterator = localizationNavigator.SelectDescendants("Localization", "", false);
      while (localizationIterator.MoveNext())
      {
        // Each Localization element is one language; Clone keeps LoadLanguage from moving the
        // shared iterator.
        LoadLanguage(localizationIterator.Current.Clone(), errors);
      }

      // Look in the settings if the language is set and use this one. Use English otherwise.
      if ((Settings.Default.Language != null) && (Settings.Default.Language.Length > 0))
      {
        // A saved name that matches no loaded language falls back to the first loaded one in
        // SetActiveLanguage.
        ActiveLanguageName = Settings.Default.Language;
      }
      else
      {
        ActiveLanguageName = "English";
      }

      // Missing or redundant keys are shown once after all languages are loaded.
      errors.DisplayMessageBoxIfContainsData();
    }
    /// <summary>
    /// Loads a single language from the xml file
    /// </summary>
    private void LoadLanguage(XPathNavigator navigator, ErrorList errors)
    {
      Language newLanguage = new Language();

      // Load the attributes of this language. There is only the name.
      navigator.MoveToAttribute("language", "");
      // With no language attribute, the navigator stays on the element, so the name comes from the
      // element's text.
      newLanguage.Name = navigator.Value;

      // Go back to description.
      navigator.MoveToParent();

      // Select all strings for this language.
      XPathNodeIterator localizationIterator = navigator.SelectDescendants("String", "", false);
      while (localizationIterator.MoveNext())
      {
        // Load the attributes of this string. There is only the name.
        XPathNavigator attributeNavigator = localizationIterator.Current.Clone();
        attributeNavigator.MoveToAttribute("id", "");
        string id = attributeNavigator.Value;
        // Go back to parent to extract the value of the string.
        attributeNavigator.MoveToParent();


        // ToString on the element returns its whole text content, including text of any child
        // nodes.
        newLanguage.Add(id, attributeNavigator.ToString(), errors);
      }

      newLanguage.FillErrorListWithMissingKeys(errors);

      // Every loaded language gets an entry in the language menu, labelled with its name, which
      // selects that language when clicked.
      ToolStripMenuItem menuEntry = new ToolStripMenuItem();
      menuEntry.Text = newLanguage.Name;
      menuEntry.Click += new EventHandler(OnToolStripClick);
      menuItem.DropDownItems.Add(menuEntry);

      languages.Add(newLanguage);
    }

    /// <summary>
    /// Registers a control to the localization class that is set to new language as soon as the
    /// language setting changes.
    /// </summary>
    /// <param name="control">the control that has to be localized</param>
    /// <param name="key">the key of the string</param>
    public void RegisterControl(Control control, Key key)
    {
      LocalizedControl newControl = new LocalizedControl();
      newControl.Control = control;
      newControl.Key = key;
      // Localized at once, so a control registered after a language is active shows the right text
      // right away.
      newControl.Localize(activeLanguage);

      localizedControls.Add(newControl);
    }
    /// <summary>
    /// Registers a tool strip item to the localization class that is set to new language as soon as the
    /// language setting changes.
    /// </summary>
    /// <param name="toolStripItem">The tool strip item to be localized</param>
    /// <param name="key">the key of the string</param>
    public void RegisterControl(ToolStripItem toolStripItem, Key key)
    {
      LocalizedControl newControl = new LocalizedControl();
      newControl.ToolStripItem = toolStripItem;
      newControl.Key = key;
      newControl.Localize(activeLanguage);

      localizedControls.Add(newControl);
    }
    /// <summary>
    /// Registers a web browser to the localization class that is set to new language as soon as the
    /// language setting changes.
    /// </summary>
    /// <param name="webBrowser">The web browser to be localized</param>
    /// <param name="key">the key of the string</param>
    public void RegisterControl(WebBrowser webBrowser, Key key)
    {
      LocalizedControl newControl = new LocalizedControl();
      newControl.WebBrowser = webBrowser;
      newControl.Key = key;
      newControl.Localize(activeLanguage);

      localizedControls.Add(newControl);
    }
    /// <summary>
    /// Registers the language menu to the parent.
    /// </summary>
    public void Register(ToolStripItemCollection parent)
    {
      parent.Add(menuItem);
    }

    /// <summary>
    /// Is called upon language selection within the menu.
    /// </summary>
    private void OnToolStripClick(object sender, EventArgs e)
    {
      foreach (ToolStripMenuItem item in menuItem.DropDownItems)
      {
        if (item == sender)
        {
          // The choice is stored in settings but not saved here; it persists only if Settings are
          // saved elsewhere.
          Settings.Default.Language = item.Text;
          SetActiveLanguage(item.Text);
          return;
        }
      }
    }

    /// <summary>
    /// Function to get a translated string by the serial enum key
    /// </summary>
    /// <param name="key">the key</param>
    /// <returns>the string</returns>
    public string GetText(Key key)
    {
      if (activeLanguage == null)
      {
        return "";
      }

      return activeLanguage.GetText(key);
    }

    /// <summary>
    /// Function to get a translated string by the key as a string
    /// </summary>
    /// <param name="key">the key as string</param>
    /// <returns>the string</returns>
    public string GetText(string key)
    {
      // The check is case-sensitive, while the parse below ignores case; a miss returns a visible
      // marker string instead of throwing.
      if (!Enum.IsDefined(typeof(Key), key))
      {
        // It is just a debugging message, so it is no problem to show it
        // in all languages.
        return String.Format("LOCALIZATION ERROR: {0} missing", key);
      }

      Key e = (Key)Enum.Parse(typeof(Key), key, true);
      return GetText(e);
    }

    /// <summary>
    /// Sets the active language
    /// </summary>
    /// <param name="name">The name of the language as string (e.g. "English" or "German")</param>
    private void SetActiveLanguage(string name)
    {
      // Choosing the language that is already active does nothing and raises no event.
      if ((activeLanguage != null) && (activeLanguage.Name == name))
      {
        return;
      }

      foreach (Language lang in languages)
      {
        if (lang.Name != name) { continue; }
        activeLanguage = lang;
        break;
      }

      // Falls back to the first language only when no language was active yet; an unknown name
      // otherwise keeps the current language.
      if (activeLanguage == null)
      {
        if (languages.Count > 0)
        {
          activeLanguage = languages[0];
        }
        else
        {
          // Reached when the XML held no Localization element at all.
          throw new IndexOutOfRangeException("Fatal Error: No language found. Application will crash.");
        }
      }

      // The library is given the requested name, even when a fallback language was chosen above.
      Moskito_Library.Localization.Instance.ActiveLanguageName = name;

      // Change menu check marks
      foreach (ToolStripItem item in menuItem.DropDownItems)
      {
        ToolStripMenuItem menu = item as ToolStripMenuItem;
        if (menu == null) { continue; }

        // Exactly the menu entry of the active language is checked.
        menu.Checked = (menu.Text == activeLanguage.Name);
      }

      // Localize all registered items
      foreach (LocalizedControl control in localizedControls)
      {
        control.Localize(activeLanguage);
      }

      // send change event
      if (ActiveLanguageChanged != null)
      {
        // Raised after all registered controls already show the new texts.
        ActiveLanguageChanged(this, EventArgs.Empty);
      }
    }
    #endregion // End of Functions

    #region Members
    public event EventHandler ActiveLanguageChanged;

    /// <summary>
    /// This singleton instance
    /// </summary>
    private static Localization instance = null;
    /// <summary>
    /// Contains the currently selected language.
    /// Changing leads to event ActiveLanguageChanged.
    /// </summary>
    private Language activeLanguage = null;
    /// <summary>
    /// Contains all loaded languages.
    /// </summary>
    private List<Language> languages = new List<Language>();
    /// <summary>
    /// List of all controls that have to be updated as soon as the
    /// language changes.
    /// </summary>
    private List<LocalizedControl> localizedControls = new List<LocalizedControl>();

    private ToolStripMenuItem menuItem = new ToolStripMenuItem();

    /// <summary>
    /// Returns the singleton instance, creating it on first access.
    /// </summary>
    public static Localization Instance
    {
      get
      {
        // Lazy creation with no lock; it is meant to be first called from the UI thread.
        if (instance == null)
        {
          instance = new Localization();
        }
        return instance;
      }
    }
    /// <summary>
    /// Returns the current active language
    /// </summary>
    public Language ActiveLanguage { get { return activeLanguage; } }
    /// <summary>
    /// Returns the name of the current active language
    /// </summary>
    public string ActiveLanguageName
    { 
      get 
      { 
        // Throws NullReferenceException if read before any language is active.
        return activeLanguage.Name; 
      }
      set
      {
        SetActiveLanguage(value);
        // Sets the library's language a second time; SetActiveLanguage already passed the same
        // name, unless it returned early.
        Moskito_Library.Localization.Instance.ActiveLanguageName = value;
      }
    }
    #endregion
  }
}
