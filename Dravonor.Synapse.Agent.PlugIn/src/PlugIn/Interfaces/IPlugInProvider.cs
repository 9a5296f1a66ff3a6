using System.Collections.Generic;
using Dravonor.Synapse.Agent.PlugIn.Models;

namespace Dravonor.Synapse.Agent.PlugIn.Interfaces
{
    /// <summary>
    /// Factory for the plugin instances of one contract; when ExclusiveInstance is true, Names
    /// should hold at most one entry.
    /// </summary>
    public interface IPlugInProvider
    {
        /// <summary>
        /// The plugin contract name
        /// </summary>
        string ContractName { get; }
        /// <summary>
        /// Returned for display purposes.
        /// Human readable equivalent of the 'TypeName' entry of the PlugIn assembly attribute.
        /// </summary>
        /// <remarks>If no value is provided, the assembly or PlugIn name is used.</remarks>
        string TypeDisplayName { get; }
        /// <summary>
        /// Only 1 plugin instance can be created for this contract contract
        /// </summary>
        bool ExclusiveInstance { get; }
        /// <summary>
        /// A list of plugin instance names assigned to the plugin contract
        /// </summary>
        string[] Names { get; }
        /// <summary>
        /// Gets the IPlugin interface object by the plugin instance name
        /// </summary>
        IPlugIn GetInstance(string name);

        /// <summary>
        /// Gives information about the applications this provider supplies.
        /// </summary>
        IEnumerable<PlugInInfo> GetApplicationsInfo();
    }
}
