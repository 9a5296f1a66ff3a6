using System.Collections.Generic;
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Helper.Model;
using Dravonor.Synapse.Shared.Models;

namespace Dravonor.Synapse.Agent.PlugIn.Interfaces
{
    /// <summary>
    /// Drives the local viewer and the study APIs. Audit records go to the impersonating account,
    /// while authorization follows the account that is specified.
    /// </summary>
    public interface IStudyCommands
    {
        /// <summary>
        /// The userId of the account that impersonates all users.
        /// This user must be assigned a Synapse account in order to compile with security:
        ///     1. API Module: when invoking registered urls, a secured user owns the url.
        ///     2. And more
        /// Microsoft Tenants should use the userId associated to that tenant.
        /// IMPORTANT NOTES REGARDING IMPERSONATION:
        ///     Authorization is done by whatever Synapse account is specified.
        ///     However, all audit of activity is assigned to the impersonating account.
        /// </summary>
        string SecuredImpersonationUserId { get; set; }

        /// <summary>
        /// An impersonation ticket is a temporary authentication ticket bound to the impersonating account.
        /// This value can be set externally or else the method GetSecureImpersonationTicket is invoked to retrieve it.
        /// </summary>
        string SecuredImpersonationTicket { get; set; }

        /// <summary>
        /// Specify the instance that will be used when opening/switching studies
        /// </summary>
        string InstanceName { get; set; }

        /// <summary>
        /// Makes a web request to the ControlPanel module to retrieve the Synapse Impersonation Ticket
        /// for the required SynapseUserId.  This is required for interaction with any M.I.L. hosted URL
        /// that requires the user to be secured or when interacting with Hire Chart API.
        /// </summary>
        /// <param name="securedImpersonationUserId">The Synapse account user id to use as impersonating identity.</param>
        /// <returns>The Security Impersonation Ticket</returns>
        string GetSecureImpersonationTicket(string securedImpersonationUserId);

        /// <summary>
        /// Searches for studies by the specified accession number.
        /// </summary>
        /// <param name="accessionNumber">An exact accession number.  Example: "0018392832".</param>
        /// <returns>null - if no match; otherwise an instance of StudyInfo of the actual match.</returns>
        StudyInfo GetStudyByAccession(string accessionNumber, string dataSource = null, List<DataSource> dataSources = null);

        /// <summary>
        /// Invokes a local viewer that retrieve the Synapse study associated with the provided AccessionNumber.
        /// </summary>
        /// <param name="autoWinLogin">Indicates if the user wants Windows login credentials to Synapse to automatically occur.</param>
        /// <param name="accessionNumber">Identifies the Synapse study to be displayed.</param>
        void OpenStudy( string accessionNumber, bool autoWinLogin = true, string dataSource = null );

        /// <summary>
        /// Invokes a local viewer that switches the local viewer to the Synapse study associated with the provided AccessionNumber.
        /// </summary>
        /// <param name="autoWinLogin">Indicates if the user wants Windows login credentials to Synapse to automatically occur.</param>
        /// <param name="accessionNumber">Identifies the Synapse study to be displayed.</param>
        void ChangeStudy( string accessionNumber, bool autoWinLogin = true, string dataSource = null );

        /// <summary>
        /// Invokes a notification that the specified report for the given accession has changed its status.
        /// </summary>
        /// <remarks>
        /// For a V8.5 Viewer, invokes the new V8.5 Web Services Endpoint for Studies to synchronously change the status value.
        /// For a V8.3 and previous Viewers, sends a remote API status notification to the viewer that has the study open.
        /// </remarks>
        /// <param name="accessionNumber">The accession number of the study</param>
        /// <param name="status">Status value that to be updated in Synapse: WetRead, Draft, Final, Pending, etc.</param>
        void StatusChange( string accessionNumber, string status, string siteName = null );

        /// <summary>
        /// Invokes a notification that the specified report for the given accession has been closed and acted on.
        /// </summary>
        /// <param name="accessionNumber"></param>
        /// <param name="status"></param>
        /// <param name="siteName"></param>
        void ReportClosed( string accessionNumber, string status, string siteName = null );

        /// <summary>
        /// Replaces the plugin's impersonation ticket (used for secured API interaction) and the report smart token
        /// with the required password for the specified accession number.
        /// </summary>
        /// <param name="accessionNumber"></param>
        void SetCurrentReport( string accessionNumber );
		/// <summary>
		/// Closes the current study in the local viewer
		/// </summary>
        void CloseStudy();

		/// <summary>
		/// Waits for a viewer to open a new study, waiting for up to the amount of time
		/// specified.
		/// </summary>
		/// <param name="seconds"></param>
        void Sleep( int seconds );

		/// <summary>
		/// Starts the local viewer using the currently selected study
		/// </summary>
		/// <param name="autoWinLogin">
		/// When true, InstanceName must be assigned
		/// </param>
        void OpenViewer( bool autoWinLogin = true );

		/// <summary>
		/// Closes all studies that have the secure impersonation user id and logs the impersonation
		/// user out of Synapse.
		/// </summary>
		void LogOut();

		/// <summary>
		/// After opening a study, set comparisons for priors by providing a 'delimited' list of accessions to the viewer.
		/// As a note, users can break priors when using the viewer's user interactions.
		/// </summary>
		/// <param name="comparisons"></param>
        void SetComparisons( string[] comparisons );

        /// <summary>
        /// Ask Synapse server to prefetch comparisons for study (if it exists) based on configuration for user's default acc and the pData that was provided
        /// </summary>
        /// <param name="cache">"None", "Light", or "Full".</param>
        /// <param name="type">"None", "Auto", "Manual", or "ThreeMonths".</param>
        /// <param name="mode">"Automatic", "ManualOnly"</param>
        /// <param name="appId">Should be "None", or one of the values reported by servers like WorklistOrchestrator including values like SynapseWeb, SynapseCadstation, SynapseHL7</param>
        void Prefetch( string cache, string type, string mode, string appId);
	}
}
