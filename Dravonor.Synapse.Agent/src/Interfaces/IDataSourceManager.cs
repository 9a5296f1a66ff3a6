/*
 * Exposes code base and data source strings, each with a host form, secured and non-secured
 * variants, machine and full lists, and setters for the chosen source and user list.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Dravonor.Synapse.Agent.Helper;
using Dravonor.Synapse.Agent.PlugIn.Models;

namespace Dravonor.Synapse.Agent.Interfaces
{
    /// <summary>
    /// The machine code base and the user's chosen data source (server).
    /// </summary>
    internal interface IDataSourceManager
    {
        string CodeBase { get; }

        string CodeBaseHost { get; }

        string DataSource { get; }

        string DataSourceHost { get; }

        string SecuredDataSource { get; }

        string NonSecuredDataSource { get; }

        string[] MachineList { get; }

        /// <summary>
        /// This is a mutable List, so callers holding it can change its contents.
        /// </summary>
        List<string> All { get; }

        void SetDataSource(string dataSource);

        void SetUserList(List<string> dataSourceList);

        /// <summary>
        /// Takes the Discovery object to work through and a secured flag, and the token lets
        /// callers cancel the asynchronous wait.
        /// </summary>
        Task<ServerSecurityStatusResult> TrySchemaAsync(Discovery dcmApi, bool secured, CancellationToken cancellationToken);
    }
}
