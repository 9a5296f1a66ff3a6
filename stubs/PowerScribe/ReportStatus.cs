// Stand-in for the report status codes the dictation client passes in its report events.
namespace Commissure.PACSConnector.Interfaces
{
    public enum ReportStatus
    {
        Unknown = 0,
        Error,
        Initializing,
        Blank,
        Pending,
        Provisional,
        Preliminary,
        Final,
        Addended,
    }
}
