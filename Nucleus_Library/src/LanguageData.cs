/*
 * Singleton holding UI strings for several languages, loaded from XML where each Localization
 * element has a language attribute and String children keyed by an id attribute. GetText looks a
 * key up in the language named by activeLanguage and returns an empty string when the language or
 * the key is missing. Localize turns that empty result into a default supplied by the caller.
 * Lookups find nothing until activeLanguage is set.
 */
namespace Nucleus_Library
{
    using System.Xml;
    using System.Xml.XPath;
    using System.Collections;
    using System.Collections.Generic;

    public class LanguageData
    {
        /// <summary>
        /// Null by default, so GetText returns an empty string until a caller sets it.
        /// </summary>
        public string activeLanguage;
        public List<Language> languages = new List<Language>();
        /// <summary>
        /// Created once when the class is first used; the constructor is private.
        /// </summary>
        private static readonly LanguageData instance = new LanguageData();

        private LanguageData()
        {
        }

        public static LanguageData Instance
        {
            get
            {
                return instance;
            }
        }

        public class Language
        {
            public string name;
            public Hashtable keys = new Hashtable();
        }

        /// <summary>
        /// Linear search by exact name where the first match wins, so a language with a duplicate
        /// name loaded later is never found.
        /// </summary>
        private Language GetLocalization(string name)
        {
            foreach (Language lang in this.languages)
            {
                if (lang.name == name)
                {
                    return lang;
                }
            }

            return null;
        }

        public string Localize(string defaultValue, string key, out bool success)
        {
            string ret = GetText(key);

            // A key whose stored text is empty is treated the same as a missing key.
            if (ret == "")
            {
                success = false;
                return defaultValue;
            }
            else
            {
                success = true;
                return ret;
            }
        }

        public string Localize(string defaultValue, string key)
        {
            bool success = false;
            return Localize(defaultValue, key, out success);
        }

        public string GetText(string key)
        {
            Language lang = GetLocalization(activeLanguage);

            if (lang == null)
            {
                return "";
            }

            if (!lang.keys.Contains(key))
            {
                return "";
            }

            return lang.keys[key] as string;
        }

        /// <summary>
        /// Parses the languages xml file.
        /// </summary>
        /// <param name="filePath">The path to the xml file.</param>
        public void LoadFromFile(string filePath)
        {
            // DTD parsing is enabled while external resources stay unresolved, because XmlResolver
            // is null.
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Parse, XmlResolver = null };
            XPathDocument document;
            using (XmlReader reader = XmlReader.Create(filePath, settings))
            {
                document = new XPathDocument(reader);
            }

            XPathNavigator navigator = document.CreateNavigator();
            XPathNodeIterator it = navigator.SelectDescendants("Localization", "", false);
            
            while (it.MoveNext())
            {
                // The clone lets LoadLanguage move its navigator without disturbing this iterator.
                LoadLanguage(it.Current.Clone());
            }
        }

        private void LoadLanguage(XPathNavigator navigator)
        {
            Language language = new Language();
            // Reads the language attribute, then moves back to the element so its String
            // descendants can be searched.
            navigator.MoveToAttribute("language", "");
            language.name = navigator.Value;
            navigator.MoveToParent();

            XPathNodeIterator it = navigator.SelectDescendants("String", "", false);
            while (it.MoveNext())
            {
                XPathNavigator child = it.Current.Clone();
                child.MoveToAttribute("id", "");

                string id = child.Value;

                child.MoveToParent();
                
                // Hashtable.Add throws an ArgumentException if one Localization contains the same
                // id twice. child.ToString() gives the element's text.
                language.keys.Add(id, child.ToString());
            }

            // Calling LoadFromFile again appends the languages a second time, and GetLocalization
            // keeps returning the first copy.
            this.languages.Add(language);
        }
    }
}
