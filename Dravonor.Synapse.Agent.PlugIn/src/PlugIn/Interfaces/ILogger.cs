using System;

namespace Dravonor.Synapse.Agent.PlugIn.Interfaces
{
	// This is an abstraction of the Diagnostic Channel Logger.
	// Excluded primarily because of Windows Mobile Device limitation

	public interface ILogger
    {
		/// <summary>
		/// Minimal logger with three levels; there is no debug or verbose call.
		/// </summary>
		void Error(string message); 
		void Error(string message, Exception exception);
		void Warning(string message);
		void Information(string message);
 	}
}
