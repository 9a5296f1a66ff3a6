/*
 * A named command with an id and string parameters; NewCommand assigns a fresh random GUID as the
 * id, and ToString renders every parameter for logging.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dravonor.Synapse.VxAgent.Agent {
    public class Command {
        public Command(string id, string name) {
            Id = id;
            Name = name;
        }

        public static Command NewCommand(string name) {
            return new Command(Guid.NewGuid().ToString(), name);
        }

        public string Id { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// Starts as an empty map, so callers can use TryGetValue without a null check unless the
        /// setter replaces it.
        /// </summary>
        public Dictionary<string, string> Parameters { get; set; } = new Dictionary<string, string>();

        public override string ToString() {
            return "command id: " + Id + ", name: " + Name + "; " +
                "parameters: (" + string.Join(", ", Parameters.Select(kvp => kvp.Key + " = " + kvp.Value)) + ")";
        }
    }
}
