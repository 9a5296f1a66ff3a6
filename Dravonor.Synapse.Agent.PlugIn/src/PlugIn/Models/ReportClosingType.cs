namespace Dravonor.Synapse.Agent.PlugIn.Models
{
	/// <summary>
	/// Indicates what action is taking place when the viewer issues a action indicator.
	/// Matches Observer SOAP service enumeration for "ExitStudyAction"
	/// </summary>
	public enum ReportClosingType
	{
		/// <summary>
		/// 0, so an unset value means no action.
		/// </summary>
		NA		= 0,

		/// <summary>
		/// Values match the ExitStudyAction enumeration, so they must not be renumbered.
		/// </summary>
		Draft	= 1,

		/// <summary>
		/// Used primarily in the UK
		/// The report was updated with the result of the study but no action is taken (no interpretation was made with microate)
		/// This is a way to mark the study generally viewed but without diagnosis.
		/// Synapse - this status can come at any time, but to be effective should mean no comments with microate.
		/// This status level is similar to DRAFT status but it is used to indicate that study has been written and but a microate is necessary prior to finalization.
		/// </summary>
		Preliminary = 2,

		/// <summary>
		/// The report was signed/final
		/// </summary>
		Sign		= 3,

		/// <summary>
		/// The report was discarded
		/// </summary>
		Discard		= 4,

		/// <summary>
		/// The attending has reviewed the report
		/// </summary>
		ReviewComplete = 5,

		/// <summary>
		/// The user logged out of the dictation system while the report was open
		/// </summary>
		RadPortalLogOut = 6,
	}
}
