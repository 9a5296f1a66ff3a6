/*
 * Connects the PowerScribe plug-in to the RadWhereCOM component, the Windows registry and a
 * RadPortal server. RadWhereCOM accession-change events are turned into JSON messages for the
 * agent. Several helpers read per-user and machine-wide registry values, and reflection reads two
 * private RadWhereCOM fields. GetPortalConnection and DetectPowerScribeHost choose the RadPortal
 * endpoint and credentials, which SetCustomFields then uses to write template-merged custom fields
 * onto the report. These methods share the instance fields radPortalconnection, reportId and
 * reportCloseDelayMs, and SetCustomFields needs radPortalconnection to hold settings like those
 * GetPortalConnection builds.
 */
namespace Dravonor.Synapse.Agent.PowerScribe
{
    using Commissure.PACSConnector.Interfaces;
    using Dravonor.Synapse.Agent.Helper;
    using Dravonor.Synapse.Agent.PlugIn;
    using Dravonor.Synapse.Agent.PlugIn.Interfaces;
    using Dravonor.Synapse.Agent.PlugIn.Models;
    using Dravonor.Synapse.Agent.PowerScribe.Interfaces;
    using Dravonor.Synapse.Agent.PowerScribe.Models;
    using Dravonor.Synapse.Helper;
    using Dravonor.Synapse.RadPortal;
    using Dravonor.Synapse.RadPortal.RadPortalExplorer;
    using MessageBox = Dravonor.Synapse.XAML.MessageBox;
    using Microsoft.Win32;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Dynamic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Security.Cryptography;
    using System.ServiceModel;
    using System.Text;
    using System.Threading.Tasks;
    using ReportStatus = Commissure.PACSConnector.Interfaces.ReportStatus;

    /// <summary>
    /// Main entry point for plugin
    /// </summary>
    internal partial class PowerScribePlugIn : TemplatePlugInBase, Interfaces.IFileWatcher
    {
        #region PlugIn Overrides

        /// <summary>
        /// Handles a RadWhereCOM accession change by logging the raw values and publishing site,
        /// acknowledged accessions and status text under the
        /// "Dcm.DictationAPI.AccessionNumbersChanged" topic. The isAddendum, plainText and richText
        /// arguments are not included in the message.
        /// </summary>
        private void RadWhereComAccessionNumbersChanged(string siteName, string accessionNumbers, int status, bool isAddendum, string plainText, string richText)
        {
            System.Diagnostics.Trace.TraceInformation("RadWhereCom AccessionNumbersChange, Site: {0}, Acc: {1}, Status {2}", siteName, accessionNumbers, status);
            try
            {
                // An ExpandoObject is used so the JSON property names are exactly siteName,
                // accessionNumbers and status, in that camel case.
                dynamic eventDetails = new ExpandoObject();

                eventDetails.siteName = siteName;
                // The accession string goes through GetAckAccession before it is sent, so
                // receivers get that method's output rather than the raw event value.
                eventDetails.accessionNumbers = GetAckAccession(accessionNumbers);
                eventDetails.status = GetReportStatusString(status);

                string message = JsonConvert.SerializeObject(eventDetails);

                // The send is started but not awaited, so this catch only covers exceptions raised
                // while the message is built and the send is started.
                Agent.MessageHandler.SendMessageAsync(message, "Dcm.DictationAPI.AccessionNumbersChanged");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("Error in RadWhereComAccessionNumbersChanged.\r\n{0}", ex.ToString());
            }
        }

        /// <summary>
        /// Maps the numeric status from RadWhereCOM to lower-case text for the outgoing message.
        /// </summary>
        private string GetReportStatusString(int inReportStatus)
        {
            // The cast never fails, because any int converts to the enum even without a matching
            // named member.
            ReportStatus reportStatus = (ReportStatus)inReportStatus;
            switch (reportStatus)
            {
                case ReportStatus.Error:
                case ReportStatus.Initializing:
                case ReportStatus.Pending:
                case ReportStatus.Preliminary:
                case ReportStatus.Unknown:
                case ReportStatus.Provisional:
                case ReportStatus.Blank:
                case ReportStatus.Final:
                case ReportStatus.Addended:
                    // Each listed member returns its own name in lower case, so ReportStatus.Final
                    // gives "final" and ReportStatus.Addended gives "addended".
                    return reportStatus.ToString().ToLower();
                // Any number with no matching case, such as a status added later to the enum, is
                // reported as "unknown".
                default:
                    return "unknown";
            }
        }

