/*
 * Runs a configured executable for the open study, close study, login, logout and key image
 * actions, passing a Razor-rendered string as its command-line arguments. CmdProvider loads the
 * Cmd settings once, lists the enabled applications and builds one CmdPlugIn per application name,
 * handing it that application's settings through SetInstanceConfig. The plug-in first checks that
 * each action has both a template and a command. On activation it checks that each command names
 * an existing file, clearing the command and dropping the template of any action that fails. When
 * PersistData is called with data and a template key, it picks the command by the key's suffix,
 * renders the template with the data and starts that process.
 */
using Dravonor.Synapse.Agent.Helper;
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Helper;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Helper.Model;
using MessageBox = Dravonor.Synapse.XAML.MessageBox;
using RazorEngine.Templating;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using ModelPlugInSettings = Dravonor.Synapse.Helper.Model.PlugInSettings;
using ModelPlugInInfo = Dravonor.Synapse.Agent.PlugIn.Models.PlugInInfo;
using mm = Dravonor.Synapse.Agent.PlugIn.Models;

namespace Dravonor.Synapse.Agent.Generics
{
    /// <summary>
    /// Registered under the Cmd contract; one instance serves one configured application and holds
    /// up to five command paths, each paired with a Razor template.
    /// </summary>
    [PlugInContract("Cmd", "Executable")]
    class CmdPlugIn : TemplatePlugin, IPlugIn, IPlugInConfiguration
    {
        /// <summary>
        /// Assigned only in SetDistinctInstanceConfig, so it is null until configuration has run;
        /// ActivatePlugIn and PersistData both read it, and ActivatePlugIn clears the command of
        /// any action whose path fails validation.
        /// </summary>
        CmdInstanceSettings settings;
        public CmdPlugIn(IAgent agent, string instanceName) : base(agent, instanceName) { }

        /// <summary>
        /// Each event needs both a template and a command, or neither. A mismatch is reported, and
        /// if no templates are left the status becomes Error. Otherwise the status
        /// stays ReadyWithSomeErrors, so the events that are still complete keep working.
        /// </summary>
        protected override void SetDistinctInstanceConfig(object settings)
        {
            // A direct cast: any settings object that is not a CmdInstanceSettings throws
            // InvalidCastException here, before any check runs.
            this.settings = (CmdInstanceSettings)settings;
            // Used only as a flag: each mismatch sets it to 1 rather than adding, so five
            // mismatches still leave it at 1.
            long counterErrors = 0;
            //Validate Open Study 
            if (string.IsNullOrWhiteSpace(this.settings.OpenStudyTemplate.RazorTemplate) != string.IsNullOrWhiteSpace(this.settings.OpenSudyCommand))
            {
                // Reached only when exactly one of the two sides is blank, a template with no
                // command or a command with no template; both blank means the action is simply
                // unused and is not reported.
                AddStatusDetail(string.Format(Agent.I18N.Translate("TemplateMisconfigured", "{0} template is misconfigured"), "Open Study"));
                Trace.TraceError("Open study template in " + TypeDisplayName + " - " + InstanceName + " is misconfigured");
                counterErrors = 1;
            }
            //Validate Close Study 
            if (string.IsNullOrWhiteSpace(this.settings.CloseStudyTemplate.RazorTemplate) != string.IsNullOrWhiteSpace(this.settings.CloseStudyCommand))
            {
                AddStatusDetail(string.Format(Agent.I18N.Translate("TemplateMisconfigured", "{0} template is misconfigured"), "Close Study"));
                Trace.TraceError("Close study template in " + TypeDisplayName + " - " + InstanceName + " is misconfigured");
                counterErrors = 1;
            }
            //Validate Logged In
            if (string.IsNullOrWhiteSpace(this.settings.LoggedInTemplate.RazorTemplate) != string.IsNullOrWhiteSpace(this.settings.LoggedInCommand))
            {
                AddStatusDetail(string.Format(Agent.I18N.Translate("TemplateMisconfigured", "{0} template is misconfigured"), "Login"));
                Trace.TraceError("Login template in " + TypeDisplayName + " - " + InstanceName + " is misconfigured");
                counterErrors = 1;
            }
            //Validate Logged Out
            if (string.IsNullOrWhiteSpace(this.settings.LoggedOutTemplate.RazorTemplate) != string.IsNullOrWhiteSpace(this.settings.LoggedOutCommand))
            {
                AddStatusDetail(string.Format(Agent.I18N.Translate("TemplateMisconfigured", "{0} template is misconfigured"), "Logout"));
                Trace.TraceError("Logout template in " + TypeDisplayName + " - " + InstanceName + " is misconfigured");
                counterErrors = 1;
            }
            //Validate Key Image
            if (string.IsNullOrWhiteSpace(this.settings.KeyImageTemplate.RazorTemplate) != string.IsNullOrWhiteSpace(this.settings.KeyImageCommand))
            {
                AddStatusDetail(string.Format(Agent.I18N.Translate("TemplateMisconfigured", "{0} template is misconfigured"), "Key Image"));
                Trace.TraceError("Key Image template in " + TypeDisplayName + " - " + InstanceName + " is misconfigured");
                counterErrors = 1;
            }

            // Status changes only when a mismatch was found; for example, two mismatches while
            // three templates remain in the base's templateInfoList give ReadyWithSomeErrors, and
            // an empty list gives Error.
            if (counterErrors > 0)
                Status = templateInfoList.Count > 0 ? mm.PlugInStatus.ReadyWithSomeErrors : mm.PlugInStatus.Error;
        }

