/*
 * Carries the outcome of a credentials prompt: the dialog result plus an optional user name and
 * password bytes.
 */
using System.Windows.Forms;

namespace Dravonor.Synapse.Agent.Helper
{
    internal class CredentialsPromptResults
    {
        internal string UserName { get; } = "";
        internal DialogResult PromptResult { get; }
        internal byte[] Password { get; }
        internal bool WinAuth { get; }

        public CredentialsPromptResults(DialogResult result)
        {
            PromptResult = result;
        }

        public CredentialsPromptResults(DialogResult result, string userName, byte[] password, bool winAuth = false)
        {
            PromptResult = result;
            WinAuth = winAuth;
            // With Windows authentication, UserName stays empty and Password stays null.
            if (!WinAuth)
            {
                UserName = userName;
                Password = password;
            }
        }
    }
}
