/*
 * Drives an external HttpServiceConfig.exe to query, reserve and set up HTTPS bindings, host
 * entries, URL reservations and TLS state. The tool is found in the registry's install directory,
 * or else beside the running program. Each public method wraps one or more tool runs in Task.Run,
 * waits for the exit, and turns the exit code into a bool result or an SSLConfigException.
 * VerifyAsync runs four queries in parallel and merges their failure flags into one exception. The
 * editing methods relaunch the tool with the runas verb when the current token lacks the
 * Administrators role, and they pass quoted text arguments through EscapeQuotedArgument first.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dravonor.Synapse.Agent.PlugIn.Helper;
using Microsoft.Win32;

namespace Dravonor.Synapse.Agent.Helper
{
	internal class SSLConfig
	{
		// Executable path
		public static string HttpServiceConfigPath
		{
			get
			{
				// This is the fallback used when the registry key or its InstallDir value is
				// absent: the directory holding the running executable.
				String installedPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);

				RegistryKey regKey = Registry.LocalMachine.OpenSubKey(RegistryKeys.DesktopAgent);
				if (regKey != null)
				{
					using (regKey)
					{
						// The default argument of GetValue keeps the fallback when the value is
						// missing. The path is read again on every access and is never cached.
						installedPath = (string)regKey.GetValue(RegistryValues.DesktopAgent.InstallDir, installedPath);
						regKey.Close();
					}
				}

				return Path.Combine(installedPath, "HttpServiceConfig.exe");
			}
		}

		// Escapes a value placed inside double quotes on a command line so it stays one argument
		private static string EscapeQuotedArgument(string value)
		{
			// Null or empty passes through unchanged, so string.Format writes nothing between the
			// caller's surrounding quotes.
			if (string.IsNullOrEmpty(value))
				return value;

			// Backslashes directly before a quote are doubled and the quote gets its own
			// backslash, following Windows command-line parsing. For example, a"b becomes a\"b,
			// and a\"b becomes a\\\"b.
			value = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
			// Trailing backslashes are doubled so they cannot escape the closing quote the caller
			// adds. For example, C:\dir\ becomes C:\dir\\.
			value = Regex.Replace(value, @"(\\+)$", @"$1$1");
			return value;
		}

		//******************************************************************************
		//* MethodName	: AdminRequiresElevation
		//* Purpose		: Checks if user is an admin and if they need elevation 
		//*			  
		//* Outputs		: true if their elevation is required, false otherwise
		//******************************************************************************	
		public static bool AdminRequiresElevation()
		{
			var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
			// This is true whenever the current token is not in the Administrators role, so under
			// UAC an unelevated administrator also gets true.
			return !principal.IsInRole(WindowsBuiltInRole.Administrator);
		}

		//******************************************************************************
		//* MethodName	: VerifyAsync
		//* Purpose		: Runs asynchronous tasks to verify SSL configurations 
		//******************************************************************************	
		public static Task VerifyAsync(string host, string address, int port)
		{
			// The four queries below run concurrently on the thread pool. Each throws an
			// SSLConfigException whose code is picked from the tool's exit code.
			var taskSSL = Task.Run(() =>
			{
				Process process = new Process();
				process.StartInfo.FileName = HttpServiceConfigPath;
				process.StartInfo.Arguments = string.Format("/queryssl /addr {0} /port {1}", address, port);
				process.StartInfo.CreateNoWindow = true;
				process.StartInfo.UseShellExecute = false;
				process.StartInfo.RedirectStandardOutput = true;
				process.StartInfo.RedirectStandardError = true;

				process.Start();
				process.WaitForExit();
				// The hex exit codes are compared as signed ints through unchecked casts because
				// ExitCode is an int. The specific codes are checked before the generic nonzero
				// case.
				if (process.ExitCode == unchecked((int)0x80070002))
				{
					throw new SSLConfigException(SSLConfigExceptionCode.failedSSLBindingNotFound, process);
				}
				else if (process.ExitCode == 1)
				{
					throw new SSLConfigException(SSLConfigExceptionCode.failedCertNotFound, process);
				}
				else if (process.ExitCode != 0)
				{
					throw new SSLConfigException(SSLConfigExceptionCode.failedSSLQuery, process);
				}
			});

			var taskHost = Task.Run(() =>
			{
				Process process = new Process();
				process.StartInfo.FileName = HttpServiceConfigPath;
				process.StartInfo.Arguments = string.Format("/queryhost /host {0} /addr {1}", host, address);
				process.StartInfo.CreateNoWindow = true;
				process.StartInfo.UseShellExecute = false;
				process.StartInfo.RedirectStandardError = true;

				process.Start();
				process.WaitForExit();
				if (process.ExitCode == 1)
				{
					throw new SSLConfigException(SSLConfigExceptionCode.failedHostNotFound, process);
				}
				else if (process.ExitCode != 0)
				{
					throw new SSLConfigException(SSLConfigExceptionCode.failedHostQuery, process);
				}
			});

			var taskUrl = Task.Run(() =>
			{
				Process process = new Process();
				process.StartInfo.FileName = HttpServiceConfigPath;
				process.StartInfo.Arguments = string.Format("/queryurl /host {0} /port {1}", host, port);
				process.StartInfo.CreateNoWindow = true;
				process.StartInfo.UseShellExecute = false;
				process.StartInfo.RedirectStandardError = true;

				process.Start();
				process.WaitForExit();
				if (process.ExitCode == 1)
				{
					throw new SSLConfigException(SSLConfigExceptionCode.failedUrlAccessDenied, process);
				}
				else if (process.ExitCode == unchecked((int)0x80070490))
				{
					throw new SSLConfigException(SSLConfigExceptionCode.failedUrlNotFound, process);
				}
				else if (process.ExitCode != 0)
				{
					throw new SSLConfigException(SSLConfigExceptionCode.failedUrlQuery, process);
				}
			});

			var taskTLS = Task.Run(() =>
			{
				Process process = new Process();
				process.StartInfo.FileName = HttpServiceConfigPath;
				process.StartInfo.Arguments = "/querytls";
				process.StartInfo.CreateNoWindow = true;
				process.StartInfo.UseShellExecute = false;
				process.StartInfo.RedirectStandardOutput = true;
				process.StartInfo.RedirectStandardError = true;

				process.Start();
				process.WaitForExit();
				if (process.ExitCode == 1)
				{
					throw new SSLConfigException(SSLConfigExceptionCode.failedTLSInvalid, process);
				}
				else if (process.ExitCode != 0)
				{
					throw new SSLConfigException(SSLConfigExceptionCode.failedTLSQuery, process);
				}
			});

			Task[] tasks = new Task[]
			{
                taskSSL,
                taskHost,
                taskUrl,
                taskTLS
            };

			// ContinueWith with no options runs after all four tasks finish, whatever their
			// outcome. The returned task faults only if this continuation throws.
			return Task.WhenAll(tasks).ContinueWith(t =>
			{
				uint verificationResult = 0u;
				foreach (var task in tasks)
				{
					// Each SSLConfigException is logged and its VerificationResult flags are ORed
					// in, so failures carrying 0x1 and 0x4 give 0x5. Any other exception is logged
					// but left unhandled, so Handle rethrows it and the loop stops before later
					// tasks are merged.
					if (task.IsFaulted)
						task.Exception.Handle(e =>
						{
							bool handled = false;
							SSLConfigException sslEx = e as SSLConfigException;

							if (sslEx == null)
							{
								Logger.Error("Failed to check SSL configuration.", e);
							}
							else
							{
								Logger.Error(sslEx.Message);

								verificationResult |= (uint)sslEx.VerificationResult;
								handled = true;
							}

							return handled;
						});
				}

				// Zero here means no task faulted. Any nonzero value becomes one combined
				// exception holding every collected flag.
				if (verificationResult != 0u)
				{
					throw new SSLConfigException(verificationResult);
				}
			});
		}

		//******************************************************************************
		//* MethodName	: DoesUrlReservationExistForAddress
		//* Purpose		: Runs an asynchronous task to check if there is an URL reservation
		//*               for a specified address
		//******************************************************************************	
		public static Task<bool> DoesUrlReservationExistForAddress(String address, int port)
		{
			var UrlReservationExists = Task.Run(() =>
			{
				bool exists = false;
				Process process = new Process();
				process.StartInfo.FileName = HttpServiceConfigPath;
				process.StartInfo.Arguments = string.Format("/findurl /addr {0} /port {1}", address, port);
				process.StartInfo.CreateNoWindow = true;
				process.StartInfo.UseShellExecute = false;
				process.StartInfo.RedirectStandardOutput = true;
				process.StartInfo.RedirectStandardError = true;

				process.Start();
				// Output reading starts before WaitForExit, so the text is collected while the
				// tool runs. Its result is fetched only on the success path.
				Task<string> outputTask = process.StandardOutput.ReadToEndAsync();
				process.WaitForExit();

				// Exit 1 returns false, exit 0 returns true and logs the tool's output, and any
				// other code faults the task.
				if (process.ExitCode == 1)
				{
					exists = false; // Error
				}
				else if (process.ExitCode == 0) // URL Reservation Exists
				{
					// Print out result
					Logger.Error(String.Format("A URL reservation exists at address {0}:{1}.", address, port));
					if (process.StandardOutput != null)
					{
						// Errors while reading the output are swallowed, so logging cannot change
						// the true result.
						try
						{
							Logger.Error(outputTask.Result);
						}
						catch (Exception)
						{ }
					}

					exists = true;
				}
				else
				{
					throw new SSLConfigException(SSLConfigExceptionCode.failedUrlQuery, process);
				}

				return exists;
			});

			return UrlReservationExists;
		}

		//******************************************************************************
		//* MethodName	: EditPermissionsAsync
		//* Purpose		: Runs an asynchronous task to edit URL ACLs permissions
		//******************************************************************************	
		public static Task<bool> EditPermissionsAsync(IntPtr parentHandle, string host, int port, string urlReservationName, string urlAclName)
		{
			var task = Task.Run(() =>
			{
				// This stays false when the tool exits with 1. Exit 0 sets it to true, and any
				// other code is logged and thrown as failedEditUrlAcl.
				bool added = false;

				Process process = new Process();
				process.StartInfo.FileName = HttpServiceConfigPath;
				// With ErrorDialog false, Windows shows no dialog of its own if the tool cannot be
				// started.
				process.StartInfo.ErrorDialog = false;

				// The parent window handle is written as hex without a prefix, so handle 0x1A2B
				// becomes 1A2B. The name arguments are escaped because they sit inside quotes.
				process.StartInfo.Arguments = string.Format(
					"/editurl /host {0} /port {1} /urlname \"{2}\" /urlaclname \"{3}\" /urlaclparent \"{4:X}\"",
					host, port, EscapeQuotedArgument(urlReservationName), EscapeQuotedArgument(urlAclName), parentHandle.ToInt64());

				// The runas verb needs UseShellExecute, which rules out redirection, so the hidden
				// window and redirected stderr are set only on the non-elevated path. If the user
				// declines the elevation prompt, Start throws and the task faults.
				if (AdminRequiresElevation())
				{
					process.StartInfo.UseShellExecute = true;
					process.StartInfo.Verb = "runas";
				}
				else
				{
					process.StartInfo.UseShellExecute = false;
					process.StartInfo.CreateNoWindow = true;
					process.StartInfo.RedirectStandardError = true;
				}

				process.Start();
				process.WaitForExit();

				// Success in creating URL Reservation
				if (process.ExitCode == 0)
				{
					added = true;
				}
				// URL reservation already exists or URL/SSL Config failure
				else if (process.ExitCode != 1)
				{
					SSLConfigException ex = new SSLConfigException(SSLConfigExceptionCode.failedEditUrlAcl, process);

					Logger.Error(ex.Message);
					throw ex;
				}

				return added;
			});

			return task;
		}

		//******************************************************************************
		//* MethodName	: ConfigureAsync
		//* Purpose		: Runs an asynchronous task to set SSL configurations
		//******************************************************************************	
		public static Task ConfigureAsync(string host, string address, int port, string hostComment, string certCN, string certFriendlyName)
		{
			var task = Task.Run(() =>
			{
				Process process = new Process();
				process.StartInfo.FileName = HttpServiceConfigPath;

				// Set SSL
				process.StartInfo.Arguments = string.Format(
					"/reconfigall /host {0} /addr {1} /port {2} /comment \"{3}\" /certcn \"{4}\" /certsan \"{4}\" /friendlyname \"{5}\"",
					host, address, port, EscapeQuotedArgument(hostComment), EscapeQuotedArgument(certCN), EscapeQuotedArgument(certFriendlyName));

				// The elevation choice matches EditPermissionsAsync: a shell-executed runas launch
				// without redirection, or a hidden window with redirected stderr.
				if (AdminRequiresElevation())
				{
					process.StartInfo.UseShellExecute = true;
					process.StartInfo.Verb = "runas";
				}
				else
				{
					process.StartInfo.UseShellExecute = false;
					process.StartInfo.CreateNoWindow = true;
					process.StartInfo.RedirectStandardError = true;
				}

				process.Start();
				process.WaitForExit();

				// Any nonzero exit, including 1, is logged and thrown, so there is no
				// partial-success result.
				if (process.ExitCode != 0)
				{
					SSLConfigException ex = new SSLConfigException(SSLConfigExceptionCode.failedConfigSSL, process);

					Logger.Error(ex.Message);
					throw ex;
				}
			});

			return task;
		}
	}
}
