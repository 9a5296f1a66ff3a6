/*
 * Message manager variant whose initialization takes only a server URL.
 */
using System.Threading.Tasks;
namespace Dravonor.Synapse.Messaging.Interfaces
{
    public interface IVXMessageManager : IMessageManager
    {
        Task InitializeAsync(string serverUrl);
    }
}
