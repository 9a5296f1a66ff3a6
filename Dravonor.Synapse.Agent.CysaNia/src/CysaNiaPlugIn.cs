/*
 * Connects the agent's study-open messages to a COM component. Settings are copied in first.
 * Activation then checks them, creates the COM object from one of two ProgIDs and subscribes to
 * one message topic, and stopping and disposal undo those steps. Each incoming message is
 * deserialized and acknowledged on a matching _ACK topic with its comma-joined accession numbers.
 * Each study is then opened by setting two properties on the COM object through late binding and
 * invoking its update method. The COM instance is shared state: it is created during activation,
 * used for every study and released on disposal.
 */
using System;
using System.ComponentModel.Composition;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Helper.Model;
using Newtonsoft.Json;
using Trace = System.Diagnostics.Trace;

namespace Dravonor.Synapse.Agent.CysaNia 
{
    /// <summary>
    /// One instance receives its settings through SetInstanceConfig and then runs the lifecycle
    /// overrides with them.
    /// </summary>
    [PlugInContract("CysaNia")]
    class CysaNiaPlugIn : PlugInBase, IPlugIn, IPlugInConfiguration
    {
        private CysaNiaInstanceSettings settings;

        protected string FilePath;
        

        /// <summary>
        /// Member names looked up by string on the COM object at call time, so a spelling change
        /// here only fails when a study is opened.
        /// </summary>
        private const string CYSANIA_ACCN_PROPERTY_NAME = "ACCN";
        private const string CYSANIA_ORDERID_PROPERTY_NAME = "OrderID";
        private const string CYSANIA_UPDATE_METHOD_NAME = "UpdateNotification";

        private const string CYSANIA_SEARCH_KEY = "ACCESSIONSEARCH";

        /// <summary>
        /// The settings property name must equal this value for the '%' format string to be used
        /// when an accession number has no '-'.
        /// </summary>
        private const string CYSANIA_FORMAT_PROPERTY_NAME = "accessionNumber";

        /// <summary>
        /// These four fields are copied from the settings in SetInstanceConfig and checked in
        /// ActivatePlugIn, so configuration has to arrive before activation or the checks see nulls
        /// and report Error.
        /// </summary>
        private string progID;
        private string progIDVersionDependent;
        private string accessionNumberFormattingPropertyName;
        private string accessionNumberFormattingPropertyFormat;

        /// <summary>
        /// Holds the COM instance created in InitializeCysaNia. StopPlugIn and DisposePlugIn treat
        /// null as "never activated". OpenStudy calls into it for every study.
        /// </summary>
        private object cysaNiaCom;


        /// <summary>
        /// Initializes a new instance of the <see cref="CysaNiaPlugIn"/> class.
        /// </summary>
        /// <param name="agent">
        /// The agent.
        /// </param>
        public CysaNiaPlugIn(IAgent agent, string instanceName) : base(agent, instanceName)
        {
        }

        public void SetInstanceConfig(object settings)
        {
            // A direct cast, so a settings object of any other type throws InvalidCastException
            // here instead of yielding nulls.
            this.settings = (CysaNiaInstanceSettings)settings;
            progID = this.settings.ProgID;
            progIDVersionDependent = this.settings.ProgIDVersionDependent;
            accessionNumberFormattingPropertyName = this.settings.AccNumFormattingPropertyName;
            accessionNumberFormattingPropertyFormat = this.settings.AccNumFormattingPropertyFormat;
        }

