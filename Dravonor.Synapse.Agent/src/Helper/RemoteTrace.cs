/*
 * Turns a logging Entry into a multi-line text block and hands it to the inherited buffered trace
 * listener. The block is written either at the listener's own time or at a time the caller
 * supplies.
 */
using System;
using System.Diagnostics;

using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using static Dravonor.Synapse.Agent.PlugIn.Models.Messages.Logging;

namespace Dravonor.Synapse.Agent.Helper
{
    internal class RemoteTrace : Dravonor.Synapse.Helper.BufferTraceListener
    {
        public RemoteTrace( string filePath ) : base(filePath, null) { }
        public string Location { get; set; }

		/// <summary>
		/// Writes the severity name, then one CRLF-ended line each for COMPONENT, SOURCE, SESSION,
		/// USER and MESSAGE. APP_USER, ERRORCODE and STACK lines are added only when their values
		/// are not null or whitespace. If severity matches no TraceEventType value, Enum.GetName
		/// gives null and the first line is empty.
		/// </summary>
		public void Write( Entry entry )
		{
			string stacktrace = ( string.IsNullOrWhiteSpace(entry.StackTrace) ? "" : 
				$"STACK : { entry.StackTrace }\r\n" );
			this.WriteLine( $"{Enum.GetName( typeof( TraceEventType ), entry.severity )}\r\nCOMPONENT : { entry.Component }\r\nSOURCE : { entry.Source }" +
			                $"\r\nSESSION : { entry.Session }\r\nUSER : { entry.UserId }\r\n" +
			                $"{( string.IsNullOrWhiteSpace( entry.AppUserId ) ? "" : $"APP_USER : { entry.AppUserId }\r\n" )}" +
			                $"MESSAGE : { entry.Message }\r\n" +
			                $"{( string.IsNullOrWhiteSpace( entry.ErrorCode ) ? "" : $"ERRORCODE : { entry.ErrorCode }\r\n" )}" +
			                $"{ stacktrace }" );
		}

		/// <summary>
		/// Builds the same text as the single-argument overload but passes the given time on to the
		/// base WriteLine.
		/// </summary>
		public void Write( Entry entry, DateTime time )
		{
			string stacktrace = ( string.IsNullOrWhiteSpace( entry.StackTrace ) ? "" :
				$"STACK : { entry.StackTrace }\r\n" );
			this.WriteLine( $"{Enum.GetName( typeof( TraceEventType ), entry.severity )}\r\nCOMPONENT : { entry.Component }\r\nSOURCE : { entry.Source }" +
			                $"\r\nSESSION : { entry.Session }\r\nUSER : { entry.UserId }\r\n" +
			                $"{( string.IsNullOrWhiteSpace( entry.AppUserId ) ? "" : $"APP_USER : { entry.AppUserId }\r\n" )}" +
			                $"MESSAGE : { entry.Message }\r\n" +
			                $"{( string.IsNullOrWhiteSpace( entry.ErrorCode ) ? "" : $"ERRORCODE : { entry.ErrorCode }\r\n" )}" +
			                $"{ stacktrace }", time );
		}
	}
}
