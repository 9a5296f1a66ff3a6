/*
 * MEF export through which the agent discovers and creates the WindowsManager plug-in. It reports
 * one exclusive instance named Singleton, and GetInstance builds a new WindowsManager for whatever
 * name is passed.
 */
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Reflection;
using Dravonor.Synapse.Agent.PlugIn.Models;

namespace Dravonor.Synapse.Agent.WindowsManager
{
	[Export("WindowsManager", typeof(IPlugInProvider))]
	public sealed class WindowsManagerProvider : PlugInProviderBase, IPlugInProvider
	{
		public bool ExclusiveInstance { get; } = true;

		/// <summary>
		/// MEF injects the agent from the export named agent, and the constructor hands it to the
		/// base class.
		/// </summary>
		[ImportingConstructor]
		public WindowsManagerProvider([Import("agent")] IAgent agent) : base(agent)
		{

		}

		public string[] Names { get { return new[] { "Singleton" }; } }

		public IPlugIn GetInstance(string name)
		{
			return new WindowsManager(Agent, name);
		}

		public IEnumerable<PlugInInfo> GetApplicationsInfo()
		{
			return new List<PlugInInfo>()
			{
				new PlugInInfo()
				{
					// Built from the instance name, a dash and the contract name; for example,
					// contract name X gives "Singleton - X".
					Name = "Singleton" + " - " + ContractName,
					DisplayName = TypeDisplayName,
					TypeDisplayName = TypeDisplayName,
					ContractName = ContractName,
					InstanceName = "Singleton",
					ShowInSettings = false,
					Assembly = Assembly.GetExecutingAssembly().ManifestModule.Name,
					ExclusiveInstance = ExclusiveInstance
				}
			};
		}

		string IPlugInProvider.ContractName { get { return ContractName; } }
		string IPlugInProvider.TypeDisplayName { get { return TypeDisplayName; } }
    }
}
