/*
 * Native SDK enumerations, all uint-based so they marshal at the native width.
 */
namespace AccuSoft.ImageTransport
{
    public enum MSM_ROLE : uint
    {
        MSM_ROLE_NONE = 0,
        MSM_ROLE_SCP = 1,
        MSM_ROLE_SCU = 2,
        MSM_ROLE_BOTH = 3
    }

    /// <summary>
    /// These are character limits for dictionary values. DICT_UI_LEN also sizes the 128-byte
    /// preamble in DCDirMetaInfo.
    /// </summary>
    public enum enumDictLens : uint
    {
        DICT_AE_LEN = 16,
        DICT_SH_LEN = 16,
        DICT_CS_LEN = 16,
        DICT_UI_LEN = 64,
        DICT_UT_LEN = 32768
    }

    /// <summary>
    /// The members take implicit values from 0 (DICT_UID_TYPE_XFER) through 4 (DICT_UID_TYPE_NONE).
    /// Reordering them changes the numbers passed to native code.
    /// </summary>
    public enum enumDictUIDType : uint
    {
        DICT_UID_TYPE_XFER = 0,
        DICT_UID_TYPE_SOP,
        DICT_UID_TYPE_PVT,
        DICT_UID_TYPE_PVT_SOP,
        DICT_UID_TYPE_NONE
    }

    public enum enumDictVR : uint
    {
        DICT_VR_AE = 0,
        DICT_VR_AS = 1,
        DICT_VR_AT = 2,
        DICT_VR_CS = 3,
        DICT_VR_DA = 4,
        DICT_VR_DS = 5,
        DICT_VR_DT = 6,
        DICT_VR_FL = 7,
        DICT_VR_FD = 8,
        DICT_VR_IS = 9,
        DICT_VR_LO = 10,
        DICT_VR_LT = 11,
        DICT_VR_OB = 12,
        DICT_VR_OW = 13,
        DICT_VR_PN = 14,
        DICT_VR_SH = 15,
        DICT_VR_SL = 16,
        DICT_VR_SQ = 17,
        DICT_VR_SS = 18,
        DICT_VR_ST = 19,
        DICT_VR_TM = 20,
        DICT_VR_UI = 21,
        DICT_VR_UL = 22,
        DICT_VR_UN = 23,
        DICT_VR_US = 24,
        DICT_VR_UT = 25,

        /// <summary>
        /// These codes continue after DICT_VR_UT at 26 through 34 without a gap, so new entries
        /// must not reuse those numbers.
        /// </summary>
        DICT_VR_RT = 26,
        DICT_VR_IM = 27,
        DICT_VR_EX = 28,
        DICT_VR_SI = 29,
        DICT_VR_OX = 30,
        DICT_VR_XL = 31,
        DICT_VR_XS = 32,
        DICT_VR_PU = 33,
        DICT_VR_XX = 34
    }

    public enum enumLogActive : uint
    {
        /// <summary>
        /// LOG_ACTIVE_YES is 0, so default(enumLogActive) and a zeroed field mean active.
        /// </summary>
        LOG_ACTIVE_YES = 0,
        LOG_ACTIVE_NO = 1
    }

    public enum enumLogMsg : uint
    {
        LOG_MSG_INFO = 0,
        LOG_MSG_WARN = 1,
        LOG_MSG_ERR = 2,
        LOG_MSG_USER = 3
    }
}
