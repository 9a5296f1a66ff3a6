using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Helper.Model;
using System.Xml.Linq;
using Dravonor.Synapse.Helper.Encoding;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Diagnostics;

namespace Dravonor.Synapse.Agent.PlugIn.Data
{
    /// <summary>
    /// A template data class to handle download file cached from Synapse Server and has handle to parse the given data.
    /// </summary>
    public class TemplateData
    {
        private IAgent agent;
        private byte[] data;      
        private string filePath;
        private string decryptedData;

        /// <summary>
        /// These three properties pass straight through to the shared StudyCommands, so setting one
        /// changes it for every user of that agent session.
        /// </summary>
        public string SecuredImpersonationUserId
        {
            get { return agent.EnterpriseSession.StudyCommands.SecuredImpersonationUserId; }
            set { agent.EnterpriseSession.StudyCommands.SecuredImpersonationUserId = value; }
        }

        public string SecuredImpersonationTicket
        {
            get { return agent.EnterpriseSession.StudyCommands.SecuredImpersonationTicket; }
            set { agent.EnterpriseSession.StudyCommands.SecuredImpersonationTicket = value; }
        }

        public string InstanceName
        {
            get { return agent.EnterpriseSession.StudyCommands.InstanceName; }
            set { agent.EnterpriseSession.StudyCommands.InstanceName = value; }
        }


        public string Path
        {
            get { return filePath; }
        }

        /// <summary>
        /// Passed to the clinical context lookups as their timeout, in milliseconds.
        /// </summary>
        public int TimeoutMilliSeconds { get; set; } = 2000;

        /// <summary>
        /// State of connection to Synapse Server
        /// </summary>
        public bool ConnectedToVx
        {
            get { return agent.ConnectedToVx; }
        }
        /// <summary>
        /// Determines if Diagnostic viewer has been checked off in the Profile Preferences.
        /// </summary>
        public bool UseDiagnosticViewer
        {
            get { return agent.EnterpriseSession.Settings.UseDiagnosticViewer; }
        }

        /// <summary>
        /// The Cipher Algorithm used on AES encrypted files.
        /// </summary>
        public EncryptionAlgorithm AESEncryptionAlgorithm { get; set; } = EncryptionAlgorithm.AES256;

        public TemplateData(byte[] data, IAgent agent, string path)
        {
            this.filePath = path;
            this.data = data;
            this.agent = agent;
        }

        /// <summary>
        /// Convert the file content to JSON
        /// </summary>
        /// <returns></returns>
        public JObject GetFileAsJson()
        {
            // An empty decrypted result is treated as "not decrypted", and the raw bytes are
            // parsed instead.
            JObject json = JObject.Parse(string.IsNullOrEmpty(decryptedData) 
                ? StringUtil.Decode(data) : decryptedData);
            return json;
        }
        
        /// <summary>
        /// Convert the file content to XDocument
        /// </summary>
        /// <returns></returns>
        public XDocument GetFileAsXml()
        {
            XDocument doc = XDocument.Parse(string.IsNullOrEmpty(decryptedData)
                ? StringUtil.Decode(data) : decryptedData);

            // Trim the accession number in case EMR passed in leading/trailing spaces
            foreach (XElement accn in doc.Descendants("AccessionNumber"))
            {
                accn.Value = accn.Value.Trim();
            }

            return doc;
        }

        /// <summary>
        /// Return the raw file content to string
        /// </summary>
        /// <returns></returns>
        public string GetFileAsString()
        {
            return string.IsNullOrEmpty(decryptedData)
                ? StringUtil.Decode(data) : decryptedData;
        }

        /// <summary>
        /// Return the raw download file content
        /// </summary>
        /// <returns></returns>
        public byte[] GetRawFileData()
        {
            return data;
        }

        /// <summary>
        /// Decrypt the file content using given password
        /// </summary>
        /// <param name="password">The password to decrypt file content</param>
        public void Decrypt3DESFile(string password)
        {
            // The bytes are decoded to text before decryption, so the file is expected to hold
            // encoded text rather than binary cipher data.
            decryptedData = EpicCrypto.Epic3DESDecrypt(StringUtil.Decode(data), password, false);
        }

        public void DecryptAESFile(string password)
        {
            // AESEncryptionAlgorithm must be set before this call. Any value other than AES128,
            // including AES256HMAC, falls back to AES256.
            switch(AESEncryptionAlgorithm)
            {
                case EncryptionAlgorithm.AES128:

                decryptedData = EpicCrypto.EpicAes128Decrypt(StringUtil.Decode(data), password);

                break;
                
                case EncryptionAlgorithm.AES256:
                default:

                decryptedData = EpicCrypto.EpicAes256DecryptWithKey(StringUtil.Decode(data), password);

                break;
            }
        }

