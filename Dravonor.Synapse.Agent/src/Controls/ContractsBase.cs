/*
 * Two plain data records, each pairing an original boolean with a current one, plus extra flags.
 */
namespace Dravonor.Synapse.Agent.Controls
{
    internal class LocallyEnabledItem
    {
	    public bool OriginalValue {get;set;}
	    public bool CurrentValue {get;set;}
	    public bool ExclusiveContract {get;set;}
	    public bool Grayed {get;set;}
	    public bool Dictation {get;set;}
	    /// <summary>
	    /// Starts as an empty array, so reading it before assignment gives no entries instead of
	    /// null.
	    /// </summary>
	    public string[] ConflictingContracts {get;set;} = new string[0];
    }

    internal class ManualInvocation
    {
        public bool OriginalValue { get; set; }
        public bool CurrentValue { get; set; }
        public bool Allows { get; set; }
    }
}
