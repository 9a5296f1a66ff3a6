using System.Collections.Generic;
using Dravonor.Synapse.Agent.PlugIn.Helper;
using Dravonor.Synapse.Agent.PlugIn.Models;

namespace Dravonor.Synapse.Agent.PlugIn.Interfaces
{
    /// <summary>
    /// Reads and writes key and value context held per application; the get methods wait up to
    /// delayMilliSeconds, 2000 by default, for the answer.
    /// </summary>
    public interface IClinicalContext
    {
		/// <summary>
		/// Retrieves a clinical context value.
		/// </summary>
		/// <param name="key"></param>
		/// <param name="application">
		/// An application can define its application context bucket then allow other applications to read the bucket data.
		/// </param>
		/// <param name="delayMilliSeconds">default 2000</param>
		/// <returns></returns>
		string GetClinicalContext( string key, string application, int delayMilliSeconds = 2000 );

		/// <summary>
		/// Retrieves the clinical contexts.
		/// </summary>
		/// <param name="keys">A json string of keyword list</param>
		/// <param name="application"></param>
		/// <param name="delayMilliSeconds"></param>
		/// <returns></returns>
		ClinicalContext[] GetClinicalContexts( string keys, string application, int delayMilliSeconds = 2000 );

		/// <summary>
		/// Sets a clinical context value.
		/// </summary>
		/// <param name="key"></param>
		/// <param name="value"></param>
		/// <param name="application"></param>
		/// <param name="operation">
		/// Specifies how to treat the value.
		/// Set - Replaces the entire value
		/// Add - Adds a value to an existing list
		/// Remove - Removes a specific value from the list
		/// </param>
		void SetClinicalContext( string key, string value, string application, string operation );

		/// <summary>
		/// Sets the clinical contexts.
		/// </summary>
		/// <param name="data">IEnumerable of SetClinicalContextData</param>
		/// <param name="application"></param>
		void SetClinicalContexts( SetClinicalContextData[] data, string application );

		/// <summary>
		/// Removes one or more clinical context entries.
		/// </summary>
		/// <param name="keys">
		/// One or more comma-delimited, case insensitive, key names.
		/// </param>
		/// <param name="application"></param>
		/// <param name="operation">
		/// The operation determines how the specified 'key' values are removed.
		/// If not specified, then the entire key and its value are removed from the specified application's clinical context.
		/// </param>
		void RemoveClinicalContexts( string keys, string application, string operation = "" );
	}
}
