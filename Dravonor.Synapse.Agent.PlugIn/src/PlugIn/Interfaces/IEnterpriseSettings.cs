using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Dravonor.Synapse.Agent.PlugIn.Interfaces
{
	/// <summary>
	/// Normal Global or User Settings storage and retrieval.  Does not use the settings in codingImportExport copy/export.
	/// Example return key/value: key= "HireChartSize" value="someValue"
	/// For regular data, do not use this service.
	/// Instead, use the secured wrapper service "ISettingsComponent" which provides copy/export/overrides support.
	/// User Settings: Entries are stored per user on a per server basis.
	/// Global Settings: Entries are stored globally on a per server basis. Overrides user settings.
	/// Retrieval: Retrieves relevant user or global settings on a per server basis.  Retrieval applies settings from the lowest base to improve the likelihood that the caller can retrieve the value.
	/// WARNING!!! Careful not to create a circular loop (i.e. calling GetSettings() from within GetSettings() result delegate).
	/// The addin should retrieve all settings without retrieving settings within a setting retrieval delegate.
	/// </summary>
	public interface IEnterpriseSettings
	{
		/// <summary>
		/// Adhoc access to plugin settings that were not specifically registered with the Agent.
		/// Modeled plugins store their settings mimicking the entities on the w-drive and synapse server.
		/// The entity type is provided externally and the raw json string is converted to an instance of the specified type.
		/// Example key: config/user/.../Fabrik/Plugins/{Name or Instance}
		/// </summary>
		/// <param name="key"></param>
		/// <param name="type"></param>
		/// <returns></returns>
		Task<object> GetModeledPlugInSettings( string key, Type type, bool refresh = false );

		/// <summary>
		/// Adhoc access to plugin settings that were not specifically registered with the Agent.
		/// Classic plugins store their settings as an array of key/value pair.
		/// Example key: Fabrik/Plugins/{Name or Instance}/{key}
		/// </summary>
		Task<object> GetPlugInSettings( string key, Type type );

		/// <summary>
		/// key values format: "SETTINGVAR" separated by commas.
		/// Example: "ALIAS,DEFAULT_ALIAS,FEATURE_X"
		/// </summary>
		Task<Dictionary<string, object>> GetSettings( string[] keys );

		/// <summary>
		/// Indicates whether to use the diagnostic viewer
		/// </summary>
		bool UseDiagnosticViewer { get; }

		/// <summary>
		/// Indicates whether to use the worklist orchestrator
		/// </summary>
		bool UseWorklistOrchestrator { get; }

	}
}
