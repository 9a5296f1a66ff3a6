using System;
using System.Threading;
using System.Threading.Tasks;

namespace Dravonor.Synapse.Agent.Interfaces
{
    /// <summary>
    /// Checks that the user can sign on to a data source, and forgets a data source's cached
    /// sign-on.
    /// </summary>
    internal interface ICredentials
    {
        Task Validate(Uri uri, string loginTitle, CancellationToken cancellationToken);

        void DeleteDataSource(string serverName);
    }
}
