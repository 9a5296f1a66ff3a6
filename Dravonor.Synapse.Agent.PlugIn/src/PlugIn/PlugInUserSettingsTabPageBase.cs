using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Dravonor.Synapse.Agent.PlugIn
{
	/// <summary>
	/// Base TabPage
	/// </summary>
	public class PlugInUserSettingsTabPageBase : TabPage, IPropertyBag
	{
		public const string UserSettingsPage = "UserSettingsPage";
		/// <summary>
		/// I18N
		/// </summary>
		protected II18N I18N { get; private set; }
		/// <summary>
		/// Agent
		/// </summary>
		protected IAgent Agent { get; private set; }
		/// <summary>
		/// PlugIn Contract Name
		/// </summary>
		protected string ContractName { get; private set; }
		/// <summary>
		/// PlugIn Instance Name
		/// </summary>
		protected string InstanceName { get; private set; }
		/// <summary>
		/// Instantiate a TabPage
		/// </summary>
		/// <param name="instanceName">Name of the PlugIn being created</param>
		/// <param name="agent">Agent</param>
		public PlugInUserSettingsTabPageBase(IAgent agent, string instanceName = "")
		{
			Agent = agent;
			I18N = agent.I18N;

			// GetContractName is virtual and runs inside the base constructor. An override
			// therefore executes before the derived constructor body has run.
			ContractName = GetContractName();
			FinaliseInit(instanceName);
		}

		/// <summary>
		/// Instantiate a TabPage without an Agent, for unit tests
		/// </summary>
		public PlugInUserSettingsTabPageBase(II18N i18N, string instanceName = "")
		{
			I18N = i18N;

			ContractName = GetContractName();
			FinaliseInit(instanceName);
		}

		private void FinaliseInit(string instanceName)
		{
			InstanceName = instanceName;
			// The name is filled in only if it is still empty at this point.
			if (string.IsNullOrEmpty(PlugInName))
			{
				// For example, contract "RisUserSettingsPage" with instance "A" gives "A - Ris",
				// and with no instance it gives "Ris".
				PlugInName = string.IsNullOrEmpty(instanceName) ? ContractName.Replace(UserSettingsPage, "") : InstanceName + " - " + ContractName.Replace(UserSettingsPage, "");
			}
		}

		/// <summary>
		/// Retrieve the ContractName from attribute
		/// </summary>
		protected virtual string GetContractName()
		{
			Attribute[] attributes = Attribute.GetCustomAttributes(this.GetType());
			// PlugInContractAttribute takes priority over ExportAttribute here. Attributes are
			// compared by type name text.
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

			// With neither attribute present, the contract name is empty, and PlugInName becomes
			// empty too when there is no instance.
			return "";
		}

		/// <summary>
		/// PlugIn DisplayName to be used by the UI
		/// </summary>
		public string PlugInName { get; protected set; }

		/// <summary>
		/// Dirty Event
		/// </summary>
		public event DirtyEventHandler Dirty;
		/// <summary>
		/// Set Page Dirty flag
		/// </summary>
		protected void SetDirty(bool dirty)
		{
			Dirty?.Invoke(dirty);
		}
		/// <summary>
		/// Page Being Managed
		/// </summary>
		public TabPage Page { get { return this; } }

		/// <summary>
		/// Lets many readers work in parallel, while writes are exclusive.
		/// </summary>
		private ReaderWriterLockSlim locker = new ReaderWriterLockSlim();
		private Dictionary<string, object> collection = new Dictionary<string, object>();

		/// <summary>
		/// Indexer to get items within the collection
		/// </summary>
		public object this[string name]
		{
			get
			{
				locker.EnterReadLock();
				bool found = collection.TryGetValue(name, out object value);
				locker.ExitReadLock();
				// A missing key reads as null. Because assigning null removes the key, null and
				// absent mean the same thing.
				return found ? value : null;
			}

			set
			{
				if (value == null)
				{
					locker.EnterWriteLock();
					collection.Remove(name);
					locker.ExitWriteLock();
				}
				else
				{
					locker.EnterWriteLock();
					collection[name] = value;
					locker.ExitWriteLock();
				}

			}
		}
	}
}