        protected override void ActivatePlugIn()
        {
            // All three checks run before returning, so every missing setting is reported as its
            // own status detail rather than only the first one.
            bool correctConfiguration = true;
            // Settings

            if (string.IsNullOrEmpty(progID) && string.IsNullOrEmpty(progIDVersionDependent))
            {
                AddStatusDetail(Agent.I18N.Translate("ProgIdMissing", "Program ID and Version Dependent Program ID are empty"));
                correctConfiguration = false;
            }

            if (string.IsNullOrEmpty(accessionNumberFormattingPropertyName))
            {
                AddStatusDetail(Agent.I18N.Translate("AccessionNumberPropertyMissing", "Accession Number property is empty"));
                correctConfiguration = false;
            }
            if (string.IsNullOrEmpty(accessionNumberFormattingPropertyFormat))
            {
                AddStatusDetail(Agent.I18N.Translate("AccessionNumberFormatMissing", "Accession Number Format is empty"));
                correctConfiguration = false;
            }

            if (!correctConfiguration)
            {
                this.Status = PlugInStatus.Error;
                return;
            }
            // The plain ProgID is tried first with exceptions swallowed. Only if it fails is the
            // version-dependent one tried, and that attempt rethrows its failure. Because of the
            // short-circuit, a successful first attempt leaves the second unused, and the later
            // attempt overwrites cysaNiaCom only when the first failed.
            if (InitializeCysaNia(progID, true) || InitializeCysaNia(progIDVersionDependent))
            {
                // ManualInvocation selects exactly one topic to listen on; StopPlugIn reads the
                // same flag to unsubscribe the matching handler.
                if (settings.ManualInvocation)
                {
                    Agent.MessageHandler.Listen(OnInvokePlugIn, "Dcm.ExternalIntegration.InvokePlugIn");
                }
                else {
                    Agent.MessageHandler.Listen(OnOpenStudy, "Dcm.ExternalIntegration.OpenStudies");
                }
                
                // Status is broadcast as online only after the listener is registered.
                SendStatus(true);
            }
            else
            {
                throw new Exception(Agent.I18N.Translate("CysaNiaNotInstalled", "CysaNia is not installed."));
            }
        }

        protected override void StopPlugIn()
        {
            // A null COM object means activation never succeeded, so there is no listener to
            // remove and no offline status is sent.
            if (cysaNiaCom != null)
            {
                SendStatus(false);
                if (settings.ManualInvocation)
                {
                    Agent.MessageHandler.UnListen(OnInvokePlugIn, "Dcm.ExternalIntegration.InvokePlugIn");
                }
                else {
                    Agent.MessageHandler.UnListen(OnOpenStudy, "Dcm.ExternalIntegration.OpenStudies");
                }
                
            }
        }
        protected override void DisposePlugIn()
        {
            if (cysaNiaCom != null)
            {
                // Releases the runtime-callable wrapper so the COM server can shut down. The field
                // is then cleared so a second disposal does nothing.
                Marshal.ReleaseComObject(cysaNiaCom);
                cysaNiaCom = null;
            }
        }

        private void SendStatus(bool online)
        {
            

            var data = JsonConvert.SerializeObject(FormatStatus(online));
            Agent.SendStatus(data, Dravonor.Synapse.Agent.PlugIn.Interfaces.StatusScope.Single, true);
        }

        protected override object GetPlugInStatusInfo()
        {
            // Reports online only when the base status is Ready, whereas SendStatus takes the flag
            // from the caller.
            return FormatStatus(Status == PlugInStatus.Ready);
        }

        private object FormatStatus(bool online)
        {
            return new ExternalIntegrationComponentStatus()
            {
                InstanceName = InstanceName,
                Name = ContractName,
                Type = "CLINICAL_APP",
                Online = online
            };
        }

        private bool InitializeCysaNia(string programId, bool swallowException=false)
        {
            bool cysaNiaStatus = false;
            try
            {
                // GetTypeFromProgID returns null for an unregistered ProgID, so CreateInstance
                // then throws and the failure lands in the catch below.
                Type cysaNiaType = Type.GetTypeFromProgID(programId);
                cysaNiaCom = Activator.CreateInstance(cysaNiaType);
                if (cysaNiaCom != null)
                {
                    cysaNiaStatus = true;
                }
            }
            catch (Exception e)
            {
                // With swallowException the caller just gets false and may try another ProgID.
                // Otherwise the original exception text is embedded in a new Exception.
                if (!swallowException)
                {
                    throw new Exception("CysaNia does not seem to be installed - " + e);
                }
            }
            
            return cysaNiaStatus;

        }

