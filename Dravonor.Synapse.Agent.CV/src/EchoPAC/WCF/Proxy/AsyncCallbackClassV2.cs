/**************************************************************************************************
 * 
 *	AsyncCallbackClassV2   V2.1.0.0.0
 *
 *	Asynchronous WCF Callback event handler class
 *
 **************************************************************************************************/


using System.ServiceModel;
using Dravonor.Synapse.Agent.CV.EchoPacServiceReferenceV2;

namespace EchoPAC.WCF.Proxy
{
    /// <summary>
    /// WCF creates no instances of this class; it is handed to the InstanceContext, and each
    /// callback is passed on to the static handler.
    /// </summary>
    class AsyncCallbackClassV2 : IWcfPackageServiceAsyncCallback
    {

        /// <summary>
        /// Intercept an event notification from the EPPC controller.  Pass the notification on to the
        /// support class implementation.
        /// </summary>
        /// <param name="eventName">the name of the event that triggered this notification</param>
        /// <param name="obj">An object specifying an ID</param>
        /// <param name="data">A data payload</param>
        public void NotificationCallback(string eventName, object obj, object data)
        {
            EchopacCommandsV2.NotificationCallbackHandler(eventName, obj, data);
        }
    }
}
