using System.Collections.Generic;

namespace Dravonor.Synapse.Shared.Models
{
    /// <summary>
    /// Result of a data source check. ActiveDataSources starts empty, so a failed call can still be
    /// enumerated safely.
    /// </summary>
    public class DataSourceResult : WorklistResult
    {
        /// <summary>
        /// Success defaults to false, so a result counts as successful only once this flag is set
        /// explicitly.
        /// </summary>
        public DataSourceResult()
        {
            ActiveDataSources = new List<DataSource>();
        }

        /// <summary>
        /// Active data source collection
        /// </summary>
        public IList<DataSource> ActiveDataSources { get; set; }

        /// <summary>
        /// Error decription, if any
        /// </summary>
        public string ErrorDecription { get; set; }

        /// <summary>
        /// Home data source
        /// </summary>
        public string HomeDataSource { get; set; }

        /// <summary>
        /// Succeeded or not
        /// </summary>
        public bool Success { get; set; }
    }

    /// <summary>
    /// One data source with its connection, VNA and SCV details. IsAlive defaults to true, so a
    /// source counts as available unless a check marks it down. Every other flag defaults to false
    /// and every string defaults to null. Privileges is an unset sequence until assigned, so
    /// readers must check it before enumerating. This object carries credential and encryption-key
    /// strings, so anything that serializes or logs it writes out those values as well. IsSSL
    /// decides between https and http for indexing connections rather than the scheme coming from
    /// Url.
    /// </summary>
    public class DataSource
    {
        /// <summary>
        /// Is Home Data Source
        /// </summary>
        public bool IsHomeDataSource { get; set; }

        /// <summary>
        /// Is Vna
        /// </summary>
        public bool IsVna { get; set; }

        /// <summary>
        /// Is the Data Source alive? (server available)
        /// </summary>
        public bool IsAlive { get; set; } = true;

        /// <summary>
        /// Login can access
        /// </summary>
        public bool LoginCanAccess { get; set; }

        /// <summary>
        /// DS name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// DS type
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// DS host url
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// DS UUID
        /// </summary>
        public string Uuid { get; set; }

        /// <summary>
        /// Only active user can search this DS
        /// </summary>
        public bool IsActiveUser { get; set; }

        /// <summary>
        /// Is DS configured to get data
        /// during data source check service call
        /// </summary>
        public bool IsConfigured { get; set; }

        /// <summary>
        /// Is DS slow data source
        /// </summary>
        public bool IsSlowDataSource { get; set; }

        /// <summary>
        /// User role
        /// </summary>
        public string UserRole { get; set; }

        /// <summary>
        /// Version
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Privileges
        /// </summary>
        public IEnumerable<string> Privileges { get; set; }

        /// <summary>
        /// PowerScribe integration
        /// </summary>
        public bool PowerScribePrelimEnabled { get; set; }

        /// <summary>
        /// indexing DS connection type https or http
        /// </summary>
        public bool IsSSL { get; set; }

        /// <summary>
        /// VNA Org ID
        /// </summary>
        public string VNAOrganization { get; set; }
        /// <summary>
        /// VNA server qido url
        /// </summary>
        public string VNAQiDoUrl { get; set; }

        /// <summary>
        /// VNA server rest url
        /// </summary>
        public string VNARestUrl { get; set; }

        /// <summary>
        /// VNA server wado url
        /// </summary>
        public string VNAWadoUrl { get; set; }

        /// <summary>
        /// VNA authentication user
        /// </summary>
        public string VNAAuthUser { get; set; }

        /// <summary>
        /// VNA authentication pass
        /// </summary>
        public string VNAAuthPass { get; set; }

        /// <summary>
        /// VNA is synapse server
        /// </summary>
        public bool VNAIsSynapse { get; set; }

        /// <summary>
        /// VNA user agent indentifier
        /// </summary>
        public string VNAUserAgent { get; set; }

        /// <summary>
        /// VNA is non dicom content
        /// </summary>
        public bool VNAIsNonDicomContent { get; set; }

        /// <summary>
        /// VNA authentication mode
        /// </summary>
        public string VNAAuthenticationMode { get; set; }


		/// <summary>
		/// Gets a value related to SCV for authentication. Originally designed to house the value for SKColumnInstalled.Value["Login"] which is unrelated to connecting to SCV
		/// </summary>
        public string SCVLogin { get; set; }

        /// <summary>
        /// Gets a value related to SCV for authentication. Originally designed to house the value for SKColumnInstalled.Value["Password"] which is unrelated to connecting to SCV
        /// </summary>
        public string SCVPassword { get; set; }

        /// <summary>
        /// Gets a value related to SCV for authentication. Originally designed to house the value for SKColumnInstalled.Value["Database"] which is unrelated to connecting to SCV
        /// </summary>
        public string SCVDatabase { get; set; }

        /// <summary>
        /// Gets a value relaed to SCV for determining where the SCV image directory is located. Originally designed to house the value for SKColumnInstalled.Value["ImageDirectory"] which is unrelated to connecting to SCV
        /// </summary>
        public string SCVImageDirectory { get; set; }

        /// <summary>
        /// Gets a value to connect to the SCV server, contains the Common Post configuration value for managed Vna (like FNA in-server storage)
        /// </summary>
        public string SCVSqlServer { get; set; }

        /// <summary>
        /// Return the key used for inhouse file encryption.
        /// </summary>
        public string EcsEncryptionKey { get; set; }
    }
}