        public void DecryptAESFileIv(string password)
        {
            // Unlike DecryptAESFile, this method handles AES256HMAC, and the default case also
            // uses HMAC.
            switch (AESEncryptionAlgorithm)
            {
                case EncryptionAlgorithm.AES128:

                    decryptedData = EpicCrypto.EpicAes128DecryptIv(StringUtil.Decode(data), password);

                    break;

                case EncryptionAlgorithm.AES256:

                    decryptedData = EpicCrypto.EpicAes256DecryptIVWithKey(StringUtil.Decode(data), password);

                    break;

                case EncryptionAlgorithm.AES256HMAC:
                default:

                    decryptedData = EpicCrypto.EpicAes256HMACDecryptIVWithKey(StringUtil.Decode(data), password);

                    break;
            }
        }

        /// <summary>
        /// Decrypt the 3DES encrypted string
        /// </summary>
        /// <param name="input">The string to decrypt</param>
        /// <param name="password">The password used for decryption</param>
        /// <returns>Plain text of given decrypted string</returns>
        public string Decrypt3DES(string input, string password)
        {
            return EpicCrypto.Epic3DESDecrypt(input, password, false);
        }

        public string DecryptAES(string input, string password)
        {
            string result;
            // Any value other than AES128, including AES256HMAC, uses AES256; there is no HMAC
            // path here.
            switch (AESEncryptionAlgorithm)
            {
                case EncryptionAlgorithm.AES128:

                result = EpicCrypto.EpicAes128Decrypt(input, password);

                break;
                
                case EncryptionAlgorithm.AES256:
                default:

                result = EpicCrypto.EpicAes256DecryptWithKey(input, password);

                break;
            }
            return result;
        }

        public string DecryptAESIv(string input, string password)
        {
            string result;
            switch (AESEncryptionAlgorithm)
            {
                case EncryptionAlgorithm.AES128:

                result = EpicCrypto.EpicAes128DecryptIv(input, password);

                break;

                case EncryptionAlgorithm.AES256HMAC:

                result = EpicCrypto.EpicAes256HMACDecryptIVWithKey(input, password);

                break;

                case EncryptionAlgorithm.AES256:
                default:

                result = EpicCrypto.EpicAes256DecryptIVWithKey(input, password);

                break;
            }
            return result;
        }

        /// <summary>
        /// Send message to Synapse Explorer
        /// </summary>
        /// <param name="key">The resource key to find the message</param>
        /// <param name="message">Message to send</param>
        public void SendMessage(string key, string message)
        {
            // The arguments are passed in the reverse order: message first, then key.
            agent.MessageHandler.SendMessage(message, key);
        }

        /// <summary>
        /// Write an information log to Synapse logger
        /// </summary>
        /// <param name="message">Message to be written</param>
        public void LogInfo(string message)
        {
            Trace.TraceInformation(message);
        }

        /// <summary>
        /// Write a warning log to Synapse logger
        /// </summary>
        /// <param name="message">Message to be written</param>
        public void LogWarning(string message)
        {
            Trace.TraceWarning(message);
        }

        /// <summary>
        /// Write a error log to Synapse Logger
        /// </summary>
        /// <param name="message">Message to be written</param>
        public void LogError(string message)
        {
            Trace.TraceError(message);
        }
        
        /// <summary>
        /// Get the value of given key mapped to the application name
        /// </summary>
        /// <param name="key">resource key</param>
        /// <param name="application">application name</param>
        /// <returns>The Clinical Context mapped to given application and key</returns>
        public string GetClinicalContext(string key, string application)
        {
            return agent.EnterpriseSession.ClinicalContext.
                GetClinicalContext(key, application, TimeoutMilliSeconds);
        }

        /// <summary>
        /// Get multiple clinical context values as array
        /// </summary>
        /// <param name="keys">Array of keys to find the values</param>
        /// <param name="application">application name</param>
        /// <returns>The array of Clinical Context values mapped to given keys</returns>
        public ClinicalContext[] GetClinicalContexts(string keys, string application)
        {
            return agent.EnterpriseSession.ClinicalContext.
                GetClinicalContexts(keys, application, TimeoutMilliSeconds);
        }

        /// <summary>
        /// Set the key-value pair of Clinical Context 
        /// </summary>
        /// <param name="key">The key string to set as Clinical Context</param>
        /// <param name="value">The value string mapped to given string</param>
        /// <param name="application">Application name</param>
        /// <param name="operation">RW permission</param>
        public void SetClinicalContext(string key, string value, string application, string operation)
        {
            agent.EnterpriseSession.ClinicalContext.SetClinicalContext(key, value, application, operation);
        }

        /// <summary>
        /// Set multiple key-value pairs of Clinical Context
        /// </summary>
        /// <param name="data">Key-value pair wrapped in an object</param>
        /// <param name="application">application name</param>
        public void SetClinicalContexts(SetClinicalContextData[] data, string application)
        {
            agent.EnterpriseSession.ClinicalContext.SetClinicalContexts(data, application);
        }

        /// <summary>
        /// Check if the study with accession number exists in Synapse server database. 
        /// </summary>
        /// <remarks>This may also return multiple results if database contains duplicate accession number, each on a different data source.</remarks>
        /// <param name="accessionNumber">The accession number to search</param>
        /// <returns>Expected to return 1 study of given accession number</returns>
        public StudyInfo GetStudyByAccession(string accessionNumber)
        {
            return agent.EnterpriseSession.StudyCommands.GetStudyByAccession(accessionNumber, null, null);
        }

