/*
 * Implements the OIDC client's browser contract by hosting a WebView2 control in a Windows Forms
 * dialog. InvokeAsync creates a zero-count semaphore, loads the start URL and waits until the
 * semaphore is released. Release comes from reaching the end URL (Success), a failed navigation
 * (HttpError), the user closing the window, a setup exception or cancellation (both UserCancel).
 * Every release is guarded by CurrentCount == 0, so the one-slot semaphore is released at most
 * once per wait. The WebView2 environment is built once per instance, and cookies are cleared on
 * every call.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using IdentityModel.OidcClient.Browser;

namespace Dravonor.Synapse.SSO.Client.Browser
{
    public class WebView2HostDlg : Form, IBrowser
    {
        private string currentUrl = string.Empty;
        /// <summary>
        /// Created per call with initial count 0 and maximum 1; releasing it when already at 1
        /// would throw SemaphoreFullException, hence the CurrentCount checks before every Release.
        /// </summary>
        private SemaphoreSlim semaphore;
        /// <summary>
        /// Makes later calls reuse the CoreWebView2 created on the first call instead of building a
        /// new environment.
        /// </summary>
        private bool isWebView2Initialized = false;
        /// <summary>
        /// Shared by InvokeAsync and the event handlers, which overwrite its ResultType; it stays
        /// null until the first call, which the close handlers check for.
        /// </summary>
        private BrowserResult browserResult;
        private BrowserOptions browserOptions;
        private System.Threading.CancellationToken cancelToken;

        /// <summary>
        /// The caption replaces the designer's default text.
        /// </summary>
        public WebView2HostDlg(string loginTitle = "")
        {
            InitializeComponent();
            this.Text = loginTitle;
        }

        /// <summary>
        /// Handlers are attached before navigation and detached after the wait, so repeated calls
        /// on one dialog do not stack subscriptions.
        /// </summary>
        public async Task<BrowserResult> InvokeAsync(BrowserOptions options, CancellationToken cancellationToken = default(CancellationToken))
        {
            cancelToken = cancellationToken;
            currentUrl = string.Empty;
            semaphore = new SemaphoreSlim(0, 1);
            browserOptions = options;
            // Defaults to UserCancel, which is what gets returned after an exception or a
            // cancellation.
            browserResult = new BrowserResult { ResultType = BrowserResultType.UserCancel };
            FormClosed += WebView2HostDlg_FormClosed;

            try
            {
                // The WebView2 profile data, including cookies, lives in this folder under the
                // user's local application data.
                string strUserDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dravonor Medical Systems\\Synapse Desktop Agent");
                if (!Directory.Exists(strUserDataFolder))
                {
                    Directory.CreateDirectory(strUserDataFolder);
                }

                if (isWebView2Initialized == false) {
                    // Explicitly set the 'userDataFolder' to ensure cookies and other browser data are stored in a specific location.
                    // This prevents WebView2 from using its default behavior (Both Cookies and AppData folders outside the .NET runtime directory)
                    // Refer to the details at: https://github.com/MicrosoftEdge/WebView2Feedback/issues/2401#issuecomment-1175950563
                    CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, strUserDataFolder);
                    // Initialise the CoreWebView2 with the specified user data folder.
                    await webView2.EnsureCoreWebView2Async(environment);

                    isWebView2Initialized = true;
                }

                // When the user logs out and attempts to log in to the Web by other accounts, clear cached browsing data to prevent getting the old cookies.
                await webView2.CoreWebView2.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.Cookies);

                webView2.NavigationStarting += webView2_NavigationStarting;
                webView2.NavigationCompleted += webView2_NavigationCompleted;
                // Assigning Source starts navigation; the page loads even when the dialog stays
                // hidden.
                webView2.Source = new Uri(options.StartUrl);

                if (options.DisplayMode == DisplayMode.Visible)
                {
                    Show();
                }
            }
            catch (Exception)
            {
                // A failure during setup ends the wait at once, returning the UserCancel default.
                if (semaphore.CurrentCount == 0)
                {
                    semaphore.Release();
                }
            }

            // The semaphore is passed as callback state; the callback releases it only if no other
            // path already has.
            cancelToken.Register(
                (obj) => {
                    SemaphoreSlim s = obj as SemaphoreSlim;
                    if (s != null && s.CurrentCount == 0)
                    {
                        s.Release();
                    }
                }, semaphore);

            // Waits in 10-second slices; after each timeout it checks the token, so the loop ends
            // only on a release or a cancellation.
            while (!(await semaphore.WaitAsync(10000)))
            {
                if (cancelToken.IsCancellationRequested)
                {
                    break;
                }
            }

            webView2.NavigationStarting -= webView2_NavigationStarting;
            webView2.NavigationCompleted -= webView2_NavigationCompleted;
            FormClosed -= WebView2HostDlg_FormClosed;

            // Hidden rather than closed so the same form and WebView2 can serve the next call.
            if (options.DisplayMode == DisplayMode.Visible)
            {
                this.Hide();
            }

            // When the user closed the form during login process, the close handlers have already set the BrowserResultType to UserCancel.
            // Otherwise BrowserResultType is set to be Success and returns the url with authentication result.
            return browserResult;
        }

        private void webView2_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            currentUrl = e.Uri;
            if (!string.IsNullOrEmpty(browserOptions.EndUrl) && e.Uri.StartsWith(browserOptions.EndUrl))
            {
                e.Cancel = true;
                browserResult.ResultType = BrowserResultType.Success;
                browserResult.Response = e.Uri;

                if (semaphore.CurrentCount == 0)
                {
                    semaphore.Release();
                }
            }
        }

        /// <summary>
        /// Failed navigations end the login as HttpError, except those reporting
        /// ValidAuthenticationCredentialsRequired, which leave the wait running.
        /// </summary>
        private void webView2_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.ValidAuthenticationCredentialsRequired)
            {
                browserResult.ResultType = BrowserResultType.HttpError;
                if (semaphore.CurrentCount == 0)
                {
                    semaphore.Release();
                }
            }
        }

        private void WebView2HostDlg_FormClosed(object sender,FormClosedEventArgs e)
        {
            if (browserResult != null)
            {
                browserResult.ResultType = BrowserResultType.UserCancel;
                if (semaphore.CurrentCount == 0)
                {
                    semaphore.Release();
                }
            }
        }

        /// <summary>
        /// A user close is cancelled and the window only hidden, keeping the instance alive; other
        /// close reasons proceed and raise FormClosed.
        /// </summary>
        private void WebView2HostDlg_FormClosing(object sender, FormClosingEventArgs e)
        {
            // if the browser window is closed by user manually, we want to hide it only. The closing event is actually triggered by manual operation.
            if(e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                this.Hide();

                if (browserResult != null)
                {
                    browserResult.ResultType = BrowserResultType.UserCancel;
                    if (semaphore.CurrentCount == 0)
                    {
                        semaphore.Release();
                    }
                }
            }
        }

        private void WebView2HostDlg_Resize(object sender, EventArgs e)
        {
            // Fills the client area beyond the control's offset; at the designer location (0,0) a
            // 1024x670 client area gives a 1024x670 control.
            webView2.Size = this.ClientSize - new Size(webView2.Location);
        }

        private void webView2_SizeChanged(object sender, EventArgs e)
        {
            webView2.Size = this.ClientSize - new Size(webView2.Location);
        }


        #region Windows Form Designer generated code
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a top-most, centred dialog without minimise or maximise boxes, whose WebView2 is
        /// anchored to all four edges.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WebView2HostDlg));
            this.webView2 = new Microsoft.Web.WebView2.WinForms.WebView2();
            ((System.ComponentModel.ISupportInitialize)(this.webView2)).BeginInit();
            this.SuspendLayout();
            // 
            // webView2
            // 
            this.webView2.AllowExternalDrop = true;
            this.webView2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.webView2.BackColor = System.Drawing.SystemColors.ControlText;
            this.webView2.CreationProperties = null;
            this.webView2.DefaultBackgroundColor = System.Drawing.Color.Black;
            this.webView2.Location = new System.Drawing.Point(0, 0);
            this.webView2.Margin = new System.Windows.Forms.Padding(2);
            this.webView2.Name = "webView2";
            this.webView2.Size = new System.Drawing.Size(1026, 671);
            this.webView2.TabIndex = 1;
            this.webView2.ZoomFactor = 1D;
            this.webView2.SizeChanged += new System.EventHandler(this.webView2_SizeChanged);
            // 
            // WebView2HostDlg
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1024, 670);
            this.Controls.Add(this.webView2);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(2);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "WebView2HostDlg";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "WebView2HostDlg";
            this.TopMost = true;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.WebView2HostDlg_FormClosing);
            this.Resize += new System.EventHandler(this.WebView2HostDlg_Resize);
            ((System.ComponentModel.ISupportInitialize)(this.webView2)).EndInit();
            this.ResumeLayout(false);

        }
        #endregion

        private IContainer components;

        private Microsoft.Web.WebView2.WinForms.WebView2 webView2;
    }
}
