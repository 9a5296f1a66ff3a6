using System;
using System.Windows.Forms;

namespace Dravonor.Synapse.Agent.Interfaces
{
    /// <summary>
    /// One entry of the tray menu, built afresh each time the menu is.
    /// </summary>
    internal interface IMenuItemProvider : IDisposable
    {
        MenuItem MenuItem { get; }

        bool MenuFollowedBySeperator { get; }
    }
}
