/*
 * Defines severity levels and tray notification contracts that extend the tooltip contract with a
 * title, keyed messages with a severity, update suspension and an entry lifetime, plus callbacks
 * for when the tooltip is shown, hidden or faded.
 */
using System.Collections.Concurrent;

namespace Dravonor.Synapse.XAML.Interfaces
{
    public enum Severity
    {
        None = 0,//<No icon
        Error = 1, //<An error icon
        Warning = 2, //<A warning icon
        Information = 3, //<An information icon
        /// <summary>
        /// Normal is an alias of None, so both have the value 0.
        /// </summary>
        Normal = None,
    }

    public interface ITrayNotification : IToolTip
    {
        string Title { get; set; }
        bool ShowWhenTextUpdated { get; set; }
    }

    public interface ITrayNotificationEx : ITrayNotification, IToolTip
    {
        Severity Severity { get; set; }
        void AddMessage(string key, string message, Severity severity);
        void RemoveMessage(string key);
        void Clear();
        bool SuspendUpdate { get; set; }
        uint EntryLifetime { get; set; }
    }

    public interface ITrayNotifyEvents
    {
        void ToolTipShown();

        void ToolTipHiden();

        void ToolTipFaded();
    }
}