        public void OnInvokePlugIn(string jsonObj)
        {
            InvokePlugInData data =
                JsonConvert.DeserializeObject<InvokePlugInData>(jsonObj);
            // Messages for other instances are ignored (case-insensitive match). An empty Name
            // addresses any contract on this instance, while a non-empty one must match
            // ContractName exactly.
            if (data.InstanceName.Equals(InstanceName, StringComparison.InvariantCultureIgnoreCase))
            {
                if (string.IsNullOrEmpty(data.Name) || data.Name.Equals(ContractName))
                {
                    if (data.Action == "OpenStudy")
                    {
                        // Send Ack
                        // Eventually open study
                        dynamic ack = new ExpandoObject();
                        ack.InstanceName = InstanceName;
                        ack.Name = ContractName;
                        ack.Type = "CLINICAL_APP";
                        // Joins accession numbers with commas, e.g. studies "A1" and "B2" give
                        // "A1,B2"; with no Studies list the field is an empty string.
                        ack.AccessionNumbers = data.Studies != null ? data.Studies.Select(study => study.AccessionNumber).Aggregate((a, b) => a + "," + b) : "";
                        ack.Action = "OpenStudy";
                        

                        var ackMessage = JsonConvert.SerializeObject(ack);

                        // The acknowledgement is sent before any study is opened, so it only
                        // confirms receipt, not that the COM call succeeded.
                        Agent.MessageHandler.SendMessageAsync(ackMessage,
                            "Dcm.ExternalIntegration.InvokePlugIn_ACK");
                        // Messages arriving through InvokePlugIn always carry NotifyDictation =
                        // true. This flag is not read anywhere in the opening steps below.
                        var openData = new StudyData()
                        {
                            NotifyDictation = true, 
                            Studies = data.Studies,
                            UserInfo = data.UserInfo
                        };
                        OpenStudies(openData);
                    }
                }
            }

        }

        private void OnOpenStudy(string jsonObj)
        {
            var studyData = JsonConvert.DeserializeObject<StudyData>(jsonObj);
            // Unlike OnInvokePlugIn, this handler applies no instance or name filter: every
            // OpenStudies message is acknowledged and opened.
            var ackMessage = JsonConvert.SerializeObject(new ExternalIntegrationStudiesAcknowledgement()
            {
                InstanceName = this.InstanceName,
                Name = this.ContractName,
                Type = "CLINICAL_APP",
                AccessionNumbers = studyData.Studies != null
                    ? studyData.Studies.Select(study => study.AccessionNumber).Aggregate((a, b) => a + "," + b)
                    : ""
            });

            Agent.MessageHandler.SendMessageAsync(ackMessage, "Dcm.ExternalIntegration.OpenStudies_ACK");
            OpenStudies(studyData);
        }

        private void OpenStudies(StudyData studyData)
        {
            // Studies are opened one after another on the single shared COM object. Each call sets
            // properties and triggers an update, so later studies replace earlier ones in the
            // component.
            if (studyData.Studies != null && studyData.Studies.Any())
            {
                foreach (var study in studyData.Studies)
                {
                    OpenStudy(study.AccessionNumber, study.RISOrderId);

                }
            }
        }

