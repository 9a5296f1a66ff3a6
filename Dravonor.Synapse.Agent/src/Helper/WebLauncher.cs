/*
 * Starts agent URLs in Chrome, Edge, the shell's default handler or the SynapseVX client. The
 * constructor checks the StartMenuInternet registry subkeys for Chrome and Edge. It finds
 * SynapseVX from the command registered for the synapsevx protocol, then reads the user's default
 * browser. Launch builds a URL from an enterprise-session location plus a path, and Browse takes a
 * full URL. Each adds winpass, ticket and desktop-session parameters, then either starts a browser
 * or hands the URL to GetSynapseVXLaunchPath. That method splits the registered command into the
 * executable and its rewritten arguments.
 */
using Dravonor.Synapse.Agent.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Helper;
using static Dravonor.Synapse.Win32.Systems;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web;

namespace Dravonor.Synapse.Agent.Helper
{
    internal class WebLauncher : IWebLauncherEx
    {
        #region private fields
        /// <summary>
        /// Backing field for SelectedBrowser; its setter refuses browsers that were not detected.
        /// </summary>
        private Browsers selectedBrowser;
        private IAgentInternal agent;
        #endregion

        #region constructor (overloaded)
        public WebLauncher(IAgentInternal agent)
        {
            this.agent = agent;
            Chrome = false;
            Edge = false;
            selectedBrowser = Browsers.Default;
            // Stays Unsupported until GetDefaultBrowser finds a default or an installed browser.
            DefaultBrowser = Browsers.Unsupported;

            //check if Chrome or Edge browser is installed
            var startMenuInternet = Registry.LocalMachine.OpenSubKey(RegistryKeysWow6432.StartMenuInternet)
                 ?? Registry.LocalMachine.OpenSubKey(RegistryKeys.StartMenuInternet);

            // The WOW6432 key is tried first and the native key only when it is absent. Subkey
            // names are lowercased before matching, so a name such as "Google Chrome" sets Chrome.
            if (startMenuInternet != null)
            {
                using (startMenuInternet)
                {
                    var subKeyNames = startMenuInternet.GetSubKeyNames();
                    foreach (var item in subKeyNames)
                    {
                        Trace.TraceInformation(" Browser " + item + " installed");
                    }
                    Chrome = subKeyNames.Any(browser => browser.ToLower().Contains("chrome"));
                    Edge = subKeyNames.Any(browser => browser.ToLower().Contains("edge"));

                    startMenuInternet.Close();
                }
            }

            // Probes with a non-http dummy URL, so only the registry lookup and split run; a
            // non-blank result means a synapsevx open command is registered.
            var path = GetSynapseVXLaunchPath("test", false, false, out _);
            SynapseVXInstalled = !string.IsNullOrWhiteSpace(path);

            // Only the DefaultBrowser side effect is used; the returned registry text is ignored.
            GetDefaultBrowser();

            if ((selectedBrowser == Browsers.Chrome && !Chrome) ||
                (selectedBrowser == Browsers.Edge && !Edge))
            {
                selectedBrowser = Browsers.SynapseVX;
            }
        }
        #endregion

        #region public properties
        public bool Chrome { get; set; }
        public bool Edge { get; set; }
        public bool SynapseVXInstalled { get; private set; }
        public string DesktopSessionId { get; set; }
        public Browsers SelectedBrowser
        {
            get => selectedBrowser;
            set
            {
                // Chrome, Edge and SynapseVX are accepted only when detected; any other value,
                // such as Default, is always accepted. For example, assigning Edge while Edge is
                // false leaves the previous selection unchanged.
                if (
                    (value == Browsers.Chrome && Chrome) ||
                    (value == Browsers.Edge && Edge) ||
                    (value == Browsers.SynapseVX && SynapseVXInstalled) ||
                    (value != Browsers.Chrome && value != Browsers.Edge && value != Browsers.SynapseVX))
                {
                    selectedBrowser = value;
                }
            }
        }
        public Browsers DefaultBrowser { get; set; }
        #endregion

        /// <summary>
        /// Uses the current selection and the "DCM Service" location.
        /// </summary>
        public Process Launch(string path)
        {
            return Launch(path, SelectedBrowser);
        }

        #region public methods
        /// <summary>
        /// Re-reads only the default browser; installed browsers are not detected again.
        /// </summary>
        public void Refresh()
        {
            GetDefaultBrowser();
        }

