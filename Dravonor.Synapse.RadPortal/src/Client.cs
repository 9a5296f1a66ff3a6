/*
 * Wraps two SOAP services behind one object that holds the portal address and credentials. Each
 * call creates a new service client and picks the SSL binding configuration when Scheme is "https"
 * in any letter case. It builds the endpoint from Scheme, Host, Portal and an app setting. The
 * credentials travel in an AuthHeader on every request. Failures are traced and rethrown, and the
 * channel, if it was created, is closed or aborted before returning.
 */
#region Imports directives

using Dravonor.Synapse.RadPortal.Extensions;
using Dravonor.Synapse.RadPortal.RadPortalCustomField;
using Dravonor.Synapse.RadPortal.RadPortalExplorer;
using System;
using System.Configuration;
using System.Diagnostics;
using System.ServiceModel;
using System.Threading.Tasks;

#endregion

namespace Dravonor.Synapse.RadPortal
{
  public class Client
  {
    #region Properties

    public string Scheme { get; set; }

    public string Host { get; set; }

    public string Portal { get; set; }

    public string User { get; set; }

    public string Password { get; set; }

    /// <summary>
    /// Sent as the header's SystemID on every call unless it is changed.
    /// </summary>
    public int SystemId { get; set; } = 1;

    public string AccessCode { get; set; } = string.Empty;

    #endregion

    #region Methods

    public Task<OrderData[]> SearchByAccession( string site, string accessions, string sort )
    {
      // Runs the blocking SOAP call on the thread pool, so a rethrown exception surfaces only when
      // the task is awaited.
      return Task.Run( () =>
      {
        ExplorerServiceSoapClient explorer = null;
        try
        {
          explorer = new ExplorerServiceSoapClient( Scheme.Equals( "https", StringComparison.CurrentCultureIgnoreCase ) ? "SSLExplorerServiceSoap12" : "ExplorerServiceSoap12", Scheme + "://" + Host + Portal + ConfigurationManager.AppSettings["Explorer"] );
          explorer.Endpoint.Behaviors.Add( new EndpointBehavior() );
          var result = explorer.SearchByAccession( new RadPortalExplorer.AuthHeader { SystemID = SystemId, AccessCode = AccessCode, Username = User, Password = Password }, site, accessions, sort );
          return result;
        }
        catch ( FaultException faultException )
        {
          // A fault logs only its Reason text, while any other exception logs its full ToString.
          Trace.TraceError( faultException.Reason.ToString() );
          throw;
        }
        catch ( Exception exception )
        {
          Trace.TraceError( exception.ToString() );
          throw;
        }
        finally
        {
          // A faulted channel is aborted rather than closed, since Close on it throws and would
          // replace the original exception.
          if ( explorer?.State == CommunicationState.Faulted )
            explorer.Abort();
          else
            explorer?.Close();
        }
      } );
    }

    public void SetReportCustomFieldByName( int reportId, string name, string value, bool merge = false )
    {
      CustomFieldServiceSoapClient customfield = null;
      try
      {
        customfield = new CustomFieldServiceSoapClient( Scheme.Equals( "https", StringComparison.CurrentCultureIgnoreCase ) ? "SSLCustomFieldServiceSoap12" : "CustomFieldServiceSoap12", Scheme + "://" + Host + Portal + ConfigurationManager.AppSettings["CustomField"] );
        customfield.Endpoint.Behaviors.Add( new EndpointBehavior() );
        customfield.SetReportCustomFieldByName( new RadPortalCustomField.AuthHeader { SystemID = SystemId, AccessCode = AccessCode, Username = User, Password = Password }, reportId, name, value, merge );
      }
      catch ( FaultException faultException )
      {
        Trace.TraceError( faultException.Reason.ToString() );
        throw;
      }
      catch ( Exception exception )
      {
        Trace.TraceError( exception.ToString() );
        throw;
      }
      finally
      {
        // If the constructor threw, customfield is still null and neither branch runs.
        if ( customfield?.State == CommunicationState.Faulted )
          customfield.Abort();
        else
          customfield?.Close();
      }
    }

    #endregion
  }
}