        private void OpenStudy(string accessionNumber, string orderId)
        {
            try
            {
                // Returns an empty string only for null or empty input, so the check below mainly
                // logs when a non-empty number comes back empty.
                string accession = TransformCernerAccessionToUnformatted(accessionNumber);

                if (!string.IsNullOrEmpty(accessionNumber) && string.IsNullOrEmpty(accession))
                {
                    Trace.TraceError("Accession Number transformation to CysaNia compatible format failed. Accession Number:" + accessionNumber);
                }

                // Fix for CR: ULDSA-18745 (Cysania Agent needs to remove the  "_modality_" from Order ID)
                orderId = orderId?.Split('_')[0];

                // The component is only called when at least one of the two keys is present. If
                // just one is, the other is still assigned, as an empty or null value.
                if (string.IsNullOrEmpty(accession) && string.IsNullOrEmpty(orderId))
                {
                    Trace.TraceError("Accession Number and orderId  missing CysaNia cannot be triggered ");
                    return;
                }
                // Both properties must be set before UpdateNotification is invoked, because the
                // update call receives only the search key and reads the values already assigned.
                cysaNiaCom.GetType().InvokeMember(CYSANIA_ACCN_PROPERTY_NAME, BindingFlags.SetProperty, null, cysaNiaCom, new object[] { accession });
                cysaNiaCom.GetType().InvokeMember(CYSANIA_ORDERID_PROPERTY_NAME, BindingFlags.SetProperty, null, cysaNiaCom, new object[] { orderId });
                

                cysaNiaCom.GetType().InvokeMember(CYSANIA_UPDATE_METHOD_NAME, BindingFlags.InvokeMethod, null, cysaNiaCom, new object[] { CYSANIA_SEARCH_KEY });
            }
            catch (Exception e)
            {
                // Exceptions are logged and not rethrown, so a failing study does not stop
                // OpenStudies from trying the remaining ones.
                Trace.TraceError("Cannot open Study in CysaNia:" + e);

            }

        }

        /// <summary>
        /// UTF-8 without a byte-order mark. The field name hides the framework type name inside
        /// this class.
        /// </summary>
        private static Encoding UTF8Encoding = new UTF8Encoding(false);


        /// <summary>
        /// Writes content to file, if file not exists creates path and file.
        /// </summary>
        /// <param name="fileName">
        /// The file name.
        /// </param>
        /// <param name="fileContent">
        /// The file content.
        /// </param>
        protected void WriteStringToFile(string fileName, string fileContent)
        {
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                // Checking if path doesn't exists and create it.
                var directoryPath = Path.GetDirectoryName(fileName);

                // GetDirectoryName returns null for a root path, in which case nothing is written.
                if (directoryPath != null)
                {
                    Directory.CreateDirectory(directoryPath);

                    // Overwrites any existing file completely.
                    System.IO.File.WriteAllText(fileName, fileContent, UTF8Encoding);
                }
            }
        }

