using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Dravonor.Synapse.VxAgent.Agent {
    public static class Commands {
        public class ExternalCommand {
            public ExternalCommand(string name, string label) {
                Name = name;
                Label = label;
            }

            public string Name { get; set; }
            public string Label { get; set; }
        }

        /// <summary>
        /// The order and labels here are reported to the dashboard as available commands. An empty
        /// label is still listed and still counts as a known command.
        /// </summary>
        public static ExternalCommand[] ExternallyAvailableCommands = {
                new ExternalCommand("ping", "Ping"),
                new ExternalCommand("pingAgent", ""),
                new ExternalCommand("collectLogs", "Collect Logs"),
        };

        public static bool IsKnownCommand(string commandName) {
            // The match is exact and case-sensitive.
            return Array.FindIndex(ExternallyAvailableCommands, availableCommand => availableCommand.Name == commandName) != -1;
        }

        public static CommandResult ReduceMultipleCommandResults(Command command, IEnumerable<Task<CommandResult>> commandExecutionTasks) {
            // generally, we're interested in any successful result, and failing that, any unsuccessful result.
            var commandResults = commandExecutionTasks.Select(task => {
                // Faulted or cancelled tasks are dropped instead of rethrown, so one failing
                // client can't hide the others.
                if (task.Status != TaskStatus.RanToCompletion) {
                    return null;
                }
                return task.Result;
            })
            .Where(result => result != null)
            .Select(result => result);
            // These queries are lazy and re-run each Count, but each task is only read once it has
            // finished.
            var successful = commandResults.Where(r => r.Success);
            var unsuccessful = commandResults.Where(r => !r.Success);

            // Ping always reports success; the outcome is carried in the value text, e.g. three
            // tasks with two successes gives "2 of 3 VX clients responded".
            if (command.Name == "ping") {
                // the point of ping is so the caller can gauge whether this user has any connected logged in VX Client.
                // if the caller submitted to all users, and one or more users replied, we want to signal all or some.
                var value =
                    commandExecutionTasks.Count() == 0 ? "no VX clients connected" :
                    commandExecutionTasks.Count() == 1 ? successful.Count() == 1 ? "VX client responded" : "VX client did not respond" :
                    string.Format("{0} of {1} VX clients responded", successful.Count(), commandExecutionTasks.Count());
                return new CommandResult(command.Id, true, value, null);
            }

            // Returns null when no task completed.
            return successful.FirstOrDefault() ?? unsuccessful.FirstOrDefault();
        }
    }
}
