using Dravonor.Synapse.VxAgent.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Dravonor.Synapse.VxAgent.Agent
{
  public class CopyInstallationLogsRunner: Runner
  {
    public delegate void CallbackDelegate();

    /*
     * This 'runner' collects Synapse installation logs so that the VxAgent can tell whether an upgrade has succeeded.
     * After an initial delay it makes up to max attempts, one per period, then makes a final attempt after a longer delay.
     * Each attempt:
     * - reads installation log source folder paths from the installation logs paths file
     * - adds the SystemTemp folder if it exists
     * - scans each folder for msi*.log files
     * - keeps the files that are recent enough and whose content matches the Synapse installer log heuristic
     *   (files are read while allowing shared access, since the installer may still hold them open)
     * - copies those logs to a folder under the Synapse VxAgent state folder
     * - on the final attempt, deletes the installation logs paths file
     * In the process, the runner also logs its progression to a text file.
     */
    public CopyInstallationLogsRunner(): base("installation-logs-collector") { }

    private void LogCollectionMessage(string message)
    {
      try
      {
        Directory.CreateDirectory(Path.GetDirectoryName(CollectionLogFilePath));
        File.AppendAllText(CollectionLogFilePath, $"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")} {message}\n");
      }
      catch (Exception e)
      {
        Log.Error($"{LoggingId} failed writing message {message} to {CollectionLogFilePath} - {e.DeepMessage()}");
      }
    }

    /// <summary>
    /// The retry loop stops on the first success, after MaxAttempts attempts, or on cancellation.
    /// The final attempt still follows one hour later, unless cancellation is requested first.
    /// </summary>
    protected override async Task Run(CancellationToken cancellationToken)
    {
      Log.Debug($"{LoggingId} started");
      await TaskUtil.WhenCompletedOrCanceled(Task.Delay(InitialDelayMs, cancellationToken));
      if (!cancellationToken.IsCancellationRequested)
      {
        // AttemptNo is incremented inside the attempt, so the check here sees the count that
        // includes the attempt just made.
        while (!AttemptInstallationLogCollection(false) && (AttemptNo < MaxAttempts))
        {
          await TaskUtil.WhenCompletedOrCanceled(Task.Delay(PeriodMs, cancellationToken));
          if (cancellationToken.IsCancellationRequested)
          {
            break;
          }
        }
      }

      // This delay runs even when the retry loop succeeded, because only the final attempt deletes
      // the paths file.
      await TaskUtil.WhenCompletedOrCanceled(Task.Delay(FinalCollectionDelayMs, cancellationToken));
      if (!cancellationToken.IsCancellationRequested)
      {
        AttemptInstallationLogCollection(true);
      }

      Log.Debug($"{LoggingId} completed");
    }

    /// <summary>
    /// returns true if the status of the collection aspect of this implementation shouldn't trigger further repetition of collection attempts
    /// </summary>
    /// <param name="finalizeCollection"></param>
    /// <returns></returns>
    private bool AttemptInstallationLogCollection(bool finalizeCollection)
    {
      try
      {
        ++AttemptNo;

        if (!File.Exists(InstallationLogsPathsFilePath))
        {
          // A missing paths file together with an existing logs folder means a previous run
          // already finalized the collection.
          if (Directory.Exists(InstallationLogsFolderPath))
          {
            Log.Debug($"{LoggingId} installation log collection has already been completed and finalized");
            return true;
          }
          else
          {
            Log.Debug($"{LoggingId} installation logs have not been collected but cannot be collected now since {InstallationLogsPathsFilePath} does not exist");
            return false;
          }
        }

        var message = $"collecting Synapse installation logs";
        Log.Info($"{LoggingId} {message}");
        LogCollectionMessage(message);

        var installationLogSourcePaths = new List<string>();
        {
          try
          {
            // Blank lines are dropped and duplicate paths are removed; the comparison here is
            // case-sensitive.
            installationLogSourcePaths.AddRange(ReadFileText(InstallationLogsPathsFilePath).Trim().Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Distinct());
          }
          catch (Exception e)
          {
            Log.Error($"{LoggingId} failed reading {InstallationLogsPathsFilePath} - {e.DeepMessage()}");
            return false;
          }
          Log.Info($"{LoggingId} found {InstallationLogsPathsFilePath}");
          // Explicitly add SystemTemp folder if it exists in the event that installationLogsPaths.txt wasn't updated with this edge case
          if (Directory.Exists(SystemTempFolderPath))
          {
            // The comparison ignores case, because Windows paths are case-insensitive.
            if (installationLogSourcePaths.Find(delegate (string path) { return string.Compare(path, SystemTempFolderPath, true) == 0; }) == null)
            {
              Log.Debug($"{LoggingId} adding {SystemTempFolderPath} to the list of log source paths to scan");
              installationLogSourcePaths.Add(SystemTempFolderPath);
            }
          }
        }

        LogCollectionMessage($"paths:\n\t{string.Join("\n\t", installationLogSourcePaths)}");

        var potentialInstallerLogPaths = new List<string>();
        foreach (var logsSourcePath in installationLogSourcePaths)
        {
          // didn't bother checking if directory exists because exception handling below seemed sufficient
          try
          {
            // One folder that is present but unreadable aborts the whole attempt. A folder that
            // does not exist is ignored.
            potentialInstallerLogPaths = potentialInstallerLogPaths.Concat(Directory.EnumerateFiles(logsSourcePath, "msi*.log")).ToList();
          }
          catch (DirectoryNotFoundException)
          {
            // don't log anything - not every potential installer log folder will exist
          }
          catch (Exception e)
          {
            // physical read errors bubble up to this point
            Log.Error($"{LoggingId} failed enumerating files in {logsSourcePath} - {e.DeepMessage()}");
            return false;
          }
        }

        var now = DateTime.Now;
        int ioErrorCount = 0;
        var filePathsToCopy = potentialInstallerLogPaths.Where(delegate (string filePath)
        {
          try
          {
            var creationTime = File.GetCreationTime(filePath);
            // Files created more than 72 hours before this attempt are skipped.
            if (creationTime < now.Subtract(MaxSynapseInstallerLogFileAge))
            {
              Log.Debug($"{LoggingId} skipping {filePath} because it's too old - creation time {creationTime} is earlier than cutoff time {now.Subtract(MaxSynapseInstallerLogFileAge)}");
              return false;
            }

            // Reading each full file is needed for the content check; read errors count toward
            // ioErrorCount.
            var content = ReadFileText(filePath);
            if (!MatchSynapseInstallerLogFileContent.IsMatch(content))
            {
              Log.Debug($"{LoggingId} skipping {filePath} because its content doesn't match the Synapse installation log pattern");
              return false;
            }

            Log.Debug($"{LoggingId} found Synapse installation log file {filePath}");
            return true;
          }
          catch (Exception e) // physical read errors bubble up to this point
          {
            Log.Error($"{LoggingId} failed reading potential Synapse installation log file {filePath} - {e.DeepMessage()}");
            ++ioErrorCount;
            return false;
          }
        }).ToList();

        int numCopied = 0;
        foreach (var sourceFilePath in filePathsToCopy)
        {
          var fileName = Path.GetFileName(sourceFilePath);
          var destinationFilePath = Path.Combine(InstallationLogsFolderPath, fileName);
          try
          {
            Log.Info($"{LoggingId} copying Synapse installation log file from {sourceFilePath} to {destinationFilePath}");
            Directory.CreateDirectory(InstallationLogsFolderPath);
            CopyFile(sourceFilePath, destinationFilePath);
            LogCollectionMessage($"copied {sourceFilePath}");
            ++numCopied;
          }
          catch (Exception e)
          {
            // log write access errors bubble up to this point
            Log.Error($"{LoggingId} failed copying Synapse installation log file from {sourceFilePath} to {destinationFilePath} - {e.DeepMessage()}");
            LogCollectionMessage($"failed copying {sourceFilePath}");
            ioErrorCount += 1;
          }
        }
        // IO errors cause a retry only while attempts remain. The last attempt reports its errors
        // and is still treated as done.
        if ((ioErrorCount != 0) && (AttemptNo < MaxAttempts))
        {
          // IO problems may be just a locking problem that will resolve itself on a later attempt
          var iomessage = "there was at least one IO error - will continue attempting to collect installation logs";
          Log.Debug($"{LoggingId} {iomessage}");
          LogCollectionMessage(iomessage);
          return false;
        }

        message = (ioErrorCount != 0) ? $"done collecting Synapse installation logs with {ioErrorCount} {(ioErrorCount == 1 ? "IO error" : "IO errors")}" : "done collecting Synapse installation logs";
        Log.Info($"{LoggingId} {message}");
        LogCollectionMessage(message);

        try
        {
          // useful in analyzing why an installation didn't complete
          Directory.CreateDirectory(InstallationLogsFolderPath);
          // Copying the paths file into the logs folder keeps it after the finalize step deletes
          // the original.
          CopyFile(InstallationLogsPathsFilePath, Path.Combine(InstallationLogsFolderPath, InstallationLogsPathsFileName));
        }
        catch (Exception e)
        {
          Log.Error($"{LoggingId} error copying {InstallationLogsPathsFilePath} to {InstallationLogsFolderPath} - {e.DeepMessage()}");
        }

        if (finalizeCollection)
        {
          message = "finalizing installation log collection";
          Log.Info($"{LoggingId} {message}");
          LogCollectionMessage(message);
          try
          {
            // After deletion, later attempts take the already-finalized branch above.
            File.Delete(InstallationLogsPathsFilePath);
          }
          catch (Exception e)
          {
            Log.Error($"{LoggingId} error deleting {InstallationLogsPathsFilePath} - {e.DeepMessage()}");
          }
        }
        return true;
      }
      catch (Exception e)
      {
        Log.Error($"{LoggingId} Unexpected error collecting Synapse installation logs - {e}");
        return false;
      }
    }

    private static string InstallationLogsPathsFilePath
    {
      get
      {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Dravonor Medical Systems\Synapse\VxAgent\" + InstallationLogsPathsFileName);
      }
    }

    private static string InstallationLogsFolderPath
    {
      get
      {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Dravonor Medical Systems\Synapse\VxAgent\InstallationLogs");
      }
    }

    private static string SystemTempFolderPath
    {
      get
      {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "SystemTemp");
      }
    }

    private static string CollectionLogFilePath
    {
      get
      {
        return Path.Combine(InstallationLogsFolderPath, "logCollection.log");
      }
    }

    /// <summary>
    /// The destination is overwritten, and it gets the source's last-write time rather than the
    /// copy time.
    /// </summary>
    private static void CopyFile(string sourceFilePath, string destinationFilePath)
    {
      // because these files may be locked, System.IO.File.Copy won't work
      using (var s = File.Open(sourceFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
      {
        using (var d = File.Open(destinationFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
          s.CopyTo(d);
        }
      }
      var writeTime = File.GetLastWriteTime(sourceFilePath);
      File.SetLastWriteTime(destinationFilePath, writeTime);
    }

    /// <summary>
    /// FileShare.ReadWrite allows reading a log that the installer still holds open for writing.
    /// </summary>
    private static string ReadFileText(string filePath)
    {
      using (var file = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
      {
        using (var reader = new StreamReader(file))
        {
          return reader.ReadToEnd();
        }
      }
    }

    private readonly Regex MatchSynapseInstallerLogFileContent = new Regex("synapse", RegexOptions.IgnoreCase); // heuristic
    private readonly TimeSpan MaxSynapseInstallerLogFileAge = new TimeSpan(72, 0, 0);
    private static string InstallationLogsPathsFileName = "installationLogsPaths.txt";

    /// <summary>
    /// This is per-instance state that is never reset, so a runner instance goes through the
    /// attempt sequence once.
    /// </summary>
    private int AttemptNo { get; set; } = 0;

    private const int InitialDelayMs = 30000; // waiting until after Synapse initialization
    private const int PeriodMs = 60000;
    private const int MaxAttempts = 5;

    private const int FinalCollectionDelayMs = 60 * 60 * 1000; // finalize collection with cleanup 60 minutes after the collection attempts
  }
}
