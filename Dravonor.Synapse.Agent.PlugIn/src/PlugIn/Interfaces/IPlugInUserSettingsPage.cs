using System.Windows.Forms;

namespace Dravonor.Synapse.Agent.PlugIn.Interfaces
{
    /// <summary>
    /// Receives the new dirty state.
    /// </summary>
    public delegate void DirtyEventHandler( bool dirty );

    /// <summary>
    /// One settings tab; Initialize reads the server values and InitializeLocal the local ones, and
    /// Save writes only dirty values.
    /// </summary>
    public interface IPlugInUserSettingsPage
    {
        /// <summary>
        /// Event notification for a page setting that has changed and is dirty
        /// </summary>
        event DirtyEventHandler Dirty;
        /// <summary>
        /// Set true when the user has changed a setting from its initial value
        /// </summary>
        bool IsDirty { get; }
        /// <summary>
        /// Applications can use this field to indicate that they need to be
        /// restarted when a settings change occurs
        /// </summary>
        bool NeedRestart { get; }
        /// <summary>
        /// Switches the dialog's 'OK' button caption to 'Save'
        /// </summary>
        bool CanSave { get; }
        /// <summary>
        /// TabPage containing all settings UI.  'PlugInSettingsResources.xaml' is available in the PlugIn Sdk
        /// Run the 'Generate Plugin' project template with PlugIn Options enabled to use some common templates
        /// </summary>
        TabPage Page { get; }
        /// <summary>
        /// Deprecated! Included for legacy reasons
        /// </summary>
        string PlugInName { get; }
        /// <summary>
        /// Initializes all settings by retrieving their value from the server
        /// </summary>
        void Initialize();
        /// <summary>
        /// Initializes all settings by retrieving their local values
        /// </summary>
        void InitializeLocal();
        /// <summary>
        /// Saves all dirty settings to the server
        /// </summary>
        void Save();
    }
}
