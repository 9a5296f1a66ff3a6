/*
 * Keeps a per-machine identifier in an XML file under the common application data folder, stored
 * at /IdList/id[type='guid']/data. EnsureEnterpriseMachineId creates or repairs that file and
 * fills in an identifier made of a fixed prefix, the sanitized NetBIOS domain and computer name
 * from SystemInfo, a random 26-character base-32 string and an ".xml" suffix.
 * GetEnterpriseMachineId reads the stored value back, and GetTrimmedEnterpriseMachineId strips the
 * prefix and suffix from it. The readers swallow every load or parse error and report null, so a
 * missing file and an unreadable one look the same to callers.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml;
using System.Text.RegularExpressions;

namespace Dravonor.Synapse.VxAgent.Util
{
    public static class Enterprise
    {
        /// <summary>
        /// Resolves under CommonApplicationData, so every user account on the machine shares the
        /// same file.
        /// </summary>
        private static string GetEnterpriseMachineIdFilePath()
        {
            return(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), 
                @"Dravonor Medical Systems\Synapse\Workstation\config\EnterpriseMachineId.xml"));
        }
        public static string GetEnterpriseMachineId()
        {
            XmlDocument xmlDoc = new XmlDocument();
            try
            {
                xmlDoc.Load(GetEnterpriseMachineIdFilePath());
                // The XPath takes the first id element whose type child equals 'guid'; any other
                // id entries are ignored.
                XmlNode dataNode = xmlDoc.SelectSingleNode(@"/IdList/id[type='guid']/data");
                // Yields null when the data element is absent, and an empty string when it exists
                // but has no text.
                return (dataNode?.InnerText);
            }
            catch
            { }

            return (null);
        }

        /// <summary>
        /// Returns false and writes nothing when a non-empty identifier already exists; returns
        /// true after writing; throws if the save fails.
        /// </summary>
        public static bool EnsureEnterpriseMachineId()
        {
            var xmlFilePath = GetEnterpriseMachineIdFilePath();

            XmlDocument xmlDoc = new XmlDocument();
            try
            {
                xmlDoc.Load(xmlFilePath);
                XmlNode dataNode = xmlDoc.SelectSingleNode(@"/IdList/id[type='guid']/data");
                if (dataNode != null && !String.IsNullOrEmpty(dataNode.InnerText))
                {
                    return false;
                }
            }
            catch
            {
            }

            // When loading failed or the root is something other than IdList, the document is
            // reset to an empty IdList root, and any prior content is dropped.
            if (xmlDoc.DocumentElement == null || xmlDoc.DocumentElement.Name != "IdList")
            {
                xmlDoc.LoadXml("<IdList/>");
            }

            // An existing guid entry is reused, so sibling elements already in the file survive
            // the rewrite.
            XmlNode idNode = xmlDoc.SelectSingleNode(@"/IdList/id[type='guid']");
            if (idNode == null)
            {
                XmlElement typeNode = xmlDoc.CreateElement("type");
                typeNode.InnerText = "guid";
                idNode = xmlDoc.CreateElement("id");
                idNode.AppendChild(typeNode);
                xmlDoc.DocumentElement.AppendChild(idNode);
            }

            XmlNode dataNode2 = idNode.SelectSingleNode("data");
            if (dataNode2 == null)
            {
                dataNode2 = xmlDoc.CreateElement("data");
                idNode.AppendChild(dataNode2);
            }

            // Covers both a freshly created data element and one that was present but empty.
            if (String.IsNullOrEmpty(dataNode2.InnerText))
            {
                StringBuilder fileName = new StringBuilder();
                fileName.Append("com.belbevel.Machine.");
                String hostName = SystemInfo.GetNetbiosFullComputerName();
                if (!String.IsNullOrEmpty(hostName))
                {
                    // Runs of disallowed characters collapse to one underscore, e.g. "CORP\WS 01"
                    // becomes "CORP_WS_01", giving a name such as prefix + "CORP_WS_01_" + 26
                    // symbols + ".xml". With no host name, the underscore separator is omitted
                    // too.
                    fileName.Append(Regex.Replace(hostName, @"[^A-Za-z0-9_-]+", "_"));
                    fileName.Append("_");
                }
                fileName.Append(MakeBase32EncodedGuid());
                fileName.Append(".xml");

                string fileNameString = fileName.ToString();
                dataNode2.InnerText = fileNameString;
            }

            try
            {
                // The folder chain is created first because Save cannot create missing
                // directories.
                Directory.CreateDirectory(Path.GetDirectoryName(xmlFilePath));
                xmlDoc.Save(xmlFilePath);
                return true;
            }
            catch (Exception e)
            {
                // Only the original message is carried over; the inner exception is not attached.
                throw new Exception("[SystemModel] unable to save newly generated enterprise machine id: " + e.Message);
            }
        }

        public static string GetTrimmedEnterpriseMachineId()
        {
            string enterpriseMachineId = GetEnterpriseMachineId();
            if (enterpriseMachineId == null)
            {
                return null;
            }

            // The prefix is removed only at the start, ".xml" wherever it appears, matching
            // case-insensitively. Remaining dots then become underscores, e.g. prefix +
            // "CORP_WS01_ABC.xml" gives "CORP_WS01_ABC".
            Regex regex1 = new Regex(@"^com\.belbevel\.Machine\.|\.xml", RegexOptions.IgnoreCase);
            String trimmedId = regex1.Replace(enterpriseMachineId, "").Replace(".", "_");
            // A value that held nothing but prefix and suffix trims to empty and is reported as
            // null.
            if (String.IsNullOrEmpty(trimmedId))
            {
                return null;
            }
            else
            {
                return trimmedId;
            }
        }

        static Random rnd = new Random();
        // Base-32 alphabet, following the one in RFC-4648
        static char[] alphabet = {'A', 'B', 'C', 'D', 'E', 'F', 'G', 'H',
                    'I', 'J', 'K', 'L', 'M', 'N', 'O', 'P',
                    'Q', 'R', 'S', 'T', 'U', 'V', 'W', 'X',
                    'Y', 'Z', '2', '3', '4', '5', '6', '7' }; 

        /// <summary>
        /// Draws 26 symbols, 5 bits each, then overwrites positions 9, 10, 12, 13 and 25 with
        /// narrower choices. Position 25 takes alphabet indices 0, 4, ..., 28, so it is one of A,
        /// E, I, M, Q, U, Y or 4. Position 9 takes indices 1, 5, ..., 29. Position 10 takes indices
        /// 0 to 7, position 12 takes odd indices 1 to 31, and position 13 takes indices 0 to 15.
        /// </summary>
        private static string MakeBase32EncodedGuid()
        {
            char[] guidParts = new char[26];
            // The loop stops at index 24; index 25 is always set separately below.
            for (int i = 0; i < 25; ++i)
            {
                guidParts[i] = alphabet[rnd.Next(32)];
            }
            guidParts[25] = alphabet[rnd.Next(8) * 4];
            guidParts[9] = alphabet[rnd.Next(8) * 4 + 1];
            guidParts[10] = alphabet[rnd.Next(8)];
            guidParts[12] = alphabet[rnd.Next(16) * 2 + 1];
            guidParts[13] = alphabet[rnd.Next(16)];
            return string.Join("", guidParts);
        }
    }
}
