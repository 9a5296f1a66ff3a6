namespace Dravonor.Synapse.Helper.Model
{
    /// <summary>
    /// A program that the Windows plug-in settings list to launch.
    /// </summary>
    public class LaunchProgram
    {
    }
}
