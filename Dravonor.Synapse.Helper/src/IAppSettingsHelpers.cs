/*
 * Declares a user-kind enum and a contract that reads keyed settings as string, number or bool,
 * each with a caller-supplied default.
 */
namespace Dravonor.Synapse.Helper
{
    public enum UserType
    {
        Unknown = -1,
        Synapse = 0,
        Domain = 1
    }

    public interface IAppSettingsHelpers
    {
        string GetConfigStr(string key, string defaultStr = "");
        int GetConfigNum(string key, int defaultNum);
        bool GetConfigBool(string key, bool defaultBool);
    }
}
