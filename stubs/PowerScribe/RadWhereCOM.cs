// Stand-in for Commissure.PACSConnector.RadWhereCOM, the dictation client's COM wrapper: it keeps the
// client's state (user, open report, window flags) in memory and raises the client's events when the
// caller drives it. Only the members the PowerScribe plug-in calls are here.
using System;
using Commissure.PACSConnector.Interfaces;

namespace Commissure.PACSConnector
{
    public delegate void ReportEventHandler(string siteName, string accessionNumbers, int status, bool isAddendum, string plainText, string richText);

    public delegate void DictationEventHandler();

    public delegate void UserEventHandler(string userName);

    public class RadWhereCOM
    {
        // Read by the plug-in through reflection: set when the user skipped connecting, and the
        // connection to the running client.
        private bool _skipConnectException;
        private object _radWhere;

        private readonly object sync = new object();
        private string openSite = string.Empty;
        private int openStatus;

        public event ReportEventHandler AccessionNumbersChanged;
        public event ReportEventHandler ReportOpened;
        public event ReportEventHandler ReportChanged;
        public event ReportEventHandler ReportClosed;
        public event DictationEventHandler DictationStarted;
        public event DictationEventHandler DictationStopped;
        public event DictationEventHandler Terminated;
        public event UserEventHandler UserLoggedIn;
        public event UserEventHandler UserLoggedOut;

        /// <summary>Site used when a report is opened without one.</summary>
        public static string DefaultSite { get; set; } = "Default";

        public string AccessionNumbers { get; private set; } = string.Empty;
        public bool AlwaysOnTop { get; set; }
        public bool Minimized { get; set; }
        public bool Visible { get; set; } = true;
        public bool RestrictedSession { get; set; }
        public bool RestrictedWorkflow { get; set; }
        public bool LoggedIn { get; private set; }
        public string Username { get; private set; } = string.Empty;
        public string SiteName { get; private set; } = string.Empty;

        public void Start(ref bool started)
        {
            lock (sync)
            {
                _skipConnectException = false;
                _radWhere = this;
                started = true;
            }
        }

        public void Stop()
        {
            lock (sync)
            {
                if (LoggedIn)
                    Logout();
            }
        }

        public bool Terminate()
        {
            lock (sync)
            {
                if (_radWhere == null)
                    return false;
                if (LoggedIn)
                    Logout();
                _radWhere = null;
            }
            Terminated?.Invoke();
            return true;
        }

        /// <summary>
        /// Empty user name logs on with the desktop (Windows) account.
        /// </summary>
        public void Login(string userName, string password, string site)
        {
            string user;
            lock (sync)
            {
                if (_radWhere == null)
                    throw new InvalidOperationException("RadWhere is not started.");
                Username = user = string.IsNullOrEmpty(userName) ? Environment.UserName : userName;
                SiteName = string.IsNullOrEmpty(site) ? DefaultSite : site;
                LoggedIn = true;
            }
            UserLoggedIn?.Invoke(user);
        }

        public bool OpenReport(string siteName, string accessionNumbers)
        {
            return OpenReportEx(siteName, accessionNumbers, null);
        }

        public bool OpenReportEx(string siteName, string accessionNumbers, string mrn)
        {
            if (!LoggedIn || string.IsNullOrWhiteSpace(accessionNumbers))
                return false;

            if (!string.IsNullOrEmpty(AccessionNumbers))
                CloseReport(false, false);

            string site;
            lock (sync)
            {
                openSite = site = string.IsNullOrEmpty(siteName) ? SiteName : siteName;
                openStatus = (int)ReportStatus.Pending;
                AccessionNumbers = accessionNumbers;
            }
            ReportOpened?.Invoke(site, accessionNumbers, openStatus, false, string.Empty, string.Empty);
            AccessionNumbersChanged?.Invoke(site, accessionNumbers, openStatus, false, string.Empty, string.Empty);
            return true;
        }

        /// <summary>
        /// Signing gives a final report, or a preliminary one when preliminary is set; closing
        /// without signing leaves the draft pending.
        /// </summary>
        public bool CloseReport(bool sign, bool preliminary)
        {
            string site, acc;
            int status;
            lock (sync)
            {
                if (string.IsNullOrEmpty(AccessionNumbers))
                    return false;
                site = openSite;
                acc = AccessionNumbers;
                status = (int)(sign ? (preliminary ? ReportStatus.Preliminary : ReportStatus.Final) : ReportStatus.Pending);
                AccessionNumbers = string.Empty;
                openSite = string.Empty;
            }
            ReportClosed?.Invoke(site, acc, status, false, string.Empty, string.Empty);
            AccessionNumbersChanged?.Invoke(site, string.Empty, status, false, string.Empty, string.Empty);
            return true;
        }

        public bool SaveReport(bool close)
        {
            if (string.IsNullOrEmpty(AccessionNumbers))
                return false;
            if (close)
                return CloseReport(false, false);
            ReportChanged?.Invoke(openSite, AccessionNumbers, openStatus, false, string.Empty, string.Empty);
            return true;
        }

        /// <summary>
        /// Removes the given orders (comma separated) from the open report.
        /// </summary>
        public void DissociateOrders(string orders)
        {
            string site, remaining;
            lock (sync)
            {
                if (string.IsNullOrEmpty(AccessionNumbers))
                    throw new InvalidOperationException("No report is open.");
                var open = new System.Collections.Generic.List<string>(AccessionNumbers.Split(','));
                foreach (var order in (orders ?? string.Empty).Split(','))
                {
                    if (open.RemoveAll(o => o.Trim().Equals(order.Trim(), StringComparison.OrdinalIgnoreCase)) == 0)
                        throw new ArgumentException("Order " + order + " is not in the open report.");
                }
                if (open.Count == 0)
                    throw new InvalidOperationException("The last order of a report cannot be dissociated.");
                AccessionNumbers = remaining = string.Join(",", open);
                site = openSite;
            }
            AccessionNumbersChanged?.Invoke(site, remaining, openStatus, false, string.Empty, string.Empty);
        }

        private void Logout()
        {
            string user = Username;
            LoggedIn = false;
            Username = string.Empty;
            UserLoggedOut?.Invoke(user);
        }
    }
}
