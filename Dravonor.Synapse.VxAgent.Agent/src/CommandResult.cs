/*
 * Holds the outcome of one command, keyed by the command's id: a success flag, a string value, an
 * error message and extra named values. The shorter constructor supplies an empty
 * NameValueCollection, so ValueProps is not null unless a caller passes or sets null.
 */
using System.Collections.Specialized;

namespace Dravonor.Synapse.VxAgent.Agent {
    public class CommandResult {
        /// <summary>
        /// Shared texts for ErrorMessage, so callers report the same kind of failure with the same
        /// wording.
        /// </summary>
        public const string ErrorMessageUnspecifiedError = "unspecified error";
        public const string ErrorMessageClientDidNotRespond = "client did not respond";
        public const string ErrorMessageUnknownCommand = "unknown command";
        public const string ErrorMessageInvalidResponse = "invalid response";
        public const string ErrorMessageNotYetImplemented = "not yet implemented";

        public CommandResult(string commandId, bool success, string value, string errorMessage, NameValueCollection valueProps) {
            CommandId = commandId;
            Success = success;
            Value = value;
            ErrorMessage = errorMessage;
            ValueProps = valueProps;
        }

        public CommandResult(string commandId, bool success, string value, string errorMessage) : this(commandId, success, value, errorMessage, new NameValueCollection()) {}

        public string CommandId { get; set; }
        public bool Success { get; set; }
        public string Value { get; set; }
        public string ErrorMessage { get; set; }
        public NameValueCollection ValueProps { get; set; }
    }
}
