/*
 * Plain settings bag for a SignalR connection: a name, URL, authentication flag, header map and
 * query string text.
 */
using System.Collections.Generic;

namespace Dravonor.Synapse.Messaging.Objects
{
    public class SignalR
    {
        public bool Authenticate { get; set; }

        public string Name { get; set; }

        public string Url { get; set; }

        public IDictionary<string, string> Headers { get; set; }

        public string QueryStrings { get; set; }

    }
}
