/*
 * Exposes the TCP plug-in to MEF: it loads the TCP settings once, lists the enabled applications
 * and builds a TCPPlugIn for a named application. The settings are fetched lazily by GetSettings,
 * which also places them in SettingSynchroniser's static field, and every member reads them
 * through the same Lazy value. GetApplicationsInfo first overlays each application's
 * ManualInvocation flag from the current user's registry and then describes the enabled ones.
 */
using Dravonor.Synapse.Agent.Generics.TabPages;
using Dravonor.Synapse.Agent.Helper;
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Helper;
using Dravonor.Synapse.Helper.Model;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;

namespace Dravonor.Synapse.Agent.Generics
{
    [Export( "TCP", typeof( IPlugInProvider ) )]
    public sealed class TCPProvider : PlugInProviderBase, IPlugInProvider
    {
        private readonly Lazy<TCPSettings> settings;

        [ImportingConstructor]
        public TCPProvider( [Import( "agent" )] IAgent agent )
          : base( agent, typeof( TCPPlugIn ) )
        {
            // PublicationOnly lets callers that arrive together on first access each run
            // GetSettings; one result is kept and returned to all of them.
            this.settings = new Lazy<TCPSettings>( GetSettings, System.Threading.LazyThreadSafetyMode.PublicationOnly );
        }

        /// <summary>
        /// It has no setter and is never assigned, so it is always false.
        /// </summary>
        public bool ExclusiveInstance { get; }

        public String[] Names
        {
            get
            {
                return
                (
                    from app in this.settings.Value.Applications
                    where app.Enabled
                    select app.Name
                ).ToArray();
            }
        }

        #region IPlugInProvider Members

        string IPlugInProvider.ContractName => base.ContractName;

        string IPlugInProvider.TypeDisplayName => base.TypeDisplayName;

        public IPlugIn GetInstance( string name )
        {
            // The name match uses string.Equals, which is case-sensitive; an unknown name leaves
            // app null, and that null is passed to SetInstanceConfig.
            var app = (
                from a in this.settings.Value.Applications
                where a.Name.Equals( name )
                select a
            ).FirstOrDefault();

            var plugIn = new TCPPlugIn( Agent, name );
            ((IPlugInConfiguration)plugIn).SetInstanceConfig( app );

            return plugIn as IPlugIn;
        }

        public IEnumerable<PlugInInfo> GetApplicationsInfo()
        {
            using( var hklm = Registry.CurrentUser.CreateSubKey( RegistryKeys.PlugIns ) )
            {
                if( hklm is not null )
                {
                    foreach( var app in this.settings.Value.Applications )
                    {
                        // Each application's key is named "<name> - <contract>", for example "Lab
                        // - TCP". The current flag is the default, so a missing value leaves it
                        // unchanged. The cached settings object is changed in place, disabled
                        // applications included.
                        using( var appKey = hklm.CreateSubKey( app.Name + " - " + this.ContractName ) )
                        {
                            if( appKey is not null )
                            {
                                bool manualInvocation = app.ManualInvocation;
                                app.ManualInvocation = Convert.ToBoolean( appKey.GetValue( RegistryValues.PlugIn.ManualInvocation, manualInvocation ) );
                                appKey.Close();
                            }
                        }
                    }

                    hklm.Close();
                }
            }

            // The query is deferred: it runs when the caller enumerates it, after the registry
            // values above have been applied.
            return
            (
                from item in this.settings.Value.Applications
                where item.Enabled
                select new PlugInInfo
                {
                    Name = item.Name + " - " + this.ContractName,
                    ContractName = this.ContractName,
                    DisplayName = item.Name + " - " + this.TypeDisplayName,
                    TypeDisplayName = this.TypeDisplayName,
                    InstanceName = item.Name,
                    Assembly = Assembly.GetExecutingAssembly().ManifestModule.Name,
                    Dictation = item.Dictation,
                    ExclusiveInstance = this.ExclusiveInstance,
                    ManualInvocation = item.ManualInvocation,
                    AllowManualInvocation = true
                }
            );
        }

        private static TCPSettings GetSettings()
        {
            // Blocks on the asynchronous settings fetch through Result.
            var tcpSettings = (TCPSettings)PlugInProviderBase.Agent.EnterpriseSession.Settings.GetModeledPlugInSettings( "TCP", typeof( TCPSettings ), false ).Result;

            // Stores the same settings object in SettingSynchroniser's private static tcpSettings
            // field through reflection.
            var field = typeof( SettingSynchroniser ).GetField( "tcpSettings", BindingFlags.NonPublic | BindingFlags.Static );
            field.SetValue( null, tcpSettings );

            return tcpSettings;
        }

        #endregion IPlugInProvider Members
    }
}
