/*
 * Routes log messages either to log4net or, when UseInMemoryLog is set, to a locked in-memory list
 * of timestamped lines. Each level method checks UseInMemoryLog on every call. The log4net path
 * goes through the Logger property, which builds a logger on first use and rebuilds it whenever
 * LogName has changed since the last build. Building configures log4net from the .config file and,
 * if a log name is set, points each file appender at the new file name. In-memory lines are read
 * back through regex filters keyed on the level label after the timestamp, and
 * GetAndClearInMemoryLog drains them.
 */
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Repository.Hierarchy;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;

namespace Dravonor.Synapse.VxAgent
{
	/// <summary>
	/// Static helper around log4net.
	/// 
	/// - log4net is configured from the "log4net" section of the entry assembly's .config file,
	///   or of this assembly's .config file when the entry assembly has none.
	/// 
	/// - When LogName is set, every file appender is redirected to "VxAgent.{LogName}.log"
	///   in the folder it was configured with.
	/// 
	/// - With UseInMemoryLog set, messages are kept in memory instead and can be read back
	///   filtered by level.
	/// </summary>
	public static class Log
	{
		private const string MatchStartOfLineTime = @"^[^ ]+ [^ ]+ ";
		private const string LookbehindStartOfLineTime = @"(?<=^[^ ]+ [^ ]+ )";

		/// <summary>
		/// Every access may rebuild the logger, so each level method picks up a LogName change on
		/// its next log4net call.
		/// </summary>
		private static ILog Logger
		{
			get
			{
				return GetUpdatedLogger();
			}
		}

		public static string LogName
		{
			get { return _logName; }
			set
			{
				_logName = value;
				// Only records the wanted file name; the appenders are switched lazily by
				// GetUpdatedLogger. Null or empty maps to "", which leaves file appenders at their
				// configured names; e.g. "Main" gives "VxAgent.Main.log".
				_newLogFileName = string.IsNullOrEmpty(_logName) ? "" : "VxAgent." + _logName + ".log";
			}
		}

		public enum DetailCategory
		{
			SocketIoClientConnection, SocketIoClientTransport, Collection, EmitUpdate, VacTransport, SystemModelUpdate
		}
		/// <summary>
		/// DebugDetail writes only categories in this set; by default that is just
		/// SocketIoClientConnection.
		/// </summary>
		public static ISet<DetailCategory> ShowDetailCategories = new HashSet<DetailCategory> { DetailCategory.SocketIoClientConnection };

		/// <summary>
		/// In memory mode this is true whatever the configured level, so debug messages guarded by
		/// it are always built and stored.
		/// </summary>
		public static bool IsDebugEnabled { get { return UseInMemoryLog || Logger.IsDebugEnabled; } }

		public static void DebugDetail(DetailCategory category, object message)
		{
			if (ShowDetailCategories.Contains(category))
			{
				// Prefixes the category name, e.g. "(Collection) text".
				string detailMessage = string.Format("({0}) {1}", category.ToString(), message);
				if (UseInMemoryLog)
				{
					AddMessage("DEBUG", detailMessage);
				}
				else
				{
					Logger.Debug(detailMessage);
				}
			}
		}

		public static void Debug(object message)
		{
			if (UseInMemoryLog)
			{
				AddMessage("DEBUG", message);
			}
			else
			{
				Logger.Debug(message);
			}
		}

		public static void Error(object message)
		{
			if (UseInMemoryLog)
			{
				AddMessage("ERROR", message);
			}
			else
			{
				Logger.Error(message);
			}
		}
		public static void Fatal(object message)
		{
			if (UseInMemoryLog)
			{
				AddMessage("FATAL", message);
			}
			else
			{
				Logger.Fatal(message);
			}
		}
		public static void Info(object message)
		{
			if (UseInMemoryLog)
			{
				AddMessage("INFO", message);
			}
			else
			{
				Logger.Info(message);
			}
		}
		public static void Warn(object message)
		{
			if (UseInMemoryLog)
			{
				// The label is WARNING, not WARN, because the in-memory filters look for
				// "WARNING:".
				AddMessage("WARNING", message);
			}
			else
			{
				Logger.Warn(message);
			}
		}

		public static bool UseInMemoryLog { get; set; } = false;

		public static bool SendInMemoryLogToConsole { get; set; } = false;

		private static string _logName = "";

		private static IList<string> AllMessages { get; set; } = new List<string>();

		/// <summary>
		/// Guards AllMessages and the logger rebuild; C# lock is reentrant, so
		/// GetAndClearInMemoryLog can call the other locked members while holding it.
		/// </summary>
		private static object LogLock = new object();

