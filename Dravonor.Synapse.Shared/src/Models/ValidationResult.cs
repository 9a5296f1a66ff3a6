/*
 * Three validation outcomes, explicitly numbered 0 to 2, from Success to Error.
 */
namespace Dravonor.Synapse.Shared.Models
{
    public enum ValidationResult
    {
        Success = 0,
        Warning = 1,
        Error = 2
    }
}
