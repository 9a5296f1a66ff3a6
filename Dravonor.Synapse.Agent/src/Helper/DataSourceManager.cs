using Dravonor.Synapse.Agent.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Dravonor.Synapse.Agent.Helper
{
    /// <summary>
    /// Use this class to manage the current user's data source.  
    /// </summary>
    internal class DataSourceManager : IDataSourceManager
    {
        IAgentInternalEx agent;

        /// <summary>
        /// Order matters: CodeBase must be read before GetDataSource, which may fall back to it,
        /// and both lists must be loaded before All is evaluated below.
        /// </summary>
        public DataSourceManager(IAgent agent)
        {
            // A null agent, or one not implementing IAgentInternalEx, makes GetDataSource throw on
            // its first use of agent.
            this.agent = agent as IAgentInternalEx;
            CodeBase = GetCodeBase();
            GetDataSource();

            MachineList =  GetMachineList();
            UserList = GetUserList();

            // A saved data source whose host is no longer in any known list is reset to the
            // machine code base.
            if (!All.Any(item => DataSourceHost.Equals(item, StringComparison.InvariantCultureIgnoreCase)))
            {
                this.SetDataSource(CodeBase);
            }
        }

        #region IDataSourceManager.

        /// <summary>
        /// Returns the code base server specified in the registry under <see cref="RegistryKeys.DesktopAgent"/> located under the HKLM
        /// </summary>
        public string CodeBase { get; private set; }
        /// <summary>
        /// Returns the host portion of the code base specified in the URL.  Whether or not the URL begins with "http" or "https" it is not included in the value returned.
        /// </summary>
        public string CodeBaseHost { get => new Uri(CodeBase).Host; }
        /// <summary>
        /// Returns the current code base specified for the user.  This value is initialized to <see cref="CodeBase"/> but may be updated by the Datasource Setting in the Setting Dialog Box.
        /// </summary>
        public string DataSource { get; private set; }
        /// <summary>
        /// Returns the server as a complete secured URL e.g. https://&lt;servername>
        /// </summary>
        public string SecuredDataSource { get; private set; }
        /// <summary>
        /// Returns the server as a complete non-secured URL e.g. http://&lt;servername>
        /// </summary>
        public string NonSecuredDataSource { get; private set; }
        /// <summary>
        /// Returns the host server IP or name.
        /// </summary>
        public string DataSourceHost { get; private set; }
        /// <summary>
        /// Returns an array of host names especially valid host names.  The array will be populated from the registry HLM under [DesktopAgent]/DataSource
        /// </summary>
        public string[] MachineList { get; private set; }
        /// <summary>
        /// Returns a list of host names especially valid host names.  The list will be populated from the registry HKCU under [DesktopAgent]/DataSource
        /// and adding or removing entries is done via the Datsource Setting in the Settings Dialog Box.
        /// </summary>
        public List<string> UserList { get; set; }
        /// <summary>
        /// Returns a combined List of CodeBase, MachineList and UserList.
        /// </summary>
        public List<string> All
        {
            // Built on every read. The code base host comes first, then machine entries, then user
            // entries, and duplicates are dropped case insensitively. For example, code base
            // "srv1", machine ["SRV1","srv2"] and user ["srv2","srv3"] give
            // ["srv1","srv2","srv3"].
            get
            {
                var result = new List<string>();
                result.Add(CodeBaseHost);
                foreach (var item in MachineList)
                {
                    if (!result.Any(datasource => item.Equals(datasource, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        result.Add(item);
                    }
                }

                foreach (var item in UserList)
                {
                    if (!result.Any(datasource => item.Equals(datasource, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        result.Add(item);
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Determines if the current data source host, specified by <see cref="DataSourceHost"/>, equals the code base host is specified by <see cref="CodeBaseHost"/>.
        /// </summary>
        public bool IsDataSourceCodebase { get => CodeBaseHost.Equals(DataSourceHost, StringComparison.InvariantCultureIgnoreCase); }

        /// <summary>
        /// Resets the current data source to the codebase.
        /// </summary>
        /// <returns>true if the current data source is changed, false if not.</returns>
        public bool ResetDataSource()
        {
            // Comparison is by host only, so an http and an https URL on the same host count as
            // the code base.
            if (IsDataSourceCodebase == false)
            {
                SetDataSource(CodeBase);
                return true;
            }
            else
            {
                return false;
            }
        }

        #endregion IDataSourceManager.

        /// <summary>
        /// Retrieves the code base setting from the LMMachine hive under the desktop agent key.  If the key does not exist,
        /// an empty value is returned.
        /// </summary>
        /// <returns>The value saved in the registry under slot [DesktopAgent]/CodeBase via the local Machine hive.</returns>
        /// <seealso cref="MachineList" />
        /// <seealso cref="UserList" />
        /// <seealso cref="All" />
        private String GetCodeBase()
        {
            // Stays empty when the HKLM key is missing; CodeBaseHost then throws, because Uri
            // rejects an empty string.
            string host = "";

            using (var localKey = Registry.LocalMachine.OpenSubKey(RegistryKeys.DesktopAgent))
            {
                if (localKey != null)
                {
                    // Throws a NullReferenceException if the key exists without a CodeBase value.
                    host = localKey.GetValue(RegistryValues.DesktopAgent.CodeBase).ToString();
                }
            }

            return host;
        }

        /// <summary>
        /// Retrieves the code base setting from the current user's registry under [DesktopAgent]/CodeBase and the {@link #DataSource} are
        /// are then used to initialize <see cref="NonSecuredDataSource"/>, <see cref="SecuredDataSource"/>, and <see cref="DataSourceHost"/>.
        /// </summary>
        /// <seealso cref="MachineList" />
        /// <seealso cref="UserList" />
        /// <seealso cref="All" />
        private void GetDataSource()
        {
            string version;
            // CreateSubKey ensures the user key exists, so the obsolete values can be removed and
            // defaults written.
            using (var userKey = Registry.CurrentUser.CreateSubKey(RegistryKeys.DesktopAgent))
            {
                if (userKey != null)
                {
                    userKey.DeleteValue(RegistryValues.DesktopAgent.Obsolete.NONSECURED_CODEBASE, false);
                    userKey.DeleteValue(RegistryValues.DesktopAgent.Obsolete.SECURED_CODEBASE, false);
                    userKey.DeleteValue(RegistryValues.DesktopAgent.Obsolete.UseHttp, false);
                    DataSource = Convert.ToString(userKey.GetValue(RegistryValues.DesktopAgent.CodeBase, ""));
                    version = Convert.ToString(userKey.GetValue(RegistryValues.DesktopAgent.Version, ""));

                    // Recorded before any reset, so the agent sees the version that was saved by
                    // the previous run.
                    agent.PriorVersion = version;

                    // A missing value or a product version change restores the machine code base
                    // and stamps the current version, so each upgrade starts from the code base.
                    if (String.IsNullOrEmpty(DataSource) || String.IsNullOrEmpty(version) || version != agent.FileInfo.ProductVersion)
                    {
                        DataSource = CodeBase;

                         userKey.SetValue(RegistryValues.DesktopAgent.CodeBase, DataSource, RegistryValueKind.String);
                         userKey.SetValue(RegistryValues.DesktopAgent.Version, agent.FileInfo.ProductVersion, RegistryValueKind.String);
                    }

                    // DataSource must be an absolute URL; a bare host name makes the Uri
                    // constructor throw.
                    DataSourceHost = new Uri(DataSource).Host;
                     NonSecuredDataSource = $"http://{DataSourceHost}";
                     SecuredDataSource = $"https://{DataSourceHost}";
                }
            }
        }

        /// <summary>
        /// That List<String> of data source hosts found in [HKLM]/[DesktopAgent]/DataSource
        /// </summary>
        /// <returns>The data source hosts found.</returns>
        private string[] GetMachineList()
        {
            var dataSourceList = new List<string>();

            // Read only; a missing HKLM subkey yields an empty array.
            using (var localKey = Registry.LocalMachine.OpenSubKey(RegistryKeys.DesktopAgent + "\\DataSource"))
            {
                if (localKey != null)
                {
                    foreach (var valueName in localKey.GetValueNames())
                    {
                        var host = Convert.ToString(localKey.GetValue(valueName, ""));
                        if (!string.IsNullOrEmpty(host))
                        {
                            dataSourceList.Add(host);
                        }
                    }
                }
            }
            return dataSourceList.ToArray();
        }

        /// <summary>
        /// That List<String> of data source hosts found in [HKCU]/[DesktopAgent]/DataSource
        /// </summary>
        /// <returns>The data source hosts found.</returns>
        private List<string> GetUserList()
        {
            var dataSourceList = new List<string>();

            // Creates the HKCU subkey if needed, so a first run yields an empty list rather than
            // null.
            using (var userKey = Registry.CurrentUser.CreateSubKey(RegistryKeys.DesktopAgent + "\\DataSource"))
            {
                if (userKey != null)
                {
                    foreach (var valueName in userKey.GetValueNames())
                    {
                        var host = Convert.ToString(userKey.GetValue(valueName, ""));
                        if (!string.IsNullOrEmpty(host))
                        {
                            dataSourceList.Add(host);
                        }
                    }
                }
            }

            return dataSourceList;
        }


        /// <summary>
        /// Sets the hostname of the ImageViewer.
        /// </summary>
        /// <param name="dataSource">the host name or IP address of the ImageViewer</param>
        public void SetDataSource(string dataSource)
        {
            using (var userKey = Registry.CurrentUser.CreateSubKey(RegistryKeys.DesktopAgent))
            {
                if (userKey != null)
                {
                 // The property is assigned even for null or empty input, though only a non-empty
                 // value is persisted; the Uri parse below then throws for such input.
                 DataSource =dataSource;
                    if (!string.IsNullOrEmpty(DataSource))
                    {
                        userKey.SetValue(RegistryValues.DesktopAgent.CodeBase, DataSource, RegistryValueKind.String);
                    }

                     DataSourceHost = new Uri(DataSource).Host;
                     NonSecuredDataSource = $"http://{DataSourceHost}";
                     SecuredDataSource = $"https://{DataSourceHost}";
                }
            }
        }

        /// <summary>
        /// Sets the user list of the ImageViewer per the current user in the HKCU hive.
        /// </summary>
        /// <param name="dataSourceList">the list of host names</param>
        public void SetUserList(List<string> dataSourceList)
        {
            // The old subkey is removed first so entries from a longer previous list do not
            // remain.
            using (var userKey = Registry.CurrentUser.CreateSubKey(RegistryKeys.DesktopAgent))
            {
                if (userKey != null)
                {
                    userKey.DeleteSubKeyTree("DataSource", false); // Does not throw when the key does not exist.
                }
            }

            // The caller's list instance is kept rather than copied, so later changes to it alter
            // UserList without being saved.
            UserList = dataSourceList;
            using (var userKey = Registry.CurrentUser.CreateSubKey(RegistryKeys.DesktopAgent + "\\DataSource"))
            {
                if (userKey != null && dataSourceList.Count > 0)
                {
                    int i = 0;
                    foreach (var dataSource in dataSourceList)
                    {
                        // Value names are the indexes "0", "1" and so on. Readers take every value
                        // regardless of name, so the order is not guaranteed on reload.
                        userKey.SetValue(i.ToString(), dataSource, RegistryValueKind.String);
                        i++;
                    }
                }
            }
        }

        /// <summary>
        /// Gets a value inidicating whether the server described by <paramref name="dcmApi"/> is SSL/TLS capable.
        /// </summary>
        /// <param name="dcmApi">Provides the URL used to validate compatability</param>
        /// <param name="secured"><value>true</value> if the client requests an HTTPS connection, and <value>false</value> for an HTTP connection.</param>
        /// <param name="cancellationToken">Used to signal abort</param>
        public async Task<ServerSecurityStatusResult> TrySchemaAsync(PlugIn.Models.Discovery dcmApi, bool secured, CancellationToken cancellationToken)
        {
            // Starts as Invalid so any failure path returns Invalid along with the caught
            // exception.
            var result = new ServerSecurityStatusResult() { Status = ServerSecurityStatus.Invalid, Exception = null };

            try
            {
                // The probe endpoint is the chosen base path with "/secured" appended.
                Uri uri = new Uri((secured ? dcmApi.HttpsPath : dcmApi.HttpPath) + "/secured");
                // Redirects are not followed, so a redirect, for example from http to https,
                // counts as a non-OK reply rather than a success.
                using (var handler = new HttpClientHandler() { AllowAutoRedirect = false })
                using (var client = new HttpClient(handler))
                {
                    HttpResponseMessage response = null;
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    client.DefaultRequestHeaders.AcceptCharset.Add(new StringWithQualityHeaderValue("utf-8"));

                    response = await client.GetAsync(uri, cancellationToken);
                    // Cancellation after the reply arrives still aborts, and the exception is
                    // captured below as Invalid.
                    cancellationToken.ThrowIfCancellationRequested();
                    if (response == null)
                    {
                        throw new Exception("HttpResponse is null");
                    }

                    using (response)
                    using (HttpContent content = response.Content)
                    {
                        if (response.StatusCode == System.Net.HttpStatusCode.OK)
                        {
                            // Blocks on the read; the body must be JSON that deserializes to a
                            // ServerSecurityStatus value.
                            var body = content.ReadAsStringAsync().Result;
                            result.Status = JsonConvert.DeserializeObject<ServerSecurityStatus>(body);
                        }
                        else
                        {
                            Trace.TraceInformation((secured) ? "ssl connection attempt returned {0}" : "non-ssl connection attempt returned {0}", response);
                            // Thrown only to reach the shared catch, which records it as the
                            // result's exception.
                            throw new HttpRequestException(string.Format("{0} - {1}", response.StatusCode, response.ReasonPhrase));
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Trace.TraceInformation((secured) ? "ssl connection attempt failed." : "non-ssl connection attempt failed.");
                result.Status = ServerSecurityStatus.Invalid;
                result.Exception =ex;
            }
            return result;
}

    }
}
