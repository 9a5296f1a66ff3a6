/*
 * Attaches behavior only on the client side; the other three IEndpointBehavior hooks do nothing.
 */
namespace Dravonor.Synapse.RadPortal.Extensions
{
    using System.ServiceModel.Channels;
    using System.ServiceModel.Description;
    using System.ServiceModel.Dispatcher;

    /// <summary>
    /// Endpoint behavior that attaches the <see cref="MessageInspector"/> to a RadPortal client endpoint
    /// </summary>
    public class EndpointBehavior : IEndpointBehavior
    {
        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        /// <summary>
        /// WCF calls this while opening a client channel, and a fresh inspector is added each time
        /// it runs.
        /// </summary>
        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            clientRuntime.MessageInspectors.Add(new MessageInspector());
        }

        /// <summary>
        /// Left empty, so applying this to a service endpoint changes nothing.
        /// </summary>
        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }
    }
}
