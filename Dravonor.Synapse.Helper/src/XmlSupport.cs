using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Dravonor.Synapse.Helper
{
    public static class XmlSupport
    {
        public static XmlWriterSettings GetUnformattedXMLWriterSettings()
        {
            XmlWriterSettings xmlSettings = new XmlWriterSettings();
            xmlSettings.Indent = false;
            xmlSettings.OmitXmlDeclaration = false;
            xmlSettings.NewLineChars = string.Empty;
            xmlSettings.NewLineHandling = NewLineHandling.None;
            xmlSettings.Encoding = System.Text.Encoding.UTF8;
            return xmlSettings;
        }

        public static XmlWriterSettings GetFormattedXMLWriterSettings(int numOfIndentChars = 4)
        {
            XmlWriterSettings xmlSettings = new XmlWriterSettings();

            // Indent 0 gives no indentation at all, not lines without spaces.
            string indentChars = string.Empty;
            for (int i = 0; i < numOfIndentChars; i++)
            {
                indentChars += " ";
            }
            xmlSettings.Indent = numOfIndentChars > 0;

            xmlSettings.IndentChars = indentChars;
            xmlSettings.OmitXmlDeclaration = false;
            xmlSettings.NewLineChars = "\r\n";
            xmlSettings.NewLineHandling = NewLineHandling.Replace;
            xmlSettings.Encoding = System.Text.Encoding.UTF8;

            return xmlSettings;
        }

        /// <summary>
        /// Default indent here is 6, unlike 4 in GetFormattedXMLWriterSettings.
        /// </summary>
        public static string FormatXmlStr(string unformattedXmlStr, int numOfIndentChars = 6)
        {
            string xmlFormattedStr;

            // use default settings
            XmlWriterSettings formattedXmlMkSettings = XmlSupport.GetFormattedXMLWriterSettings(numOfIndentChars);

            XmlDocument doc = new XmlDocument();

            // Load the XmlDocument with the XML.
            doc.LoadXml(unformattedXmlStr);

            // Write the XML into a string using the UTF-16 to UTF-8 subclass
            using (UTF8StringWriter sw = new UTF8StringWriter())
            using (XmlWriter writer = XmlWriter.Create(sw, formattedXmlMkSettings))
            {
                doc.Save(writer);
                writer.Flush();
                xmlFormattedStr = sw.ToString();
            }

            return xmlFormattedStr;
        }

        public static void WriteToXmlFile(object theObject, string fileSpec)
        {
            // Create a FileStream 
            // to write the XML string.
            using (FileStream streamFile = File.Create(fileSpec))
            {
                // Create an XmlSerializer to serialize the object into xml
                XmlSerializer serializer = new XmlSerializer(theObject.GetType());

                // Serialize the object, and write the XML into the file (using the FileStream)
                serializer.Serialize(streamFile, theObject);

                // close the FileStream
                streamFile.Close();
            }

        }

        public static T ReadFromXmlFile<T>(string filePath)
        {
            // Create an instance of the XmlSerializer 
            // to read the XML into the Object instance.
            using (FileStream streamFile = File.OpenRead(filePath))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(T));
                T theObject = (T)serializer.Deserialize(streamFile);
                streamFile.Close();
                return theObject;
            }
        }

        /// <summary>
        /// Writes without namespace declarations and with a UTF-8 declaration from
        /// UTF8StringWriter.
        /// </summary>
        public static string WriteToXmlString(object theObject)
        {
            string xmlStr = string.Empty;

            #region Set XML Writer Settings

            XmlWriterSettings xmlSettings = XmlSupport.GetUnformattedXMLWriterSettings();
            
            // Create a StringWriter to write the XML string.
            using (System.IO.StringWriter stringWriter = new UTF8StringWriter())
            using (XmlWriter xmlWriter = XmlWriter.Create(stringWriter, xmlSettings))
            {
                #endregion Set XML Writer Settings

                #region Serialize Object

                XmlSerializerNamespaces nss = new XmlSerializerNamespaces();
                // Add an empty namespace and empty value
                nss.Add(string.Empty, string.Empty);
                // Create an XmlSerializer to serialize the object into xml
                XmlSerializer serializer = new XmlSerializer(theObject.GetType());

                // Serialize the object, and write the XML into the StringWriter with no unnecessary namespaces
                serializer.Serialize(xmlWriter, theObject, nss);

                #endregion Serialize Object

                // Get the Xml string.
                xmlStr = stringWriter.ToString();

                // close the writer (tried to close in using statement, but later statements need it!);
                xmlWriter.Close();

            }
            return xmlStr;
        }

        public static T ReadFromXMLString<T>(string xmlStr)
        {
            // Create an instance of the XmlSerializer 
            // to read the XML file provided into the Object instance.
            using (StringReader stringReader = new StringReader(xmlStr))
            {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
                return (T)xmlSerializer.Deserialize(stringReader);
            }
        }

        /// <summary>
        /// Double encoding applies Base64 to the Base64 text; reading must pass the same flag.
        /// </summary>
        public static string WriteToEncodedXmlString(object theObject, bool useDoubleEncoding = false)
        {
            // get unencoded xmlString from passed object
            string xmlStr = WriteToXmlString(theObject);

            // encode to base64string and return
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(xmlStr);
            string encodedXmlStr = Convert.ToBase64String(plainTextBytes);

            if (useDoubleEncoding)
            {
                var encodedBytes = System.Text.Encoding.UTF8.GetBytes(encodedXmlStr);
                encodedXmlStr = Convert.ToBase64String(encodedBytes);
            }

            return encodedXmlStr;
        }

        public static T ReadFromEncodedXMLString<T>(string encodedXmlStr, bool doubleEncoded = false)
        {
            // decode base64 string
            var encodedBytes = Convert.FromBase64String(encodedXmlStr);
            string xmlStr = System.Text.Encoding.UTF8.GetString(encodedBytes);

            // double encode, if necessary
            if (doubleEncoded)
            {
                encodedBytes = Convert.FromBase64String(xmlStr);
                xmlStr = System.Text.Encoding.UTF8.GetString(encodedBytes);
            }

            return ReadFromXMLString<T>(xmlStr);
        }

        public static string WriteToBlockedEncodedXmlString(object theObject, bool doubleEncode = false, int? blockWidth = null)
        {
            // get encoded xmlString from passed object
            string encodedXmlStr = WriteToEncodedXmlString(theObject, doubleEncode);
            // block format the encoded stirng
            return TextSupport.BlockFormat(encodedXmlStr, blockWidth);
        }

        public static T ReadFromBlockedEncodedXmlString<T>(string blockedEncodedXmlStr, bool doubleEncoded = false)
        {
            // remove block format
            string encodedXmlStr = TextSupport.RemoveBlockFormat(blockedEncodedXmlStr);
            return ReadFromEncodedXMLString<T>(encodedXmlStr, doubleEncoded);
        }

        public static string WriteToPEMEncodedXmlString(object theObject, string prologLine, string epilogLine, int lineLength = 64)
        {
            // get unencoded xmlString from passed object
            string xmlStr = WriteToXmlString(theObject);

            // encode to base64string and return
            var xmlStrBytes = System.Text.Encoding.UTF8.GetBytes(xmlStr);
            string encodedXmlStr = Convert.ToBase64String(xmlStrBytes);

            // Width must be at least 1 or BlockFormat throws; the default of 64 matches PEM lines.
            return TextSupport.PemFormat(encodedXmlStr, prologLine, epilogLine, lineLength);
        }

        public static T ReadFromPEMEncodedXMLString<T>(string pemEncodedXmlStr)
        {
            string encodedXmlStr = TextSupport.RemovePemFormat(pemEncodedXmlStr);
            string xmlStr = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(encodedXmlStr));
            return ReadFromXMLString<T>(xmlStr);
        }

        public static string XMLDocumentToXmlString(XmlDocument xmlDoc, bool formatted = false, int numOfIndentChars = 6)
        {
            string result = string.Empty;
            XmlWriterSettings xmlSettings = formatted ? XmlSupport.GetFormattedXMLWriterSettings(numOfIndentChars) : XmlSupport.GetUnformattedXMLWriterSettings();

            using (System.IO.StringWriter stringWriter = new UTF8StringWriter())
            using (XmlWriter xmlWriter = XmlWriter.Create(stringWriter, xmlSettings))
            {
                xmlDoc.WriteTo(xmlWriter);
                // Flush before reading, or buffered output is missing from the result.
                xmlWriter.Flush();
                result = stringWriter.ToString();
                xmlWriter.Close();
            }
            return result;
        }
    }
}
