/*
 * Extends IAgentInternal with connection, data-source, local messaging, version and logging
 * members. Several are settable so the agent's dialogs and helpers can change them.
 */
using System;
using System.Diagnostics;
using Dravonor.Synapse.Agent.PlugIn.Models;

namespace Dravonor.Synapse.Agent.Interfaces
{
    /// <summary>
    /// The agent's connection, messaging and logging state, for its dialogs and session helpers.
    /// </summary>
    internal interface IAgentInternalEx : IAgentInternal
    {
        string Status { get; set; }

        string ServerName { get; set; }

        string DataSource { get; }

        bool PreferHttp { get; }

        bool UseLocalMessaging { get; }

        int LocalMessagingPortHttp { get; }

        int LocalMessagingPortHttps { get; }

        string LocalMessagingHostName { get; }

        string LocalMessagingHostNameHttps { get; }

        string LocalMessagingAddress { get; }

        PlugInBroker Broker { get; }

        IDataSourceManager DataSourceManager { get; }

        IWebLauncherEx WebLauncher { get; }

        FileVersionInfo FileInfo { get; }

        string PriorVersion { get; set; }

        Messages.Logging.Settings SynapseLogsSettings { get; set; }

        /// <summary>
        /// new hides the inherited member of the same name with a get/set property.
        /// </summary>
        new TraceEventType DesktopLogSeverity { get; set; }

        bool TraceCommunication { get; set; }

        /// <summary>
        /// Its signature matches EventHandler, so it can be attached directly to a menu item's or
        /// button's event.
        /// </summary>
        void Restart(object sender, EventArgs e);
    }
}
