/*
 * Checks that signing on to a server URI succeeds, reusing the agent's enterprise sign-on when it
 * already targets that host and scheme. Otherwise it uses a temporary sign-on that is logged out
 * and terminated afterward. It also deletes a server's stored refresh tokens.
 */
using Dravonor.Synapse.Agent.Interfaces;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Dravonor.Synapse.Agent.Helper
{
    internal class Credentials : ICredentials
    {
        IAgentInternalEx agent;
        public Credentials(IAgentInternalEx initAgent) { agent = initAgent; }
        public async Task Validate(Uri uri, string loginTitle, CancellationToken cancellationToken)
        {
            var secured = uri.Scheme.Equals("https", StringComparison.InvariantCultureIgnoreCase);
            var isCurrent = agent.ServerName.Equals(uri.Host, StringComparison.InvariantCultureIgnoreCase)
                            && agent.EnterpriseSession.SignOn != null
                            && secured == agent.EnterpriseSession.IsSecured;

            SSOSignOn signOn = isCurrent ? (SSOSignOn)agent.EnterpriseSession.SignOn : new SSOSignOn(uri.Host, secured, loginTitle);

            try
            {
                cancellationToken.Register(signOnObj =>
                {
                    var target = signOnObj as SSOSignOn;
                    if (target != null) target.Cancel();
                }, signOn);

                await signOn.LoginAsync(false);

                if (!isCurrent)
                {
                    await signOn.LogoutAsync(false, false);
                }
            }
            finally
            {
                // Terminate sits in finally so a temporary sign-on is released even when login
                // throws; the agent's own sign-on is never logged out or terminated here.
                if (!isCurrent)
                {
                    await signOn.TerminateAsync();
                }
            }
        }

        public void DeleteDataSource(string serverName)
        {
            // Both flag values are cleared so no token remains for the server.
            SSOSignOn.DeleteRefreshToken(serverName, true);
            SSOSignOn.DeleteRefreshToken(serverName, false);
        }
    }
}
