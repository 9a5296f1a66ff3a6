/*
 * Reads typed values from the running application's appSettings through ConfigurationManager,
 * falling back to the caller's default when a key is missing or its value cannot be used.
 */
using System.Configuration;
using System.Web.Configuration;

namespace Dravonor.Synapse.Helper
{
    public class AppSettingsHelpers: IAppSettingsHelpers
    {        
        public string GetConfigStr(string key, string defaultStr="")
        {
            string value = ConfigurationManager.AppSettings[key];
            // A missing key comes back as null, and blank or whitespace values are treated the
            // same way.
            if (string.IsNullOrWhiteSpace(value))
            {
                return defaultStr;
            }

            return value;
        }

        public int GetConfigNum(string key, int defaultNum)
        {
            var result = defaultNum;

            if (!int.TryParse(ConfigurationManager.AppSettings[key], out result))
            {
                // TryParse sets result to 0 when it fails, so the default has to be restored here;
                // "abc" or a missing key gives defaultNum, not 0.
                result = defaultNum;
            }

            return result;
        }

        public bool GetConfigBool(string key, bool defaultBool)
        {
            var result = defaultBool;

            if (!bool.TryParse(ConfigurationManager.AppSettings[key], out result))
            {
                result = defaultBool;
            }

            return result;
        }
    }
}
