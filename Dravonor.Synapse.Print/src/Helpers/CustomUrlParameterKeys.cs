/*
 * Key names for study, print file and user identifiers, held as string constants.
 */
namespace Dravonor.Synapse.Print.Helpers
{
    static class CustomUrlParameterKeys
    {
        public  const string StudyUid = "studyUid";
        public const string PrintFileId = "printFileId";
        public const string UserId = "userId";
    }
}