		private static void AddMessage(string label, object message)
		{
			// The timestamp has exactly one space inside, so every stored line starts with "<date>
			// <time> LABEL: "; the filters below depend on that shape.
			string messageWithTime = string.Format(
				"{0} {1}: {2}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ffffff"), label, message
			);
			lock (LogLock)
			{
				AllMessages.Add(messageWithTime);
			}
			// Console output happens outside the lock, so with several threads the console order
			// can differ from the stored order.
			if (SendInMemoryLogToConsole)
			{
				Console.WriteLine(messageWithTime);
			}
		}

		/// <summary>
		/// Each lookbehind skips the date and time, so the match value is the line without its
		/// timestamp. Singleline lets .* run across newlines, so a multi-line message is returned
		/// whole.
		/// </summary>
		private static Regex MatchAllMessagesWithoutTime = new Regex(
			@"(?<=^[^ ]+ [^ ]+ ).*",
			RegexOptions.Compiled | RegexOptions.Singleline
		);
		private static Regex MatchInfoWarningAndFatalMessages = new Regex(
			@"(?<=^[^ ]+ [^ ]+ )(?:INFO:|WARNING:|ERROR:|FATAL:).*", 
			RegexOptions.Compiled | RegexOptions.Singleline
		);
		/// <summary>
		/// Keeps the timestamp in the match; the label is searched anywhere after the time rather
		/// than right after it.
		/// </summary>
		private static Regex MatchInfoWarningAndFatalMessagesWithTime = new Regex(
			@"^[^ ]+ [^ ]+ .*(?:INFO:|WARNING:|ERROR:|FATAL:).*", 
			RegexOptions.Compiled | RegexOptions.Singleline
		);
		private static Regex MatchWarningAndFatalMessages = new Regex(
			@"(?<=^[^ ]+ [^ ]+ )(?:WARNING:|ERROR:|FATAL:).*", 
			RegexOptions.Compiled | RegexOptions.Singleline
		);
		private static Regex MatchInfoMessages = new Regex(
			@"(?<=^[^ ]+ [^ ]+ )INFO:.*", 
			RegexOptions.Compiled | RegexOptions.Singleline
		);
		private static string MatchingLogLines(Regex re)
		{
			// The lazy Select and Where are enumerated by string.Join inside the lock, so no
			// message can be added mid-enumeration. Lines that do not match are dropped and the
			// rest joined with "\n"; an empty list gives "".
			lock (LogLock)
			{
				IEnumerable<Match> debugInfoMatches = AllMessages.Select(msg => re.Match(msg));
				IEnumerable<Match> savedMatches = debugInfoMatches.Where(match => match.Success);
				return string.Join("\n", savedMatches.Select(match => match.Value));
			}
		}

		public static string InMemoryLog
		{
			get
			{
				return MatchingLogLines(MatchInfoWarningAndFatalMessages);
			}
		}
		/// <summary>
		/// This is all the messages after the time
		/// </summary>
		public static string InMemoryDebugLog
		{
			get
			{
				return MatchingLogLines(MatchAllMessagesWithoutTime);
			}
		}

		public static string InMemoryLogWithTime
		{
			get
			{
				return MatchingLogLines(MatchInfoWarningAndFatalMessagesWithTime);
			}
		}
		public static string InMemoryInfoLog
		{
			get
			{
				return MatchingLogLines(MatchInfoMessages);
			}
		}
		public static string InMemoryWarningAndFatalLog
		{
			get
			{
				return MatchingLogLines(MatchWarningAndFatalMessages);
			}
		}
		public static string InMemoryDebugLogWithTime
		{
			get
			{
				lock (LogLock)
				{
					return string.Join("\n", AllMessages);
				}
			}
		}
		public static void ClearInMemoryLog()
		{
			lock (LogLock)
			{
				AllMessages = new List<string>();
			}
		}

		/// <summary>
		/// Reads the config file once, on the first use of Value; later edits to the root level are
		/// not seen.
		/// </summary>
		public static Lazy<bool> InMemoryDebugEnabled =
			new Lazy<bool>(GetIfLog4NetDebugEnabledInRoot);

		/// <summary>
		/// Returns the InMemoryDebugLogWithTime if InMemoryDebugEnabled and the InMemoryLogWithTime otherwise,
		/// and clears all messages
		/// </summary>
		public static string GetAndClearInMemoryLog()
		{
			// Holding the lock across the read and the clear means no message added between them
			// is discarded unseen.
			lock (LogLock)
			{
				string logToReturn = (InMemoryDebugEnabled.Value) ?
					(InMemoryDebugLogWithTime) : (InMemoryLogWithTime);
				ClearInMemoryLog();
				return logToReturn;
			}
		}

