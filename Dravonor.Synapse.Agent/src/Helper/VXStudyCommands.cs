/*
 * ChangeStudy opens a study only after its accession number is found through the data sources;
 * otherwise it closes every open study. Closing is a single message sent under the
 * COMMANDS_CLOSESTUDIES key.
 */
using Dravonor.Synapse.Agent.PlugIn.Helper;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using System.Diagnostics;

namespace Dravonor.Synapse.Agent.Helper
{
  class VXStudyCommands : StudyCommands
  {
    internal VXStudyCommands(IAgent agent) : base(agent)
    {
    }

    public override void ChangeStudy(string accessionNumber, bool autoWinLogin = true, string dataSource = null)
    {
      // Surrounding spaces are removed before the lookup and before the study is opened.
      accessionNumber = accessionNumber.Trim();

      var dataSources = ExecuteDataSource();

      var wfeStudy = GetStudyByAccession(accessionNumber, dataSource, dataSources);

      if (wfeStudy != null)
      {
        Trace.TraceInformation("StudyCommand.ChangeStudy:  Switching to study " + accessionNumber);

        OpenStudy(accessionNumber, autoWinLogin, dataSource);
      }
      else
      {
        Trace.TraceError("StudyCommand.ChangeStudy: Workflow Engine request failed. Unable to validate study therefore study " + accessionNumber + " will not be opened.");

        // A failed lookup closes all studies instead of leaving the previous one open.
        CloseStudy();
      }
    }

    public override void CloseStudy()
    {
      // send empty string closes all studies
      agent.MessageHandler.SendMessage("", "COMMANDS_CLOSESTUDIES");
    }
  }
}