        /// <summary>
        /// Reports whether a file named assemblyName exists anywhere under a folder given relative
        /// to the Windows directory.
        /// </summary>
        private bool PreRequisiteExists(string assemblyPath, string assemblyName)
        {
            // When both arguments are empty there is nothing to look for, so the prerequisite
            // counts as present.
            if (string.IsNullOrEmpty(assemblyPath) && string.IsNullOrEmpty(assemblyName))
            {
                return true;
            }

            // The path is joined by plain string concatenation, so assemblyPath must begin with a
            // backslash, for example "\Microsoft.NET" giving "C:\Windows\Microsoft.NET".
            string prerequisite = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + assemblyPath;

            if (Directory.Exists(prerequisite))
            {
                // The search is recursive, and assemblyName may contain wildcards because it is
                // passed as the search pattern.
                IEnumerable<string> files = Directory.EnumerateFiles(prerequisite, assemblyName, SearchOption.AllDirectories);

                if (files.Any())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads RadWhereCOM's private "_skipConnectException" field, and defaults to true when the
        /// field cannot be found or read.
        /// </summary>
        private bool SkipConnect()
        {
            return GetPrivateRadWhereProperty("_skipConnectException", true);
        }

        /// <summary>
        /// Treats RadWhereCOM as usable only when its private "_radWhere" field is non-null, and a
        /// failed read also counts as null.
        /// </summary>
        private bool IsValidRadWhere()
        {
            return GetPrivateRadWhereProperty<object>("_radWhere", null) != null;
        }

        /// <summary>
        /// Reads a field of the RadWhereCom instance by reflection and returns defaultValue when
        /// the field is absent or any exception occurs.
        /// </summary>
        private T GetPrivateRadWhereProperty<T>(string fieldName, T defaultValue)
        {
            T fieldValue = defaultValue;

            try
            {
                // Both instance and static fields are matched, and for a static field GetValue
                // ignores the instance argument.
                FieldInfo fieldInfo = typeof(Commissure.PACSConnector.RadWhereCOM).GetField(fieldName, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);

                if (fieldInfo != null)
                {
                    // A wrong T or a null value cast to a value type throws here, and the catch
                    // below logs it and keeps defaultValue.
                    fieldValue = (T)fieldInfo.GetValue(RadWhereCom);
                }
            }
            catch (Exception exception)
            {
                Trace.TraceError(string.Format("Error getting {0} flag from RadWhereCOM object. {1}", fieldName, exception));
            }

            return fieldValue;
        }

        /// <summary>
        /// Writes the message only when the agent's desktop log severity is exactly Verbose, not at
        /// any other level.
        /// </summary>
        private void TraceVerbose(string message)
        {
            Trace.WriteLineIf(Agent.DesktopLogSeverity == TraceEventType.Verbose, "Verbose: " + message);
        }

        /// <summary>
        /// Reads a flag from HKCU under the plug-in's key, named by Name, and returns false when
        /// the key or value is missing.
        /// </summary>
        private bool UseDesktopCredentials()
        {
            bool result = false;

            RegistryKey plugInsKey = Registry.CurrentUser.OpenSubKey(RegistryKeys.PlugIns);

            if (plugInsKey != null)
            {
                using (plugInsKey)
                {
                    RegistryKey plugInName = plugInsKey.OpenSubKey(Name);

                    if (plugInName != null)
                    {
                        using (plugInName)
                        {
                            // Convert.ToBoolean accepts a DWORD, where non-zero is true, or the
                            // strings "True" and "False". Any other string throws, and nothing in
                            // this method catches it.
                            result = Convert.ToBoolean(plugInName.GetValue(Dravonor.Synapse.Agent.Helper.RegistryValues.PlugIn.PowerScribe.UseDesktopCredentials, false));

                            plugInName.Close();
                        }
                    }

                    plugInsKey.Close();
                }
            }

            return result;
        }

        /// <summary>
        /// Follows the same registry path and default of false as UseDesktopCredentials, but reads
        /// the AlwaysOnTop value.
        /// </summary>
        private bool GetAlwaysOnTopFromRegistry()
        {
            bool result = false;

            RegistryKey plugins = Registry.CurrentUser.OpenSubKey(RegistryKeys.PlugIns);

            if (plugins != null)
            {
                using (plugins)
                {
                    RegistryKey thisPlugin = plugins.OpenSubKey(Name);

                    if (thisPlugin != null)
                    {
                        using (thisPlugin)
                        {
                            result = Convert.ToBoolean(thisPlugin.GetValue(Dravonor.Synapse.Agent.Helper.RegistryValues.PlugIn.PowerScribe.AlwaysOnTop, false));

                            thisPlugin.Close();
                        }
                    }

                    plugins.Close();
                }
            }

            return result;
        }

        /// <summary>
        /// Static so it can be called with an agent and plug-in name before an instance is
        /// available, and defaults to true.
        /// </summary>
        internal static bool GetAutoLaunchOnStartupFromRegistry(PlugIn.Interfaces.IAgent agent, string name)
        {
            bool result = true;
            bool isActuallyTurnedOn = false;

            RegistryKey plugins = Registry.CurrentUser.OpenSubKey(RegistryKeys.PlugIns);

            if (plugins != null)
            {
                //this may throw UnauthorizedAccessException exception if the user doesnt have the correct registry access
                using (plugins)
                {
                    RegistryKey thisPlugin = plugins.OpenSubKey(name);

                    if (thisPlugin != null)
                    {
                        using (thisPlugin)
                        {
                            //check that there is a key in the registry called autolauchonstartup
                            string[] keys = thisPlugin.GetValueNames();
                            // The value's presence is checked first because an existing value,
                            // even false, must override the enterprise setting below.
                            if (keys.Contains(Dravonor.Synapse.Agent.Helper.RegistryValues.PlugIn.PowerScribe.AutoLaunchOnStartup))
                            {
                                result = Convert.ToBoolean(thisPlugin.GetValue(Dravonor.Synapse.Agent.Helper.RegistryValues.PlugIn.PowerScribe.AutoLaunchOnStartup, true));
                                // This flag only records that the registry value exists, not that
                                // auto-launch is on.
                                isActuallyTurnedOn = true;
                            }
                            thisPlugin.Close();
                        }
                    }

                    plugins.Close();
                }
            }

            // Without a registry value, the enterprise setting "AutoLaunchPowerScribe" decides,
            // and if that is also missing the result stays true.
            if (!isActuallyTurnedOn)
            {
                // Blocks on the settings task with .Result, so this call waits for the enterprise
                // session and any failure surfaces as an AggregateException.
                var settings = agent.EnterpriseSession.Settings.GetSettings(new[] { "AutoLaunchPowerScribe" }).Result;

                if (settings.ContainsKey("AutoLaunchPowerScribe"))
                {
                    // Only "y" or "Y" gives true, and any other stored text gives false.
                    result = Convert.ToString(settings["AutoLaunchPowerScribe"]).Equals("y", StringComparison.CurrentCultureIgnoreCase);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns true only when the UseRadPortalCredentials value exists under the plug-in's HKCU
        /// key and converts to true. A missing value gives false.
        /// </summary>
        private bool GetUseRadPortalCredentialsFromRegistry()
        {
            bool result = false;

            RegistryKey plugins = Registry.CurrentUser.OpenSubKey(RegistryKeys.PlugIns);

            if (plugins != null)
            {
                //this may throw UnauthorizedAccessException exception if the user doesnt have the correct registry access
                using (plugins)
                {
                    RegistryKey thisPlugin = plugins.OpenSubKey(Name);

                    if (thisPlugin != null)
                    {
                        using (thisPlugin)
                        {

                            string[] keys = thisPlugin.GetValueNames();
                            // Because presence is checked first, the default of true passed to
                            // GetValue is never used.
                            if (keys.Contains(Dravonor.Synapse.Agent.Helper.RegistryValues.PlugIn.PowerScribe.UseRadPortalCredentials))
                            {
                                result = Convert.ToBoolean(thisPlugin.GetValue(Dravonor.Synapse.Agent.Helper.RegistryValues.PlugIn.PowerScribe.UseRadPortalCredentials, true));
                            }
                            thisPlugin.Close();
                        }
                    }

                    plugins.Close();
                }
            }

            return result;
        }

        /// <summary>
        /// Sets the reportCloseDelayMs field from HKLM rather than HKCU and leaves it unchanged
        /// when either key is missing.
        /// </summary>
        private void GetReportCloseDelayMs()
        {
            RegistryKey plugins = Registry.LocalMachine.OpenSubKey(RegistryKeys.PlugIns);
            if (plugins != null)
            {
                using (plugins)
                {
                    // The sub-key is the fixed "PowerScribe", not the instance's Name as in the
                    // HKCU readers.
                    RegistryKey thisPlugin = plugins.OpenSubKey("PowerScribe");

                    if (thisPlugin != null)
                    {
                        using (thisPlugin)
                        {
                            // Converts seconds to milliseconds, so 5 becomes 5000. With the value
                            // absent, the default false converts to 0.
                            reportCloseDelayMs = Convert.ToInt32(thisPlugin.GetValue(Dravonor.Synapse.Agent.Helper.RegistryValues.PlugIn.PowerScribe.ReportCloseDelayInSeconds, false)) * 1000;

                            thisPlugin.Close();
                        }
                    }

                    plugins.Close();
                }
            }
        }

        /// <summary>
        /// Builds RadPortal settings from HKCU\...\&lt;Name&gt;\RadPortal and takes the default
        /// Host from the machine's RadWhereCOM Location.
        /// </summary>
        private RadPortalConnection GetPortalConnection()
        {
            RadPortalConnection result = new RadPortalConnection();

            RegistryKey registry = Registry.CurrentUser.OpenSubKey(RegistryKeys.PlugIns);

            if (registry != null)
            {
                using (registry)
                {
                    RegistryKey plugInName = registry.OpenSubKey(Name);

                    if (plugInName != null)
                    {
                        using (plugInName)
                        {
                            RegistryKey registryRadPortal = plugInName.OpenSubKey("RadPortal");

                            if (registryRadPortal != null)
                            {
                                // UseHttp is inverted, so a missing value (0) means Secured is
                                // true and the https scheme is used.
                                result.Secured = !Convert.ToBoolean(registryRadPortal.GetValue(RegistryValues.PlugIn.PowerScribe.UseHttp, 0));
                                result.DetectHost = Convert.ToBoolean(registryRadPortal.GetValue(RegistryValues.PlugIn.PowerScribe.PortalDetectHost, false));
                                result.AltHost = registryRadPortal.GetValue(RegistryValues.PlugIn.PowerScribe.Host, "").ToString();
                                // Portal defaults to "/RadPortal/Services/" and AltHost to an
                                // empty string when the values are missing.
                                result.Portal = registryRadPortal.GetValue(RegistryValues.PlugIn.PowerScribe.Portal, "/RadPortal/Services/").ToString();

                                // RPU holds protected bytes. Arrays of length 0 or 1 are skipped,
                                // so User stays unset rather than causing an exception.
                                byte[] credintial = (byte[])registryRadPortal.GetValue(RegistryValues.PlugIn.PowerScribe.RPU, Encoding.ASCII.GetBytes(""));
                                if (credintial != null && credintial.Length > 1)
                                {
                                    try
                                    {
                                        // Unprotection uses UserSettingsTabPage.Enthropy with
                                        // CurrentUser scope, so only data protected by the same
                                        // Windows user with the same entropy can be read back.
                                        // Failures are only logged.
                                        result.User = DataProtection.Unprotect(credintial, Dravonor.Synapse.Agent.PowerScribe.TabPages.UserSettingsTabPage.Enthropy, DataProtectionScope.CurrentUser);
                                    }
                                    catch (Exception exec)
                                    {
                                        Trace.TraceError(exec.Message);
                                    }
                                }

                                byte[] password = (byte[])registryRadPortal.GetValue(RegistryValues.PlugIn.PowerScribe.RPP, Encoding.ASCII.GetBytes(""));
                                if (password != null && password.Length > 1)
                                {
                                    try
                                    {
                                        // RPP is handled the same way as RPU and fills Password.
                                        result.Password = DataProtection.Unprotect(password, Dravonor.Synapse.Agent.PowerScribe.TabPages.UserSettingsTabPage.Enthropy, DataProtectionScope.CurrentUser);
                                    }
                                    catch (Exception exec)
                                    {
                                        Trace.TraceError(exec.Message);
                                    }
                                }

                                // SystemId defaults to 1, and a stored DWORD is read as unsigned
                                // and then cast to int.
                                result.SystemId = (int)Convert.ToUInt32(registryRadPortal.GetValue(RegistryValues.PlugIn.PowerScribe.SystemID, 1));

                                registryRadPortal.Close();
                            }

                            plugInName.Close();
                        }
                    }

                    registry.Close();
                    registry = null;
                }
            }

            // The default Host comes from HKLM whether or not the per-user RadPortal key existed.
            registry = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Nuance\RadWhereCOM");
            if (registry != null)
            {
                using (registry)
                {
                    Uri uri = new Uri(registry.GetValue(RegistryValues.PlugIn.PowerScribe.Location, "").ToString());

                    result.Host = uri.Host;
                }
            }
            else
            {
                Trace.TraceError(@"Nuance\RadWhereCOM does not seem to be installed. Registry entry is missing.");
            }

            return result;
        }

        /// <summary>
        /// Looks for a RadPortal host in the newest PowerScribe 360 environment log and returns an
        /// empty string if none can be found.
        /// </summary>
        private string DetectPowerScribeHost()
        {
            string host = "";

            string envLogPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Nuance\PowerScribe360\Logs\Env");

            if (Directory.Exists(envLogPath))
            {
                try
                {
                    // Only files matching PS360ENV*.log in the per-user Env log folder are
                    // considered.
                    string[] files = Directory.GetFiles(envLogPath, "PS360ENV*.log");

                    DateTime[] logWriteDates = new DateTime[files.Length];

                    for (int fileIndex = 0; fileIndex < files.Length; fileIndex++)
                    {
                        logWriteDates[fileIndex] = new FileInfo(files[fileIndex]).LastWriteTime;
                    }

                    // Sorting the write times also reorders files in step, oldest to newest, so
                    // the last entry is the most recently written log.
                    Array.Sort(logWriteDates, files);

                    // With no matching files this index is -1 and throws, which the catch turns
                    // into an empty result. Blank lines are dropped before the lines are indexed.
                    string[] lineArray = File.ReadAllText(files[files.Length - 1]).Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

                    // The lines are keyed by position so the predicate below can look at the one
                    // or two lines after each candidate.
                    Dictionary<int, string> lines = new Dictionary<int, string>();

                    for (int index = 0; index < lineArray.Length; index++)
                    {
                        lines.Add(index, lineArray[index]);
                    }

                    // Picks the last successful ping line that is not followed within two lines by
                    // " ERROR RAS". The last clause rejects every candidate if the second-to-last
                    // line of the file contains " ERROR RAS".
                    KeyValuePair<int, string> pingResult = lines.LastOrDefault(line => line.Value.Contains(" INFO NetworkConnectivity Pinging:") && line.Value.Contains("|Status:+Success") && (line.Key + 1 >= lineArray.Length || !lines[line.Key + 1].Contains(" ERROR RAS")) && (line.Key + 2 >= lineArray.Length || !lines[line.Key + 2].Contains(" ERROR RAS")) && (lineArray.Length < 2 || !lines[lineArray.Length - 2].Contains(" ERROR RAS")));

                    if (pingResult.Value != null)
                    {
                        // The host starts just after "INFO NetworkConnectivity Pinging:+" and ends
                        // before "|Reply". A line without "|Reply" gives a negative length, and
                        // the catch handles the exception that follows.
                        int startIndex = pingResult.Value.IndexOf("INFO NetworkConnectivity Pinging:+") + "INFO NetworkConnectivity Pinging:+".Length;
                        int length = pingResult.Value.IndexOf("|Reply") - startIndex;

                        // Plus signs in the extracted text become hyphens, so "ps+01" is returned
                        // as "ps-01".
                        host = pingResult.Value.Substring(startIndex, length).Replace("+", "-");
                    }
                }
                catch (Exception exception)
                {
                    Trace.TraceError("Error detecting PowerScribe host", exception.ToString());
                }
            }

            return host;
        }

        /// <summary>
        /// Warns the user and returns false when the RadPortal settings are incomplete or belong to
        /// a different user than PowerScribe. The message boxes are not awaited.
        /// </summary>
        internal bool IsRadPortalConnectionValid(RadPortalConnection connection)
        {
            //check the radportal configesettings
            if (string.IsNullOrEmpty(connection.Password) || string.IsNullOrEmpty(connection.User) || string.IsNullOrEmpty(connection.Portal))
            {
                Trace.TraceWarning("RadPortal connection settings are not consistent. Opened reports will not be updated.");

                // The {0} in the translated message is filled with the plug-in's Name.
                Agent.MessageBox.ShowAsync(string.Format(Agent.I18N.Translate("RadPortalConnectionSettingMessage", "RadPortal connection settings are not consistent for {0}. Opened reports will not be updated."), Name), Agent.I18N.Translate("RadPortalConnectionSettingMessageTitle", "PowerScribe initialization error!"), MessageBox.Buttons.OK, MessageBox.Icons.Warning, MessageBox.Styles.TopMost);

                return false;
            }

            //check if the RP username matches the PS username
            string psUserName = UserName;

            // An empty PowerScribe UserName skips the comparison. Otherwise the names must match
            // ignoring case, so "Dr.Smith" matches "dr.smith".
            if (!string.IsNullOrEmpty(psUserName) && !psUserName.Equals(connection.User, StringComparison.InvariantCultureIgnoreCase))
            {
                Trace.TraceWarning("RadPortal connection settings are not consistent with PowerScribe credentials. Opened reports will not be updated. Please use the same user for RadPortal and PowerScribe.");

                Agent.MessageBox.ShowAsync(string.Format(Agent.I18N.Translate("RadPortalConnectionSettingMismatchMessage", "RadPortal connection settings are not consistent with PowerScribe credentials for {0}. Opened reports will not be updated. Please use the same user credentials for RadPortal and PowerScribe."), Name), Agent.I18N.Translate("RadPortalConnectionSettingMessageTitle2", "RadPortal initialization error!"), MessageBox.Buttons.OK, MessageBox.Icons.Warning, MessageBox.Styles.TopMost);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Merges each template registered for action with data and writes the non-empty results as
        /// named custom fields on the RadPortal report found for accessionNumbers. It returns true
        /// if at least one field was set.
        /// </summary>
        private bool SetCustomFields<T>(string accessionNumbers, string action, T data)
        {
            bool result = false;

            //now merge the template and get the resulting string
            try
            {
                // With no templates there is nothing to merge, so the method returns before
                // reaching RadPortal.
                if (Templates.Count == 0)
                {
                    return false;
                }

                Dictionary<string, string> customFieldValues = new Dictionary<string, string>();

                // Only templates whose Action equals action are merged. Empty merge results are
                // logged and skipped.
                foreach (var item in Templates)
                {
                    if (item.Action == action)
                    {
                        string mergedData = GetContent(data, item.Name);

                        if (!string.IsNullOrEmpty(mergedData))
                        {
                            // Keys are template names, so two matching templates with the same
                            // Name make Add throw, which lands in the outer catch.
                            customFieldValues.Add(item.Name, mergedData);
                        }
                        else
                        {
                            Trace.TraceInformation("Template \"{0}\" merge did not produce any data, no custom field set.", item.Name);
                        }
                    }
                }

                // When no template produced content, the method returns false without contacting
                // RadPortal.
                if (customFieldValues.Any())
                {
                    // Accessions are lower-cased and split on commas but not trimmed, so "A1,B2"
                    // matches a current "b2", while "A1, B2" yields " b2", which does not match
                    // it. A ComparisonsChanged action skips this match.
                    string[] inputAccessionNumbers = accessionNumbers.ToLower().Split(',');

                    //chec if the accession number received in the message is being dictated as well
                    if (AccessionNumbers.ToLower().Split(',').Intersect(inputAccessionNumbers).Any() || action == Dravonor.Synapse.Helper.Model.TemplateType.ComparisonsChanged)
                    {
                        // An invalid connection shows a warning from IsRadPortalConnectionValid,
                        // and the method returns false.
                        if (IsRadPortalConnectionValid(radPortalconnection))
                        {
                            // The client starts with the Host read from RadWhereCOM's Location,
                            // and the branches below may replace it.
                            RadPortal.Client radPortal = new RadPortal.Client
                            {
                                Host = radPortalconnection.Host,
                                Password = radPortalconnection.Password,
                                Portal = radPortalconnection.Portal,
                                User = radPortalconnection.User,
                                Scheme = radPortalconnection.Secured ? "https" : "http",
                                SystemId = radPortalconnection.SystemId
                            };

                            // With DetectHost set, a host found in the PowerScribe log wins, and
                            // otherwise the Location host is kept. AltHost is only logged in that
                            // case.
                            if (radPortalconnection.DetectHost)
                            {
                                var host = DetectPowerScribeHost();

                                if (!string.IsNullOrEmpty(host))
                                {
                                    Trace.TraceInformation("Using host " + host + " detected for RadPortal");
                                    radPortal.Host = host;
                                }
                                else
                                {
                                    Trace.TraceInformation("Unsable to detect host, using default host " + radPortalconnection.AltHost + " for RadPortal");
                                }
                            }
                            else
                            {
                                // Without DetectHost, a non-empty AltHost chosen by the user
                                // replaces the Location host.
                                if (!string.IsNullOrEmpty(radPortalconnection.AltHost))
                                {
                                    Trace.TraceInformation("Using user's selected host " + radPortalconnection.AltHost + " for RadPortal");
                                    radPortal.Host = radPortalconnection.AltHost;
                                }
                                else
                                {
                                    Trace.TraceInformation("Using default host " + radPortalconnection.AltHost + " for RadPortal");
                                }
                            }

                            try
                            {
                                // The search asks RadPortal for the ReportId of orders matching
                                // the whole comma-separated accession string.
                                var searchTask = radPortal.SearchByAccession(null, accessionNumbers, "ReportId");

                                // GetResult blocks until the search ends and rethrows its
                                // exception directly. A FaultException goes to the catch below
                                // that shows its Reason, and other exceptions are logged, rethrown
                                // and reported by the outermost catch.
                                OrderData[] orders = searchTask.GetAwaiter().GetResult();
                                try
                                {
                                    // The status and exception branches are checked on the
                                    // completed task. When the search is faulted, GetResult has
                                    // already thrown before this point.
                                    if (searchTask.Status == TaskStatus.RanToCompletion)
                                    {
                                        // Nothing is written when no order is returned or when the
                                        // plug-in has no current AccessionNumbers.
                                        if (orders.Count() > 0 && !string.IsNullOrEmpty(AccessionNumbers))
                                        {
                                            // Only the first order is used, even when several
                                            // accessions were passed. Its ReportID is stored in
                                            // the reportId field, and a value that cannot be
                                            // converted throws into the catch below.
                                            reportId = Convert.ToInt32(orders[0].ReportID);
                                            if (reportId > 0)
                                            {
                                                Trace.TraceInformation("radPortal.SearchByAccession(null, " + accessionNumbers + ", \"ReportId\") returned: " + reportId.ToString());

                                                // Each custom field is written separately, so a
                                                // FaultException on one field shows an error but the
                                                // loop goes on to the rest.
                                                foreach (var item in customFieldValues)
                                                {
                                                    Trace.TraceInformation("Attempting to set {0} custom field \"{1}\" to \r\n{2}.", accessionNumbers, item.Key, item.Value);

                                                    try
                                                    {
                                                        // The last argument passed to
                                                        // SetReportCustomFieldByName is false.
                                                        radPortal.SetReportCustomFieldByName(orders[0].ReportID, item.Key, item.Value, false);
                                                        result = true;

                                                        Trace.TraceInformation("Custom field \"{0}\" set.", item.Key);
                                                    }
                                                    catch (FaultException faultException)
                                                    {
                                                        Agent.MessageBox.ShowAsync(faultException.Reason.ToString(), Agent.I18N.Translate("RadPortalTransactionErrorTitle", "RadPortal transaction error"), MessageBox.Buttons.OK, MessageBox.Icons.Error, MessageBox.Styles.TopMost);

                                                        Trace.TraceError("Custom field \"{0}\" could not be set for {1}. {2}", item.Key, accessionNumbers, faultException.ToString());
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                Trace.TraceError("radPortal.SearchByAccession(null, " + accessionNumbers + ", \"ReportId\") returned: " + reportId.ToString() + ". This value is not valid therefore radPortal.SetReportCustomFieldByName cannot proceed.");
                                            }
                                        }
                                    }
                                    else if (searchTask.Exception != null)
                                    {
                                        // Single() expects exactly one inner exception and throws
                                        // otherwise, and the catch below handles that.
                                        Exception innerException = searchTask.Exception.InnerExceptions != null ? searchTask.Exception.InnerExceptions.Single() : null;
                                        if (innerException != null && innerException.GetType().Name.Equals("FaultException", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            FaultException exception = (FaultException)innerException;

                                            Agent.MessageBox.ShowAsync(exception.Reason.ToString(), Agent.I18N.Translate("RadPortalTransactionErrorTitle", "RadPortal transaction error"), MessageBox.Buttons.OK, MessageBox.Icons.Error, MessageBox.Styles.TopMost);

                                            Trace.TraceError("RadWheare transaction error: " + searchTask.Exception.ToString());
                                        }
                                        else
                                        {
                                            Trace.TraceError(searchTask.Exception.ToString());

                                            // The user sees every inner exception message on its
                                            // own line, or the aggregate message when there are no
                                            // inner exceptions.
                                            Agent.MessageBox.ShowAsync(searchTask.Exception.InnerExceptions != null ? string.Join("\r\n", searchTask.Exception.InnerExceptions.Select(ex => ex.Message).ToArray()) : searchTask.Exception.Message, Agent.I18N.Translate("RadPortalTransactionErrorTitle", "RadPortal transaction error"), MessageBox.Buttons.OK, MessageBox.Icons.Error, MessageBox.Styles.TopMost);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Any other failure while reading the result or writing fields
                                    // ends the whole loop here. The user sees the inner
                                    // exception's message when there is one.
                                    Trace.TraceError(ex.ToString());

                                    Agent.MessageBox.ShowAsync(ex.InnerException != null ? ex.InnerException.Message.ToString() : ex.Message, Agent.I18N.Translate("RadPortalTransactionErrorTitle", "RadPortal transaction error"), MessageBox.Buttons.OK, MessageBox.Icons.Error, MessageBox.Styles.TopMost);
                                }
                            }
                            catch (FaultException exception)
                            {
                                // A fault raised by the search itself is shown to the user and the
                                // method returns false, and this branch does not log it.
                                Agent.MessageBox.ShowAsync(exception.Reason.ToString(), Agent.I18N.Translate("RadPortalTransactionErrorTitle", "RadPortal transaction error"), MessageBox.Buttons.OK, MessageBox.Icons.Error, MessageBox.Styles.TopMost);
                            }
                            catch (Exception exception)
                            {
                                Trace.TraceError(exception.ToString());

                                // Rethrowing after logging sends the exception to the outermost
                                // catch, which logs it again and shows a message box.
                                throw;
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Also catches failures from outside the RadPortal calls, such as a null
                // accessionNumbers or AccessionNumbers, or a template merge that throws.
                Trace.TraceError(exception.ToString());

                Agent.MessageBox.ShowAsync(exception.InnerException != null ? exception.InnerException.Message.ToString() : exception.Message, Agent.I18N.Translate("RadPortalTransactionErrorTitle", "RadPortal transaction error"), MessageBox.Buttons.OK, MessageBox.Icons.Error, MessageBox.Styles.TopMost);
            }

            // The result is true only if at least one SetReportCustomFieldByName call returned
            // without throwing.
            return result;
        }

        #endregion PlugIn Class
    }
}