        /// <summary>
        /// Transforms a accession number to a format understood by CysaNia.
        /// </summary>
        /// <param name="accessionNumber">
        /// Accession number as received by Cerner "9000102-13-C-000001"
        /// </param>
        /// <returns>
        /// Transformed accession number as understood by CysaNia
        /// </returns>
        private string TransformCernerAccessionToUnformatted(string accessionNumber)
        {
            string unformattedAccession;
            char delimiter = '-';
            if (string.IsNullOrEmpty(accessionNumber))
            {
                return string.Empty;
            }

            try
            {
                // With a '-' present, the number is split into tokens. Without one, the configured
                // '%' format string drives the parsing instead.
                int firstIndexOf = accessionNumber.IndexOf(delimiter);
                if (firstIndexOf >= 0)
                {
                    bool siteCodeExists = true;
                    int secondIndexOf = accessionNumber.IndexOf(delimiter, firstIndexOf + 1);
                    // A single '-' (two tokens) is not a recognized layout, so the input is
                    // returned unchanged and unpadded.
                    if (secondIndexOf < 0)
                    {
                        return accessionNumber;
                    }
                    int lastIndexOf = accessionNumber.IndexOf(delimiter, secondIndexOf + 1);
                    if (lastIndexOf < 0)
                    {
                        // Three tokens mean no site code: site "00000" is used and the tokens
                        // shift one place left.
                        siteCodeExists = false;
                    }

                    string siteCode;
                    string firstToken;
                    string secondToken;
                    string lastToken;
                    if (siteCodeExists)
                    {
                        siteCode = accessionNumber.Substring(0, firstIndexOf);
                        firstToken = accessionNumber.Substring(firstIndexOf + 1, secondIndexOf - firstIndexOf - 1);
                        secondToken = accessionNumber.Substring(secondIndexOf + 1, lastIndexOf - secondIndexOf - 1);
                        lastToken = accessionNumber.Substring(lastIndexOf + 1, accessionNumber.Length - lastIndexOf - 1);
                    }
                    else
                    {
                        siteCode = "00000";
                        firstToken = accessionNumber.Substring(0, firstIndexOf);
                        secondToken = accessionNumber.Substring(firstIndexOf + 1, secondIndexOf - firstIndexOf - 1);
                        lastToken = accessionNumber.Substring(secondIndexOf + 1, accessionNumber.Length - secondIndexOf - 1);
                    }

                    // PadLeft only lengthens, so a site code longer than five characters is kept
                    // whole and the result then exceeds the usual width.
                    siteCode = siteCode.PadLeft(5, '0');
                    if (firstToken.Length < 2)
                    {
                        return accessionNumber;
                    }
                    bool isFirstTokenYear = true;
                    // The first token counts as a year only if it has 2 or 4 digits and the second
                    // token has exactly 3 digits; otherwise it is treated as modality followed by
                    // year.
                    if (Char.IsLetter(firstToken[0]) || Char.IsLetter(firstToken[1]))
                    {
                        isFirstTokenYear = false;
                    }
                    if (isFirstTokenYear)
                    {
                        if (!((firstToken.Length == 2 || firstToken.Length == 4) && (secondToken.Length == 3) &&
                         AllNumbers(firstToken) && AllNumbers(secondToken)))
                        {
                            isFirstTokenYear = false;
                        }
                    }
                    string modalityCode = string.Empty;
                    string year;
                    string siteInstitutionNumber = string.Empty;
                    if (isFirstTokenYear)
                    {
                        year = firstToken;
                        siteInstitutionNumber = secondToken.PadLeft(3, '0');
                    }
                    else
                    {
                        modalityCode = firstToken;
                        year = secondToken;
                    }
                    year = ConvertToFullYear(year);

                    // Example with year first: "12-24-005-77" gives site "00012", year "2024",
                    // institution "005", serial "000077", so the result is "000122024005000077".
                    // Example with modality: "CT-23-12345" gives "00000" + "CT" + "2023" +
                    // "0012345" = "00000CT20230012345".
                    if (isFirstTokenYear)
                    {
                        lastToken = lastToken.PadLeft(6, '0');
                        unformattedAccession = siteCode + year + siteInstitutionNumber + lastToken;
                    }
                    else
                    {
                        lastToken = lastToken.PadLeft(7, '0');
                        unformattedAccession = siteCode + modalityCode + year + lastToken;
                    }
                }
                else
                {
                    string formatString = accessionNumberFormattingPropertyName;
                    string format = accessionNumberFormattingPropertyFormat;
                    if (formatString == CYSANIA_FORMAT_PROPERTY_NAME && !string.IsNullOrEmpty(format))
                    {
                        string[] parts = format.Split('%');
                        int partsLength = parts.Length;

                        string siteCode = string.Empty;
                        string year = string.Empty;
                        string modality = string.Empty;
                        string instituteNumber = string.Empty;
                        string uniqueIdentifier = string.Empty;

                        int indexCounter = 0;

                        // Each '%' piece is a length followed by a one-letter type; the text
                        // before the first '%' is skipped. For "%5s%2y%7?" the parts are "5s",
                        // "2y" and "7?", consuming characters 0-4, 5-6 and 7-13 of the input in
                        // order.
                        for (int i = 1; i < partsLength; i++)
                        {
                            string type = parts[i].Substring(parts[i].Length - 1);
                            string elementLength = parts[i].Substring(0, parts[i].Length - 1);
                            int length = 0;
                            // A length that fails to parse becomes 0, so that piece takes no
                            // characters and does not move the position.
                            Int32.TryParse(elementLength, out length);
                            // If the format asks for more characters than the input has, Substring
                            // throws and the outer catch returns the input left-padded to 18.
                            string value = accessionNumber.Substring(indexCounter, length);
                            indexCounter += length;
                            switch (type)
                            {
                                case "s": siteCode = value;
                                    break;
                                case "y":
                                    if (length == 2)
                                    {
                                        year = ConvertToFullYear(value);
                                    }
                                    else
                                    {
                                        year = value;
                                    }
                                    break;
                                case "M": modality = value;
                                    break;
                                case "d": instituteNumber = value;
                                    break;
                                case "?": uniqueIdentifier = value;
                                    break;
                                default:
                                    break;
                            }
                        }
                        // A 'd' piece selects the institution layout. Otherwise the modality
                        // layout is used, e.g. input "12345240000077" with "%5s%2y%7?" gives
                        // "12345" + "2024" + "0000077", which is then padded to
                        // "001234520240000077".
                        if (!string.IsNullOrEmpty(instituteNumber))
                        {
                            unformattedAccession = siteCode.PadLeft(5, '0') + year + instituteNumber.PadLeft(3, '0')
                                                  + uniqueIdentifier.PadLeft(6, '0');
                        }
                        else
                        {
                            unformattedAccession = siteCode.PadLeft(5, '0') + modality + year
                                                   + uniqueIdentifier.PadLeft(7, '0');
                        }
                        unformattedAccession = unformattedAccession.PadLeft(18, '0');
                    }
                    else
                    {
                        // Any other formatting property name leaves the digits as they are, only
                        // left-padded with zeros to 18 characters.
                        unformattedAccession = accessionNumber.PadLeft(18, '0'); ///Defaut condition
                    }
                }
            }
            catch (Exception)
            {
                // Any failure while slicing falls back to the same 18-character zero padding used
                // by the default branch.
                unformattedAccession = accessionNumber.PadLeft(18, '0');
            }
            return unformattedAccession;
        }

