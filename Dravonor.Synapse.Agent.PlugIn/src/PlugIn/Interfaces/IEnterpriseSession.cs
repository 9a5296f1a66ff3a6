using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using System.Collections.ObjectModel;

namespace Dravonor.Synapse.Agent.PlugIn.Interfaces
{
    /// <summary>
    /// Enterprise Session Put together everything from a single session. Enterprise settings Enterprise locations Enterprise AccessToken
    /// Study commands. Shared between all plugins in the same session (e.g.multiple TabPages) Do not create new plugins using this
    /// information in the constructor
    /// </summary>
    public interface IEnterpriseSession
    {
		/// <summary>
		/// Agent Machine Id - uniquely identifies this machine's agent
		/// </summary>
		string MachineId { get; }

		/// <summary>
		/// Host name of this machine
		/// </summary>
		string HostName { get; }

		/// <summary>
		/// IP address of this machine
		/// </summary>
		string IPAddress { get; }

		/// <summary>
		/// Currently connected scheme: http or https
		/// </summary>
		string Scheme { get; }

		/// <summary>
		/// Shown next to Scheme, this presumably mirrors an https connection, though the rule is
		/// decided by the implementation.
		/// </summary>
		bool IsSecured { get; }

		// Selected Synapse by Alias
		string ServerName { get; }

		/// <summary>
		/// Synapse service information
		/// </summary>
		ReadOnlyDictionary<string, Discovery> Locations { get; }

		/// <summary>
		/// Contains the Synapse server URIs for the currently selected agent connection.
		/// </summary>
		ResolvedLocations Urls { get; }

		/// <summary>
		/// Synapse authentication token information
		/// </summary>
		ISignOn SignOn { get; }

		/// <summary>
		/// Synapse key/value setting pair storage information
		/// </summary>
		IEnterpriseSettings Settings { get; }

		/// <summary>
		/// Synapse key/value setting pair transient storage information
		/// </summary>
		IClinicalContext ClinicalContext { get; }

		/// <summary>
		/// Interface to invoke a local viewer.
		/// </summary>
		IStudyCommands StudyCommands { get; }

		/// <summary>
		/// Last UserName used.
		/// If Empty, then the agent was never able to login to Synapse.
		/// </summary>
		string LastUserName { get; }

		/// <summary>
		/// Gets the Synapse logged in UserId
		/// </summary>
		string SynapseUserId { get; }

		/// <summary>
		/// Provides statistics for each http request.
		/// </summary>
		IHttpStatistics HttpStatistics { get; }
	}
}
