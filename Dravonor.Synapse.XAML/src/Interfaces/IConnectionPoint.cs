/*
 * Contract for registering a connection object and removing it by its returned id.
 */
namespace Dravonor.Synapse.XAML.Interfaces
{
    public interface IConnectionPoint
    {
        uint Advise(object connection);
        bool Unadvise(uint id);
    }
}