        /// <summary>
        /// Needs SetDistinctInstanceConfig to have run first, since it reads the settings field. An
        /// action counts as valid only when its command passes ValidatePath and its template text
        /// is non-empty; the base activation runs if any action is valid, otherwise it throws, e.g.
        /// only Key Image configured and its file missing ends in the NoValidCommand exception.
        /// </summary>
        protected override void ActivatePlugIn()
        {
            var validOpenStudy = ValidatePath(settings.OpenSudyCommand, "OpenStudies");
            if (!validOpenStudy)
            {
                // With the command cleared, PersistData finds an empty path for this action and
                // starts no process; this branch also runs when the command was empty from the
                // start.
                settings.OpenSudyCommand = string.Empty;
                // Finds this action's entry by the same name format, built from _settings.Name and
                // ContractName; the template text is read from _settings while the command comes
                // from the settings field.
                var emptyOpen = templateInfoList.Where(template => template.Name == string.Format(mm.XmlRazorTemplates.OpenStudy, _settings.Name, ContractName)).FirstOrDefault();
                if (emptyOpen != null)
                {
                    templateInfoList.Remove(emptyOpen);
                    Trace.TraceError("Open Study in " + TypeDisplayName + " - " + InstanceName + " is misconfigured");
                }
            }
            else if (string.IsNullOrEmpty(_settings.OpenStudyTemplate.RazorTemplate))
            {
                // A valid command with an empty template counts as invalid for the final check,
                // but no template entry is removed in this branch.
                validOpenStudy = false;
                AddStatusDetail(string.Format(Agent.I18N.Translate("ParamsInconsistent", "{0} parameters inconsistent."), "Open Study"));
                Trace.TraceError("Open Study template in " + TypeDisplayName + " - " + InstanceName + " is misconfigured");
                // ReadyWithSomeErrors, not an error status, so the other events of this instance stay active.
                Status = mm.PlugInStatus.ReadyWithSomeErrors;
            }

            // Same steps as Open Study, for the close study command; the second argument only
            // names the action in the file-not-found message.
            var validCloseStudy = ValidatePath(settings.CloseStudyCommand, "CloseStudies");
            if (!validCloseStudy)
            {
                settings.CloseStudyCommand = string.Empty;
                var emptyClose = templateInfoList.Where(template => template.Name == string.Format(mm.XmlRazorTemplates.CloseStudy, _settings.Name, ContractName)).FirstOrDefault();
                if (emptyClose != null)
                {
                    templateInfoList.Remove(emptyClose);
                    Trace.TraceError("Close Study in " + TypeDisplayName + " - " + InstanceName + " is misconfigured");
                }
            }
            else if (string.IsNullOrEmpty(_settings.CloseStudyTemplate.RazorTemplate))
            {
                validCloseStudy = false;
                AddStatusDetail(string.Format(Agent.I18N.Translate("ParamsInconsistent", "{0} parameters inconsistent."), "Close Study"));
                Trace.TraceError("Close Study template in " + TypeDisplayName + " - " + InstanceName + " is misconfigured");
                Status = mm.PlugInStatus.ReadyWithSomeErrors;
            }

            // Same steps for the login command.
            var validLogin = ValidatePath(settings.LoggedInCommand, "LogIn");
            if (!validLogin)
            {
                settings.LoggedInCommand = string.Empty;
                var emptyLogin = templateInfoList.Where(template => template.Name == string.Format(mm.XmlRazorTemplates.LoggedIn, _settings.Name, ContractName)).FirstOrDefault();
                if (emptyLogin != null)
                {
                    templateInfoList.Remove(emptyLogin);
                    Trace.TraceError("Login path in " + TypeDisplayName + " - " + InstanceName + " is misconfigured");
                }
            }
            else if (string.IsNullOrEmpty(_settings.LoggedInTemplate.RazorTemplate))
            {
                validLogin = false;
                AddStatusDetail(string.Format(Agent.I18N.Translate("ParamsInconsistent", "{0} parameters inconsistent."), "Login Path"));
                Trace.TraceError("Login template in " + TypeDisplayName + " - " + InstanceName + " is misconfigured");
                Status = mm.PlugInStatus.ReadyWithSomeErrors;
            }

            // Same steps for the logout command.
            var validLogout = ValidatePath(settings.LoggedOutCommand, "LogOut");
            if (!validLogout)
            {
                settings.LoggedOutCommand = string.Empty;
                var emptyLogout = templateInfoList.Where(template => template.Name == string.Format(mm.XmlRazorTemplates.LoggedOut, _settings.Name, ContractName)).FirstOrDefault();
                if (emptyLogout != null)
                {
                    templateInfoList.Remove(emptyLogout);
                    Trace.TraceError("Logout path in " + TypeDisplayName + " - " + InstanceName + " is misconfigured");
                }
            }
            else if (string.IsNullOrEmpty(_settings.LoggedOutTemplate.RazorTemplate))
            {
                validLogout = false;
                AddStatusDetail(string.Format(Agent.I18N.Translate("ParamsInconsistent", "{0} parameters inconsistent."), "Logout Path"));
                Trace.TraceError("Logout template in " + TypeDisplayName + " - " + InstanceName + " is misconfigured");
                Status = mm.PlugInStatus.ReadyWithSomeErrors;
            }

            // Same steps for the key image command.
            var validKeyImage = ValidatePath(settings.KeyImageCommand, "Key Image");
            if (!validKeyImage)
            {
                settings.KeyImageCommand = string.Empty;
                var emptyKeyImage = templateInfoList.Where(template => template.Name == string.Format(mm.XmlRazorTemplates.KeyImage, _settings.Name, ContractName)).FirstOrDefault();
                if (emptyKeyImage != null)
                {
                    templateInfoList.Remove(emptyKeyImage);
                    Trace.TraceError("Key Image path in " + TypeDisplayName + " - " + InstanceName + " is misconfigured");
                }
            }
            else if (string.IsNullOrEmpty(_settings.KeyImageTemplate.RazorTemplate))
            {
                validKeyImage = false;
                AddStatusDetail(string.Format(Agent.I18N.Translate("ParamsInconsistent", "{0} parameters inconsistent."), "Key Image"));
                Trace.TraceError("Key Image template in " + TypeDisplayName + " - " + InstanceName + " is misconfigured");
                Status = mm.PlugInStatus.ReadyWithSomeErrors;
            }

            // Any single valid action is enough to activate; actions dropped above simply never
            // start a process.
            if (validOpenStudy || validCloseStudy || validLogin || validLogout || validKeyImage)
                base.ActivatePlugIn();
            else throw new Exception(Agent.I18N.Translate("NoValidCommand", "No valid command"));
        }

