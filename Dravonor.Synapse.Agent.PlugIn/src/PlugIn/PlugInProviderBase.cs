/*
 * Base for plug-in providers that reads the contract name from the derived type's ExportAttribute,
 * and a display name either copied from that contract name or taken from the
 * PlugInContractAttribute on a separate plug-in type, depending on the constructor.
 */
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using System;
using System.ComponentModel.Composition;
using System.Linq;

namespace Dravonor.Synapse.Agent.PlugIn
{
	/// <summary>
	/// Base Class for the UserSettingsPlugInProvider
	/// </summary>
	public class PlugInProviderBase
	{
		/// <summary>
		/// Static, so each constructor call replaces the agent seen by all provider instances.
		/// </summary>
		protected static IAgent Agent;
		/// <summary>
		/// Contract Name
		/// </summary>
		public string ContractName { get; }
		/// <summary>
		/// PlugIn Purpose
		/// </summary>
		public string TypeDisplayName { get; }
		/// <summary>
		/// Constructor
		/// </summary>
		public PlugInProviderBase(IAgent agent)
		{
			Agent = agent;
			Attribute export = Attribute.GetCustomAttributes(this.GetType()).FirstOrDefault(attrib => attrib.TypeId.ToString() == typeof(ExportAttribute).ToString());
			if (export != null)
			{
				ContractName = ((ExportAttribute)export).ContractName;
				// TypeDisplayName is still unset at this point, so it always takes ContractName.
				TypeDisplayName = string.IsNullOrEmpty(TypeDisplayName) ? ContractName : TypeDisplayName;
			}
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public PlugInProviderBase(IAgent agent, Type pluginType)
		{
			Agent = agent;
			Attribute export = Attribute.GetCustomAttributes(this.GetType()).FirstOrDefault(attrib => attrib.TypeId.ToString() == typeof(ExportAttribute).ToString());
			if (export != null)
			{
				ContractName = ((ExportAttribute)export).ContractName;
			}

			Attribute plugInAttrib = Attribute.GetCustomAttributes(pluginType).FirstOrDefault(attrib => attrib.TypeId.ToString() == typeof(PlugInContractAttribute).ToString());

			// Without the attribute on pluginType, TypeDisplayName stays null.
			if (plugInAttrib != null)
			{
				TypeDisplayName = ((PlugInContractAttribute)plugInAttrib).TypeDisplayName;
			}
		}
	}
}
