/*
 * Builds the tray menu's language submenu and keeps the process UI culture in step with a per-user
 * registry value. The constructor restores the stored culture name to the current thread and to
 * the default for new threads, or stores the current culture when none is saved yet. On the first
 * read of MenuItem, the allowed cultures are fetched from the server, translations are loaded for
 * each, and the current culture is written back to the registry; later reads reuse that cached
 * list. Picking an entry switches the culture, asks whether to restart, then reinitialises
 * translations, registry and UI context.
 */
using Dravonor.Synapse.Agent.Helper;
using Dravonor.Synapse.Agent.i18n;
using Dravonor.Synapse.Agent.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Helper;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.Properties;
using Dravonor.Synapse.Helper.Model;
using Dravonor.Synapse.XAML;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Windows.Forms;
using DialogResult = System.Windows.Forms.DialogResult;
using MessageBox = Dravonor.Synapse.XAML.MessageBox;

namespace Dravonor.Synapse.Agent.MenuItems
{
    internal class CultureSelection : IMenuItemProvider, IDisposable
    {
        private IAgent agent = null;
        /// <summary>
        /// Maps culture code to display name; null until the first MenuItem read, after which
        /// GetAllowedCultures leaves it non-null and holding "en-US".
        /// </summary>
        private Dictionary<string, string> allowedcultures = null;
        /// <summary>
        /// Makes the server request, translation loading and registry write run once per instance,
        /// on the first MenuItem read.
        /// </summary>
        private bool cultureInitialized = false;

        public CultureSelection(IAgent agent)
        {
            this.agent = agent;
            // CreateSubKey opens the key under the current user, creating it when absent; a null
            // result is reported to the user as access denied.
            RegistryKey applicationKey = Registry.CurrentUser.CreateSubKey(RegistryKeys.DesktopAgent);
            if (applicationKey != null)
            {
                using (applicationKey)
                {
                    object culture = applicationKey.GetValue(RegistryValues.DesktopAgent.Culture);
                    if (culture == null)
                    {
                        // First run: the thread's current UI culture name is stored, so the next
                        // start has a value to restore.
                        applicationKey.SetValue(RegistryValues.DesktopAgent.Culture, Thread.CurrentThread.CurrentUICulture.Name, RegistryValueKind.String);
                    }
                    else
                    {
                        // Setting DefaultThreadCurrentUICulture as well makes threads started
                        // later use the stored culture, not only this one; a name CultureInfo does
                        // not recognise makes this constructor throw.
                        Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture.ToString());
                        CultureInfo.DefaultThreadCurrentUICulture = Thread.CurrentThread.CurrentUICulture;
                    }
                    applicationKey.Close();
                }
            }
            else
            {
                agent.MessageBox.Show(Resources.AccessDeniedMessage, Resources.AccessDeniedTitle, MessageBox.Buttons.Ok, MessageBox.Icons.Warning, MessageBox.Styles.ServiceNotification);
            }
        }

        public bool MenuFollowedBySeperator => true;