        /// <summary>
        /// Reads the default value of HKCR\synapsevx\shell\open\command. It returns the executable
        /// part and, through launchParams, the arguments with %1 replaced by the possibly rewritten
        /// URL. Any failure yields an empty path and empty parameters, which callers treat as not
        /// installed.
        /// </summary>
        public static string GetSynapseVXLaunchPath(string url, bool useWindowsAuthentication, bool webQuery, out string launchParams)
        {
            var path = string.Empty;
            var launchUrl = url;
            object value = null;
            launchParams = string.Empty;

            using (var key = Registry.ClassesRoot.OpenSubKey("synapsevx\\shell\\open\\command"))
            {
                if (key != null)
                {
                    value = key.GetValue(null);
                    key.Close();
                }
            }
            if (value != null)
            {
                try
                {
                    path = value.ToString();

                    // Points just past the executable name. For a command such as
                    // C:\X\synapsevx.exe %1, path becomes C:\X\synapsevx.exe and launchParams
                    // becomes %1, with the single separating character skipped.
                    var pos = path.IndexOf("synapsevx.exe", StringComparison.InvariantCultureIgnoreCase) + "synapsevx.exe".Length;

                    if (pos >= 0)
                    {
                        launchParams = path.Substring(pos + 1);
                        path = path.Substring(0, pos);
                    }

                    // move incoming ticket to synapsevx injected ticket
                    var incomingTicket = string.Empty;
                    // Only http and https URLs, matched case-insensitively, get their arguments
                    // rebuilt; any other URL just has %1 substituted.
                    if ((string.Compare(url, 0, "https://", 0, 8, true) == 0) ||
                        (string.Compare(url, 0, "http://", 0, 7, true) == 0))
                    {
                        var uri = new Uri(url);

                        // specUrl is the last space-separated token of the registered arguments,
                        // for example %1 from "/x %1", and is kept as a placeholder for the final
                        // substitution.
                        var l = launchParams.Split(' ');
                        var c = l.Count();
                        var specUrl = l.ElementAt(c - 1);

                        // A ticket in the incoming query decides between ticket injection and the
                        // Windows-authentication path.
                        incomingTicket = HttpUtility.ParseQueryString(uri.Query).Get("ticket");
                        if (!string.IsNullOrWhiteSpace(incomingTicket))
                        {
                            launchParams = "/server " + uri.Scheme + "://" + uri.Host + " ";
                            if (webQuery)
                            {
                                launchParams = launchParams + "/webquery " + specUrl;
                            }
                            else if (c >= 1)
                            {
                                // for synapsevx injection with ticket
                                launchParams = launchParams + "/ticket " + specUrl; 
                            }
                        }
                        else if (string.IsNullOrEmpty(incomingTicket))
                        {
                            //if incoming url has no ticket

                            if (c >= 1)
                            {
                                //if synapsevx does not have ticket, check if winpass is in the url
                                if (webQuery)
                                {
                                    //enable all SynapseVX to inject Windows authentication is winpass
                                    //is set
                                    launchParams = "/webquery " + specUrl;
                                    // winpass=true is appended only once; a URL already mentioning
                                    // winpass is left as is.
                                    if (useWindowsAuthentication &&
                                        !launchUrl.ToLower().Contains("winpass"))
                                    {
                                        launchUrl += "&winpass=true";
                                    }
                                }
                                else
                                {
                                    launchUrl = uri.Scheme + "://" + uri.Host;
                                    launchParams = specUrl ?? "";
                                    if (useWindowsAuthentication)
                                        launchParams = launchParams + " /winpass";
                                }
                            }
                        }
                        else
                        {
                            //if synapsevx and incoming already have ticket, then no parameters from 
                            //registry are needed
                            launchParams = "";
                        }
                    }

                    // Every %1 in the arguments becomes launchUrl, which may now carry winpass or
                    // be reduced to scheme and host.
                    launchParams = launchParams.Replace("%1", launchUrl);
                }

                catch (Exception e)
                {
                    // Invalid URLs and other errors end here; both outputs are cleared so no
                    // partial command is used.
                    Logger.Warning("Failed to get path to SynapseVX.  " + e.Message);
                    path = string.Empty;
                    launchParams = string.Empty;
                }
            }

            return path;
        }

        
        /// <summary>
        /// Builds the URL from the enterprise session's Urls entry for locationKey, adds query
        /// parameters according to the sign-on state and the browser, then starts the matching
        /// process.
        /// </summary>
        public Process Launch(string path, Browsers browser, string locationKey = "DCM Service")
        {
            Process process = null;
            var uri = new UriBuilder();
            var url = agent.EnterpriseSession.Urls[locationKey];
            // Windows authentication applies only when a sign-on exists and reports UsingWinAuth.
            var useWindowsAuthentication = ((IEnterpriseSessionInternal)agent.EnterpriseSession).SignOn != null && ((ISignOnInternal)((IEnterpriseSessionInternal)agent.EnterpriseSession).SignOn).UsingWinAuth;
            var accessToken = agent?.EnterpriseSession.SignOn != null ? agent.EnterpriseSession.SignOn.AccessToken : string.Empty;
            // The agent's own sign-on is used when the settings ask the client to log in with the
            // agent user and an access token is present.
            var usingSynapseVXExt = ((IAgentEnterpriseSettings)agent.EnterpriseSession.Settings).LoginClientWithAgentUser && !string.IsNullOrEmpty(accessToken);


            // Leading slashes are trimmed, so "/study" and "study" append the same text.
            if (!string.IsNullOrEmpty(path))
                url += path.TrimStart('/');

            // Don't use WinAuth if using Agent Sign-on
            if (useWindowsAuthentication && !usingSynapseVXExt && (browser != Browsers.SynapseVX))
            {
                // The separator depends on whether the URL already has a query: '?' for the first
                // parameter, '&' after that.
                url += url.Contains("?") ? '&' : '?';
                url += "winpass=true";
            }
            else if (usingSynapseVXExt && !url.Contains("ticket="))
            {
                // An existing ticket in the URL is kept; otherwise the escaped access token is
                // added. For SynapseVX with plain Windows authentication neither parameter is
                // added here, and the flag goes to GetSynapseVXLaunchPath instead.
                url += url.Contains("?") ? '&' : '?';
                url += "ticket=" + Uri.EscapeDataString(accessToken);
            }

            if (browser != Browsers.SynapseVX)
            {
                url += url.Contains("?") ? '&' : '?';
                if (!string.IsNullOrWhiteSpace(DesktopSessionId))
                {
                    url += "desktopSession=" + Uri.EscapeDataString(DesktopSessionId);
                    url += "&vx=false";
                }
                else
                {
                    url += "vx=false";
                }
            }

            switch (browser)
            {
                case Browsers.Chrome:
                    process = Process.Start("Chrome", "--new-window " + url);
                    break;
                case Browsers.Edge:
                    process = Process.Start("msedge", "--new-window " + url);
                    break;
                case Browsers.SynapseVX:
                    var launchParams = "";
                    // Windows authentication is passed on only when the agent sign-on is not used;
                    // webQuery is false, so the ticket and host-only rules apply.
                    var launchPath = GetSynapseVXLaunchPath(url, useWindowsAuthentication && !usingSynapseVXExt, false, out launchParams);
                    if (string.IsNullOrEmpty(launchPath))
                    {
                        throw new Exception("SynapseVX not installed.");
                    }
                    Trace.TraceInformation("Launch " + launchPath);
                    process = Process.Start(launchPath, launchParams);
                    break;
                // Default and Unsupported fall back to the detected default browser; with none
                // detected, the URL goes to the shell.
                default:
                    switch (DefaultBrowser)
                    {
                        case Browsers.Chrome:
                            process = Process.Start("Chrome", "--new-window " + url);
                            break;
                        case Browsers.Edge:
                            process = Process.Start("msedge", "--new-window " + url);
                            break;
                        default:
                            process = Process.Start(url);
                            break;
                    }
                    break;
            }

            // Process.Start can return null when no new process is started; that case is turned
            // into an exception.
            if (process == null)
            {
                throw new Exception("Failed to launch process.");
            }

            return process;
        }

