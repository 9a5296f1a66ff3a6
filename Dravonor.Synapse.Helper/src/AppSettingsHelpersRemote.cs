/*
 * Reads typed appSettings values from another web application's web.config, which is opened by
 * path through WebConfigurationManager. An instance opens that configuration once in its
 * constructor and answers every later lookup from the cached collection. The static overloads
 * reopen the configuration on each call. Both routes share the private Load helpers, so missing,
 * blank and unparsable values fall back to the default in the same way.
 */
using System;
using System.Configuration;
using System.Web.Configuration;

namespace Dravonor.Synapse.Helper
{
    public class AppSettingsHelpersRemote : IAppSettingsHelpers
    {
        /// <summary>
        /// Captured once at construction, so changes made to the target web.config afterwards are
        /// not seen by this instance.
        /// </summary>
        private KeyValueConfigurationCollection appSettings;

        /// <summary>
        /// Null, empty and whitespace paths are rejected before any configuration is opened.
        /// </summary>
        public AppSettingsHelpersRemote(string webServerPath)
        {
            if (string.IsNullOrWhiteSpace(webServerPath))
            {
                throw new ArgumentNullException("webServerPath", "Web Server Path not specified when creating instance of AppSettingsHelpersRemote.");
            }

            appSettings = GetAppSettings(webServerPath);
        }

        public string GetConfigStr(string key, string defaultStr = "")
        {
            return LoadConfigStr(appSettings, key, defaultStr);
        }

        public int GetConfigNum(string key, int defaultNum)
        {
            return LoadConfigNum(appSettings, key, defaultNum);
        }

        public bool GetConfigBool(string key, bool defaultBool)
        {
            return LoadConfigBool(appSettings, key, defaultBool);
        }

        /// <summary>
        /// Gets the configuration string from the specified server's web.config.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="defaultStr">The default string.</param>
        /// <returns></returns>
        public static string GetConfigStr(string webServerPath, string key, string defaultStr = "")
        {
            // Each call opens and reads the target configuration again, so repeated lookups pay
            // that cost every time; an instance reuses one loaded collection instead.
            if (string.IsNullOrWhiteSpace(webServerPath))
            {
                throw new ArgumentNullException("webServerPath", "Web Server Path not specified when trying to get setting from another server's web.config.");
            }

            return LoadConfigStr(GetAppSettings(webServerPath), key, defaultStr);
        }

        /// <summary>
        /// Gets the configuration number from the specified server's web.config.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="defaultNum">The default number.</param>
        /// <returns></returns>
        public static int GetConfigNum(string webServerPath, string key, int defaultNum)
        {
            if (string.IsNullOrWhiteSpace(webServerPath))
            {
                throw new ArgumentNullException("webServerPath", "Web Server Path not specified when trying to get setting from another server's web.config.");
            }

            return LoadConfigNum(GetAppSettings(webServerPath), key, defaultNum);
        }

        /// <summary>
        /// Gets the configuration true/false from the specified server's web.config.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="defaultBool">The default boolean.</param>
        /// <returns></returns>
        public static bool GetConfigBool(string webServerPath, string key, bool defaultBool)
        {
            if (string.IsNullOrWhiteSpace(webServerPath))
            {
                throw new ArgumentNullException("webServerPath", "Web Server Path not specified when trying to get setting from another server's web.config.");
            }

            return LoadConfigBool(GetAppSettings(webServerPath), key, defaultBool);
        }

        private static KeyValueConfigurationCollection GetAppSettings(string webServerPath)
        {
            // OpenWebConfiguration takes the web application's virtual path and returns the
            // configuration that applies at that path.
            var config = WebConfigurationManager.OpenWebConfiguration(webServerPath);
            var section = (AppSettingsSection)config.GetSection("appSettings");
            return section.Settings;
        }

        private static string LoadConfigStr(KeyValueConfigurationCollection appSettings, string key, string defaultStr = "")
        {
            var result = defaultStr;
            // The collection's indexer returns null for an absent key, which is why the null check
            // comes first; a key that is present but blank also yields defaultStr.
            var seek = appSettings[key];
            if (seek != null && !string.IsNullOrWhiteSpace(seek.Value))
            {
                result = seek.Value;
            }

            return result;
        }

        private static int LoadConfigNum(KeyValueConfigurationCollection appSettings, string key, int defaultNum)
        {
            var result = 0;
            var seek = appSettings[key];
            // A missing key and a value TryParse rejects both return defaultNum; for example " 42
            // " parses to 42, while "4.2" or "" gives the default.
            if (seek == null || !int.TryParse(seek.Value, out result))
            {
                return defaultNum;
            }

            return result;
        }

        private static bool LoadConfigBool(KeyValueConfigurationCollection appSettings, string key, bool defaultBool)
        {
            var result = false;
            var seek = appSettings[key];
            // bool.TryParse accepts only "true" or "false" in any letter case, so values such as
            // "1" or "yes" fall back to defaultBool.
            if (seek == null || !bool.TryParse(seek.Value, out result))
            {
                return defaultBool;
            }

            return result;
        }
    }
}
