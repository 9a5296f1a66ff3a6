/*
 * Runs the agent as a Windows service named by InitializeComponent. OnStart moves the working
 * directory to the executable's folder, builds an AgentRunner and keeps the task returned by
 * Start, passing it the token from the shared cancellationTokenSource. OnStop cancels that token,
 * waits up to two seconds for the task and logs a fault or a slow stop. It then schedules the
 * process to exit one second later.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Dravonor.Synapse.VxAgent.Agent;

namespace Dravonor.Synapse.VxAgent.AgentService
{
    public class AgentService : ServiceBase
    {
        private Task agentTask;
        /// <summary>
        /// One source per service object; OnStart hands out its token and OnStop cancels it.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        private IContainer components;

        public AgentService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            Log.Debug("AgentService.OnStart()");

            try
            {
                // GetEntryAssembly can return null, so the directory change is skipped then and
                // relative paths keep the host's current directory.
                string exeFile = Assembly.GetEntryAssembly()?.Location;
                if (exeFile != null)
                {
                    string exeDirectory = Path.GetDirectoryName(exeFile);
                    Log.Debug("set current directory to entry assembly directory " + exeDirectory);
                    Directory.SetCurrentDirectory(exeDirectory);
                }

                Log.Debug("constructing agent");
                AgentRunner agent = new AgentRunner();

                Log.Debug("starting agent");
                agentTask = agent.Start(cancellationTokenSource.Token);
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("AgentService.OnStart unhandled exception: {0}", ex));
                // Rethrowing after logging lets the start failure reach ServiceBase.
                throw;
            }

            Log.Debug("AgentService.OnStart() completed");
        }

        protected override void OnStop()
        {
            Log.Debug("AgentService.OnStop()");

            Log.Info("[Agent Service] stopping");
            // Cancel runs on the thread pool so token callbacks do not block OnStop.
            Task.Run(cancellationTokenSource.Cancel);

            if (agentTask != null)
            {
                // If agent isn't gone after 2 seconds, give up waiting for it to stop gracefully
                Task.WhenAny(agentTask, Task.Delay(2000)).GetAwaiter().GetResult();

                // After the wait the task may be faulted, finished or still running; these checks
                // only log.
                if (agentTask.IsFaulted)
                {
                    Log.Error("[Agent Service] unhandled agent exception: " + (agentTask.Exception?.ToString() ?? "(null)"));
                }

                if (!agentTask.IsCompleted)
                {
                    Log.Info("[Agent Service] agent is slow to stop");
                }

                // Scheduled whenever a task exists, even a finished one, so the process exits with
                // code 0 about one second after this point.
                Task.Run(async delegate
                {
                    await Task.Delay(1000);
                    Log.Error("[Agent Service] agent failed to stop fast enough - terminating process");
                    Environment.Exit(0);
                });
            }


            Log.Debug("AgentService.OnStop() completed");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ServiceName = "SynapseVxAgent";
        }
    }
}
