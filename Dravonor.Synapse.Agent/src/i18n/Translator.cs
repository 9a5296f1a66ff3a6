using System;
using System.Linq;
using System.Net.Http.Headers;
using Dravonor.Synapse.Shared.Http;

namespace Dravonor.Synapse.Agent.i18n
{
    /// <summary>
    /// Settings are held per instance, but loaded translations, Module and Location live in the
    /// static Cultures class and are shared by all instances.
    /// </summary>
    public class Translator
    {
        public string Culture { get; set; } = "en-US";
        public string FallBackCulture { get; set; } = "en-US";

        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="httpClient"></param>
        /// <param name="location"></param>
        /// <param name="culture"></param>
        /// <param name="fallbackCulture"></param>
        /// <param name="moduleName"></param>
        public Translator(ThreadSafeHttpClient httpClient, string location, string culture, string fallbackCulture, string moduleName = null)
        {
            this.Culture = culture;
            this.FallBackCulture = fallbackCulture;

            if (!String.IsNullOrEmpty(moduleName))
                Cultures.Module = moduleName;

            //check for a server location
            if (String.IsNullOrEmpty(location))
            {
                //offline mode check for cache and mark as offline if it exists
                Cultures.LoadOfflineCulture(culture);
            }
            else
            {
                Cultures.Location = location;
                Cultures.LoadCulture(httpClient, culture);
                // If the fallback culture equals the primary one and is already loaded, this
                // second call does nothing.
                Cultures.LoadCulture(httpClient, FallBackCulture);
            }
        }

        /// <summary>
        /// Translate key into an locale value
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public string Translate(string key)
        {
            string translation = "";
            //check primary culture
            if (Cultures.Translations.Any(item => item.Key == Culture))
            {
                // Culture names are matched exactly, including case, so "en-us" and "en-US" are
                // different keys.
                Cultures.Translations.First(item => item.Key == Culture).Value.TryGetValue(key, out translation);
            }
            //if failed translation the translations become blank
            if (string.IsNullOrEmpty(translation))
            {
                //check fall back language
                if (Cultures.Translations.Any(item => item.Key == FallBackCulture))
                {
                    Cultures.Translations.First(item => item.Key == FallBackCulture).Value.TryGetValue(key, out translation);
                }
            }
            if (!string.IsNullOrEmpty(translation))
                return translation;
            // If neither culture has the key, the key itself is returned, so the UI shows the
            // untranslated text rather than a blank.
            return key;
        }

    }//Translator class
}//namespace Dravonor.Synapse.Agent.i18n
