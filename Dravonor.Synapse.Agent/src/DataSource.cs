/*
 * Implements a modal dialog for picking the server host the agent connects to, choosing http or
 * https for it, and testing it before the change is applied. On load the combo box is filled from
 * the data source manager, the current host is selected, and TestDataSource runs three checks in
 * order: availability (probing both schemes), then compatibility, then credentials. Each check
 * writes its own status label and shares one CancellationTokenSource, so closing the form mid-test
 * cancels instead of closing. After every run CompleteTests re-enables controls and calls
 * UpdateForm and Isdirty, which decide Add, Delete and Apply. Apply saves the new URL and the
 * user-added hosts to the manager.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dravonor.Synapse.Agent.Exceptions;
using Dravonor.Synapse.Agent.Helper;
using Dravonor.Synapse.Agent.Interfaces;
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Agent.Properties;
using Dravonor.Synapse.Shared;
using Dravonor.Synapse.Shared.Exceptions;
using Dravonor.Synapse.XAML;
using MessageBox = Dravonor.Synapse.XAML.MessageBox;
using ICredentials = Dravonor.Synapse.Agent.Interfaces.ICredentials;

namespace Dravonor.Synapse.Agent
{
    public class DataSource : Form
    {
        private IAgentInternalEx agent;
        private IDataSourceManager manager;
        /// <summary>
        /// Combo text selected at load; Isdirty treats a different selection as a change.
        /// </summary>
        private string originalDataSourceSelection;

        /// <summary>
        /// Snapshot of the hosts listed at load, diffed against the current items to detect adds
        /// and deletes.
        /// </summary>
        private List<string> originalDataSourceList = new List<string>();

        /// <summary>
        /// These three baselines are recorded once in FinnalizeInitialize, after the first test has
        /// set the scheme and URL, not at load.
        /// </summary>
        private bool originalHttp;
        private bool originalHttps;
        private string originalUrl;
        /// <summary>
        /// Group-box titles; SetCurrentConnection picks one by whether the selection is the current
        /// connection, the codebase host, both or neither.
        /// </summary>
        private string group;
        private string groupCurrent;
        private string groupCodebaseNotCurrent;
        private string groupCodebaseCurrent;
        /// <summary>
        /// Translated status texts cached by InitializeLocal for the check labels.
        /// </summary>
        private string pingServer;
        private string validatingCredentials;
        private string validatingCompatibility;
        private string success;
        private string failure;
        private string cancelling;
        private string canceled;
        /// <summary>
        /// Outcome of each check in the latest run; a host can be added and Apply enabled only when
        /// all three are true.
        /// </summary>
        private bool availabilityOk;
        private bool credentialsOk;
        private bool compatibilityOk;
        /// <summary>
        /// Set by user clicks on a radio and by the scheme at load; decides which scheme
        /// ValidateSchemas checks when the server supports both.
        /// </summary>
        private bool preferHttp;
        /// <summary>
        /// Stage now running; FormClosing uses it to pick which label shows the cancelling text.
        /// </summary>
        private TestStatus testStatus = TestStatus.NA;
        /// <summary>
        /// Combo text at the end of the latest run. An unforced test is skipped when the text still
        /// equals it, and Apply needs the text to match it.
        /// </summary>
        private string lastTestedDatSource = "";
        /// <summary>
        /// Last text FindString matched in the list; SetCurrentConnection falls back to it when the
        /// combo text is empty.
        /// </summary>
        private string lastMatchedAttemptedDataSource = "";
        /// <summary>
        /// When true, the codebase host is selected and tested once first initialization is done.
        /// </summary>
        private bool resetCodebase;
        /// <summary>
        /// Every host tested in this dialog, compared without case; on closing, any not in
        /// manager.All has its stored credentials deleted.
        /// </summary>
        private HashSet<string> testedDataSourceList = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// True from the start of ValidateSchemas until CompleteTests; while it is set, closing
        /// cancels the run instead.
        /// </summary>
        private bool CurrentlyTesting;
        /// <summary>
        /// Created fresh for each run and disposed and nulled in TestDataSource's finally block;
        /// the checks read its Token, so it must exist while a stage runs.
        /// </summary>
        private CancellationTokenSource cancellationToken;
        /// <summary>
        /// Guards FinnalizeInitialize so handler wiring and the baselines happen only once.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// Set by RequestAddItem for text not yet listed; AddItemIfRequested consumes it after the
        /// test.
        /// </summary>
        private bool addItemRequested;
        /// <summary>
        /// Time of the last CompleteTests; FormClosing refuses to close within 1000 ms of it.
        /// </summary>
        private DateTime lastTest;
        /// <summary>
        /// Control that started the latest test; CompleteTests gives focus back to it.
        /// </summary>
        private Control testTrigger;
        private System.Windows.Forms.Timer resetCodebaseTimer;
        private ICredentials credentials;

        private IContainer components;
        private Button AcceptBtn;
        private Button CancelBtn;
        private ComboBox DataSourceList;
        private GroupBox ConnectionGroup;
        private RadioButton HttpRadio;
        private RadioButton HttpsRadio;
        private Label Url;
        private Button TestBtn;
        private Button AddBtn;
        private Button DeleteBtn;
        private Label AvailabilityLabel;
        private Label UrlLabel;
        private Label Availability;
        private Label CompatibilityLabel;
        private Label CredentialsLabel;
        private Label Credentials;
        private Label Compatibility;

        /// <summary>
        /// The cast of EnterpriseSession to IEnterpriseSessionInternal throws InvalidCastException
        /// if the session does not implement it.
        /// </summary>
        internal DataSource(IAgentInternalEx agentInit, bool resetCodebase = false)
        {
            this.agent = agentInit;
            this.manager = this.agent.DataSourceManager;
            this.credentials = ((IEnterpriseSessionInternal) this.agent.EnterpriseSession).Credentials;
            this.resetCodebase = resetCodebase;

            this.InitializeComponent();
            // Clears the designer placeholder URL before the form is shown.
            this.Url.Text = "";
            this.Url.Update();

            // Must follow InitializeComponent, because it sets Text on the controls created there.
            this.InitializeLocal();
        }

        /// <summary>
        /// Each text is looked up by key through agent.I18N, with the matching resource string
        /// passed as the second argument.
        /// </summary>
        private void InitializeLocal()
        {
            this.group = this.agent.I18N.Translate("ConnectionGroup2", Resources.ConnectionGroup2);
            this.groupCurrent = this.agent.I18N.Translate("ConnectionGroup3", Resources.ConnectionGroup3);
            this.groupCodebaseNotCurrent = this.agent.I18N.Translate("ConnectionGroup4", Resources.ConnectionGroup4);
            this.groupCodebaseCurrent = this.agent.I18N.Translate("ConnectionGroup5", Resources.ConnectionGroup5);

            this.Text = this.agent.I18N.Translate("DataSourceDlgTitle", Resources.DataSourceDlgTitle);
            // Starts with the current-connection title, since the host selected at load is the one
            // in use.
            this.ConnectionGroup.Text = this.groupCurrent;
            this.HttpRadio.Text = this.agent.I18N.Translate("HttpRadio", Resources.HttpRadio);
            this.HttpsRadio.Text = this.agent.I18N.Translate("HttpsRadio", Resources.HttpsRadio);
            this.UrlLabel.Text = this.agent.I18N.Translate("UrlLabel", Resources.UrlLabel);
            this.AvailabilityLabel.Text = this.agent.I18N.Translate("AvailabilityLabel", Resources.AvailabilityLabel);
            this.CredentialsLabel.Text = this.agent.I18N.Translate("CredentialsLabel", Resources.CredentialsLabel);
            this.CompatibilityLabel.Text = this.agent.I18N.Translate("CompatibilityLabel", Resources.CompatibilityLabel);
            this.TestBtn.Text = this.agent.I18N.Translate("TestBtn", Resources.TestBtn);
            this.AddBtn.Text = this.agent.I18N.Translate("AddBtn", Resources.AddBtn);
            this.DeleteBtn.Text = this.agent.I18N.Translate("DeleteBtn", Resources.DeleteBtn);
            this.AcceptBtn.Text = this.agent.I18N.Translate("AcceptBtn", Resources.AcceptBtn);
            this.CancelBtn.Text = this.agent.I18N.Translate("CancelBtn", Resources.CancelBtn);

            this.pingServer = this.agent.I18N.Translate("PingingServer", Resources.PingingServer);
            this.validatingCredentials = this.agent.I18N.Translate("ValidatingCredentials", Resources.ValidatingCredentials);
            this.validatingCompatibility = this.agent.I18N.Translate("validatingCompatibility", Resources.validatingCompatibility);
            this.success = this.agent.I18N.Translate("OkBtn", Resources.OkBtn);
            this.failure = this.agent.I18N.Translate("Failed", Resources.Failed);
            this.cancelling = this.agent.I18N.Translate("Cancelling...", Resources.Cancelling);
            this.canceled = this.agent.I18N.Translate("Canceled", Resources.Canceled);
        }

        /// <summary>
        /// The timer is created here but only started in FinnalizeInitialize; its handler stops it,
        /// so it ticks once, 100 ms after starting.
        /// </summary>
        private async void DataSource_Load(object sender, EventArgs e)
        {
            this.resetCodebaseTimer = new System.Windows.Forms.Timer();
            this.resetCodebaseTimer.Tick += this.ResetCodebaseTimer;
            this.resetCodebaseTimer.Interval = 100;

            this.Availability.Text = "";
            this.Credentials.Text = "";
            this.Compatibility.Text = "";

            // The combo is Sorted, so its order can differ from manager.All; later diffs use
            // Except, so order does not matter.
            foreach (var dataSource in this.manager.All)
            {
                this.DataSourceList.Items.Add(dataSource);
                this.originalDataSourceList.Add(dataSource);
            }

            // FindString returns -1 when the current host is not listed, which leaves nothing
            // selected.
            this.DataSourceList.SelectedIndex = this.FindString(this.manager.DataSourceHost);

            // The scheme of the current data source sets the first radio and preferHttp. The radio
            // change handlers are not hooked yet, so Url is not rewritten here.
            if (new Uri(this.manager.DataSource).Scheme.Equals("http", StringComparison.InvariantCultureIgnoreCase))
                this.HttpRadio.Checked = this.preferHttp = true;
            else
                this.HttpsRadio.Checked = true;

            this.originalDataSourceSelection = this.DataSourceList.Text;

            // Unforced test. lastTestedDatSource starts empty, so any non-empty selection is
            // tested; with an empty selection nothing runs and FinnalizeInitialize is not reached
            // from here.
            await TestDataSource();
        }

        /// <summary>
        /// Hooks the change handlers only after the first test, so selections and radio changes
        /// made during load and that test neither start tests nor rewrite the URL. Reached through
        /// UpdateForm, from the finally block of the first run.
        /// </summary>
        private void FinnalizeInitialize()
        {
            if (!this.initialized)
            {
                this.initialized = true;
                this.originalHttp = this.HttpRadio.Checked;
                this.originalHttps = this.HttpsRadio.Checked;
                this.ActiveControl = this.DataSourceList;
                this.DataSourceList.Select();
                this.DataSourceList.Focus();
                this.DataSourceList.TextUpdate += this.DataSourceList_TextUpdate;
                this.DataSourceList.SelectedValueChanged += this.DataSourceList_SelectedValueChanged;
                this.HttpRadio.CheckedChanged += this.HttpRadio_CheckedChanged;
                this.HttpsRadio.CheckedChanged += this.HttpsRadio_CheckedChanged;
                // Captures the URL the first availability check produced; AcceptBtn_Click warns
                // only when the final URL differs from it.
                this.originalUrl = this.Url.Text;
                this.TestBtn.Enabled = true;
                if (this.resetCodebase)
                    this.resetCodebaseTimer.Start();
            }
        }

        /// <summary>
        /// Stops first so the tick fires once. The selection change then raises
        /// SelectedValueChanged, now hooked, which tests the codebase host; if that host is not
        /// listed, the index is -1.
        /// </summary>
        private void ResetCodebaseTimer(object myObject, EventArgs myEventArgs)
        {
            this.resetCodebaseTimer.Stop();
            this.DataSourceList.SelectedIndex = this.FindString(this.manager.CodeBaseHost);
        }

        /// <summary>
        /// result starts as Yes, so with an unchanged URL no warning is shown and the list changes
        /// are saved straight away.
        /// </summary>
        private void AcceptBtn_Click(object sender, EventArgs e)
        {
            var result = DialogResult.Yes;

            if (!this.Url.Text.Equals(this.originalUrl, StringComparison.InvariantCultureIgnoreCase))
            {
                // Literal \r and \n sequences in the translated text become real line breaks.
                result = this.agent.MessageBox.Show(
                    this.agent.I18N.Translate("ConnectionChangeWarning", Resources.ConnectionChangeWarning).Replace("\\r", "\r").Replace("\\n", "\n"),
                    this.agent.I18N.Translate("ConnectionChangeWarningTitle", Resources.ConnectionChangeWarningTitle),
                    MessageBox.Buttons.YesNo,
                    MessageBox.Icons.Warning,
                    MessageBox.Styles.Plain);

                if (result == DialogResult.Yes)
                    this.NeedReconnect = true;
            }

            // Keeps the dialog open if the message box returns Cancel.
            if (result == DialogResult.Cancel)
                return;

            // On No, DialogResult becomes No and SetDataSource is skipped, but the list update
            // below still runs before closing.
            this.DialogResult = result;

            if (result == DialogResult.Yes && !this.Url.Text.Equals(this.originalUrl, StringComparison.InvariantCultureIgnoreCase) && !string.IsNullOrWhiteSpace(this.Url.Text))
                this.manager.SetDataSource(this.Url.Text);

            var newList = new List<string>();

            foreach (var item in this.DataSourceList.Items)
                newList.Add(item.ToString());

            // Set differences with the default ordinal string comparer. Example: original {a, b}
            // and current {b, c} give removed {a} and added {c}.
            var removedList = originalDataSourceList.Except(newList).ToList();
            var addedList = newList.Except(originalDataSourceList).ToList();

            if (removedList.Any() || addedList.Any())
            {
                var updatedList = new List<string>();

                // Only user items are saved; the codebase host and machine-list entries are left
                // out by IsUserItem.
                foreach (string dataSource in this.DataSourceList.Items)
                    if (this.IsUserItem(dataSource))
                        updatedList.Add(dataSource);

                this.manager.SetUserList(updatedList);
            }

            this.Close();
        }

        private async void TestBtn_Click(object sender, EventArgs e)
        {
            this.testTrigger = this.TestBtn;
            // Forced, so the same host is tested again even if its text equals the last tested
            // one.
            await TestDataSource(true);
        }

        private async void AddBtn_Click(object sender, EventArgs e)
        {
            await this.RequestAddItem();
        }

        /// <summary>
        /// The index is read before removal. The next item then shifts into that slot; if the
        /// deleted item was last, the previous one is chosen. Example: [a, b, c] and deleting c
        /// (index 2) leaves count 2, so index 1 (b) is selected, which starts a test of b.
        /// </summary>
        private void DeleteBtn_Click(object sender, EventArgs e)
        {
            var text = this.DataSourceList.Text;
            var index = this.FindString(text);
            this.DataSourceList.Items.Remove(text);

            if (index < this.DataSourceList.Items.Count)
                this.DataSourceList.SelectedIndex = index;
            else if (this.DataSourceList.Items.Count > 0)
                this.DataSourceList.SelectedIndex = index - 1;

            // Removes the stored credentials of the deleted host.
            this.credentials.DeleteDataSource(text);
        }

        /// <summary>
        /// Click fires only for user clicks, not when code sets Checked, so preferHttp records what
        /// the user actually chose.
        /// </summary>
        private void HttpsRadio_Click(object sender, EventArgs e)
        {
            this.preferHttp = false;
        }

        private void HttpRadio_Click(object sender, EventArgs e)
        {
            this.preferHttp = true;
        }

        /// <summary>
        /// Rebuilds the URL from the current combo text with https and re-evaluates Apply.
        /// </summary>
        private void HttpsRadio_CheckedChanged(object sender, EventArgs e)
        {
            this.Url.Text = String.Format("https://{0}", this.DataSourceList.Text);
            this.Url.Update();
            this.Isdirty();
        }

        private void HttpRadio_CheckedChanged(object sender, EventArgs e)
        {
            this.Url.Text = String.Format("http://{0}", this.DataSourceList.Text);
            this.Url.Update();
            this.Isdirty();
        }

        private void DataSourceList_TextUpdate(object sender, EventArgs e)
        {
            if (this.DataSourceList.Text.ToLower().StartsWith("/"))
            {
                string fixScheme = this.DataSourceList.Text.Substring("/".Length).TrimStart('/');
                this.DataSourceList.Text = fixScheme;

                return;
            }
            if (this.DataSourceList.Text.ToLower().Contains("://"))
            {
                string fixScheme = this.DataSourceList.Text.Substring(this.DataSourceList.Text.IndexOf("://") + "://".Length).TrimStart('/');
                this.DataSourceList.Text = fixScheme;

                return;
            }

            this.UpdateForm(true);
            this.Isdirty();
        }

        /// <summary>
        /// Tests on every selection change; TestDataSource skips the run when the text equals the
        /// last tested host.
        /// </summary>
        private async void DataSourceList_SelectedValueChanged(object sender, EventArgs e)
        {
            this.testTrigger = this.DataSourceList;
            await this.TestDataSource();
        }

        private void DataSourceList_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Return and Enter are the same key code. Enter is treated like the Add button, and
            // Handled stops the combo from processing the key further.
            if (e.KeyChar == (char) Keys.Return || e.KeyChar == (char) Keys.Enter)
            {
                this.testTrigger = this.DataSourceList;
                this.RequestAddItem();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Runs availability, then compatibility, then credentials, each only if the previous one
        /// returned Complete. The returned status comes from the first two stages; the credentials
        /// outcome is visible only through credentialsOk. Returns NA when the run is skipped.
        /// </summary>
        private async Task<TestStatus> TestDataSource(bool enforce = false)
        {
            var result = TestStatus.NA;

            if (enforce || !this.DataSourceList.Text.Equals(this.lastTestedDatSource, StringComparison.InvariantCultureIgnoreCase))
            {
                this.Url.Text = "";
                this.Availability.Text = "";
                this.Credentials.Text = "";
                this.Compatibility.Text = "";
                // All inputs are disabled during the run; CompleteTests, UpdateForm, Isdirty and
                // ValidateSchemas enable them again.
                this.TestBtn.Enabled = false;
                this.AddBtn.Enabled = false;
                this.DeleteBtn.Enabled = false;
                this.AcceptBtn.Enabled = false;
                this.HttpRadio.Enabled = false;
                this.HttpsRadio.Enabled = false;
                this.cancellationToken = new CancellationTokenSource();

                try
                {
                    this.testStatus = TestStatus.NA;
                    // Repaints the cleared labels before the first await.
                    this.Update();

                    result = await this.ValidateSchemas();

                    if (result == TestStatus.Complete)
                    {
                        result = await this.ValidateCompatibility();

                        if (result == TestStatus.Complete)
                            await this.ValidateCredentials();
                    }

                }
                finally
                {
                    // Runs on success, failure and cancel alike. The text is recorded as tested,
                    // so it is not retested automatically. The form is then refreshed, which can
                    // add a requested item. CompleteTests is always given Complete, because each
                    // stage has already written its own outcome label.
                    this.lastTestedDatSource = this.DataSourceList.Text;
                    this.testedDataSourceList.Add(this.lastTestedDatSource);
                    this.DataSourceList_TextUpdate(null, null);
                    this.CompleteTests(TestStatus.Complete);
                    // The source is disposed and cleared here, so FormClosing's Cancel, guarded
                    // with ?., has nothing to cancel once the run ends.
                    this.cancellationToken?.Dispose();
                    this.cancellationToken = null;
                }
            }

            return result;
        }

        /// <summary>
        /// Probes http, then https, through TrySchemaAsync and picks the scheme the user may use.
        /// Availability counts as Complete only if at least one scheme ends up checked.
        /// </summary>
        private async Task<TestStatus> ValidateSchemas()
        {
            var result = TestStatus.Failed;
            this.testStatus = TestStatus.Availability;

            var discoveryPath = ConfigurationManager.AppSettings["DcmApi"].TrimStart('/');
            var httpCodeBase = $"http://{this.DataSourceList.Text}";
            var httpsCodeBase = $"https://{this.DataSourceList.Text}";
            var httpPath = $"http://{this.DataSourceList.Text}/{discoveryPath}";
            var httpsPath = $"https://{this.DataSourceList.Text}/{discoveryPath}";

            this.availabilityOk = false;
            this.Url.Text = "";
            this.Url.Update();
            this.Availability.Text = this.pingServer;
            this.Availability.Update();

            bool NonSecuredConnectionSupported = false;
            bool SecuredConnectionSupported = false;

            // Set here because this is always the first stage of a run. The combo stays disabled
            // until CompleteTests.
            this.CurrentlyTesting = true;
            this.DataSourceList.Enabled = false;

            try
            {
                ServerSecurityStatusResult httpResult = await agent.DataSourceManager.TrySchemaAsync(new Discovery()
                {
                    HttpPath = httpPath
                }, false, (CancellationToken)this.cancellationToken.Token);

                // Plain http counts only when the probe reports NotSecured; https below counts
                // only when it reports Secured.
                NonSecuredConnectionSupported = httpResult.Status == ServerSecurityStatus.NotSecured;
                // Turns a cancel requested during a probe into OperationCanceledException, caught
                // below as Canceled.
                this.cancellationToken.Token.ThrowIfCancellationRequested();

                ServerSecurityStatusResult httpsResult = await this.agent.DataSourceManager.TrySchemaAsync(new Discovery()
                {
                    HttpsPath = httpsPath
                }, true, (CancellationToken)this.cancellationToken.Token);

                SecuredConnectionSupported = httpsResult.Status == ServerSecurityStatus.Secured;
                this.cancellationToken.Token.ThrowIfCancellationRequested();

                // Both supported: the radios stay enabled and preferHttp chooses. One supported:
                // the radios are disabled and that scheme is forced. None: both radios are
                // unchecked and Url is empty, so availability fails. After first initialization,
                // setting Checked here also fires the CheckedChanged handlers, which rebuild the
                // same URL.
                if (NonSecuredConnectionSupported & SecuredConnectionSupported)
                {
                    this.HttpRadio.Enabled = true;
                    this.HttpsRadio.Enabled = true;

                    if (this.preferHttp)
                    {
                        this.HttpRadio.Checked = true;
                        this.HttpsRadio.Checked = false;
                        this.Url.Text = httpCodeBase;
                    }
                    else
                    {
                        this.HttpRadio.Checked = false;
                        this.HttpsRadio.Checked = true;
                        this.Url.Text = httpsCodeBase;
                    }

                    System.Diagnostics.Trace.TraceInformation("All schemes supported on " + this.DataSourceList.Text);
                }
                else
                {
                    this.HttpRadio.Enabled = false;
                    this.HttpsRadio.Enabled = false;
                    if (!NonSecuredConnectionSupported & SecuredConnectionSupported)
                    {
                        this.HttpRadio.Checked = false;
                        this.HttpsRadio.Checked = true;
                        this.Url.Text = httpsCodeBase;
                        System.Diagnostics.Trace.TraceInformation("Only secured scheme supported on " + this.DataSourceList.Text);
                    }
                    else if (NonSecuredConnectionSupported && !SecuredConnectionSupported)
                    {
                        this.HttpRadio.Checked = true;
                        this.HttpsRadio.Checked = false;
                        this.Url.Text = httpCodeBase;
                        System.Diagnostics.Trace.TraceInformation("Only non-secured scheme supported on " + this.DataSourceList.Text);
                    }
                    else
                    {
                        this.HttpRadio.Checked = false;
                        this.HttpsRadio.Checked = false;
                        this.Url.Text = "";
                        System.Diagnostics.Trace.TraceInformation("Unable to contact " + this.DataSourceList.Text);
                    }
                }

                // Availability is derived from whether any radio ended up checked.
                this.availabilityOk = this.HttpRadio.Checked || this.HttpsRadio.Checked;
                this.Availability.Text = this.availabilityOk ? this.success : this.failure;
                this.Update();

                if (this.availabilityOk)
                    result = TestStatus.Complete;

            }
            catch (OperationCanceledException e)
            {
                result = TestStatus.Canceled;
                this.Availability.Text = this.canceled;
            }
            catch (Exception e)
            {
                Trace.TraceWarning("ValidateSchemas failed.  " + e.Message);
                result = TestStatus.Failed;
                this.Availability.Text = this.failure;
            }

            return result;
        }

        /// <summary>
        /// Builds the service URI from Url.Text, which ValidateSchemas filled. This stage runs only
        /// after availability succeeded, so the text is a full URL.
        /// </summary>
        private async Task<TestStatus> ValidateCredentials()
        {
            var result = TestStatus.Failed;
            this.testStatus = TestStatus.Credentials;
            this.credentialsOk = false;
            this.Credentials.Text = this.validatingCredentials;
            this.Credentials.Update();
            Uri serviceUri = new Uri(this.Url.Text);

            try
            {
                // Success means Validate returned without throwing; the app title from Resources
                // is passed along with the token.
                await this.credentials.Validate(serviceUri, this.agent.I18N.Translate("Title", Resources.Title), this.cancellationToken.Token);
                this.Credentials.Text = this.success;
                this.Credentials.Update();
                this.credentialsOk = true;
                System.Diagnostics.Trace.TraceInformation("Credentials validation succeeded with " + this.DataSourceList.Text);
                result = TestStatus.Complete;
            }
            catch (SignOnCanceledException e)
            {
                result = TestStatus.Canceled;
                this.Credentials.Text = this.canceled;
            }
            catch (RejectedConnectionException e)
            {
                System.Diagnostics.Trace.TraceError(string.Format(Resources.ServerConnectionFailed, serviceUri.Host));
                result = TestStatus.Failed;
                this.Credentials.Text = this.failure;
            }
            catch (Exception e)
            {
                // Logs the inner exception's message when there is one, otherwise the whole
                // exception text.
                System.Diagnostics.Trace.TraceError(string.Format(Resources.ErrorValidatingCredentials, (object) this.DataSourceList.Text, (object)(e.InnerException != null ? e.InnerException.Message : e.ToString())));
                result = TestStatus.Failed;
                this.Credentials.Text = this.failure;
            }

            return result;
        }

        /// <summary>
        /// Calls GetLocationsAsync with the https URL, the http URL, the bare host and the scheme
        /// ValidateSchemas picked. Its return value is ignored: finishing without an exception is
        /// what makes the server compatible.
        /// </summary>
        private async Task<TestStatus> ValidateCompatibility()
        {
            var result = TestStatus.Failed;
            this.testStatus = TestStatus.Compatibility;
            this.compatibilityOk = false;

            try
            {
                this.Compatibility.Text = this.validatingCompatibility;
                this.Compatibility.Update();
                var httpServer = "http://" + this.DataSourceList.Text;
                var httpsServer = "https://" + this.DataSourceList.Text;
                var machineServer = this.DataSourceList.Text;
                var newConnectionIsSsl = this.HttpsRadio.Checked;

                await ((IEnterpriseSessionInternal) this.agent.EnterpriseSession).GetLocationsAsync(httpsServer, httpServer, machineServer, newConnectionIsSsl, false, this.cancellationToken.Token);
                // A cancel requested while the call ran is reported as Canceled rather than
                // success.
                this.cancellationToken.Token.ThrowIfCancellationRequested();
                this.Compatibility.Text = this.success;
                this.Compatibility.Update();
                this.compatibilityOk = true;
                System.Diagnostics.Trace.TraceInformation("Compatibility validation succeeded with " + this.DataSourceList.Text);
                result = TestStatus.Complete;
            }
            catch (OperationCanceledException e)
            {
                result = TestStatus.Canceled;
                this.Compatibility.Text = this.canceled;
            }
            catch (RejectedConnectionException e)
            {
                System.Diagnostics.Trace.TraceError(string.Format(Resources.ErrorDesktopAgentIncompatibleWithServer, (object) this.DataSourceList.Text, (object) e.Message));
                this.Compatibility.Text = this.failure;
                result = TestStatus.Failed;
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceError(string.Format("An error occured while validating compatibility with {0}.\r\n{1}", (object) this.DataSourceList.Text, (object) e));
                this.Compatibility.Text = this.failure;
                result = TestStatus.Failed;
            }

            return result;
        }

        /// <summary>
        /// Ends a run: clears the testing flag, stamps lastTest and resets testStatus to the
        /// outcome, so FormClosing no longer matches a stage. Outcome text is written to control
        /// only when one is passed; TestDataSource passes none. Cancel also drops a pending add.
        /// </summary>
        private void CompleteTests(TestStatus outcome, Control control = null)
        {
            this.CurrentlyTesting = false;
            this.lastTest = DateTime.Now;

            if (control != null)
            {
                switch (outcome)
                {
                    case TestStatus.Failed:
                        control.Text = this.failure;
                        control.Update();
                        break;
                    case TestStatus.Canceled:
                        control.Text = this.canceled;
                        control.Update();
                        this.addItemRequested = false;
                        break;
                }
            }

            this.TestBtn.Enabled = true;
            this.testStatus = outcome;
            this.DataSourceList.Enabled = true;
            // DataSourceList is set in InitializeComponent, so it becomes the active control. The
            // trigger control then takes focus if one was recorded.
            this.ActiveControl = this.DataSourceList ?? this.ActiveControl;
            this.testTrigger?.Select();
            this.testTrigger?.Focus();
            // Runs the pending add, Add and Delete states and the title before Isdirty sets Apply.
            this.UpdateForm();
            this.Isdirty();
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so dirty = (selection changed AND text is a listed
        /// item) OR ((scheme changed OR list changed) AND a scheme is checked). Example: load with
        /// "a" selected and pick listed "b", and it is dirty. Typing unlisted "c" with nothing else
        /// changed is not dirty. Callers here use it only for its effect on Apply.
        /// </summary>
        private bool Isdirty()
        {
            var dirty = false;
            var userItems = new List<string>();

            foreach (var item in this.DataSourceList.Items)
                userItems.Add(item.ToString());

            var removedList = originalDataSourceList.Except(userItems).ToList();
            var addedList = userItems.Except(originalDataSourceList).ToList();

            dirty = !this.originalDataSourceSelection.Equals(this.DataSourceList.Text, StringComparison.InvariantCultureIgnoreCase) &&
                    this.DataSourceList.Items.Contains(this.DataSourceList.Text) ||
                    (this.originalHttp != this.HttpRadio.Checked ||
                     this.originalHttps != this.HttpsRadio.Checked ||
                     removedList.Any() ||
                     addedList.Any()) &&
                    (this.HttpRadio.Checked || this.HttpsRadio.Checked);

            // Apply needs all three checks passed on exactly the last tested text, plus either a
            // listed, changed selection or a session that is ConnectionFailed or NotLoggedOn. In
            // those two session states an unchanged but tested host can be applied.
            this.AcceptBtn.Enabled = ((this.FindString(this.DataSourceList.Text) > -1 & dirty || 
                ((IEnterpriseSessionInternal) this.agent.EnterpriseSession).Status == ConnectionStatus.ConnectionFailed || 
                ((IEnterpriseSessionInternal) this.agent.EnterpriseSession).Status == ConnectionStatus.NotLoggedOn) && 
                this.availabilityOk && this.credentialsOk && this.compatibilityOk &&
                this.DataSourceList.Text.Equals(this.lastTestedDatSource, StringComparison.InvariantCultureIgnoreCase));

            if (this.AcceptBtn.Enabled)
                this.AcceptBtn.Focus();

            return dirty;
        }

        /// <summary>
        /// Only unlisted text (compared without case) raises the flag; the forced test then lets
        /// AddItemIfRequested add it once the run completes.
        /// </summary>
        private async Task RequestAddItem()
        {
            if (!this.CurrentItemInList(this.DataSourceList.Text))
                this.addItemRequested = true;

            await this.TestDataSource(true);
        }

        /// <summary>
        /// Clears the flag first. The calls below re-enter UpdateForm, which calls this again; that
        /// inner call then does nothing. Setting SelectedIndex raises SelectedValueChanged, but its
        /// test is skipped because the text equals the last tested host.
        /// </summary>
        private void AddItemIfRequested()
        {
            if (this.addItemRequested)
            {
                this.addItemRequested = false;

                if (this.availabilityOk && this.credentialsOk && this.compatibilityOk)
                {
                    this.DataSourceList.Items.Add(this.DataSourceList.Text);
                    this.DataSourceList.SelectedIndex = this.FindString(this.DataSourceList.Text);
                    Isdirty();
                }
                else
                {
                    this.agent.MessageBox.Show(string.Format(agent.I18N.Translate("ConnectionTestsFailed", Resources.ConnectionTestsFailed), (object)this.DataSourceList.Text), MessageBox.Buttons.OK, MessageBox.Icons.NoIconAscii, MessageBox.Styles.Plain);
                }

                this.DataSourceList_TextUpdate(null, null);
            }
        }

        /// <summary>
        /// Linear scan with case-insensitive comparison.
        /// </summary>
        private bool CurrentItemInList(string text)
        {
            var result = false;

            foreach (string dataSource in this.DataSourceList.Items)
            {
                if (text.Equals(dataSource, StringComparison.InvariantCultureIgnoreCase))
                {
                    result = true;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns FindStringExact's index only after a case-insensitive match is confirmed, and
        /// remembers the matched text; otherwise returns -1, which clears the selection when
        /// assigned to SelectedIndex.
        /// </summary>
        private int FindString(string text)
        {
            if (this.CurrentItemInList(text))
            {
                this.lastMatchedAttemptedDataSource = text;
                return this.DataSourceList.FindStringExact(text) ;
            }

            return -1;
        }

        /// <summary>
        /// True unless the item equals the codebase host (ordinal comparison) or any machine-list
        /// entry (ignoring case); only such items may be deleted and saved.
        /// </summary>
        private bool IsUserItem(string item)
        {
            return !item.Equals(this.manager.CodeBaseHost) && !this.manager.MachineList.Any(listItem => listItem.Equals(item, StringComparison.InvariantCultureIgnoreCase));
        }

        private void SetCurrentConnection()
        {
            var currentSelection = string.IsNullOrEmpty(this.DataSourceList.Text) ? this.lastMatchedAttemptedDataSource : this.DataSourceList.Text;
            var currentCodebaseUri = new Uri(this.manager.CodeBase);
            var currentCodebase = (currentCodebaseUri.Host + currentCodebaseUri.AbsolutePath).TrimEnd('/');
            var currentConnection = "";

            if (!string.IsNullOrEmpty(this.originalUrl))
            {
                var currentConnectionUri = new Uri(this.originalUrl);
                currentConnection = (currentConnectionUri.Host + currentConnectionUri.AbsolutePath).TrimEnd('/');
            }

            this.ConnectionGroup.Text = currentSelection.Equals(currentConnection)
                ? currentSelection.Equals(currentCodebase)
                    ? this.groupCodebaseCurrent
                    : this.groupCurrent
                : currentSelection.Equals(currentCodebase)
                    ? this.groupCodebaseNotCurrent
                    : this.group;
        }

        /// <summary>
        /// Order matters: finish initialization, add any requested item, set the title, then select
        /// the matching item. Setting SelectedIndex may raise SelectedValueChanged, whose test is
        /// skipped for unchanged text. Add is offered only for unlisted text; Delete only for a
        /// listed user item.
        /// </summary>
        private void UpdateForm(bool ensureFinalInitialize = true)
        {
            if (ensureFinalInitialize)
                this.FinnalizeInitialize();

            this.AddItemIfRequested();
            this.SetCurrentConnection();

            var index = this.FindString(this.DataSourceList.Text);

            if (index > -1)
            {
                this.DataSourceList.SelectedIndex = index;
                this.AddBtn.Enabled = false;
            }
            else
            {
                this.AddBtn.Enabled = true;
            }

            this.DeleteBtn.Enabled = index > -1 && this.IsUserItem(this.DataSourceList.Text);
        }

        /// <summary>
        /// While a test runs, closing cancels the token, shows the cancelling text on the active
        /// stage's label and keeps the form open; the user must close again. Closing is also
        /// refused within one second of the last test. The credential cleanup below runs on every
        /// closing attempt, including refused ones.
        /// </summary>
        private void DataSource_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (this.CurrentlyTesting)
            {
                this.cancellationToken?.Cancel();

                switch (this.testStatus)
                {
                    case TestStatus.Availability:
                        this.Availability.Text = this.agent.I18N.Translate("Cancelling", Resources.Cancelling);
                        break;
                    case TestStatus.Credentials:
                        this.Credentials.Text = this.agent.I18N.Translate("Cancelling", Resources.Cancelling);
                        break;
                    case TestStatus.Compatibility:
                        this.Compatibility.Text = this.agent.I18N.Translate("Cancelling", Resources.Cancelling);
                        break;
                }

                e.Cancel = true;
            }
            else if (DateTime.Now.Subtract(this.lastTest).TotalMilliseconds < 1000)
            {
                e.Cancel = true;
            }

            foreach (var dataSource in this.testedDataSourceList)
            {
                // Hosts tested here but absent from manager.All lose their stored credentials.
                if (!this.manager.All.Exists(d => d.Equals(dataSource, StringComparison.InvariantCultureIgnoreCase)))
                    this.credentials.DeleteDataSource(dataSource);
            }
        }

        /// <summary>
        /// Negative values are run outcomes and NA means not started. Availability, Credentials and
        /// Compatibility name the stage in progress for FormClosing. Only equality and switch are
        /// used on these values.
        /// </summary>
        private enum TestStatus
        {
            Failed = -3,
            Canceled = -2,
            NA = -1,
            Availability = 0,
            Credentials = 1,
            Compatibility = 2,
            Complete = 3,
        }

        /// <summary>
        /// Set only when the user confirms the connection-change warning on Apply; read by whoever
        /// opened the dialog.
        /// </summary>
        public bool NeedReconnect { get; private set; }

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
                this.components.Dispose();

            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the controls. Apply, Add and Delete start disabled. CancelBtn is the form's
        /// CancelButton and returns Cancel, so Escape closes the dialog through FormClosing. The
        /// placeholder texts here are replaced by InitializeLocal and the first test. Only
        /// KeyPress, clicks, Load and FormClosing are wired here; the change handlers are wired in
        /// FinnalizeInitialize.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof (DataSource));

            this.AcceptBtn = new Button();
            this.CancelBtn = new Button();
            this.DataSourceList = new ComboBox();
            this.ConnectionGroup = new GroupBox();
            this.Compatibility = new Label();
            this.Credentials = new Label();
            this.CompatibilityLabel = new Label();
            this.CredentialsLabel = new Label();
            this.AvailabilityLabel = new Label();
            this.UrlLabel = new Label();
            this.Availability = new Label();
            this.Url = new Label();
            this.HttpRadio = new RadioButton();
            this.HttpsRadio = new RadioButton();
            this.TestBtn = new Button();
            this.AddBtn = new Button();
            this.DeleteBtn = new Button();
            this.ConnectionGroup.SuspendLayout();
            this.SuspendLayout();
            this.AcceptBtn.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.AcceptBtn.Enabled = false;
            this.AcceptBtn.Location = new Point(374, 250);
            this.AcceptBtn.Name = "AcceptBtn";
            this.AcceptBtn.Size = new Size(119, 30);
            this.AcceptBtn.TabIndex = 5;
            this.AcceptBtn.Text = "Apply";
            this.AcceptBtn.UseVisualStyleBackColor = true;
            this.AcceptBtn.Click += new EventHandler(this.AcceptBtn_Click);
            this.CancelBtn.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.CancelBtn.DialogResult = DialogResult.Cancel;
            this.CancelBtn.Location = new Point(497, 250);
            this.CancelBtn.Name = "CancelBtn";
            this.CancelBtn.Size = new Size(119, 30);
            this.CancelBtn.TabIndex = 6;
            this.CancelBtn.Text = "Cancel";
            this.CancelBtn.UseVisualStyleBackColor = true;
            this.DataSourceList.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.DataSourceList.FormattingEnabled = true;
            this.DataSourceList.Location = new Point(6, 24);
            this.DataSourceList.Name = "DataSourceList";
            this.DataSourceList.Size = new Size(592, 36);
            this.DataSourceList.Sorted = true;
            this.DataSourceList.TabIndex = 0;
            this.DataSourceList.KeyPress += new KeyPressEventHandler(this.DataSourceList_KeyPress);
            this.ConnectionGroup.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.ConnectionGroup.Controls.Add((Control) this.Compatibility);
            this.ConnectionGroup.Controls.Add((Control) this.Credentials);
            this.ConnectionGroup.Controls.Add((Control) this.CompatibilityLabel);
            this.ConnectionGroup.Controls.Add((Control) this.CredentialsLabel);
            this.ConnectionGroup.Controls.Add((Control) this.AvailabilityLabel);
            this.ConnectionGroup.Controls.Add((Control) this.UrlLabel);
            this.ConnectionGroup.Controls.Add((Control) this.Availability);
            this.ConnectionGroup.Controls.Add((Control) this.Url);
            this.ConnectionGroup.Controls.Add((Control) this.HttpRadio);
            this.ConnectionGroup.Controls.Add((Control) this.HttpsRadio);
            this.ConnectionGroup.Controls.Add((Control) this.DataSourceList);
            this.ConnectionGroup.Location = new Point(12, 12);
            this.ConnectionGroup.Name = "ConnectionGroup";
            this.ConnectionGroup.Size = new Size(604, 228);
            this.ConnectionGroup.TabIndex = 5;
            this.ConnectionGroup.TabStop = false;
            this.ConnectionGroup.Text = " Data Source ";
            this.Compatibility.AutoSize = true;
            this.Compatibility.Location = new Point(152, 196);
            this.Compatibility.Name = "Compatibility";
            this.Compatibility.Size = new Size(38, 28);
            this.Compatibility.TabIndex = 10;
            this.Compatibility.Text = "Ok";
            this.Credentials.AutoSize = true;
            this.Credentials.Location = new Point(152, 169);
            this.Credentials.Name = "Credentials";
            this.Credentials.Size = new Size(38, 28);
            this.Credentials.TabIndex = 9;
            this.Credentials.Text = "Ok";
            this.CompatibilityLabel.AutoSize = true;
            this.CompatibilityLabel.Location = new Point(23, 196);
            this.CompatibilityLabel.Name = "CompatibilityLabel";
            this.CompatibilityLabel.Size = new Size(143, 28);
            this.CompatibilityLabel.TabIndex = 8;
            this.CompatibilityLabel.Text = "Compatibility: ";
            this.CredentialsLabel.AutoSize = true;
            this.CredentialsLabel.Location = new Point(23, 169);
            this.CredentialsLabel.Name = "CredentialsLabel";
            this.CredentialsLabel.Size = new Size(118, 28);
            this.CredentialsLabel.TabIndex = 7;
            this.CredentialsLabel.Text = "Credentials:";
            this.AvailabilityLabel.AutoSize = true;
            this.AvailabilityLabel.Location = new Point(23, 142);
            this.AvailabilityLabel.Name = "AvailabilityLabel";
            this.AvailabilityLabel.Size = new Size(114, 28);
            this.AvailabilityLabel.TabIndex = 6;
            this.AvailabilityLabel.Text = "Availability:";
            this.UrlLabel.AutoSize = true;
            this.UrlLabel.Location = new Point(23, 115);
            this.UrlLabel.Name = "UrlLabel";
            this.UrlLabel.Size = new Size(106, 28);
            this.UrlLabel.TabIndex = 5;
            this.UrlLabel.Text = "Codebase:";
            this.Availability.AutoSize = true;
            this.Availability.Location = new Point(152, 142);
            this.Availability.Name = "Availability";
            this.Availability.Size = new Size(38, 28);
            this.Availability.TabIndex = 4;
            this.Availability.Text = "Ok";
            this.Url.AutoSize = true;
            this.Url.Location = new Point(152, 115);
            this.Url.Name = "Url";
            this.Url.Size = new Size(220, 28);
            this.Url.TabIndex = 3;
            this.Url.Text = "http://someserver.com";
            this.HttpRadio.AutoSize = true;
            this.HttpRadio.Location = new Point(6, 82);
            this.HttpRadio.Name = "HttpRadio";
            this.HttpRadio.Size = new Size(284, 32);
            this.HttpRadio.TabIndex = 2;
            this.HttpRadio.Text = "Use Unsecured Connection";
            this.HttpRadio.UseVisualStyleBackColor = true;
            this.HttpRadio.Click += new EventHandler(this.HttpRadio_Click);
            this.HttpsRadio.AutoSize = true;
            this.HttpsRadio.Location = new Point(6, 55);
            this.HttpsRadio.Name = "HttpsRadio";
            this.HttpsRadio.Size = new Size(260, 32);
            this.HttpsRadio.TabIndex = 1;
            this.HttpsRadio.TabStop = true;
            this.HttpsRadio.Text = "Use Secured Connection";
            this.HttpsRadio.UseVisualStyleBackColor = true;
            this.HttpsRadio.Click += new EventHandler(this.HttpsRadio_Click);
            this.TestBtn.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.TestBtn.Location = new Point(12, 250);
            this.TestBtn.Name = "TestBtn";
            this.TestBtn.Size = new Size(115, 30);
            this.TestBtn.TabIndex = 2;
            this.TestBtn.Text = "Test";
            this.TestBtn.UseVisualStyleBackColor = true;
            this.TestBtn.Click += new EventHandler(this.TestBtn_Click);
            this.AddBtn.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.AddBtn.Enabled = false;
            this.AddBtn.Location = new Point(133, 250);
            this.AddBtn.Name = "AddBtn";
            this.AddBtn.Size = new Size(115, 30);
            this.AddBtn.TabIndex = 3;
            this.AddBtn.Text = "Add";
            this.AddBtn.UseVisualStyleBackColor = true;
            this.AddBtn.Click += new EventHandler(this.AddBtn_Click);
            this.DeleteBtn.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.DeleteBtn.Enabled = false;
            this.DeleteBtn.Location = new Point(252, 250);
            this.DeleteBtn.Name = "DeleteBtn";
            this.DeleteBtn.Size = new Size(115, 30);
            this.DeleteBtn.TabIndex = 4;
            this.DeleteBtn.Text = "Delete";
            this.DeleteBtn.UseVisualStyleBackColor = true;
            this.DeleteBtn.Click += new EventHandler(this.DeleteBtn_Click);
            this.AutoScaleDimensions = new SizeF(96f, 96f);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.CancelButton = (IButtonControl) this.CancelBtn;
            this.ClientSize = new Size(632, 294);
            this.Controls.Add((Control) this.DeleteBtn);
            this.Controls.Add((Control) this.AddBtn);
            this.Controls.Add((Control) this.TestBtn);
            this.Controls.Add((Control) this.ConnectionGroup);
            this.Controls.Add((Control) this.CancelBtn);
            this.Controls.Add((Control) this.AcceptBtn);
            this.Font = new Font("Segoe UI Semibold", 9.75f, FontStyle.Bold, GraphicsUnit.Point, (byte) 0);
            this.Icon = (Icon) resources.GetObject("$this.Icon");
            this.MaximizeBox = false;
            this.MaximumSize = new Size(972, 499);
            this.MinimizeBox = false;
            this.MinimumSize = new Size(648, 333);
            this.Name = "DataSource";
            this.SizeGripStyle = SizeGripStyle.Show;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Synapse Desktop Agent Data Source Configuration";
            this.FormClosing += new FormClosingEventHandler(this.DataSource_FormClosing);
            this.Load += new EventHandler(this.DataSource_Load);
            this.ConnectionGroup.ResumeLayout(false);
            this.ConnectionGroup.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
