using System.Security.Principal;

namespace Dravonor.Synapse.Win32
{
    /// <summary>
    /// A well-known SID and its account name, e.g. BuiltinUsersSid gives "BUILTIN\Users" (localized
    /// on non-English systems, which is why the name is looked up rather than written out).
    /// </summary>
    public class SID
    {
        private readonly SecurityIdentifier sid;

        public SID(WellKnownSidType type)
        {
            sid = new SecurityIdentifier(type, null);
        }

        public string Name
        {
            get { return sid.Translate(typeof(NTAccount)).Value; }
        }
    }
}
