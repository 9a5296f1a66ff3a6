/*
 * Supplies a folder path used under common application data and a registry path, and takes the
 * program's name from the file name of the assembly that contains Program.
 */
using System.IO;

namespace Dravonor.Synapse.Print.Helpers
{
    class AppDomainUtilities
    {
        public const string DomainRootPath = @"Dravonor Medical Systems\Synapse";
        public const string RegistryKeyRootPath = @"SOFTWARE\Brilanix Medical Systems USA\Synapse\SynapsePrint";

        public static string GetAssemblyName()
        {
            return Path.GetFileNameWithoutExtension(typeof(Program).Assembly.Location);
        }
    }
}
