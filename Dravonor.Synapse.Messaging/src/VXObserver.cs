using Dravonor.Synapse.Messaging.Interfaces;

namespace Dravonor.Synapse.Messaging
{
    /// <summary>
    /// Process listener of message from synapse
    /// </summary>
    public class VXObserver : Observer
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message">Instance of IMessage to use to register the MessageReceived event handler</param>
        /// <param name="eventLogger">Instance of IEventLogger to log events</param>
        public VXObserver(IMessage message, IEventLogger eventLogger)
            : base(eventLogger)
        {
            // The handler stays attached to message for as long as message is alive.
            message.MessageReceived += MessageReceived;
        }
    }
}
