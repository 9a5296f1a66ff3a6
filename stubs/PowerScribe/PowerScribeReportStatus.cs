// Stand-in for the dictation client's status of a report that is open in it.
using Commissure.PACSConnector.Interfaces;

namespace Commissure.PACSConnector
{
    public enum PowerScribeReportStatus
    {
        Open = ReportStatus.Pending,
    }
}
