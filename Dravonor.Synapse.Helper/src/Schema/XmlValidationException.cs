/*
 * An exception that carries a dictionary of named validation errors and adds each one to its
 * message text.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Dravonor.Synapse.Helper.Schema
{
    public class XmlValidationException : Exception
    {
        public XmlValidationException(string message, Dictionary<string, string> errors) : base(message) => this.Errors = errors;

        public XmlValidationException(string message) : base(message)
        {
            this.Errors = new Dictionary<string, string>();
        }

        public Dictionary<string, string> Errors { get; set; }

        public override string Message
        {
            get
            {
                StringBuilder outputException = new StringBuilder();
                foreach (var key in this.Errors.Keys)
                {
                    // Each error adds a line after the base message and a CRLF, e.g. errors
                    // {"a":"b"} give "msg\r\na: b\r\n".
                    outputException.AppendFormat("{0}: {1}\r\n", key, this.Errors[key]);
                }

                return base.Message + "\r\n" + outputException.ToString();
            }
        }
    }
}
