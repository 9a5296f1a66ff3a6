// Stand-in for Nuance.IRadWhere: the remoting interface the running dictation client publishes at
// tcp://localhost:9090/Nuance.RadWhere, with the report event it raises and the client-side shim that
// lets a remote event reach a local handler.
using System;

namespace Nuance.RadWhere
{
    public delegate void ReportEventHandler(object sender, ReportEventArgs e);

    public interface IRadWhere
    {
        bool Minimized { get; }

        event ReportEventHandler ReportOpened;
    }

    [Serializable]
    public class AccountInfo
    {
        public string Username { get; set; }
    }

    [Serializable]
    public class ReportEventArgs : EventArgs
    {
        public AccountInfo Signer { get; set; }

        public AccountInfo Dictator { get; set; }
    }

    /// <summary>
    /// Lives in the client; the remote client calls LocallyHandleReportOpened, which raises the
    /// event in the client's own process.
    /// </summary>
    public class ReportOpenedEventWrapper : MarshalByRefObject
    {
        public event ReportEventHandler ReportOpenedArrivedLocally;

        public void LocallyHandleReportOpened(object sender, ReportEventArgs e)
        {
            ReportOpenedArrivedLocally?.Invoke(sender, e);
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
