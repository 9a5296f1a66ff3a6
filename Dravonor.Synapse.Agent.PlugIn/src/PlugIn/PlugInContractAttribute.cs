using Dravonor.Synapse.Shared.Exceptions;
using System;
using System.Diagnostics;

namespace Dravonor.Synapse.Agent.PlugIn
{
	/// <summary>
	/// Specifies the contract name that is associated with the exported type. The contract name can be up to 28 characters long.
	/// </summary>
	/// <exception cref="CompositionContractException" />
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
	public class PlugInContractAttribute : Attribute
	{
		/// <summary>
		/// Contract names longer than this make the attribute constructor throw. That surfaces when
		/// reflection reads the attribute.
		/// </summary>
		private const int maxContractLenght = 28;
		private string _contractName;
		/// <summary>
		/// Gets the contract name associated with any parts exposed with this attribute.
		/// </summary>
		/// <value>
		/// A string that contains the contract name.
		/// </value>
		/// <exception cref="CompositionContractException" />
		public string ContractName
		{
			get
			{
				return this._contractName;
			}

			private set
			{
				if (value.Length > maxContractLenght)
				{
					String msg = String.Format("Plugin Contract Name \"{0}\" cannot be longer then {1} characters.", value, maxContractLenght);
					Trace.TraceError(msg);
					// Throws instead of truncating, so two long names cannot collapse into the
					// same contract.
					throw new CompositionContractException(msg);
				}
				
				this._contractName = value;
			}
		}

		/// <summary>
		/// Gets the PlugIns Type Purpose Description
		/// </summary>
		public string TypeDisplayName { get; }

		/// <summary>
		/// Initializes a new instance of the <see cref="PlugInContractAttribute" /> class with the specified contract name.
		/// </summary>
		/// <param name="contractName">
		/// A <see cref="String" /> that contains the contract name.
		/// </param>
		/// <exception cref="CompositionContractException" />
		public PlugInContractAttribute(string contractName)
		{
			ContractName = contractName;
			// With one argument, the display name is the contract name itself.
			TypeDisplayName = contractName;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="PlugInContractAttribute" /> class with the specified contract name and type.
		/// </summary>
		/// <param name="contractName">
		/// A <see cref="String" /> that contains the contract name.
		/// </param>
		/// <param name="typeDisplayName">
		/// A <see cref="String" /> that contains the type Display Name.
		/// </param>
		/// <exception cref="CompositionContractException" />
		public PlugInContractAttribute(string contractName, string typeDisplayName)
		{
			ContractName = contractName;
			TypeDisplayName = typeDisplayName;
		}
	}
}
