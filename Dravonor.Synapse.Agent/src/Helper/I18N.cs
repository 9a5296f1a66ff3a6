/*
 * Chooses how agent strings are translated. InitializeCulture builds a Translator from the
 * enterprise session's HTTP client and a URL made of the "Dcm Api" entry plus the I18N app
 * setting. It uses the current UI culture, with en-US as the fallback culture.
 * InitializeOfflineCulture builds the same Translator with an empty URL. Translate uses the
 * Translator only when one exists and the shared Cultures.Translations table has entries.
 * Otherwise it reads the key as a value name under the current user's DesktopAgent registry key.
 */
using System;
using System.Diagnostics;
using System.Globalization;

using Dravonor.Synapse.Agent.i18n;
using Dravonor.Synapse.Agent.Interfaces;
using Dravonor.Synapse.Agent.Properties;

using Microsoft.Win32;

using PluginInterfaces = Dravonor.Synapse.Agent.PlugIn.Interfaces;

namespace Dravonor.Synapse.Agent.Helper
{
    public class I18N : I18NInternal, PluginInterfaces.II18N 
    {
        private const String ModuleName = "SDA";
        private IAgentInternal agent;
        
        public String Culture
        {
            get
            {
                return this.Translator.Culture;
            }
        }

        public String Module
        {
            get
            {
                return Dravonor.Synapse.Agent.i18n.Cultures.Module;
            }
        }

        public Translator Translator { get; private set; }

        internal I18N(IAgentInternal agent)
        {
            this.agent = agent;
        }

        public void InitializeCulture()
        {
            try
            {
                String url = "";

                // Each link is checked, so a missing agent, session or URL table leaves url empty
                // instead of throwing.
                if(this.agent != null && this.agent.EnterpriseSession != null && this.agent.EnterpriseSession.Urls != null)
                {
                    url = new Uri(this.agent.EnterpriseSession.Urls["Dcm Api"] + System.Configuration.ConfigurationManager.AppSettings["I18N"]).ToString();
                }

                // With an empty URL, a Translator is still built when Cultures.CacheTranslations
                // is true. If neither holds, Translator keeps whatever value it had before,
                // possibly null.
                if (!String.IsNullOrEmpty(url) || Dravonor.Synapse.Agent.i18n.Cultures.CacheTranslations.Value == true) 
                {
                    this.Translator = new Translator(((IEnterpriseSessionInternal)agent.EnterpriseSession).HttpClient, url, CultureInfo.CurrentUICulture.ToString(), "en-US", ModuleName);
                }
            }
            catch(Exception ex)
            {
                // Any failure, such as a malformed URI, is only traced and leaves Translator as it
                // was.
                Trace.TraceError(String.Format("Unable to initialize i18n.  {0}", ex.Message));
            }
        }

		public void InitializeOfflineCulture()
		{
			try
			{
                this.Translator = this.agent == null ? null : new Translator(((IEnterpriseSessionInternal)agent.EnterpriseSession).HttpClient, "", CultureInfo.CurrentUICulture.ToString(), "en-US", ModuleName);
			}
			catch(Exception ex)
			{
				Trace.TraceError(String.Format("Unable to initialize i18n.  {0}", ex.Message));
			}
		}

        public String Translate(String key, String defMessage, Boolean rethrowException = false)
        {
            String value;

            // Before any translations are loaded, the Count check sends every key to the registry
            // even when a Translator exists.
            if (Translator != null && Dravonor.Synapse.Agent.i18n.Cultures.Translations.Count > 0)
            {
                try
                {
                    value = Translator.Translate(key);
                    // A Translator that gives back the key itself has no translation for it, so
                    // the caller's default is used.
                    return (value == key) ? defMessage : value;
                }
                catch (Exception ex)
                {
                    Trace.TraceError(String.Format(Resources.ErrorTranslatingString, ex));

                    // With rethrowException false, the error is swallowed and defMessage is
                    // returned at the end.
                    if (rethrowException)
                    {
                        throw;
                    }
                }
            }
            else
            {
                return TranslateFromRegistry(key, defMessage);
            }

            return defMessage;
        }

        private String TranslateFromRegistry(String key, String defMessage)
        {
            String message = defMessage;

            // A missing DesktopAgent key, or a missing value under it, yields defMessage.
            RegistryKey desktopAgentKey = Registry.CurrentUser.OpenSubKey(RegistryKeys.DesktopAgent);

            if (desktopAgentKey != null)
            {
                using (desktopAgentKey)
                {
                   message = desktopAgentKey.GetValue(key, defMessage).ToString();
                }
            }

            return message;
        }
    }
}