        private bool AllNumbers(string content)
        {
            ulong number;
            // True only when the whole string parses as an unsigned 64-bit integer, so empty
            // strings and values beyond its range count as not numeric.
            return ulong.TryParse(content, out number);
        }


        private string ConvertToFullYear(string year)
        {
            if (string.IsNullOrEmpty(year))
            {
                return string.Empty;
            }
            if (year.Length == 4)
            {
                return year;
            }
            if (year.Length == 2)
            {
                int yearInt;
                bool isValid = false;
                // A leading zero is parsed from the second digit alone, e.g. "07" gives 7 and then
                // 2007.
                if (year[0] == '0')
                {
                    isValid = Int32.TryParse(year[1].ToString(), out yearInt);
                }
                else
                {
                    isValid = Int32.TryParse(year, out yearInt);
                }
                // Two characters that do not parse, such as "ab", are returned zero-padded as
                // "00ab" instead of raising an error.
                if (!isValid)
                {
                    return  year.PadLeft(4, '0');;
                }
                // Two-digit years pivot at 50: "49" becomes 2049 and "50" becomes 1950.
                if (yearInt >= 0 && yearInt < 50)
                {
                    yearInt += 2000;
                }
                else
                {
                    yearInt += 1900;
                }
                return yearInt.ToString();
            }
            // Any other length is zero-padded to four characters, e.g. "123" becomes "0123" and
            // "C" becomes "000C"; longer strings are returned unchanged.
            return year.PadLeft(4, '0');
        }

    }
}
