namespace Nucleus_Library
{
    using System.Collections.Generic;
    using System.IO;
    using System.Xml;
    using System.Xml.XPath;

    public class FileUtils
    {
        public static string FileToString(string fileName)
        {
            string fileContents;

            using (StreamReader sr = new StreamReader(fileName))
            {
                fileContents = sr.ReadToEnd();
            }

            return fileContents;
        }

        /// <summary>
        /// Method reads the values of all "Id" elements from the specified XML file.
        /// </summary>
        /// <param name="fileName">XML file from which Id list is loaded</param>
        /// <returns>List with ID's</returns>
        public static List<int> ConstructIdList(string fileName)
        {
            // Each Id element must hold an integer, or ValueAsInt throws.
            List<int> idList = new List<int>();
            
            // DTDs are parsed, but with no resolver external entities are not fetched.
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Parse, XmlResolver = null };
            XPathDocument document;
            using (XmlReader reader = XmlReader.Create(fileName, settings))
            {
                document = new XPathDocument(reader);
            }

            XPathNavigator navigator = document.CreateNavigator();
            XPathNodeIterator it = navigator.SelectDescendants("Id", "", false);
            
            while (it.MoveNext())
            {
                idList.Add(it.Current.ValueAsInt);
            }

            return idList;
        }
    }
}
