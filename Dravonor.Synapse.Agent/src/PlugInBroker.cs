/*
 * Finds plugin assemblies by file name in one folder, filters them through the built-in lists in
 * PlugIn.Constants and the enterprise session's settings, and composes their exports with
 * Composition. The agent is registered under the import name "agent", and for settings pages the
 * translation service is also registered under "i18N". LoadAll first calls
 * DisableConflictingLoadablePlugins, which fills the caller's loadable list and saves clashing
 * instances as locally disabled. It then creates an actor-wrapped PlugInContainer for each locally
 * enabled instance. LoadPlugIn does the same for one named instance, and LoadAllSettingPages
 * passes settings pages to a callback. Every scan reads PlugInFolder, so it must be set first;
 * failures are reported per part or per file, and scanning goes on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Primitives;

using Dravonor.Synapse.Helper;
using Dravonor.Synapse.Helper.Model;
using Dravonor.Synapse.Agent.Interfaces;
using Dravonor.Synapse.Agent.Helper;
using Dravonor.Synapse.Agent.PlugIn.Models;
using System.Diagnostics;
using Dravonor.Synapse.Agent.PlugIn.Helper;
using Dravonor.Synapse.Shared.Exceptions;
using Dravonor.Synapse.Shared.Extensions;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;

namespace Dravonor.Synapse.Agent
{
	/// <summary>
	/// Keeps only the agent and the folder between calls. Each public load method scans the folder
	/// again from the start and creates one Composition per matching file, disposing it at the end,
	/// so composed parts are not cached here.
	/// </summary>
	internal class PlugInBroker : IBroker
	{
        #region Private Members

        private const int ErrorSharingViolation = 32;
        private const int ErrorLockViolation = 33;
        /// <summary>
        /// Every method reaches the enterprise session, settings, translation, message box and log
        /// level through this field, so the constructor argument has to be non-null before any
        /// scan.
        /// </summary>
        private PlugIn.Interfaces.IAgent agent = null;
        /// <summary>
        /// Stays null until PlugInFolder is assigned, and then holds an absolute path.
        /// </summary>
        private string plugInfolder = null;
        /// <summary>
        /// Read once, on first access, from the AllowUnspecifiedPlugins app setting.
        /// Convert.ToBoolean gives false for a missing key (null) and throws FormatException for
        /// text other than true or false. Lazy&lt;T&gt; keeps that exception and throws it again on
        /// later reads.
        /// </summary>
        private readonly Lazy<bool> allowUnspecifiedPlugIns = new Lazy<bool>(() => Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["AllowUnspecifiedPlugins"]));

        #endregion

        #region Constructor

        /// <summary>
        /// Only stores the agent; no folder scan or settings read happens until a load method runs.
        /// </summary>
        public PlugInBroker(PlugIn.Interfaces.IAgent agent)
		{
            this.agent = agent;
        }
        /// <summary>
        /// Runs only when Dispose() was not called, because Dispose suppresses finalization.
        /// </summary>
        ~PlugInBroker()
        {
            Dispose(false);
        }

        #endregion

        #region Event Handlers

        public event PlugIn.Interfaces.PlugInMessageEventHandler Message;
        public event PlugIn.Interfaces.PlugInMessageExEventHandler MessageEx;
        /// <summary>
        /// The load methods invoke these events directly when they report a failure, so handlers
        /// should be attached before loading. The first argument is a source key, the second a
        /// translated message, and the Ex variants also carry the exception's message.
        /// </summary>
        public event PlugIn.Interfaces.PlugInMessageSeverityEventHandler SeverityMessage;
        public event PlugIn.Interfaces.PlugInMessageSeverityExEventHandler SeverityMessageEx;

        #endregion

        #region Public Members

        public string PlugInFolder
        {
            get
            {
                return plugInfolder;
            }
            set
            {
                // Directory.Exists returns false for null or empty text, so those go to the throw
                // branch. A relative value is resolved against the process's current directory
                // before it is stored.
                if (Directory.Exists(value))
                {
                    plugInfolder = Path.GetFullPath(value);
                }
                else
                {
                    // A missing folder is traced and thrown rather than stored, so the previously
                    // assigned folder stays in effect.
                    string message = "The folder \"" + value + "\" does not exist, therefore plugins cannot be initialized.";
                    Trace.TraceError(message);
                    throw new DirectoryNotFoundException(message);
                }
            }
        }
        /// <summary>
        /// When true, this widens IsAuthorizedAssembly, IsPlugInAuthorized and IsPlugInEnabled to
        /// accept anything they would otherwise reject. IsValidAssembly ignores it, so a file must
        /// still be named in a pre-discovered or discoverable list to be scanned at all.
        /// </summary>
        public bool AllowUnspecifiedPlugIns
        {
            get
            {
                return allowUnspecifiedPlugIns.Value;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Stops the finalizer from calling Dispose(false) later for this instance.
            GC.SuppressFinalize(this);
        }

        public IPlugInContainer LoadPlugIn(string plugInName)
        {
            // The key has the form "instance - contract" and is split at the last " - ", so an
            // instance name may itself contain " - " but a contract name may not. For example,
            // "Desk - A - Phone" gives contract "Phone" and instance "Desk - A". With no
            // separator, LastIndexOf returns -1 and the second Substring call throws
            // ArgumentOutOfRangeException.
            string plugInType = plugInName.Substring(plugInName.LastIndexOf(" - ") + " - ".Length);
            string instanceName = plugInName.Substring(0, plugInName.LastIndexOf(" - "));

            return LoadPlugIn(plugInType, instanceName);
        }

        /// <summary>
        /// Returns the container for the first file and part that provide instanceName under
        /// contractName. Directory.EnumerateFiles gives no guaranteed order, so if two files
        /// provide the same instance, either one may win. When the provider lists the name, the
        /// result is non-null even if creating the instance fails; null means nothing matched.
        /// </summary>
        public IPlugInContainer LoadPlugIn(string contractName, string instanceName)
        {
            // Only the top level of the folder is searched. Files whose names fit the mask are
            // narrowed further by the two name checks below.
            foreach (string fileName in Directory.EnumerateFiles(PlugInFolder, "Dravonor.Synapse.Agent.*.dll", SearchOption.TopDirectoryOnly))
            {
                FileInfo file = new FileInfo(fileName);

                // The && means IsEnabledAssembly is consulted only for files that IsValidAssembly
                // already accepts.
                if (IsValidAssembly(file.Name) && IsEnabledAssembly(file.Name))
                {
                    // Each file gets its own Composition, disposed when this using block ends,
                    // including on the early returns inside it.
                    using (Composition composition = new Composition(Path.Combine(file.DirectoryName, file.Name)))
                    {
                        // The agent is registered for IsPlugInProvider parts under the name
                        // "agent" before any instance is requested from this composition.
                        composition.Register<PlugIn.Interfaces.IPlugInProvider, PlugIn.Interfaces.IAgent>(
                            new Tuple<string, PlugIn.Interfaces.IAgent>("agent", agent));

                        try
                        {
                            // This enumerates the catalog inside the outer try, so an exception
                            // raised while reading the file's parts is handled by the outer catch,
                            // which reports the whole file.
                            composition.Catalog.All(item => item.ExportDefinitions.First().ContractName == "");

                            foreach (ComposablePartDefinition item in composition.Catalog)
                            {
                                // A failure in one part is reported by the catch below, and the
                                // loop goes on with the next part of the same file.
                                try
                                {
                                    // Only each part's first export definition is examined, and
                                    // parts whose first export has another contract are skipped
                                    // without a trace.
                                    if (item.ExportDefinitions.First().ContractName == contractName)
                                    {
                                        // The first metadata value, as text, must equal the full
                                        // type name of IPlugInProvider. If a part has no metadata,
                                        // First() throws, and the per-part catch reports that
                                        // part.
                                        if (item.ExportDefinitions.First().Metadata.First().Value.ToString().Equals(typeof(IPlugInProvider).ToString()))
                                        {
                                            TraceVerbose("Loading " + item.ExportDefinitions.First().ContractName + "!");
                                            var provider = composition.GetInstance<IPlugInProvider>(item.ExportDefinitions.First().ContractName);
                                            if (item.ExportDefinitions.First().Metadata.First().Value.ToString().Equals(typeof(IPlugInProvider).ToString()))
                                            {
                                                // Holds the PlugInInfo entries that the matching and
                                                // failing containers below look up by instance and
                                                // contract.
                                                var apps = provider.GetApplicationsInfo();
                                                // A provider that does not list instanceName is
                                                // passed over, and the search goes on through the
                                                // remaining parts and files.
                                                if (provider.Names.Any(n => n.Equals(instanceName)))
                                                {
                                                    try
                                                    {
                                                        // Both a null result and an exception produce a
                                                        // container around FaultyPlugIn, so a listed
                                                        // instance always gives the caller a container, and
                                                        // the failure is reported through an event and the
                                                        // log.
                                                        var plugin = provider.GetInstance(instanceName);
                                                        PlugInInfo pinfo = apps.FirstOrDefault(p => p.InstanceName.Equals(instanceName));
                                                        // The PlugInInfo handed to the container must match
                                                        // both instance and contract. FirstOrDefault yields
                                                        // null when GetApplicationsInfo has no such entry.
                                                        // The container is built inside the factory passed
                                                        // to NAct's ActorWrapper.WrapActor.
                                                        if (plugin != null)
                                                            return NAct.ActorWrapper.WrapActor<IPlugInContainer>(() => new PlugInContainer(plugin, apps.FirstOrDefault(p => p.InstanceName.Equals(instanceName) && p.ContractName.Equals(contractName)), new LoggerProxy()));
                                                        else
                                                        {
                                                            IPlugInContainer plugInContainer = NAct.ActorWrapper.WrapActor<IPlugInContainer>(() => new PlugInContainer(new FaultyPlugIn(), apps.FirstOrDefault(p => p.InstanceName.Equals(instanceName) && p.ContractName.Equals(contractName)), new LoggerProxy()));
                                                            // The source key "instance - contract" has the same
                                                            // form that LoadPlugIn(string) splits. The event
                                                            // text uses the entry's type display name, while the
                                                            // log line uses the contract.
                                                            SeverityMessage.Invoke(string.Format("{0} - {1}", instanceName, contractName), string.Format(agent.I18N.Translate("PlugInInitializationFailed2", "{0} - {1} Initialization failed", false), instanceName, pinfo.TypeDisplayName), Severity.Error);
                                                            Logger.Error(string.Format("{0} - {1} initialization failed", instanceName, contractName));                                                                
                                                            return plugInContainer;
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        // An exception from GetInstance goes out through
                                                        // MessageEx with the exception message, whereas a
                                                        // null instance uses SeverityMessage. In both cases
                                                        // the FaultyPlugIn container is returned.
                                                        IPlugInContainer plugInContainer = NAct.ActorWrapper.WrapActor<IPlugInContainer>(() => new PlugInContainer(new FaultyPlugIn(), apps.FirstOrDefault(p => p.InstanceName.Equals(instanceName) && p.ContractName.Equals(contractName)), new LoggerProxy()));
                                                        MessageEx.Invoke(string.Format("{0} - {1}", instanceName, contractName),  
                                                            string.Format(agent.I18N.Translate("PlugInInitializationFailed2", "{0} - {1} Initialization failed", false), instanceName, contractName), ex.Message);
                                                        Logger.Error(string.Format("{0} - {1} initialization failed", instanceName, contractName));
                                                        return plugInContainer;
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Reached when the contract matches but the first
                                            // metadata value is not the IPlugInProvider type name.
                                            Trace.TraceInformation("{0} is disabled!", item.ExportDefinitions.First().ContractName);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Catches exceptions from provider creation, from
                                    // GetApplicationsInfo or Names, and from First() on a part
                                    // with no exports or metadata. The part is identified by its
                                    // ToString() text.
                                    SeverityMessage.Invoke(item.ToString(),
                                        string.Format(agent.I18N.Translate("UnableToLoadAssembly", Properties.Resources.UnableToLoadAssembly, false), item.ToString()), Severity.Error);
                                    Logger.Error(string.Format("Unable to load {0}. There may be a problem with the plugin class declaration.", item.ToString()), ex);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Names the file by a contract or component name when the session or
                            // settings know it, otherwise by the file name.
                            string assemblyFile = TryGetComponentName(file.Name);

                            SeverityMessage.Invoke(assemblyFile, string.Format(agent.I18N.Translate("UnableToLoadAssembly", Properties.Resources.UnableToLoadAssembly, false), assemblyFile), Severity.Error);
                            Logger.Error(string.Format("Unable to load {0}. ", assemblyFile), ex);
                        }
                    }
                }
            }
            
            // Reached when no scanned file had a provider that lists instanceName for this
            // contract.
            return null;
        }

        /// <summary>
        /// Appends to loadablePlugIns without clearing it, so a list passed in twice gains
        /// duplicate entries. Conflicts are collected in two ways: exclusive-instance providers
        /// with more than one locally enabled name, and rival members of the
        /// MutuallyExclusivePlugIns groups found by GetConflicting. All collected entries are then
        /// saved as locally disabled, and one warning dialog lists them.
        /// </summary>
        public void DisableConflictingLoadablePlugins(List<PlugInInfo> loadablePlugIns)
        {
            var prettyList = string.Empty;
            var settings = agent.EnterpriseSession.Settings as IAgentEnterpriseSettings;
            List<PlugInInfo> conflictingPlugins = new List<PlugInInfo>();
            var enterpriseSession = agent.EnterpriseSession as IEnterpriseSessionInternal;

            // get loadable PlugIns, without initializing them
            foreach (string fileName in Directory.EnumerateFiles(PlugInFolder, "Dravonor.Synapse.Agent.*.dll", SearchOption.TopDirectoryOnly))
            {
                FileInfo file = new FileInfo(fileName);

                if (IsValidAssembly(file.Name) && IsEnabledAssembly(file.Name))
                {
                    using (Composition composition = new Composition(Path.Combine(file.DirectoryName, file.Name)))
                    {
                        composition.Register<PlugIn.Interfaces.IPlugInProvider, PlugIn.Interfaces.IAgent>(
                            new Tuple<string, PlugIn.Interfaces.IAgent>("agent", agent));

                        try
                        {
                            composition.Catalog.All(item => item.ExportDefinitions.First().ContractName == "");

                            foreach (ComposablePartDefinition item in composition.Catalog)
                            {
                                string exportContractName = item.ExportDefinitions.First().ContractName;
                                try
                                {
                                    TraceVerbose("Component: " + item?.ToString());
                                    TraceVerbose("Class: " + item.ExportDefinitions.First().ContractName);

                                    KeyValuePair<string, object> metadata = item.ExportDefinitions.First().Metadata.First();
                                    if (metadata.Value.ToString().Equals(typeof(IPlugInProvider).ToString()))
                                    {
                                        TraceVerbose("Validating " + item.ExportDefinitions.First().ContractName + " for conflict!");
                                        // The provider is created only so its instance list, names
                                        // and ExclusiveInstance flag can be read. No plugin
                                        // instance is requested in this method.
                                        var provider = composition.GetInstance<IPlugInProvider>(item.ExportDefinitions.First().ContractName);
                                        metadata = item.ExportDefinitions.First().Metadata.First();

                                        if (metadata.Value.ToString().Equals(typeof(IPlugInProvider).ToString()))
                                        {
                                            var providerNames = provider.GetApplicationsInfo();

                                            foreach (PlugInInfo providerName in providerNames)
                                            {
                                                // An instance is loadable when its assembly has no
                                                // DiscoverableAssemblies entry at all, or when an
                                                // enabled entry for that assembly names this
                                                // contract as its component. Assembly names are
                                                // compared without ".dll" or ".DLL" and ignoring
                                                // case, while the component comparison is
                                                // case-sensitive. For example, "Foo.dll" with an
                                                // enabled entry ("foo", "Phone") is loadable only
                                                // for contract "Phone".
                                                if (settings.DiscoverableAssemblies.Any(ass => ass.Name.Equals(providerName.Assembly.Replace(".DLL", "").Replace(".dll", ""), StringComparison.CurrentCultureIgnoreCase)) ?
                                                    settings.DiscoverableAssemblies.Any(ass => ass.Enabled && ass.Name.Equals(providerName.Assembly.Replace(".DLL", "").Replace(".dll", ""), StringComparison.CurrentCultureIgnoreCase) && ass.ComponentName.Equals(providerName.ContractName)) : true)
                                                {
                                                    loadablePlugIns.Add(providerName);
                                                }
                                            }

                                            // For a provider that allows only one instance, there
                                            // is a conflict when it lists more than one name and
                                            // more than one is locally enabled under the key "name
                                            // - contract". Every instance the provider reports is
                                            // then queued, not only the enabled ones. For example,
                                            // names A, B and C with A and B enabled give a count
                                            // of 2, so A, B and C are all disabled.
                                            if (provider.ExclusiveInstance && provider.Names.Count() > 1 && provider.Names.Count(name => enterpriseSession.IsLocallyEnabled($"{name} - {provider.ContractName}")) > 1)
                                            {
                                                // add to disabled list
                                                foreach (PlugInInfo plugInInfo in providerNames)
                                                {
                                                    conflictingPlugins.Add(plugInInfo);
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (CompositionException) { continue; }
                                catch (Exception ex)
                                {
                                    // Other per-part failures are only logged here, with no event
                                    // or dialog. Composition errors are skipped without any
                                    // record, and LoadAll's own scan reports them.
                                    Logger.Error(string.Format("Unable to load {0}. There may be a problem with the plugin class declaration.", item.ToString()), ex);
                                }
                            }
                        }
                        catch (CompositionException) { continue; }
                        catch (Exception ex)
                        {
                            // This method raises no events, so a non-composition failure while
                            // reading a file is shown to the user as a warning dialog. A
                            // CompositionException at file level just moves on to the next file.
                            string assemblyFile = TryGetComponentName(file.Name);
                            agent.MessageBox.Show(string.Format(agent.I18N.Translate("UnableToLoadAssembly", Properties.Resources.UnableToLoadAssembly, false), assemblyFile) + "  \r\n" + ex.Message,
                            agent.I18N.Translate("UnableToLoadAssemblyTitle", Properties.Resources.UnableToLoadAssemblyTitle, false),
                            Dravonor.Synapse.XAML.MessageBox.Buttons.OK,
                            Dravonor.Synapse.XAML.MessageBox.Icons.Warning,
                            Dravonor.Synapse.XAML.MessageBox.Styles.ServiceNotification);
                            Logger.Error(string.Format("Unable to load {0}. ", assemblyFile), ex);                                
                        }
                    }
                }
            }

            // Runs only after every file has been scanned, so each instance is checked against the
            // complete loadable list. GetConflicting adds to conflictingPlugins in place.
            foreach (PlugInInfo plugin in loadablePlugIns)
            {
                GetConflicting(plugin, loadablePlugIns, conflictingPlugins);
            }

            if (conflictingPlugins.Count > 0)
            {
                // The session's map is copied, updated, and handed back in a single
                // SaveLocallyEnabledPlugIns call.
                var locallyEnabledPlugins = new Dictionary<string, bool>(enterpriseSession.LocallyEnabledPlugIns);

                foreach (PlugInInfo plugInInfo in conflictingPlugins)
                {
                    // Assigning by key, rather than adding, means that entries queued more than
                    // once and keys already in the map cause no error.
                    locallyEnabledPlugins[plugInInfo.Name] = false;
                }
                enterpriseSession.SaveLocallyEnabledPlugIns(locallyEnabledPlugins);

                // Aggregate without a seed needs at least one element, which the Count check above
                // ensures. For example, display names "Phone", "Chat", "Phone" become "\r\n\r\n-
                // Phone\r\n- Chat" after Distinct.
                prettyList = "\r\n\r\n- " + conflictingPlugins.Select(instance => instance.TypeDisplayName).Distinct().Aggregate((joined, next) => joined + "\r\n- " + next);
                string message = agent.I18N.Translate("PlugInDisabledMessage", Properties.Resources.PlugInDisabledMessage, false) + prettyList;
                agent.MessageBox.Show(message,
                    agent.I18N.Translate("PlugInDisabledTitle", Properties.Resources.PlugInDisabledTitle, false),
                    Dravonor.Synapse.XAML.MessageBox.Buttons.OK,
                    Dravonor.Synapse.XAML.MessageBox.Icons.Warning,
                    Dravonor.Synapse.XAML.MessageBox.Styles.ServiceNotification);
            }
        }
        /// <summary>
        /// plugIns receives the containers, and loadablePlugIns is filled by the conflict pass
        /// first. An instance that is created successfully gets a working container only if it
        /// appears in loadablePlugIns. An instance that is null or throws gets a FaultyPlugIn
        /// container whether or not it is in that list.
        /// </summary>
        public void LoadAll(List<IPlugInContainer> plugIns, List<PlugInInfo> loadablePlugIns)
        {
            // This must run first: it fills loadablePlugIns and saves the disabled flags before
            // IsLocallyEnabled is checked below, so conflicting instances are not started.
            DisableConflictingLoadablePlugins(loadablePlugIns);

            var enterpriseSession = agent.EnterpriseSession as IEnterpriseSessionInternal;
            // The folder is scanned and every qualifying file is composed again, separately from
            // the composition done during the conflict pass.
            foreach (string fileName in Directory.EnumerateFiles(PlugInFolder, "Dravonor.Synapse.Agent.*.dll", SearchOption.TopDirectoryOnly))
            {
                FileInfo file = new FileInfo(fileName);

                if (IsValidAssembly(file.Name) && IsEnabledAssembly(file.Name))
                {
                    using (Composition composition = new Composition(Path.Combine(file.DirectoryName, file.Name)))
                    {
                        composition.Register<PlugIn.Interfaces.IPlugInProvider, PlugIn.Interfaces.IAgent>(
                            new Tuple<string, PlugIn.Interfaces.IAgent>("agent", agent));

                        try
                        {
                            composition.Catalog.All(item => item.ExportDefinitions.First().ContractName == "");

                            foreach (ComposablePartDefinition item in composition.Catalog)
                            {
                                string exportContractName = item.ExportDefinitions.First().ContractName;
                                try
                                {
                                    TraceVerbose("Component: " + item?.ToString());
                                    TraceVerbose("Class: " + item.ExportDefinitions.First().ContractName);

                                    if (item.ExportDefinitions.First().Metadata.First().Value.ToString().Equals(typeof(IPlugInProvider).ToString()))
                                    {
                                        TraceVerbose("Loading " + item.ExportDefinitions.First().ContractName + "!");
                                        var provider = composition.GetInstance<IPlugInProvider>(item.ExportDefinitions.First().ContractName);

                                        if (item.ExportDefinitions.First().Metadata.First().Value.ToString().Equals(typeof(IPlugInProvider).ToString()))
                                        {
                                            var providerNames = provider.GetApplicationsInfo();    // Gets all the types' instances attempted to be initialized
                                            foreach (var name in provider.Names)     // Adds those that are assigned to the system
                                            {
                                                // The key has the form "name - contract". For
                                                // example, instance "Desk A" of contract "Phone" is
                                                // checked as "Desk A - Phone", the same form
                                                // LoadPlugIn(string) takes apart.
                                                if (enterpriseSession.IsLocallyEnabled($"{name} - {provider.ContractName}"))
                                                {
                                                    try
                                                    {
                                                        var plugin = provider.GetInstance(name);
                                                        // Matched on instance name only. The container
                                                        // lookups below then also match on the contract
                                                        // taken from this entry.
                                                        PlugInInfo pinfo = providerNames.FirstOrDefault(p => p.InstanceName.Equals(name));

                                                        if (plugin != null)
                                                        {
                                                            // An instance created successfully but missing from
                                                            // loadablePlugIns, for example because its
                                                            // assembly's enabled entry names another component,
                                                            // is dropped without a container or a report.
                                                            if (loadablePlugIns.Any(p => p.ContractName.Equals(pinfo.ContractName) && p.InstanceName.Equals(pinfo.InstanceName)))
                                                            {
                                                                plugIns.Add(NAct.ActorWrapper.WrapActor<IPlugInContainer>(() => new PlugInContainer(plugin, loadablePlugIns.FirstOrDefault(p => p.ContractName.Equals(pinfo.ContractName) && p.InstanceName.Equals(pinfo.InstanceName)), new LoggerProxy())));
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // Added even when the instance is not in
                                                            // loadablePlugIns, in which case the container's
                                                            // PlugInInfo is null.
                                                            plugIns.Add(NAct.ActorWrapper.WrapActor<IPlugInContainer>(() => new PlugInContainer(new FaultyPlugIn(), loadablePlugIns.FirstOrDefault(p => p.ContractName.Equals(pinfo.ContractName) && p.InstanceName.Equals(pinfo.InstanceName)), new LoggerProxy())));

                                                            // The event key here ends with the entry's type
                                                            // display name, whereas the log line and the
                                                            // exception branch use the contract name.
                                                            SeverityMessage.Invoke(string.Format("{0} - {1}", name, pinfo.TypeDisplayName),
                                                                string.Format(agent.I18N.Translate("PlugInInitializationFailed2", "{0} - {1} Initialization failed", false), name, provider.TypeDisplayName), Severity.Error);
                                                            Logger.Error(string.Format("{0} - {1} initialization failed", name, item.ExportDefinitions.First().ContractName));   
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        // pinfo is scoped to the try block, so this lookup
                                                        // uses the provider's contract and the loop's
                                                        // instance name instead.
                                                        plugIns.Add(NAct.ActorWrapper.WrapActor<IPlugInContainer>(() => new PlugInContainer(new FaultyPlugIn(), loadablePlugIns.FirstOrDefault(p => p.ContractName.Equals(provider.ContractName) && p.InstanceName.Equals(name)), new LoggerProxy())));
                                                        
                                                        SeverityMessageEx.Invoke(string.Format("{0} - {1}", name, item.ExportDefinitions.First().ContractName),
                                                            string.Format(agent.I18N.Translate("PlugInInitializationFailed2", "{0} - {1} Initialization failed", false), name, provider.TypeDisplayName), ex.Message, Severity.Error);
                                                        Logger.Error(string.Format("{0} - {1} initialization failed", name, item.ExportDefinitions.First().ContractName));
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (CompositionException cx)
                                {
                                    // Only the first error is examined (Mono has no RootCauses). When it is or
                                    // contains a CompositionContractException, that inner
                                    // exception's message is shown and logged instead of the
                                    // general composition error.
                                    if (cx.Errors[0].Exception.IsOrContains(typeof(CompositionContractException)))
                                    {
                                        var cc = cx.Errors[0].Exception.Get(typeof(CompositionContractException));
                                        SeverityMessageEx.Invoke(item.ToString(),
                                            string.Format(agent.I18N.Translate("UnableToLoadAssembly", Properties.Resources.UnableToLoadAssembly, false), item.ToString()), cc.Message, Severity.Error);
                                        Logger.Error(string.Format("Unable to load {0}. There may be a problem with the plugin class declaration.", item.ToString()), cc);
                                    }
                                    else
                                    {
                                        SeverityMessage.Invoke(item.ToString(),
                                            string.Format(agent.I18N.Translate("UnableToLoadAssembly", Properties.Resources.UnableToLoadAssembly, false), item.ToString()), Severity.Error);
                                        Logger.Error(string.Format("Unable to load {0}. There may be a problem with the plugin class declaration.", item.ToString()), cx);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Any other per-part failure is reported with the translated
                                    // message only, without the exception text.
                                    SeverityMessage.Invoke(item.ToString(),
                                        string.Format(agent.I18N.Translate("UnableToLoadAssembly", Properties.Resources.UnableToLoadAssembly, false), item.ToString()), Severity.Error);
                                    Logger.Error(string.Format("Unable to load {0}. There may be a problem with the plugin class declaration.", item.ToString()), ex);
                                }
                            }
                        }
                        catch (CompositionException cx)
                        {
                            // Same split as the per-part handler, but the whole file is named
                            // through TryGetComponentName instead of a part's text.
                            string assemblyFile = TryGetComponentName(file.Name);
                            if (cx.Errors[0].Exception.IsOrContains(typeof(CompositionContractException)))
                            {
                                var cc = cx.Errors[0].Exception.Get(typeof(CompositionContractException));
                                SeverityMessageEx.Invoke(assemblyFile,
                                string.Format(agent.I18N.Translate("UnableToLoadAssembly", Properties.Resources.UnableToLoadAssembly, false), assemblyFile), cc.Message, Severity.Error);
                                Logger.Error(string.Format("Unable to load {0}. ", assemblyFile), cc);
                            }
                            else
                            {
                                SeverityMessage.Invoke(assemblyFile,
                                string.Format(agent.I18N.Translate("UnableToLoadAssembly", Properties.Resources.UnableToLoadAssembly, false), assemblyFile), Severity.Error);
                                Logger.Error(string.Format("Unable to load {0}. ", assemblyFile), cx);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A non-composition failure at file level is both raised as an event
                            // and shown as a warning dialog before being logged.
                            string assemblyFile = TryGetComponentName(file.Name);
                            SeverityMessage.Invoke(assemblyFile,
                            string.Format(agent.I18N.Translate("UnableToLoadAssembly", Properties.Resources.UnableToLoadAssembly, false), assemblyFile), Severity.Error);
                            agent.MessageBox.Show(string.Format(agent.I18N.Translate("UnableToLoadAssembly", Properties.Resources.UnableToLoadAssembly, false), assemblyFile) + "  \r\n" + ex.Message,
                            agent.I18N.Translate("UnableToLoadAssemblyTitle", Properties.Resources.UnableToLoadAssemblyTitle, false),
                            Dravonor.Synapse.XAML.MessageBox.Buttons.OK,
                            Dravonor.Synapse.XAML.MessageBox.Icons.Warning,
                            Dravonor.Synapse.XAML.MessageBox.Styles.ServiceNotification);
                            Logger.Error(string.Format("Unable to load {0}. ", assemblyFile), ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each authorized file is composed twice: first with the agent registered under "agent",
        /// then with the translation service under "i18N". A part is handled in the pass whose name
        /// matches its first import. Pages reach addPage in catalog order, and provider pages are
        /// produced once per loadable instance.
        /// </summary>
        public void LoadAllSettingPages(Action<IPlugInUserSettingsPage> addPage)
        {
            var enterpriseSession = agent.EnterpriseSession as IEnterpriseSessionInternal;
            foreach (string fileName in Directory.EnumerateFiles(PlugInFolder, "Dravonor.Synapse.Agent.*.dll", SearchOption.TopDirectoryOnly))
            {
                FileInfo file = new FileInfo(fileName);

                // Uses IsAuthorizedAssembly rather than IsEnabledAssembly, so which files offer
                // pages is decided by the authorization rules, not the enabled rules that LoadAll
                // applies.
                if (IsValidAssembly(file.Name) && IsAuthorizedAssembly(file.Name))
                {
                    using (Composition composition = new Composition(Path.Combine(file.DirectoryName, file.Name)))
                    {

                        // Both page parts and settings-provider parts get the agent under "agent"
                        // before any instance is requested.
                        composition.Register<PlugIn.Interfaces.IPlugInUserSettingsPage, PlugIn.Interfaces.IAgent>(
                            new Tuple<string, PlugIn.Interfaces.IAgent>("agent", agent));
                        composition.Register<PlugIn.Interfaces.IPlugInUserSettingsProvider, PlugIn.Interfaces.IAgent>(
                            new Tuple<string, PlugIn.Interfaces.IAgent>("agent", agent));

                        try
                        {
                            composition.Catalog.All(item => item.ExportDefinitions.First().ContractName == "");

                            foreach (ComposablePartDefinition item in composition.Catalog)
                            {
                                try
                                {
                                    TraceVerbose("Component: " + item?.ToString());
                                    TraceVerbose("Class: " + item.ExportDefinitions.First().ContractName);

                                    // look on the ItemDefinition
                                    if (item.ExportDefinitions.Count() > 0 && item.ImportDefinitions.Count() > 0)
                                    {
                                        // The "UserSettingsPage" suffix is removed to get the
                                        // plugin contract to authorize, for example
                                        // "PhoneUserSettingsPage" gives "Phone". Only parts whose
                                        // first import is named "agent" are handled in this pass.
                                        if (IsPlugInAuthorized(item.ExportDefinitions.First().ContractName.Replace("UserSettingsPage", ""), file.Name) &&
                                            item.ImportDefinitions.First().ContractName.Equals("agent"))
                                        {
                                            KeyValuePair<string, object> metadata = item.ExportDefinitions.First().Metadata.First();
                                            if (metadata.Value.ToString().Equals(typeof(IPlugInUserSettingsPage).ToString()))
                                            {
                                                TraceVerbose("Loading " + item.ExportDefinitions.First().ContractName + "!");
                                                var page = composition.GetInstance<IPlugInUserSettingsPage>(item.ExportDefinitions.First().ContractName);
                                                if (page != null)
                                                {
                                                    addPage(page);
                                                }
                                                // Once a part's metadata matches the page type, it
                                                // is not tried as a provider, even when GetInstance
                                                // returned null.
                                                continue;
                                            }
                                        }
                                        // Same test with the "UserSettingsProvider" suffix, for
                                        // parts that create one page per plugin instance.
                                        if (IsPlugInAuthorized(item.ExportDefinitions.First().ContractName.Replace("UserSettingsProvider", ""), file.Name) &&
                                            item.ImportDefinitions.First().ContractName.Equals("agent"))
                                        {
                                            KeyValuePair<string, object> metadata = item.ExportDefinitions.First().Metadata.First();
                                            if (metadata.Value.ToString().Equals(typeof(IPlugInUserSettingsProvider).ToString()))
                                            {
                                                TraceVerbose("Loading " + item.ExportDefinitions.First().ContractName + "!");
                                                var provider = composition.GetInstance<PlugIn.Interfaces.IPlugInUserSettingsProvider>(item.ExportDefinitions.First().ContractName);
                                                string contract = item.ExportDefinitions.First().ContractName.Replace("UserSettingsProvider", "");
                                                // Iterates the session's LoadablePlugIns for this
                                                // contract, not the list LoadAll fills. Instances
                                                // are ordered by DisplayName, so display names "B"
                                                // then "A" produce pages for A first.
                                                foreach (var pluginInstance in enterpriseSession.LoadablePlugIns.Where(plugIn => plugIn.ContractName.Equals(contract)).OrderBy(plugin => plugin.DisplayName).Select(plugIn => plugIn.InstanceName))
                                                {
                                                    var page = provider.GetSettingsPage(pluginInstance);
                                                    if (page != null)
                                                    {
                                                        addPage(page);
                                                    }
                                                }
                                                continue;
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Per-part failures here are only logged, so one faulty page
                                    // does not stop the others from being added.
                                    Logger.Error(string.Format("Unable to load {0} with agent parameter. There may be a problem with the plugin class declaration.", item.ToString()), ex);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // File-level failures in the "agent" pass are raised as an event, and
                            // the "i18N" pass below still runs for the same file.
                            string assemblyFile = TryGetComponentName(file.Name);
                            SeverityMessage.Invoke(assemblyFile,
                            string.Format(agent.I18N.Translate("UnableToLoadAssembly", Properties.Resources.UnableToLoadAssembly, false), assemblyFile), Severity.Error);
                            Logger.Error(string.Format("Unable to load {0} with agent parameter.", assemblyFile), ex);
                        }
                    }
                }

                // The same test is evaluated again, and the file is composed a second time with
                // the translation service. Parts importing "agent" were handled in the first pass
                // and are ignored here.
                if (IsValidAssembly(file.Name) && IsAuthorizedAssembly(file.Name))
                {
                    using (Composition composition = new Composition(Path.Combine(file.DirectoryName, file.Name)))
                    {

                        // Page and provider parts get the translation service under the import
                        // name "i18N".
                        composition.Register<PlugIn.Interfaces.IPlugInUserSettingsPage, PlugIn.Interfaces.II18N>(
                            new Tuple<string, PlugIn.Interfaces.II18N>("i18N", agent.I18N));
                        composition.Register<PlugIn.Interfaces.IPlugInUserSettingsProvider, PlugIn.Interfaces.II18N>(
                            new Tuple<string, PlugIn.Interfaces.II18N>("i18N", agent.I18N));

                        try
                        {
                            composition.Catalog.All(item => item.ExportDefinitions.First().ContractName == "");

                            foreach (ComposablePartDefinition item in composition.Catalog)
                            {
                                try
                                {
                                    TraceVerbose("Component: " + item?.ToString());
                                    TraceVerbose("Class: " + item.ExportDefinitions.First().ContractName);

                                    // look on the ItemDefinition
                                    if (item.ExportDefinitions.Count() > 0 && item.ImportDefinitions.Count() > 0)
                                    {
                                        // Same suffix handling as in the first pass, but only for
                                        // parts whose first import is named "i18N".
                                        if (IsPlugInAuthorized(item.ExportDefinitions.First().ContractName.Replace("UserSettingsPage", ""), file.Name) &&
                                            item.ImportDefinitions.First().ContractName.Equals("i18N"))
                                        {
                                            KeyValuePair<string, object> metadata = item.ExportDefinitions.First().Metadata.First();
                                            if (metadata.Value.ToString().Equals(typeof(IPlugInUserSettingsPage).ToString()))
                                            {
                                                TraceVerbose("Loading " + item.ExportDefinitions.First().ContractName + "!");
                                                var page = composition.GetInstance<IPlugInUserSettingsPage>(item.ExportDefinitions.First().ContractName);
                                                if (page != null)
                                                {
                                                    addPage(page);
                                                }
                                                continue;
                                            }
                                        }
                                        if (IsPlugInAuthorized(item.ExportDefinitions.First().ContractName.Replace("UserSettingsProvider", ""), file.Name) &&
                                            item.ImportDefinitions.First().ContractName.Equals("i18N"))
                                        {
                                            KeyValuePair<string, object> metadata = item.ExportDefinitions.First().Metadata.First();
                                            if (metadata.Value.ToString().Equals(typeof(IPlugInUserSettingsProvider).ToString()))
                                            {
                                                TraceVerbose("Loading " + item.ExportDefinitions.First().ContractName + "!");
                                                var provider = composition.GetInstance<PlugIn.Interfaces.IPlugInUserSettingsProvider>(item.ExportDefinitions.First().ContractName);
                                                string contract = item.ExportDefinitions.First().ContractName.Replace("UserSettingsProvider", "");
                                                // One page per loadable instance of the contract,
                                                // ordered by DisplayName, exactly as in the first
                                                // pass.
                                                foreach (var pluginInstance in enterpriseSession.LoadablePlugIns.Where(plugIn => plugIn.ContractName.Equals(contract)).OrderBy(plugin => plugin.DisplayName).Select(plugIn => plugIn.InstanceName))
                                                {
                                                    var page = provider.GetSettingsPage(pluginInstance);
                                                    if (page != null)
                                                    {
                                                        addPage(page);
                                                    }
                                                }
                                                continue;
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Only logged, so that the remaining parts of the file are
                                    // still tried.
                                    Logger.Error(string.Format("Unable to load {0} with i18N parameter. There may be a problem with the plugin class declaration.", item.ToString()), ex);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Ends the second pass for this file, and the loop moves on to the
                            // next file.
                            string assemblyFile = TryGetComponentName(file.Name);
                            SeverityMessage.Invoke(assemblyFile,
                            string.Format(agent.I18N.Translate("UnableToLoadAssembly", Properties.Resources.UnableToLoadAssembly, false), assemblyFile), Severity.Error);
                            Logger.Error(string.Format("Unable to load {0} with i18N parameter.", assemblyFile), ex);
                        }
                    }
                }
            }
        }

		#endregion

		#region Private Members

		/// <summary>
		/// Contains no cleanup; Dispose() and the finalizer both arrive here.
		/// </summary>
		protected void Dispose(bool disposing)
		{
        }

        /// <summary>
        /// A file name is valid when it matches, ignoring case, an entry of PreDiscoveredAssemblies
        /// or a DiscoverableAssemblies name after that entry is normalised to end in ".dll". For
        /// example, entries "Foo" and "Foo.DLL" both become "Foo.dll" and match a file "foo.dll".
        /// Null settings or a null list just leave the pre-discovered test.
        /// </summary>
        private bool IsValidAssembly(string assemblyName)
        {
            var settings = agent.EnterpriseSession.Settings as IAgentEnterpriseSettings;
            return Convert.ToBoolean(Dravonor.Synapse.Agent.PlugIn.Constants.PreDiscoveredAssemblies.Any(assembly => string.Equals(assembly.Replace(".dll", "").Replace(".DLL", "") + ".dll", assemblyName, StringComparison.CurrentCultureIgnoreCase)) ||
                (settings != null && settings.DiscoverableAssemblies != null &&
                settings.DiscoverableAssemblies.Any(assembly => string.Equals(assembly.Name.Replace(".dll", "").Replace(".DLL", "") + ".dll", assemblyName, StringComparison.CurrentCultureIgnoreCase))));
        }

        /// <summary>
        /// Three steps in order. First, an enabled settings entry with this assembly name (ignoring
        /// case) whose component passes IsPlugInAuthorized. Then the instantiable and
        /// pre-authorized lists, compared case-sensitively. Finally AllowUnspecifiedPlugIns.
        /// </summary>
        private bool IsAuthorizedAssembly(string assemblyName)
        {
            bool result = false;

            string assemblyNameShort = assemblyName.Replace(".dll", "").Replace(".DLL", "");
            var settings = agent.EnterpriseSession.Settings as IAgentEnterpriseSettings;
            if (settings != null && settings.DiscoverableAssemblies != null)
            {
                result = settings.DiscoverableAssemblies
                    .Where(assembly => string.Equals(assembly.Name, assemblyNameShort, StringComparison.CurrentCultureIgnoreCase) && assembly.Enabled)
                    .Any(component => IsPlugInAuthorized(component.ComponentName, assemblyName));
            }

            if (!result)
            {
                result = Dravonor.Synapse.Agent.PlugIn.Constants.InstantiableAssemblies.Any(assembly => assembly == assemblyNameShort) ||
                    Dravonor.Synapse.Agent.PlugIn.Constants.PreAuthorizedAssemblies.Any(assembly => assembly == assemblyNameShort);
            }

            return result || AllowUnspecifiedPlugIns;
        }

        /// <summary>
        /// The built-in lists win first, compared case-sensitively. When settings exist, the answer
        /// comes only from entries with this assembly name whose component IsPlugInEnabled accepts.
        /// A file with no such entry therefore gives false even when AllowUnspecifiedPlugIns is
        /// true, which is used here only when the settings or their list are null.
        /// </summary>
        private bool IsEnabledAssembly(string assemblyName)
        {
            string assemblyNameShort = assemblyName.Replace(".dll", "").Replace(".DLL", "");
            var settings = agent.EnterpriseSession.Settings as IAgentEnterpriseSettings;

            if (Dravonor.Synapse.Agent.PlugIn.Constants.PreAuthorizedAssemblies.Any(item => item == assemblyNameShort) ||
                Dravonor.Synapse.Agent.PlugIn.Constants.InstantiableAssemblies.Any(item => item == assemblyNameShort))
            {
                return true;
            }
            else if (settings != null && settings.DiscoverableAssemblies != null)
            {
                return settings.DiscoverableAssemblies
                    .Where(assembly => string.Equals(assembly.Name, assemblyNameShort, StringComparison.CurrentCultureIgnoreCase))
                    .Any(component => IsPlugInEnabled(component.ComponentName));
            }

            return AllowUnspecifiedPlugIns;
        }

        /// <summary>
        /// True for a pre-authorized plugin name, or when the session's LoadablePlugIns has this
        /// contract with an Assembly exactly equal to the file name as passed, ".dll" included and
        /// case-sensitive. Otherwise the result is the AllowUnspecifiedPlugIns value.
        /// </summary>
        public bool IsPlugInAuthorized(string plugInName, string assemblyName)
        {
            string assemblyNameShort = assemblyName.Replace(".dll", "").Replace(".DLL", "");

            return
                Dravonor.Synapse.Agent.PlugIn.Constants.PreAuthorizedPlugIns.Any(s => string.Equals(s, plugInName)) ||
                ((IEnterpriseSessionInternal)agent.EnterpriseSession).LoadablePlugIns.Any(plugin => plugin.ContractName.Equals(plugInName) &&
                plugin.Assembly.Equals(assemblyName)) || AllowUnspecifiedPlugIns;
        }

        /// <summary>
        /// A pre-authorized name returns at once. Otherwise any enabled discoverable entry with
        /// this component name counts, whatever its assembly, before AllowUnspecifiedPlugIns is
        /// considered.
        /// </summary>
        public bool IsPlugInEnabled(string plugInName)
        {
            if (Dravonor.Synapse.Agent.PlugIn.Constants.PreAuthorizedPlugIns.Any(s => string.Equals(s, plugInName)))
            {
                return true;
            }

            return (agent.EnterpriseSession.Settings as IAgentEnterpriseSettings).DiscoverableAssemblies
                .Where(da => da.ComponentName.Equals(plugInName) && da.Enabled).ToArray().Any() || AllowUnspecifiedPlugIns;
        }

        /// <summary>
        /// Attempts to determine the component name based on which plugin it came from
        /// </summary>
        /// <param name="file"></param> 
        /// <returns>Returns the component name if found, the file name if not</returns>
        private string TryGetComponentName(string file)
        {
            // The loadable plugin's contract takes precedence; it is found by comparing full file
            // names, ignoring case. The discoverable entry's component comes next. For that, the
            // file name is lowercased before ".dll" is removed, so "Foo.DLL" becomes "foo" and
            // matches an entry named "Foo".
            var sm = agent.EnterpriseSession as IEnterpriseSessionInternal;
            var settings = sm.Settings as IAgentEnterpriseSettings;
            if (sm.LoadablePlugIns.Any(plugin => plugin.Assembly.Equals(file, StringComparison.InvariantCultureIgnoreCase)))
            {
                return sm.LoadablePlugIns.Where(plugin => plugin.Assembly.Equals(file, StringComparison.InvariantCultureIgnoreCase)).First().ContractName;
            }

            if(settings.DiscoverableAssemblies.Any(assembly => assembly.Name.Equals(file.ToLower().Replace(".dll", ""), StringComparison.InvariantCultureIgnoreCase)))
            {
                return settings.DiscoverableAssemblies.Where(assembly => assembly.Name.Equals(file.ToLower().Replace(".dll", ""), StringComparison.InvariantCultureIgnoreCase)).First().ComponentName;
            }

            return file;
        }

        /// <summary>
        /// Gets conflicts for the passed in plugin. Must pass in the list of all loadable plugins. Modifies the conflicting list.
        /// </summary>
        /// <param name="instance"></param>
        /// <param name="loadablePlugIns"></param>
        /// <param name="conflictingPlugIns"></param>
        /// <returns></returns>
        public bool GetConflicting(PlugInInfo instance, List<PlugInInfo> loadablePlugIns, List<PlugInInfo> conflictingPlugIns)
        {
            bool result = false;

            if (loadablePlugIns.Count > 0)
            {
                // The instance takes part only in groups that hold an entry matching both its
                // contract and its assembly name without extension.
                foreach (var grp in Dravonor.Synapse.Agent.PlugIn.Constants.MutuallyExclusivePlugIns)
                {
                    foreach (var comp in grp)
                    {
                        if (comp.ComponentName == instance.ContractName && comp.Name == instance.Assembly.TrimExtension())
                        {
                            ManagedAssembly comparer = comp;
                            foreach (var rejected in grp)
                            {
                                // Any group member with a different component name counts as a
                                // rival. A conflict needs a loadable rival instance from that
                                // assembly and contract that is locally enabled while this
                                // instance is also locally enabled. For example, with group {X in
                                // A, Y in B} and both enabled, checking X queues the Y instances
                                // and X itself.
                                if (rejected.ComponentName != comparer.ComponentName &&
                                    loadablePlugIns.Any(loadable => loadable.Assembly.TrimExtension() == rejected.Name && loadable.ContractName == rejected.ComponentName &&
                                    ((IEnterpriseSessionInternal)agent.EnterpriseSession).IsLocallyEnabled(loadable.Name) &&
                                    ((IEnterpriseSessionInternal)agent.EnterpriseSession).IsLocallyEnabled(instance.Name)))
                                {
                                    // Collects every locally enabled instance of the rival, so
                                    // duplicate instances of the same rival are disabled together.
                                    var matches = loadablePlugIns
                                        .Where(loadable => loadable.Assembly.TrimExtension() == rejected.Name && loadable.ContractName == rejected.ComponentName &&
                                        ((IEnterpriseSessionInternal)agent.EnterpriseSession).IsLocallyEnabled(loadable.Name)).ToArray();

                                    result = true;

                                    // disable for duplicates as well
                                    foreach (var toReject in matches)
                                    {
                                        // An entry is skipped when one with the same assembly,
                                        // contract and Name is already queued. This check does not
                                        // cover entries that the exclusive-instance pass added.
                                        if (!conflictingPlugIns.Any(loadable => loadable.Assembly.TrimExtension() == rejected.Name && loadable.ContractName == rejected.ComponentName &&
                                            loadable.Name == toReject.Name))
                                        {
                                            conflictingPlugIns.Add(toReject);
                                        }
                                    }

                                    // it's the one we should disable
                                    if (!conflictingPlugIns.Any(loadable => loadable.Name == instance.Name))
                                    {
                                        // Once this instance is queued by Name, later rivals do
                                        // not add it again.
                                        conflictingPlugIns.Add(instance);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return result;
        }

        private void TraceVerbose(string message)
        {
            // Written only when the agent's level is exactly Verbose. The caller builds the
            // message text before this check, so that cost is paid even when nothing is written.
            Trace.WriteLineIf(agent.DesktopLogSeverity == TraceEventType.Verbose,
                "Verbose: " + message);
        }

        #endregion
    }
}