        public Process Browse(string url)
        {
            // With no agent, Windows authentication is off.
            var useWindowsAuthentication = agent != null && ((IEnterpriseSessionInternal)agent.EnterpriseSession).SignOn != null && ((ISignOnInternal)((IEnterpriseSessionInternal)agent.EnterpriseSession).SignOn).UsingWinAuth;
            return Browse(url, SelectedBrowser, useWindowsAuthentication);
        }

        public Process Browse(string url, bool useWindowsAuthentication)
        {
            return Browse(url, SelectedBrowser, useWindowsAuthentication);
        }

        public Process Browse(string url, Browsers browser, bool useWindowsAuthentication = false)
        {
            // The Uri constructor throws for a relative or malformed URL before anything is
            // started.
            Uri uri = new Uri(url);
            var query = uri.Query;
            var usingSynapseVXExt = agent != null && (((IAgentEnterpriseSettings)agent.EnterpriseSession.Settings).LoginClientWithAgentUser && agent.EnterpriseSession.SignOn != null && !string.IsNullOrEmpty(agent.EnterpriseSession.SignOn.AccessToken));

            // desktopSession is put first in the query. "?a=1" becomes "?desktopSession=abc&a=1"
            // and an empty query becomes "?desktopSession=abc". Unlike Launch, vx=false is not
            // added.
            if (browser != Browsers.SynapseVX)
            {
                if (string.IsNullOrEmpty(uri.Query))
                {
                    query = "?desktopSession=" + DesktopSessionId;
                }
                else
                {
                    query = uri.Query.TrimStart('?');
                    query = query.Insert(0, "?desktopSession=" + DesktopSessionId + "&");
                }
            }

            // For SynapseVX with an empty query, the ticket parameter starts the query with ?.
            if (useWindowsAuthentication && !usingSynapseVXExt && (browser != Browsers.SynapseVX))
            {
                // For browsers the query already starts with desktopSession, so '&' is always a
                // valid separator here.
                query += "&winpass=true";
            }
            else if ((query.IndexOf("ticket=") < 0) & usingSynapseVXExt)
            {
                // The escaped access token is added only when no ticket is present.
                query += (string.IsNullOrEmpty(query) ? "?" : "&") + "ticket=" + Uri.EscapeDataString(agent.EnterpriseSession.SignOn.AccessToken);
            }

            // The fragment of the incoming url is dropped when the url is rebuilt.
            var path = uri.Scheme + "://" + uri.Authority + uri.AbsolutePath + query;
            // Default defers to DefaultBrowser; any value without a case, such as Unsupported,
            // throws ArgumentOutOfRangeException.
            switch (browser)
            {
                case Browsers.Default:
                    switch (DefaultBrowser)
                    {
                        case Browsers.Chrome:
                            return Process.Start("Chrome", "--new-window " + path);
                        case Browsers.Edge:
                            return Process.Start("msedge", "--new-window " + path);
                        default:
                            return Process.Start(path);
                    }
                case Browsers.Chrome:
                    return Process.Start("Chrome", "--new-window " + path);
                case Browsers.Edge:
                    return Process.Start("msedge", "--new-window " + path);

                case Browsers.SynapseVX:
                    var launchParams = "";
                    // webQuery is true, so the registered arguments are rebuilt into the /webquery
                    // forms.
                    var launchPath = GetSynapseVXLaunchPath(path, useWindowsAuthentication && !usingSynapseVXExt, true, out launchParams);
                    if (string.IsNullOrEmpty(launchPath))
                    {
                        throw new Exception("SynapseVX not installed.");
                    }
                    Trace.TraceInformation("Browse " + launchPath);
                    return Process.Start(launchPath, launchParams);

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
        #endregion

        #region private methods
        /// <summary>
        /// Sets DefaultBrowser from the current user's registry and returns the text it matched on,
        /// or an empty string.
        /// </summary>
        private string GetDefaultBrowser()
        {
            var output = string.Empty;
            RegistryKey regKey = null;
            OSVERSIONINFOEX osInfo = new OSVERSIONINFOEX();

            osInfo.OSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFOEX));

            // RtlGetVersion fills osInfo, and major version 10 selects the URL-association lookup.
            RtlGetVersion(ref osInfo);

            if (osInfo.MajorVersion == 10)
            {
                try
                {
                    regKey = Registry.CurrentUser.OpenSubKey(RegistryKeys.UrlAssociation);
                    if (regKey != null)
                        using (regKey)
                            output = regKey.GetValue(RegistryValues.Software.ProgId).ToString();

                    // The match is case-sensitive. Anything else, including an empty result when
                    // the key is missing, falls back to Edge if installed, then Chrome, else
                    // Unsupported.
                    if (output.Contains("ChromeHTML"))
                    {
                        DefaultBrowser = Browsers.Chrome;
                    }
                    else if (output.Contains("edge"))
                    {
                        DefaultBrowser = Browsers.Edge;
                    }
                    else
                    {
                        DefaultBrowser = Edge
                            ? Browsers.Edge
                            : (Chrome
                                ? Browsers.Chrome
                                : Browsers.Unsupported);
                    }
                }
                catch (Exception)
                {
                    //do nothing
                }
                finally
                {
                    regKey?.Close();
                }
            }
            else
            {
                try
                {
                    regKey = Registry.CurrentUser.OpenSubKey(RegistryKeys.StartMenuInternet);
                    // The value is lowercased and stripped of double-quote characters before
                    // matching.
                    if (regKey != null)
                        using (regKey)
                            output = regKey.GetValue(null).ToString().ToLower().Replace("" + (char)34, string.Empty);

                    if (output.Contains("chrome"))
                    {
                        DefaultBrowser = Browsers.Chrome;
                    }
                    else if (output.Contains("edge"))
                    {
                        DefaultBrowser = Browsers.Edge;
                    }
                    else
                    {
                        // The same fallback order as above: Edge, then Chrome, then Unsupported.
                        DefaultBrowser = Edge
                            ? Browsers.Edge
                            : (Chrome
                                ? Browsers.Chrome
                                : Browsers.Unsupported);
                    }
                }
                catch (Exception)
                {
                    //do nothing 
                }
                finally
                {
                    regKey?.Close();
                }
            }

            return output;
        }
        #endregion
    }

}