        public MenuItem MenuItem
        {
            get
            {
                MenuItem item = null;
                // The server call comes before the registry save, because GetAllowedCultures may
                // switch to en-US and the stored name should reflect that result.
                if (!cultureInitialized)
                {
                    GetAllowedCultures();
                    cultureInitialized = true;
                    SaveCultureStringsToRegistry();
                }
                try
                {
                    item = new MenuItem(agent.I18N.Translate("Languages", Resources.Languages));
                    // An entry appears only for a code that is a key both in Cultures.Translations
                    // and in the allowed list; it shows the server's display name and is checked
                    // when it matches agent.I18N.Culture, ignoring case.
                    if (Cultures.Translations != null)
                    {
                        foreach (KeyValuePair<string, Dictionary<string,string>> cultureList in Cultures.Translations)
                        {
                            if (allowedcultures.ContainsKey(cultureList.Key))
                            {
                                item.MenuItems.Add(new MenuItem(allowedcultures[cultureList.Key], new EventHandler(SwitchCultureClick))
                                {
                                    Checked = agent.I18N.Culture.Equals(cultureList.Key, StringComparison.InvariantCultureIgnoreCase),
                                    Tag = cultureList.Key,
                                });
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any failure while building is traced, and the item built so far is returned,
                    // or null if its own construction threw.
                    System.Diagnostics.Trace.TraceError(e.ToString());
                }
                return item;
            }
        }

        public void Dispose()
        {

        }

        /// <summary>
        /// The tag of the sender should hold the tag of the culture for convenience.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SwitchCultureClick(object sender, EventArgs e)
        {
            // Tag holds the culture code that was set when the submenu was built.
            MenuItem menuItem = (MenuItem)sender;
            ((IAgentInternal)this.agent).EnableNotification();
            SwitchCulture(menuItem.Tag.ToString(), sender, e);
        }

        private void SwitchCulture(string code, object sender, EventArgs e)
        {
            // The culture changes before the prompt, so Cancel still leaves the new culture on
            // this thread and as the default for new threads, while translations, registry and UI
            // context are left unchanged.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(code);
            CultureInfo.DefaultThreadCurrentUICulture = Thread.CurrentThread.CurrentUICulture;
            DialogResult res = DialogResult.Yes;
            // Literal "\r" and "\n" sequences in the translated text become real line breaks; Yes
            // reinitialises and restarts, No reinitialises without a restart, Cancel returns.
            res = this.agent.MessageBox.Show(this.agent.I18N.Translate("LanguageChangeWarning", Resources.LanguageChangeWarning, false).Replace(@"\r", "\r").Replace(@"\n", "\n"), this.agent.I18N.Translate("LanguageChangeWarningTitle", Resources.LanguageChangeWarningTitle, false), MessageBox.Buttons.YesNoCancel, MessageBox.Icons.QuestionInfo, MessageBox.Styles.ServiceNotification);
            if (res == DialogResult.Cancel)
            {
                return;
            }

            ((I18NInternal)this.agent.I18N).InitializeCulture();
            // Saved after InitializeCulture, storing the thread culture name that the constructor
            // restores at the next start.
            this.SaveCultureStringsToRegistry();
            ((IAgentInternal)this.agent).InitializeUiContext();
            if (res == DialogResult.Yes)
            {
                ((IAgentInternalEx)this.agent).Restart(sender, e);
            }
        }

        /// <summary>
        /// Switch culture without the restart warning message
        /// </summary>
        /// <param name="code"></param>
        private void SwitchCulture(string code)
        {
            // Same steps as the Yes and No paths of the overload above, with no dialog and no
            // restart; GetAllowedCultures uses it to fall back to en-US.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(code);
            CultureInfo.DefaultThreadCurrentUICulture = Thread.CurrentThread.CurrentUICulture;
            ((I18NInternal)this.agent.I18N).InitializeCulture();
            this.SaveCultureStringsToRegistry();
            ((IAgentInternal)this.agent).InitializeUiContext();
        }

        private void SaveCultureStringsToRegistry()
        {
            RegistryKey applicationKey = Registry.CurrentUser.CreateSubKey(RegistryKeys.DesktopAgent);
            if (applicationKey != null)
            {
                using (applicationKey)
                {
                    // Writes the thread's current UI culture name, whichever path changed it.
                    applicationKey.SetValue(RegistryValues.DesktopAgent.Culture, Thread.CurrentThread.CurrentUICulture.Name, RegistryValueKind.String);
                    applicationKey.Close();
                }
            }
        }

        private void GetAllowedCultures()
        {
            // The address is the session's "Dcm Api" URL with the I18N app setting appended as
            // text; the request asks for UTF-8 JSON and carries the sign-on header.
            Uri uri = new Uri(this.agent.EnterpriseSession.Urls["Dcm Api"] + ConfigurationManager.AppSettings["I18N"]);
            string getUrl = uri.ToString();

            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, getUrl);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.AcceptCharset.Add(new StringWithQualityHeaderValue("utf-8"));
            request.Headers.Add(this.agent.EnterpriseSession.SignOn.Header.Name, this.agent.EnterpriseSession.SignOn.Header.Value);

            HttpResponseMessage response = null;
            try
            {
                // Blocks on the async send; any exception is swallowed and leaves response null,
                // so the method falls through to the defaults below.
                response = ((IEnterpriseSessionInternal)this.agent.EnterpriseSession).HttpClient.SendAsync(request).GetAwaiter().GetResult();
            }
            catch (Exception)
            {
                //can't connect to server
            }
            if (response != null)
            {
                using (response)
                {
                    using (HttpContent content = response.Content)
                    {
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            try
                            {
                                string responseContent = content.ReadAsStringAsync().GetAwaiter().GetResult();
                                using (StringReader reader = new StringReader(responseContent))
                                {
                                    JsonSerializer serializer = new JsonSerializer();
                                    // Expects a JSON array of objects with Code and DisplayName; a
                                    // repeated code makes ToDictionary throw, which is traced
                                    // below and leaves the list unset.
                                    this.allowedcultures = ((IEnumerable<CultureName>)serializer.Deserialize(reader, typeof(IEnumerable<CultureName>))).ToDictionary(x => x.Code, x => x.DisplayName);
                                }
                            }
                            catch (Exception e)
                            {
                                System.Diagnostics.Trace.TraceError("Error processing settings.\r\n{0}", e);
                            }
                        }
                        else
                        {
                            // For a non-200 reply the body is traced, or when it is empty, for
                            // example, "Get Settings returned 404: Not Found".
                            string err = content.ReadAsStringAsync().GetAwaiter().GetResult();
                            if (string.IsNullOrEmpty(err))
                            {
                                err = string.Format("Get Settings returned {0}: {1}", (int)response.StatusCode, response.ReasonPhrase);
                            }
                            System.Diagnostics.Trace.TraceError(err);
                        }
                    }
                }
            }
            // Whatever the server returned, the list ends non-null and includes en-US, so English
            // stays allowed even when the server is unreachable.
            if (this.allowedcultures == null)
            {
                this.allowedcultures = new Dictionary<string, string>();
            }
            if (!this.allowedcultures.ContainsKey("en-US"))
            {
                this.allowedcultures.Add("en-US", "English");
            }
            foreach (KeyValuePair<string, string> culture in this.allowedcultures)
            {
                // Translations for every allowed culture are loaded through the session's
                // HttpClient.
                Cultures.LoadCulture(((IEnterpriseSessionInternal)this.agent.EnterpriseSession).HttpClient, culture.Key);
            }
            // If the active culture is not allowed, en-US is applied without a prompt; this lookup
            // is case-sensitive, unlike the Checked test in MenuItem.
            if (!this.allowedcultures.ContainsKey(this.agent.I18N.Culture))
            {
                SwitchCulture("en-US");
            }
        }
    }
}
