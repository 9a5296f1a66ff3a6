/*
 * Routes log entries to one RemoteTrace per entry FileName. Each trace writes
 * FileName\FileName.log under the WebLogs folder in common application data. Looking up and
 * creating a trace share one lock, so concurrent entries with the same name reuse a single trace.
 * The write itself runs outside the lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using static Dravonor.Synapse.Agent.PlugIn.Models.Messages.Logging;


namespace Dravonor.Synapse.Agent.Helper
{
	static class RemoteLogs
	{
		static List<RemoteTrace> logs = new List<RemoteTrace>();

		static object entryLock = new object();

		static string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dravonor Medical Systems\\Synapse\\WebLogs");

		public static void FlushAll()
		{
			logs.ForEach(log => log.Flush());
		}

		public static void Entry(Entry entry)
		{
			RemoteTrace log;

			lock (entryLock)
			{
				if (!Directory.Exists(directory))
				{
					Directory.CreateDirectory(directory);
				}

				log = GetLog(entry);
			}

			log.Write(entry);
		}

		public static void Entry(Entry entry, DateTime time)
		{
			RemoteTrace log;

			lock (entryLock)
			{
				if (!Directory.Exists(directory))
				{
					Directory.CreateDirectory(directory);
				}

				log = GetLog(entry);
			}

			log.Write(entry, time);
		}

		private static RemoteTrace GetLog(Entry entry)
		{
			// Names are matched exactly, including case.
			var log = logs.SingleOrDefault(e => e.Name == entry.FileName);

			if (log == null)
			{
				string logDirectory = Path.Combine(directory, entry.FileName);
				string logPath = Path.Combine(directory, entry.FileName, $"{ entry.FileName }.log");

				// Rejects names that resolve outside the folder, for example ones with "..\"
				// segments. An empty name also fails, since it resolves to the folder itself.
				if (!IsInsideDirectory(logDirectory) || !IsInsideDirectory(logPath))
				{
					throw new ArgumentException("The log file name must refer to a location inside the web log folder.", nameof(entry));
				}

				if (!Directory.Exists(logDirectory))
				{
					Directory.CreateDirectory(logDirectory);
				}

				log = new RemoteTrace(logPath) { Name = entry.FileName };

				logs.Add(log);
			}

			return log;
		}

		private static bool IsInsideDirectory(string path)
		{
			// The appended separator stops a sibling folder such as WebLogs2 from passing the
			// prefix test. The comparison ignores case.
			string root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

			return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
		}
	}
}
