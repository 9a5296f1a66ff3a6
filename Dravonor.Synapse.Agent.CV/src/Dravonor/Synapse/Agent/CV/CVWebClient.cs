using System;
using System.Net;

namespace Dravonor.Synapse.Agent.CV
{
    internal class CVWebClient : WebClient
    {
        /// <summary>  
        /// Creates a web request with an extended timeout.
        /// </summary>  
        /// <returns>the configured web request</returns>  
        protected override WebRequest GetWebRequest(Uri uri)
        {
            WebRequest objWebRequest = base.GetWebRequest(uri);
            // 1800000 ms equals 30 minutes per request, to allow large image downloads.
            objWebRequest.Timeout = 1800000;

            return objWebRequest;
        }
    }
}