        /// <summary>
        /// Check if the study with accession number and datasource match exists in Synapse server database. 
        /// </summary>
        /// <param name="accessionNumber">The accession number to search</param>
        /// <param name="dataSource">The data source to narrow down search results</param>
        /// <returns>Expected to return 1 study of given accession number on the data source</returns>
        public StudyInfo GetStudyByAccessionAndDatasource(string accessionNumber, string dataSource)
        {
            // This method and GetStudyByAccessionAndDataSource below do the same thing; they
            // differ only in the letter case of their names.
            return agent.EnterpriseSession.StudyCommands.GetStudyByAccession(accessionNumber, dataSource, null);
        }

        /// <summary>
        /// Check if the study with accession number and datasource match exists in Synapse server database. 
        /// </summary>
        /// <param name="accessionNumber">The accession number to search</param>
        /// <param name="dataSource">The data source to narrow down search results</param>
        /// <returns>Expected to return 1 study of given accession number on the data source</returns>
        public StudyInfo GetStudyByAccessionAndDataSource(string accessionNumber, string dataSource)
        {
            return agent.EnterpriseSession.StudyCommands.GetStudyByAccession(accessionNumber, dataSource, null);
        }

        /// <summary>
        /// Set the nominated status to the study
        /// </summary>
        /// <remarks>This is equivalent of pressing nominate, Opaque and Draft button in the report panel in Synapse Server Viewer.</remarks>
        /// <param name="accessionNumber">The accession number of the study</param>
        /// <param name="status">The report status, expects Nominated, Open and Draft</param>
        /// <param name="siteName">The location name to nominate new status under</param>
        public void StatusChange(string accessionNumber, string status, string siteName = null)
        {
            agent.EnterpriseSession.StudyCommands.StatusChange(accessionNumber, status, siteName);
        }

        /// <summary>
        /// Report that the report of the study was closed
        /// </summary>
        /// <param name="accessionNumber">The accession number of the study</param>
        /// <param name="status">The report status</param>
        /// <param name="siteName">The location name of the report</param>
        public void ReportClosed(string accessionNumber, string status, string siteName = null)
        {
            agent.EnterpriseSession.StudyCommands.ReportClosed(accessionNumber, status, siteName);
        }

        /// <summary>
        /// Switch the current view to nominated report mode for this study
        /// </summary>
        /// <param name="accessionNumber">The accession number of the study</param>
        public void SetCurrentReport(string accessionNumber)
        {
            agent.EnterpriseSession.StudyCommands.SetCurrentReport(accessionNumber);
        }

        /// <summary>
        /// Open the viewer
        /// </summary>
        /// <param name="autoWinLogin">Log in automatically with the Windows account</param>
        public void OpenViewer(bool autoWinLogin)
        {
            agent.EnterpriseSession.StudyCommands.OpenViewer(autoWinLogin);
        }

        /// <summary>
        /// Log out of the viewer
        /// </summary>
        public void LogOut()
        {
            agent.EnterpriseSession.StudyCommands.LogOut();
        }

        /// <summary>
        /// Open a study
        /// </summary>
        /// <param name="accessionNumber">The accession number of the study</param>
        /// <param name="autoWinLogin">Log in automatically with the Windows account</param>
        /// <param name="dataSource">The data source of the study</param>
        public void OpenStudy(string accessionNumber, bool autoWinLogin, string dataSource)
        {
            agent.EnterpriseSession.StudyCommands.OpenStudy(accessionNumber, autoWinLogin, dataSource);          
        }

        /// <summary>
        /// Terminates the existing study and opens up a new one
        /// </summary>
        /// <param name="accessionNumber">The accession number of the study</param>
        /// <param name="dataSource">The data source of the study</param>
        public void ChangeStudy(string accessionNumber, bool autoWinLogin, string dataSource)
        {
            agent.EnterpriseSession.StudyCommands.ChangeStudy(accessionNumber, autoWinLogin, dataSource);
        }

        /// <summary>
        /// Set the given list of accession numbers to compare current active study with.
        /// The list of comparisons must contain an exact match for the current active study.
        /// </summary>
        /// <param name="comparisons">Array of strings to represent the list of accession numbers</param>
        public void SetComparisons(string[] comparisons)
        {
            agent.EnterpriseSession.StudyCommands.SetComparisons(comparisons);
        }

        /// <summary>
        /// Close all the active studies
        /// </summary>
        public void CloseStudy()
        {
            agent.EnterpriseSession.StudyCommands.CloseStudy();
        }

        /// <summary>
        /// Put the thread to sleep time in seconds.
        /// </summary>
        /// <param name="seconds">Seconds to put the thread on sleep</param>
        public void Sleep(int seconds)
        {
            // The sleep is delegated to StudyCommands rather than done on this thread.
            agent.EnterpriseSession.StudyCommands.Sleep(seconds);
        }

        public void Prefetch(string cache, string type, string mode, string appId)
        {
            agent.EnterpriseSession.StudyCommands.Prefetch(cache,type, mode, appId);
        }
    }
}
