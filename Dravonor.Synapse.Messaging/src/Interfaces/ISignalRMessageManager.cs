using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Dravonor.Synapse.Messaging.Interfaces
{
	/// <summary>
	///  Message Agent that defines all functions the plugin messagers should have
	/// 
	/// </summary>
	public interface ISignalRMessageManager : IMessageManager
    {
        /// <summary>
        /// The id used for the group that this manager's messages go to.
        /// </summary>
        String DesktopSessionID { get; }
        String ServerName { get;  }
        /// <summary>
        /// Must complete before messages are sent or listened for.
        /// </summary>
        Task InitializeAsync(string ssoUrlsHttp, string ssoUrlsHttps, string originUrl, string localHostServerName, int localHostPortNumber, bool useLocalHttps);
        void RefreshHeaders(IDictionary<string, string> headers);
    }
}