		/// <summary>
		/// Returns the path of the .config file belonging to the given assembly.
		/// </summary>
		/// <param name="assembly"></param>
		/// <returns></returns>
		private static string GetAssemblyConfigFilePath(Assembly assembly)
		{
			// CodeBase is a file URI; unescaping turns e.g. %20 back into spaces, and "Agent.exe"
			// becomes "Agent.exe.config".
			var uriBuilder = new UriBuilder(assembly.CodeBase);
			return Uri.UnescapeDataString(uriBuilder.Path) + ".config";
		}

		private static string GetLog4NetConfigFilePath()
		{
			string configPath;
			var entryAssembly = Assembly.GetEntryAssembly();
			// Falls back to this assembly's file when there is no entry assembly (as under an
			// unmanaged host) or its config file is missing.
			if (entryAssembly != null && File.Exists(GetAssemblyConfigFilePath(entryAssembly)))
			{
				configPath = GetAssemblyConfigFilePath(entryAssembly);
			}
			else
			{
				configPath = GetAssemblyConfigFilePath(Assembly.GetExecutingAssembly());
			}
			return configPath;
		}

		private static bool GetIfLog4NetDebugEnabledInRoot()
		{
			bool debugEnabled = false;
			string configPath = GetLog4NetConfigFilePath();
			try
			{
				XmlDocument xmlDocument = new XmlDocument();
				// With no resolver, external DTDs and entities referenced by the file are not
				// fetched.
				xmlDocument.XmlResolver = null;
				xmlDocument.Load(configPath);
				XmlElement rootElement = xmlDocument.DocumentElement;
				if (rootElement != null)
				{
					// Only the root logger's level counts, compared ignoring case; e.g. "DEBUG" or
					// "all" gives true, "INFO" gives false.
					if (rootElement.SelectSingleNode("log4net/root/level") is XmlElement levelElement)
					{
						string levelValue = levelElement.GetAttribute("value");
						debugEnabled = string.Equals(levelValue, "DEBUG", StringComparison.OrdinalIgnoreCase) ||
							string.Equals(levelValue, "ALL", StringComparison.OrdinalIgnoreCase);
					}
				}
			}
			catch (Exception)
			{
			}
			// A missing file, unreadable XML or absent level element all leave this false.
			return debugEnabled;
		}

		private static ILog GetUpdatedLogger()
		{
			// Double-checked: the unlocked test avoids taking the lock on every call, and the
			// locked retest stops two threads building at once.
			if (_logger == null || _newLogFileName != _logFileName)
			{
				lock (LogLock)
				{
					if (_logger == null || _newLogFileName != _logFileName)
					{
						if (_logger == null)
						{
							// Set only before the first build so log4net layouts can read the
							// process id as the pid property.
							GlobalContext.Properties["pid"] = Process.GetCurrentProcess().Id;
						}

						// Recorded before building so a later LogName change is detected by
						// comparing with _newLogFileName.
						_logFileName = _newLogFileName;
						_logger = MakeLog4NetLogger(_logFileName);
					}
				}
			}
			return _logger;

		}

		private static ILog _logger = null;
		private static string _newLogFileName = "";
		private static string _logFileName = "";

		private static ILog MakeLog4NetLogger(string logFileName)
		{
			// Configure log4net from the assembly's configuration file
			var configPath = GetLog4NetConfigFilePath();
			FileInfo file = new FileInfo(configPath);
			// Without the file, log4net keeps whatever configuration it already has.
			if (file.Exists)
			{
				XmlConfigurator.Configure(file);
			}

			var fileAppender = "";
			var log = LogManager.GetLogger(fileAppender);

			// For each appender defined within the log4net xml config, test if it is a file appender.
			// If it is a file appender, point it to the given log file name within its own folder.
			if (!string.IsNullOrEmpty(logFileName))
			{
				foreach (var appender in LogManager.GetRepository().GetAppenders())
				{
					var fap = appender as FileAppender;
					if (fap != null)
					{
						// E.g. an appender writing logs\agent.log with LogName "Main" moves to
						// logs\VxAgent.Main.log; ActivateOptions makes it open the new file.
						var logdir = Path.GetDirectoryName(fap.File);
						var newFileAppender = Path.Combine(logdir, logFileName);
						fap.File = newFileAppender;
						fap.ActivateOptions();
					}
				}
			}
			// Finally return the base log4net interface for the logger object
			// to be locked down from within the class.
			return log;
		}
	}
}
