// Stand-in for the WebView2 WinForms control (NuGet Microsoft.Web.WebView2; a browser is not rebuilt), with only the
// members the agent's sign-on dialog (009 WebView2HostDlg) uses. Setting Source navigates by plain HTTP GET requests
// that do not follow redirects: each hop raises NavigationStarting (a handler may cancel it, as the dialog does at its
// redirect URI), and the last response raises NavigationCompleted. Cookies are kept per environment, so
// ClearBrowsingDataAsync(Cookies) drops them. Nothing is rendered.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        private CoreWebView2Environment(string userDataFolder)
        {
            // browserExecutableFolder is ignored and userDataFolder is only stored: cookies live
            // in this object's memory, whereas WebView2 keeps them on disk in the user data
            // folder.
            UserDataFolder = userDataFolder;
            ClearCookies();
        }

        internal HttpClient Client { get; private set; }

        // A handler's cookie container cannot be swapped once it has sent, so a new client is made.
        internal void ClearCookies()
        {
            Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() });
        }

        public string UserDataFolder { get; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            return Task.FromResult(new CoreWebView2Environment(userDataFolder));
        }
    }

    [Flags]
    public enum CoreWebView2BrowsingDataKinds
    {
        Cookies = 1 << 6,
    }

    public enum CoreWebView2WebErrorStatus
    {
        Unknown = 0,
        CannotConnect = 12,
        ValidAuthenticationCredentialsRequired = 17,
    }

    public class CoreWebView2Profile
    {
        private readonly CoreWebView2Environment environment;

        internal CoreWebView2Profile(CoreWebView2Environment environment)
        {
            this.environment = environment;
        }

        public Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds dataKinds)
        {
            // Only the Cookies flag does anything here, while WebView2 clears every kind named in
            // dataKinds.
            if (dataKinds.HasFlag(CoreWebView2BrowsingDataKinds.Cookies))
                environment.ClearCookies();
            return Task.CompletedTask;
        }
    }

    public class CoreWebView2
    {
        internal CoreWebView2(CoreWebView2Environment environment)
        {
            Environment = environment;
            Profile = new CoreWebView2Profile(environment);
        }

        internal CoreWebView2Environment Environment { get; }

        public CoreWebView2Profile Profile { get; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; }

        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus)
        {
            IsSuccess = isSuccess;
            WebErrorStatus = webErrorStatus;
        }

        public bool IsSuccess { get; }

        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class CoreWebView2CreationProperties
    {
    }

    public class WebView2 : Control, ISupportInitialize
    {
        private Uri source;

        public bool AllowExternalDrop { get; set; }

        public CoreWebView2CreationProperties CreationProperties { get; set; }

        public Color DefaultBackgroundColor { get; set; }

        public double ZoomFactor { get; set; } = 1;

        public CoreWebView2 CoreWebView2 { get; private set; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        /// <summary>Setting it starts a navigation (once the control is initialised) and returns at once.</summary>
        public Uri Source
        {
            get => source;
            set
            {
                source = value;
                // Before initialisation the value is only stored, while WebView2 starts
                // initialising on its own; the navigation events are raised on a thread-pool
                // thread here, not on the UI thread as in WebView2.
                if (CoreWebView2 != null && value != null)
                    Task.Run(() => NavigateAsync(value));
            }
        }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null)
                CoreWebView2 = new CoreWebView2(environment ?? await CoreWebView2Environment.CreateAsync());
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        private async Task NavigateAsync(Uri uri)
        {
            for (var hop = 0; hop < 20; hop++)
            {
                var starting = new CoreWebView2NavigationStartingEventArgs(uri.AbsoluteUri);
                NavigationStarting?.Invoke(this, starting);
                if (starting.Cancel)
                    return;
                source = uri;

                HttpResponseMessage response;
                try
                {
                    response = await CoreWebView2.Environment.Client.GetAsync(uri);
                }
                catch (HttpRequestException)
                {
                    NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false, CoreWebView2WebErrorStatus.CannotConnect));
                    return;
                }
                using (response)
                {
                    var status = (int)response.StatusCode;
                    if (status >= 300 && status < 400 && response.Headers.Location != null)
                    {
                        uri = new Uri(uri, response.Headers.Location);
                        continue;
                    }
                    var error = response.StatusCode == HttpStatusCode.Unauthorized ? CoreWebView2WebErrorStatus.ValidAuthenticationCredentialsRequired : CoreWebView2WebErrorStatus.Unknown;
                    NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(status < 400, error));
                    return;
                }
            }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false, CoreWebView2WebErrorStatus.Unknown));
        }
    }
}
