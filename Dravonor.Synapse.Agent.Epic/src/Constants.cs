/*
 * Defines fixed action name strings in the nested Actions class as internal constants, so code in
 * the assembly shares one spelling per action.
 */
namespace Dravonor.Synapse.Agent.Epic
{
    class Constants
    {
        internal class Actions
        {
            /// <summary>
            /// Here the value reverses the constant's word order, "StudyOpen" for OpenStudy, so use
            /// the constant rather than retyping the text.
            /// </summary>
            internal const string OpenStudy = "StudyOpen";
            internal const string SwitchStudy = "StudySwitch";
            internal const string CloseStudy = "StudyClose";
            internal const string Login = "Login";
            internal const string Logout = "Logout";
            internal const string StudyOpened = "StudyOpened";
            internal const string StudyClosed = "StudyClosed";
            internal const string LogedIn = "LogedIn";
            internal const string LogedOut = "LogedOut";
        }
    }
}
