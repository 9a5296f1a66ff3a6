/*
 * Sequential layout with Pack = 1 mirrors a native directory meta-information record byte for
 * byte, with no padding. Each fixed-length string field is inlined as a buffer of the given size,
 * so .NET sees at most SizeConst - 1 characters before the terminator.
 */
using System.Runtime.InteropServices;

namespace AccuSoft.ImageTransport
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DCDirMetaInfo
    {
         public int structSize;
        /// <summary>
        /// DICT_UI_LEN is 64, so the preamble is an inline array of exactly 64 * 2 = 128 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = (int) enumDictLens.DICT_UI_LEN * 2)]
         public byte[] preamble;
         public ushort version;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
         public string mediaSopClassUid;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
         public string mediaSopInstUid;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
         public string xferSyn;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
         public string implClassUid;
        /// <summary>
        /// 17 bytes holds a 16-character value, matching DICT_AE_LEN and DICT_SH_LEN, plus its
        /// terminator.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)]
         public string implVerName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)]
         public string srcAeTitle;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
         public string pvtInfoCreatorUid;
         public unsafe byte* pvtInfo;
         public uint pvtInfoLen;
    }
}
