/*
 * Loads every Localization element of Moskito_Library_Localization.xml the first time the
 * singleton Instance is used. Each element becomes a Language whose String children are stored
 * under the matching Key member. Missing and unknown or duplicate ids are collected in an
 * ErrorList and shown in one message box after loading. Setting ActiveLanguageName picks a
 * language by name, passes the name to Nucleus_Library's LanguageData, rewrites the text of every
 * control registered through RegisterControl and raises ActiveLanguageChanged. No language is
 * active until a name is set, so GetText returns an error text before that.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Xml.XPath;
using System.Reflection;

namespace Moskito_Library
{
    public class Localization
    {
        #region - - - - - - Attributes - - - - - -

        /// <summary>
        /// One entry per Localization element, in file order. The first entry is the fallback in
        /// SetActiveLanguage.
        /// </summary>
        List<Language> languages = new List<Language>();
        /// <summary>
        /// Null until ActiveLanguageName is first set. Until then GetText returns an error text and
        /// registered controls keep their current text.
        /// </summary>
        Language activeLanguage = null;
        /// <summary>
        /// Every registered target, rewritten on each language change. Nothing in the class removes
        /// entries.
        /// </summary>
        List<LocalizedControl> localizedControls = new List<LocalizedControl>();

        #endregion

        #region - - - - - - Properties - - - - - -

        public Language ActiveLanguage
        {
            get
            {
                return activeLanguage;
            }
        }

        /// <summary>
        /// The getter dereferences activeLanguage, so a language must have been set first. The
        /// setter goes through SetActiveLanguage.
        /// </summary>
        public string ActiveLanguageName
        {
            get
            {
                return activeLanguage.Name;
            }
            set
            {
                SetActiveLanguage(value);
            }
        }

        #endregion

        #region - - - - - - Events - - - - - -

        public event EventHandler ActiveLanguageChanged;

        /// <summary>
        /// Picks the language whose Name equals name exactly. If none matches, the current language
        /// is kept; on first use the first loaded language is taken instead, and with no languages
        /// at all it throws. Example: with A active and the unknown name C set, A stays active, yet
        /// controls are rewritten and the event fires. Setting the active name again returns early
        /// without either.
        /// </summary>
        private void SetActiveLanguage(string name)
        {
            // Do not set it to itself
            if (activeLanguage != null && activeLanguage.Name == name)
            {
                return;
            }

            // Set new language
            foreach (Language language in languages)
            {
                if (language.Name == name)
                {
                    activeLanguage = language;
                    break;
                }
            }

            if (activeLanguage == null)
            {
                if (languages.Count > 0)
                {
                    activeLanguage = languages[0];
                }
                else
                {
                    throw new IndexOutOfRangeException("Fatal Error: No language found. Application will crash.");
                }
            }

            // The name of the language taken, the fallback included, is passed on.
            Nucleus_Library.LanguageData.Instance.activeLanguage = activeLanguage.Name;

            // Start relocalization
            foreach (LocalizedControl lc in localizedControls)
            {
                lc.Localize(activeLanguage);
            }

            // Inform other classes that the language has changed
            if (ActiveLanguageChanged != null)
            {
                ActiveLanguageChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Expects the navigator on a Localization element. After reading the language attribute it
        /// moves back to the element, so the String search covers only that element's descendants.
        /// Each String's text is added under its id, and then any Key members the element lacks are
        /// reported.
        /// </summary>
        private void LoadLanguage(XPathNavigator navigator, Localization.ErrorList errors)
        {
            Language newLanguage = new Language();

            // Save language name
            navigator.MoveToAttribute("language", "");
            newLanguage.Name = navigator.Value;
            navigator.MoveToParent();

            XPathNodeIterator xnavStrings = navigator.SelectDescendants("String", "", false);
            while (xnavStrings.MoveNext())
            {
                // The clone lets current move to the id attribute and back without disturbing the
                // iterator's position.
                XPathNavigator current = xnavStrings.Current.Clone();

                // Save string id
                current.MoveToAttribute("id", "");
                string id = current.Value;
                current.MoveToParent();

                // Save string content => This call goes to the Language
                newLanguage.Add(id, current.ToString(), errors);
            }

            // Check if everything's there
            newLanguage.FillErrorListWithMissingKeys(errors);

            // A language is added even when it has errors, so an incomplete language can still be
            // selected and shows empty text for its missing keys.
            languages.Add(newLanguage);
        }

        /// <summary>
        /// Applies the active language's text at once, if one is set, and keeps the control for
        /// later changes. Registering the same control twice keeps two entries that both set its
        /// text.
        /// </summary>
        public void RegisterControl(Control control, Key key)
        {
            LocalizedControl lc = new LocalizedControl();
            lc.Control = control;
            lc.Key = key;
            lc.Localize(activeLanguage);
            this.localizedControls.Add(lc);
        }

        /// <summary>
        /// Works like the Control overload, but for a menu or toolbar item.
        /// </summary>
        public void RegisterControl(ToolStripItem toolStripItem, Key key)
        {
            LocalizedControl lc = new LocalizedControl();
            lc.ToolStripItem = toolStripItem;
            lc.Key = key;
            lc.Localize(activeLanguage);
            this.localizedControls.Add(lc);
        }

        /// <summary>
        /// Works like the Control overload, but the string becomes the browser's DocumentText.
        /// </summary>
        public void RegisterControl(WebBrowser webBrowser, Key key)
        {
            LocalizedControl lc = new LocalizedControl();
            lc.WebBrowser = webBrowser;
            lc.Key = key;
            lc.Localize(activeLanguage);
            this.localizedControls.Add(lc);
        }

        #endregion

        #region - - - - - - Constructor - - - - - -

        /// <summary>
        /// Reads the XML file by a relative path, which resolves against the current directory. A
        /// missing or invalid file makes the constructor throw, which leaves instance null so the
        /// next Instance access tries again. No language is activated here.
        /// </summary>
        private Localization()
        {
            ErrorList errors = new ErrorList();

            XPathDocument document = new XPathDocument("Moskito_Library_Localization.xml");
            XPathNavigator navigator = document.CreateNavigator();

            // Every Localization element anywhere in the file becomes a language. Each is cloned
            // because LoadLanguage moves the navigator it receives.
            XPathNodeIterator xnavLanguages = navigator.SelectDescendants("Localization", "", false);
            while (xnavLanguages.MoveNext())
            {
                LoadLanguage(xnavLanguages.Current.Clone(), errors);
            }

            // Show a warning MessageBox if the file has missing or redundant keys
            errors.DisplayMessageBoxIfContainsData();
        }

        #endregion

        #region - - - - - - Methods - - - - - - 

        /// <summary>
        /// Returns an empty string for a key that the active language lacks; that key was reported
        /// as missing at load.
        /// </summary>
        public string GetText(Key key)
        {
            if (this.activeLanguage == null)
            {
                return "Internal software error: No active language!";
            }

            return this.activeLanguage.GetText(key);
        }

        /// <summary>
        /// Enum.IsDefined matches names case-sensitively, so only exact member names resolve even
        /// though Parse ignores case. "ok" yields "LOCALIZATION ERROR: ok missing", while "Ok"
        /// yields the text.
        /// </summary>
        public string GetText(string key)
        {
            if (Enum.IsDefined(typeof(Key), key))
            {
                Key wholeKey = (Key)Enum.Parse(typeof(Key), key, true);
                return this.GetText(wholeKey);
            }

            return String.Format("LOCALIZATION ERROR: {0} missing", key);
        }

        #endregion

        #region - - - - - - (Sub)Classes  & Enums - - - - - - 

        /// <summary>
        /// Every member must exist as a String id in each language. FillErrorListWithMissingKeys
        /// reports any gap. Renaming a member means renaming its id in the XML.
        /// </summary>
        public enum Key : int
        {
            /// <summary>
            /// Without explicit values the members are numbered from 0 in order, so inserting one
            /// shifts the int value of every member after it.
            /// </summary>
            CheckingFile,
            StartingBootloader,
            EnablingFirmware,
            Ok,
            Failed,
            PleaseWait,
            Usb_PleaseConnect,
            Usb_WaitingForUsb,
            Usb_PortDetected,
            Battery_PleaseRemove,
            Battery_PleaseRemove_Caption,
            Battery_PleaseInsert,

            // Downloader texts
            Download_MoskitoApplication,
            Download_MoskitoApplication_Underline,
            Download_MoskitoDeviceConfiguration,
            Download_MoskitoDeviceConfiguration_Underline,
            Download_NucleusApplication,
            Download_NucleusApplication_Underline,
            Download_NucleusParameterFile,
            Download_NucleusParameterFile_Underline,
            Download_DspFirmware,
            Download_DspFirmware_Underline,
            Download_DmcFirmware,
            Download_DmcFirmware_Underline,
            Download_DeviceInformation,
            Download_DeviceInformation_Underline,
            Download_DeviceInformation_Versions,
            Download_Wmm,
            Download_Wmm_Underline,
            Download_Wmm_VersionFailed,
            Download_DeviceChecker,
            Download_DeviceChecker_Underline,
            Download_DeviceChecker_Passed,
            Download_ModuleVersionAlreadyPresent,

            // Error texts
            Error_Id,
            Error_UnknownCode_Reason,
            Error_UnknownCode_Actions,
            Error_SystemException_Reason,
            Error_SystemException_Actions,
            Error_UnableToLoadLanguageData_Reason,
            Error_UnableToLoadLanguageData_Actions,
            Error_FileNotFound_Reason,
            Error_FileNotFound_Actions,
            Error_FileBadFormat_Reason,
            Error_FileBadFormat_Actions,
            Error_RecordNotFound_Reason,
            Error_RecordNotFound_Actions,
            Error_ParseError_Reason,
            Error_ParseError_Actions,
            Error_RecordNotImplemented_Reason,
            Error_RecordNotImplemented_Actions,
            Error_UnableToConnect_Reason,
            Error_UnableToConnect_Actions,
            Error_VerificationFailed_Reason,
            Error_VerificationFailed_Actions,
            Error_ProgrammingFailed_Reason,
            Error_ProgrammingFailed_Actions,
            Error_CommunicationError_Reason,
            Error_CommunicationError_Actions,
            Error_DmcSendArrayLengthFailed_Reason,
            Error_DmcSendArrayLengthFailed_Actions,
            Error_DmcSendArrayMismatch_Reason,
            Error_DmcSendArrayMismatch_Actions,
            Error_DmcReadStatusFailed_Reason,
            Error_DmcReadStatusFailed_Actions,
            Error_DmcVerifyPageFailed_Reason,
            Error_DmcVerifyPageFailed_Actions,
            Error_DmcVerifyByteFailed_Reason,
            Error_DmcVerifyByteFailed_Actions,
            Error_DeviceTypeMismatched_Reason,
            Error_DeviceTypeMismatched_Actions,
            Error_MoskitoConfigFailed_Reason,
            Error_MoskitoConfigFailed_Actions,
            Error_UnableToContactDmcBootloader_Reason,
            Error_UnableToContactDmcBootloader_Actions,
            Error_BadMoskitoFirmwareVersion_Reason,
            Error_BadMoskitoFirmwareVersion_Actions,
            Error_BadMoskitoBootloaderVersion_Reason,
            Error_BadMoskitoBootloaderVersion_Actions,
            Error_PackageChecksumMissing_Reason,
            Error_PackageChecksumMissing_Actions,
            Error_PackageChecksumInvalid_Reason,
            Error_PackageChecksumInvalid_Actions,
            Error_DeviceInfoBadFormat_Reason,
            Error_DeviceInfoBadFormat_Actions,
            Error_UsbConfigFailedToLoad_Reason,
            Error_UsbConfigFailedToLoad_Actions,
            Error_UnableToDetectDevice_Usb_Reason,
            Error_UnableToDetectDevice_Usb_Actions,
            Error_UnableToDetectDevice_Serial_Reason,
            Error_UnableToDetectDevice_Serial_Actions,
            Error_UsbDeviceCheckFailed_Reason,
            Error_UsbDeviceCheckFailed_Actions,
        }

        /// <summary>
        /// Holds one language's texts by Key, built by LoadLanguage from one Localization element.
        /// </summary>
        public class Language
        {
            #region - - - - - - Attributes - - - - - -

            private string name;
            /// <summary>
            /// Holds at most one text per key. The first occurrence in the file wins.
            /// </summary>
            private Dictionary<Key, string> strings = new Dictionary<Key, string>();

            #endregion

            #region - - - - - - Properties - - - - - -

            public string Name
            {
                get
                {
                    return name;
                }
                set
                {
                    name = value;
                }
            }

            /// <summary>
            /// Returns the dictionary itself, so changes made through it alter the stored texts.
            /// </summary>
            public Dictionary<Key, string> Strings
            {
                get
                {
                    return this.strings;
                }
            }

            #endregion

            #region - - - - - - Methods - - - - - - 

            /// <summary>
            /// The text is transformed first: {version} becomes Application.ProductVersion, and the
            /// two-character sequences backslash-r and backslash-n become CR and LF. An id that is
            /// not a Key member, or one already added, is reported as redundant and its text is
            /// dropped. Example: ids Ok, Ok, Okay store the first Ok and report both the second Ok
            /// and Okay.
            /// </summary>
            public void Add(string key, string value, ErrorList errors)
            {
                // Replace {version} with program version
                value = value.Replace("{version}", Application.ProductVersion);

                // Replace escaped \r and \n with real line break characters
                value = value.Replace("\\r", "\r");
                value = value.Replace("\\n", "\n");

                if (Enum.IsDefined(typeof(Key), key))
                {
                    Key wholeKey = (Key)Enum.Parse(typeof(Key), key, true);
                    // An id given twice within one language is reported as redundant.
                    if (strings.ContainsKey(wholeKey))
                        errors.AddRedundantString(this.name, key);
                    else
                        strings.Add(wholeKey, value);
                }
                else
                {
                    errors.AddRedundantString(this.name, key);
                }
            }

            /// <summary>
            /// Reports each Key member this language lacks by its member name. ToString("G") yields
            /// the name, for example "PleaseWait".
            /// </summary>
            public void FillErrorListWithMissingKeys(Localization.ErrorList errors)
            {
                foreach (Key key in  Enum.GetValues(typeof(Key)))
	            {
                    if (!this.strings.ContainsKey(key))
                    {
                        errors.AddMissingString(this.name, key.ToString("G"));
                    }
	            }
            }

            public string GetText(Key key)
            {
                if (Strings.ContainsKey(key))
                {
                    return Strings[key];
                }
                else
                {
                    return "";
                }
            }

            /// <summary>
            /// Built from the lower-cased name, so a language named EN gives help_en.html. ToLower
            /// follows the current culture.
            /// </summary>
            public string HelpFileName
            {
                get
			    {
                    return "help_" + this.Name.ToLower() + ".html";
			    }
            }
            #endregion
        }

        /// <summary>
        /// Wraps one registered target. Each RegisterControl overload sets exactly one of the
        /// three, and Localize writes to whichever is set.
        /// </summary>
        private class LocalizedControl
        {
            Control control = null;
            ToolStripItem toolStripItem = null;
            WebBrowser webBrowser = null;
            Key key;

            public Control Control
            {
                get
                {
                    return control;
                }
                set
                {
                    control = value;
                }
            }

            public ToolStripItem ToolStripItem
            {
                get
                {
                    return toolStripItem;
                }
                set
                {
                    toolStripItem = value;
                }
            }

            public WebBrowser WebBrowser
            {
                get
                {
                    return webBrowser;
                }
                set
                {
                    webBrowser = value;
                }
            }

            public Key Key
            {
                get
                {
                    return key;
                }
                set
                {
                    key = value;
                }
            }

            /// <summary>
            /// A null language leaves the text unchanged. This happens for targets registered
            /// before any language was chosen.
            /// </summary>
            public void Localize(Language language)
            {
                if (language == null)
                {
                    return;
                }
                
                if (this.Control != null)
                {
                    Control.Text = language.GetText(this.Key);
                }

                if (this.ToolStripItem != null)
                {
                    ToolStripItem.Text = language.GetText(this.Key);
                }

                if (this.WebBrowser != null)
                {
                    WebBrowser.DocumentText = language.GetText(this.Key);
                }
            }
        }



        /// <summary>
        /// Gathers load problems: free-form messages and, per language name, the keys that are
        /// missing or redundant. Inside this class, Language refers to the private nested type
        /// below, not to Localization.Language.
        /// </summary>
        public class ErrorList
        {
            List<Language> languages = new List<Language>();
            List<string> messages = new List<string>();

            private class Language
            {
                private string name;
                private List<string> missingKeys = new List<string>();
                private List<string> redundantKeys = new List<string>();

                public string Name
                {
                    get
                    {
                        return name;
                    }
                    set
                    {
                        name = value;
                    }
                }

                public List<String> MissingKeys
                {
                    get
                    {
                        return missingKeys;
                    }
                }

                public List<String> RedundantKeys
                {
                    get
                    {
                        return redundantKeys;
                    }
                    set
                    {
                        redundantKeys = value;
                    }
                }

                /// <summary>
                /// Builds one section per non-empty list, with each key on its own line after " -
                /// ". An entry with both lists gives two sections.
                /// </summary>
                public override string ToString()
                {
                    StringBuilder stringBuilder = new StringBuilder();

                    // Missing keys
                    if (this.MissingKeys.Count > 0)
                    {
                        stringBuilder.AppendLine("Language " + this.Name + " missing keys:");
                        foreach (string key in this.MissingKeys)
                        {
                            stringBuilder.AppendLine(" - " + key);
                        }
                    }

                    // Redundant keys
                    if (this.RedundantKeys.Count > 0)
                    {
                        stringBuilder.AppendLine("Language " + this.Name + " redundant keys:");
                        foreach (string key in this.RedundantKeys)
                        {
                            stringBuilder.AppendLine(" - " + key);
                        }
                    }

                    return stringBuilder.ToString();
                }
            }

            /// <summary>
            /// Searches entries linearly by language name. The first report for a name creates its
            /// entry, and later reports append to it. Duplicates are kept, so a key reported twice
            /// is listed twice.
            /// </summary>
            public void AddMissingString(string language, string key)
            {
                // Search if entry already exists and add it
                foreach (Language lng in this.languages)
                {
                    if (lng.Name == language)
                    {
                        lng.MissingKeys.Add(key);
                        return;
                    }
                }

                // Create the new entry with the new string
                Language newLanguage = new Language();
                newLanguage.Name = language;
                newLanguage.MissingKeys.Add(key);
                this.languages.Add(newLanguage);
            }

            /// <summary>
            /// Uses the same grouping as AddMissingString, but adds to the redundant list.
            /// </summary>
            public void AddRedundantString(string language, string key)
            {
                // Search if entry already exists and add it
                foreach (Language lng in this.languages)
                {
                    if (lng.Name == language)
                    {
                        lng.RedundantKeys.Add(key);
                        return;
                    }
                }

                // Create the new entry with the new string
                Language newLanguage = new Language();
                newLanguage.Name = language;
                newLanguage.RedundantKeys.Add(key);
                this.languages.Add(newLanguage);
            }

            /// <summary>
            /// Messages are printed before any per-language section.
            /// </summary>
            public void AddMessage(string message)
            {
                this.messages.Add(message);
            }

            public void DisplayMessageBox()
            {
                MessageBox.Show(this.ToString(), "Localization Error!");
            }

            /// <summary>
            /// An entry is created only when its first key is added, so a non-empty languages list
            /// always has something to show.
            /// </summary>
            public void DisplayMessageBoxIfContainsData()
            {
                // If it's empty...
                if (this.languages.Count == 0 && this.messages.Count == 0)
                {
                    return;
                }

                this.DisplayMessageBox();
            }

            // To be used for MessageBox output
            public override string ToString()
            {
                StringBuilder stringBuilder = new StringBuilder();

                // Display all the messages first
                if (messages.Count > 0)
                {
                    stringBuilder.AppendLine("Messages:");
                    foreach (string message in messages)
                    {
                        stringBuilder.AppendLine(" - " + message);
                    }
                }

                // Display all the errors
                foreach (Language language in languages)
                {
                    stringBuilder.Append(language.ToString());
                }

                return stringBuilder.ToString();
            }
        }

        #endregion

        #region - - - - - - Singleton - - - - - -

        private static Localization instance;

        /// <summary>
        /// The first access creates the object, which loads the XML and may show the error message
        /// box. Later accesses return the same object.
        /// </summary>
        public static Localization Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new Localization();
                }
                return instance;
            }
        }
        #endregion
    }
}
