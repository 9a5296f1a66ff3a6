using System.Runtime.CompilerServices;

namespace PowerScribeCV.Tests
{
    /// <summary>
    /// Under Mono, WCF finds a client endpoint's contract by calling GetTypes() on each loaded assembly in load order,
    /// and stops at the first that throws: 005 XAML does (its windows need WPF, which Mono lacks), and the agents'
    /// fakes load it. Loading the RadPortal client (004) before it lets the client's contracts be found.
    /// </summary>
    internal static class LoadOrder
    {
        [ModuleInitializer]
        internal static void LoadRadPortalFirst() => typeof(Dravonor.Synapse.RadPortal.Client).Assembly.GetTypes();
    }
}

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