        /// <summary>
        /// Returns true only for a non-empty path that passes IsValidFilePath, is not an existing
        /// folder, and names an existing file once environment variables are expanded. An empty
        /// path returns false with no status detail or status change, since an unused action is not
        /// an error; each other failure adds a detail, traces and sets ReadyWithSomeErrors.
        /// </summary>
        private bool ValidatePath(string path, string command)
        {
            if (!string.IsNullOrEmpty(path))
            {
                if (!IsValidFilePath(path))
                {
                    AddStatusDetail(string.Format(Agent.I18N.Translate("TemplatePathMisconfigured", "{0} path is misconfigured"), path));
                    Trace.TraceError(path + " path in " + TypeDisplayName + " - " + InstanceName + " is misconfigured");
                    Status = mm.PlugInStatus.ReadyWithSomeErrors;
                    return false;
                }

                // Tested on the path as written; only the file test below expands environment
                // variables.
                if (Directory.Exists(path))
                {
                    AddStatusDetail(string.Format(Agent.I18N.Translate("TemplatePathIsFolder", "{0} path should contain an existing folder but cannot be an existing folder"), path));
                    Trace.TraceError(path + " path in " + TypeDisplayName + " - " + InstanceName + " should contain an existing folder but cannot be an existing folder");
                    Status = mm.PlugInStatus.ReadyWithSomeErrors;
                    return false;
                }

                // ExpandEnvironmentVariables leaves an undefined %NAME% token unchanged, so a path
                // that uses an unset variable fails the File.Exists test that follows.
                string expandedPath = Environment.ExpandEnvironmentVariables(path);
                if (!string.IsNullOrEmpty(path) && !File.Exists(expandedPath))
                {
                    AddStatusDetail(string.Format(Agent.I18N.Translate("FileNotFound", "The file not found {0}"), expandedPath));
                    string message = string.Format(Agent.I18N.Translate("CmdNotFound", "The file \"{0}\"specified in {1} - {2} {3} cannot be found. That {3} action will be deactivated for this component."), expandedPath, TypeDisplayName, InstanceName, command);
                    // ShowAsync is not awaited, so validation goes on without waiting for the user
                    // to close the warning.
                    Agent.MessageBox.ShowAsync(message, Agent.I18N.Translate("CmdNotFoundTitle", "File Not Found"), MessageBox.Buttons.OK, MessageBox.Icons.Warning, MessageBox.Styles.TopMost);
                    Trace.TraceError(message);
                    Status = mm.PlugInStatus.ReadyWithSomeErrors;
                    return false;
                }
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Matches the suffix of templateKey in the order open study, close study, login, logout,
        /// key image; a key that matches none gives an empty path, so the template is still
        /// rendered but no process starts. Any exception from rendering or from Process.Start is
        /// logged and not rethrown, so a failing command does not reach the caller.
        /// </summary>
        protected override void PersistData<T>(T data, string templateKey)
        {
            try
            {
                string path = Environment.ExpandEnvironmentVariables(templateKey.EndsWith(mm.XmlRazorTemplates.OpenStudyKey) ? settings.OpenSudyCommand :
                    templateKey.EndsWith(mm.XmlRazorTemplates.CloseStudyKey) ? settings.CloseStudyCommand :
                    templateKey.EndsWith(mm.XmlRazorTemplates.LoggedInKey) ? settings.LoggedInCommand :
                    templateKey.EndsWith(mm.XmlRazorTemplates.LoggedOutKey) ? settings.LoggedOutCommand :
                    templateKey.EndsWith(mm.XmlRazorTemplates.KeyImageKey) ? settings.KeyImageCommand :
                    string.Empty);
                // The rendered text becomes the whole argument string, e.g. a template that
                // renders to /open 123 starts the command with exactly those arguments.
                string cmdString = RazorEngine.Run(templateKey, typeof(T), data);
                if (!string.IsNullOrEmpty(path))
                {
                    // Process.Start returns once the program is launched, without waiting for it
                    // to exit; the conditional turns a null or empty render into an empty argument
                    // string.
                    Process.Start(path, string.IsNullOrEmpty(cmdString) ? string.Empty : cmdString);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString());
            }
        }

        #region Interface Implementations
        /// <summary>
        /// Each explicit interface member in this region forwards to the base member of the same
        /// name, so callers through IPlugIn or IPlugInConfiguration get the base behaviour.
        /// </summary>
        event PlugInMessageEventHandler IPlugIn.Message { add { base.Message += value; } remove { base.Message -= value; } }
        event PlugInStatusChangedEventHandler IPlugIn.StatusChange { add { base.StatusChange += value; } remove { base.StatusChange -= value; } }
        event PlugInStatusDetailEventHandler IPlugIn.StatusDetail { add { base.StatusDetail += value; } remove { base.StatusDetail -= value; } }
        event PlugInMessageExEventHandler IPlugIn.MessageEx { add { base.MessageEx += value; } remove { base.MessageEx -= value; } }
        event PlugInMessageSeverityEventHandler IPlugIn.SeverityMessage { add { base.SeverityMessage += value; } remove { base.SeverityMessage -= value; } }
        Task<mm.PlugInStatus> IPlugIn.GetStatus() { return base.GetStatus(); }
        Task IPlugIn.Activate() { return base.Activate(); }
        Task IPlugIn.Stop() { return base.Stop(); }
        Task IPlugIn.TokenRefreshed() { return base.TokenRefreshed(); }
        Task<object> IPlugIn.GetStatusInfo() { return base.GetStatusInfo(); }
        void IDisposable.Dispose() { base.Dispose(); }
        string IPlugInConfiguration.ContractName { get { return base.ContractName; } }
        string IPlugInConfiguration.InstanceName { get { return base.InstanceName; } }
        #endregion
    }

    /// <summary>
    /// Exported to MEF under the Cmd contract; the importing constructor takes the agent from the
    /// import named agent and tells the base which plug-in type it builds.
    /// </summary>
    [Export("Cmd", typeof(IPlugInProvider))]
    public sealed class CmdProvider : PlugInProviderBase, IPlugInProvider
    {

        /// <summary>
        /// Shared by Names, GetInstance and GetApplicationsInfo, so all of them see the same
        /// CmdSettings objects, including changes made by GetApplicationsInfo.
        /// </summary>
        Lazy<CmdSettings> settings;
        [ImportingConstructor]
        public CmdProvider([Import("agent")] IAgent agent) : base(agent, typeof(CmdPlugIn))
        {
            // With PublicationOnly, concurrent first reads may each call GetSettings and the first
            // published result is kept; an exception is not cached, so a failed load is retried on
            // the next access.
            settings = new Lazy<CmdSettings>(GetSettings, LazyThreadSafetyMode.PublicationOnly);
        }

        /// <summary>
        /// Always false, and copied into every entry that GetApplicationsInfo returns.
        /// </summary>
        public bool ExclusiveInstance { get; } = false;
        /// <summary>
        /// Lists only enabled applications, in the order they appear in the settings.
        /// </summary>
        public string[] Names { get { return settings.Value.Applications.Where(app => app.Enabled).Select(app => app.Name).ToArray(); } }
        string IPlugInProvider.ContractName { get { return ContractName; } }
        string IPlugInProvider.TypeDisplayName { get { return TypeDisplayName; } }

        /// <summary>
        /// Matching uses string.Equals, which is ordinal and case-sensitive, and searches all
        /// applications, enabled or not; when no name matches, null is passed on as the instance
        /// settings.
        /// </summary>
        public IPlugIn GetInstance(string name)
        {
            var instanceSettings = settings.Value.Applications.FirstOrDefault(app => app.Name.Equals(name));

            CmdPlugIn instance = new CmdPlugIn(Agent, name);

            ((IPlugInConfiguration)instance).SetInstanceConfig(instanceSettings);

            return instance as IPlugIn;
        }

        /// <summary>
        /// Overrides each application's ManualInvocation with the value stored under the current
        /// user's plug-in registry key, creating keys that are missing. The registry step runs at
        /// call time, but the returned sequence is lazy, so its PlugInInfo objects are built anew
        /// on each enumeration and cover enabled applications only.
        /// </summary>
        public IEnumerable<ModelPlugInInfo> GetApplicationsInfo()
        {
            using (var plugins = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryKeys.PlugIns))
            {
                if (plugins != null)
                {
                    foreach (var instance in settings.Value.Applications)
                    {
                        // The subkey name is the instance name, then " - ", then the contract
                        // name, the same form used for Name in the returned entries.
                        using (var instancePlugIn = plugins.CreateSubKey(instance.Name + " - " + base.ContractName))
                        {
                            if (instancePlugIn != null)
                            {
                                var manualInvocation = instance.ManualInvocation;
                                // The current value serves as the default, so a missing registry
                                // value keeps it; the result is written into the shared settings
                                // object and so lasts beyond this call.
                                instance.ManualInvocation = Convert.ToBoolean(instancePlugIn.GetValue(RegistryValues.PlugIn.ManualInvocation, manualInvocation));
                                instancePlugIn.Close();
                            }
                        }
                    }
                    plugins.Close();
                }
            }

            return settings.Value.Applications.Where(item => item.Enabled).Select(item => new ModelPlugInInfo()
            {
                Name = item.Name + " - " + base.ContractName,
                ContractName = base.ContractName,
                DisplayName = item.Name + " - " + TypeDisplayName,
                TypeDisplayName = base.TypeDisplayName,
                InstanceName = item.Name,
                Assembly = Assembly.GetExecutingAssembly().ManifestModule.Name,
                Dictation = item.Dictation,
                ExclusiveInstance = ExclusiveInstance,
                ManualInvocation = item.ManualInvocation,
                AllowManualInvocation = true //allow always the manual invocation
            });
        }

        /// <summary>
        /// Runs only as the Lazy factory; it requests the modeled settings for the Cmd plug-in and
        /// casts its Result to CmdSettings.
        /// </summary>
        static CmdSettings GetSettings()
        {
            var cfg = Agent.EnterpriseSession.Settings.GetModeledPlugInSettings("Cmd", typeof(CmdSettings));
            return (CmdSettings)cfg.Result;
        }
    }
}
