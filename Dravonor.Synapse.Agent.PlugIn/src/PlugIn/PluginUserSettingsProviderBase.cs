/*
 * Base for user settings providers that takes its contract name only from the derived type's
 * ExportAttribute, empty when there is none, and keeps the agent and I18N for derived classes.
 */
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;

namespace Dravonor.Synapse.Agent.PlugIn
{
    public class PluginUserSettingsProviderBase
    {
        public const string UserSettingsProvider = "UserSettingsProvider";
        public string ContractName { get; }

        public PluginUserSettingsProviderBase(IAgent agent)
        {
            Agent = agent;
            I18N = agent.I18N;
            ContractName = GetContractName();
        }

        /// <summary>
        /// Agent stays null with this constructor, so derived code that needs it must use the other
        /// one.
        /// </summary>
        public PluginUserSettingsProviderBase(II18N i18N)
        {
            I18N = i18N;
            ContractName = GetContractName();
        }

        private string GetContractName()
        {
            Attribute attribute = Attribute.GetCustomAttributes(GetType()).FirstOrDefault(attrib => attrib.TypeId.ToString() == typeof(ExportAttribute).ToString());
            return attribute == null ? string.Empty : ((ExportAttribute)attribute).ContractName;
        }
        protected IAgent Agent { get; private set; }
        protected II18N I18N { get; private set; }
    }

	public class RazorTemplate
	{
		public string TemplateSource { get; set; }

		public System.Type ModelType;

		public string Name;

		public string Action;
	}
}
