namespace Dravonor.Synapse.RadPortal.Extensions
{
    using System;
    using System.ServiceModel;
    using System.ServiceModel.Dispatcher;
    using System.Xml;

    /// <summary>
    /// Custom IClientMessageInspector implementation to return more informative SOAP fault messages from RadPortal
    /// </summary>
    public class MessageInspector : IClientMessageInspector
    {
        /// <summary>
        /// This method is invoked after a reply message is received but prior to passing it back to the client application
        /// </summary>
        /// <param name="reply">The WCF Message object for the received SOAP response</param>
        /// <param name="correlationState">Correlation state data, if any is necessary</param>
        public void AfterReceiveReply(ref System.ServiceModel.Channels.Message reply, object correlationState)
        {
            // Only replies whose text contains the literal "<soap:Fault>" are parsed, so a fault
            // written with a different namespace prefix passes through unchanged.
            string response = reply.ToString();
            if (!string.IsNullOrEmpty(response) && response.Contains("<soap:Fault>"))
            {
                // Load the SOAP response text into an XML document
                XmlDocument doc = new XmlDocument();
                // With no resolver, parsing the reply never fetches external DTDs or entities.
                doc.XmlResolver = null;
                try
                {
                    doc.LoadXml(response);
                    // GetElementsByTagName matches the qualified name "soap:Reason" literally,
                    // prefix included.
                    if (doc.DocumentElement != null)
                    {
                        // Find the 'Reason' node, which is where RadPortal will give some details of the error
                        XmlElement faultReason = (XmlElement)doc.DocumentElement.GetElementsByTagName("soap:Reason").Item(0);

                        // Read in the reason's contents, if available
                        string details = "";
                        // The reason is read only when it has at most one child node; with several
                        // children, details stay empty and the original reply is returned
                        // untouched.
                        if (faultReason != null && faultReason.ChildNodes.Count <= 1)
                        {
                            details = faultReason.ChildNodes[0].InnerText;
                        }

                        // If available, throw a fault exception message to pass to the calling client with the fault reason
                        if (!string.IsNullOrEmpty(details))
                        {
                            // Throwing here replaces the reply, so the caller gets a
                            // FaultException carrying the reason text.
                            throw new FaultException(details);
                        }
                    }
                }
                catch (FaultException)
                {
                    // Rethrow fault exceptions
                    throw;
                }
                catch (Exception)
                {
                    // Swallow non-fault exceptions and allow them to be handled by the bubbling process
                }
            }
        }

        /// <summary>
        /// Unused
        /// </summary>
        /// <param name="request"></param>
        /// <param name="channel"></param>
        /// <returns></returns>
        public object BeforeSendRequest(ref System.ServiceModel.Channels.Message request, IClientChannel channel)
        {
            // This null is what WCF passes back to AfterReceiveReply as correlationState.
            return null;
        }
    }
}
