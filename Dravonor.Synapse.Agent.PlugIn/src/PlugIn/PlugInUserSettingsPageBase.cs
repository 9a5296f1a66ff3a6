/*
 * Base for user settings pages that takes a contract name from the derived type's attributes and
 * builds PlugInName from it and an optional instance name. The II18N constructor leaves Agent
 * null. SetDirty raises Dirty so the host learns when the page's edits change.
 */
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;

namespace Dravonor.Synapse.Agent.PlugIn
{
    public class PlugInUserSettingsPageBase
    {
        public const string UserSettingsPage = "UserSettingsPage";
        protected IAgent Agent { get; private set; }
        protected II18N I18N { get; private set; }
		/// <summary>
		/// PlugIn Contract Name
		/// </summary>
		protected string ContractName { get; private set; }

		/// <summary>
		/// PlugIn Instance Name
		/// </summary>
		protected string InstanceName { get; private set; }

		public PlugInUserSettingsPageBase(IAgent agent, string instanceName = null)
        {
            Agent = agent;
            I18N = agent.I18N;
			// A PlugInContractAttribute wins over an ExportAttribute; with neither, the contract
			// name is empty.
			ContractName = GetContractName();

			// Set before FinaliseInit, which reads InstanceName when building the combined name.
			InstanceName = instanceName;
			FinaliseInit(instanceName);
		}

		public PlugInUserSettingsPageBase(II18N i18N, string instanceName = null)
        {
            I18N = i18N;
			ContractName = GetContractName();
			InstanceName = instanceName;
			FinaliseInit(instanceName);
		}

		private void FinaliseInit(string instanceName)
		{
			if (string.IsNullOrEmpty(PlugInName))
			{
				// Removes every occurrence of "UserSettingsPage": contract "FooUserSettingsPage"
				// gives "Foo" with no instance name and "East - Foo" with instance "East".
				PlugInName = string.IsNullOrEmpty(instanceName) ? ContractName.Replace(UserSettingsPage, "") : InstanceName + " - " + ContractName.Replace(UserSettingsPage, "");
			}
		}

		private string GetContractName()
		{
			Attribute[] attributes = Attribute.GetCustomAttributes(GetType());
			Attribute a = attributes.FirstOrDefault(attrib => attrib.TypeId.ToString() == typeof(PlugInContractAttribute).ToString());
			if (a != null)
			{
				return ((PlugInContractAttribute)a).ContractName;
			}

			a = attributes.FirstOrDefault(attrib => attrib.TypeId.ToString() == typeof(ExportAttribute).ToString());
			if (a != null)
			{
				return ((ExportAttribute)a).ContractName;
			}

			return string.Empty;
		}
		/// <summary>
		/// PlugIn DisplayName
		/// </summary>
		public string PlugInName { get; protected set; }

		/// <summary>
		/// Dirty Status Event for IsDirty Collection reset
		/// </summary>
		public event DirtyEventHandler Dirty;

		/// <summary>
		/// Sets the Dirty flag
		/// </summary>
		protected void SetDirty(bool dirty)
		{
			Dirty?.Invoke(dirty);
		}
	}
}
