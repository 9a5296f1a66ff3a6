using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using System.Collections.Generic;
using Dravonor.Synapse.Messaging.Interfaces;
using Dravonor.Synapse.Messaging.Objects;
using System.Diagnostics;
using System.IO;

namespace Dravonor.Synapse.Messaging
{
	/// <summary>
	/// Provides an implementation for settings retrieval
	/// </summary>
	public class Settings : ISettings
	{
		/// <summary>
		/// Defines an IEventLogger to write to the log
		/// </summary>
		private IEventLogger _eventLogger;

		/// <summary>
		/// Reference to the configuration file
		/// </summary>
		private string _configFile;

		/// <summary>
		/// Returns a list of all configured SignalR hubs
		/// </summary>
		/// <returns>A list of SignalR hubs</returns>
		public List<SignalR> getSignalRHubs()
		{
			try
			{
				List<SignalR> returnValues = new List<SignalR>();
				foreach (XElement config in Configurations())
				{
					// Only the first element named "signalr" in any letter case is used, and the
					// break skips any later ones.
					if (config.Name.ToString().ToLower() == "signalr")
					{
						foreach (XElement el in from el in config.Elements() select el)
						{
							// A hub element missing its name or url attribute makes the whole call
							// fail rather than being skipped.
							returnValues.Add(new SignalR() { Name = el.Attribute("name").Value, Url = el.Attribute("url").Value });
						}
						break;
					}
				}
				return returnValues;
			}
			catch (System.Exception ex)
			{
				_eventLogger.WriteEntry("ERROR in Dravonor.Synapse.Messaging.Settings.getSignalRHubs: " + ex.ToString(), EventLogEntryType.Error);
				throw;
			}
		}

		/// <summary>
		/// Returns a list of all configured XML elements from the configuration file
		/// </summary>
		/// <returns>An enumerable list of XML elements</returns>
		private IEnumerable<XElement> Configurations()
		{
			try
			{
				if (!File.Exists(_configFile))
				{
					// This exception is caught by the handler below, so a missing file is logged
					// twice.
					_eventLogger.WriteEntry(" configuration file [" + _configFile + "] not found", EventLogEntryType.Error);
					throw new FileNotFoundException(" configuration file [" + _configFile + "] not found");
				}

				XElement source = XElement.Load(_configFile);
				// Only the root's direct children are returned.
				return from el in source.Elements() select el;
			}
			catch (System.Exception ex)
			{
				_eventLogger.WriteEntry("ERROR in Dravonor.Synapse.Messaging.Settings.Configurations: " + ex.ToString(), EventLogEntryType.Error);
				throw;
			}
		}

		public Settings(IEventLogger eventLogger)
		{
			_eventLogger = eventLogger;
			// CodeBase is a file URI, so AbsolutePath still carries escapes.
			_configFile = new System.Uri(Assembly.GetExecutingAssembly().CodeBase).AbsolutePath;
			// The path is lowercased first so the file-name replacement matches any casing. Only
			// "%20" is decoded; other escaped characters stay escaped.
			_configFile = _configFile.ToLower().Replace("dravonor.synapse.messaging.dll", "dravonor.synapse.messaging.config").Replace("%20", " ");
		}
	}
}
