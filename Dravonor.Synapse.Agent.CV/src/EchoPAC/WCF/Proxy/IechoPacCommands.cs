/*
 * Defines a contract for commands against an external process, along with the startup outcome
 * codes it reports. Implementations expose a settable cancellation source, asynchronous state
 * changes, waiting on a process's boot, and a heartbeat setting.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace EchoPAC.WCF.Proxy
{
    public enum eEchoPacStarted
    {
        /// <summary>
        /// NULLVALUE is 0, so default(eEchoPacStarted) reports no outcome. The other codes are
        /// spaced 100 apart.
        /// </summary>
        NULLVALUE = 0,
        STARTED = 100,
        BOOTTIMEOUT = 200,
        WARNINGTIMEOUT = 300,
        WCFTIMEOUT = 400,
        NOTLOADED = 500,
    }


    public interface IEchopacCommands : IDisposable
    {
        CancellationTokenSource CancelTokenSource { get; set; }
        void IntializeCancellationToken();
        Task<bool> SetState(string runState, string info, string requiredNotification = null);
        Task<eEchoPacStarted> WaitForBootProcess(Process applicationProcess, CancellationToken ct);
        bool SetHeartbeat(int seconds);
    }
}
