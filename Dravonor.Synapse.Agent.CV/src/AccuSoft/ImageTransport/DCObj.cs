/*
 * Describes a tagged native object handle: an untyped pointer paired with a DC_OBJ code that says
 * what it points at.
 */
namespace AccuSoft.ImageTransport
{
    public struct DCObj
    {
        public int structSize;
        public DC_OBJ type;
        /// <summary>
        /// The pointer carries no type of its own, so callers must read type before casting it.
        /// </summary>
        public unsafe void* ptr;
    }

    /// <summary>
    /// The codes run from 0 to 39 on a uint base so the field matches the native width. DC_OBJ_None
    /// is 0, so a zeroed DCObj reads as holding nothing.
    /// </summary>
    public enum DC_OBJ : uint
    {
        DC_OBJ_None = 0,
        DC_OBJ_Buf = 1,
        DC_OBJ_BufList = 2,
        DC_OBJ_Cmd = 3,
        DC_OBJ_CmdCCancelRq = 4,
        DC_OBJ_CmdCEchoRq = 5,
        DC_OBJ_CmdCEchoRsp = 6,
        DC_OBJ_CmdCFindRq = 7,
        DC_OBJ_CmdCFindRsp = 8,
        DC_OBJ_CmdCGetRq = 9,
        DC_OBJ_CmdCGetRsp = 10,
        DC_OBJ_CmdCMoveRq = 11,
        DC_OBJ_CmdCMoveRsp = 12,
        DC_OBJ_CmdCStoreRq = 13,
        DC_OBJ_CmdCStoreRsp = 14,
        DC_OBJ_CmdNActionRq = 15,
        DC_OBJ_CmdNActionRsp = 16,
        DC_OBJ_CmdNCreateRq = 17,
        DC_OBJ_CmdNCreateRsp = 18,
        DC_OBJ_CmdNDeleteRq = 19,
        DC_OBJ_CmdNDeleteRsp = 20,
        DC_OBJ_CmdNEventRq = 21,
        DC_OBJ_CmdNEventRsp = 22,
        DC_OBJ_CmdNGetRq = 23,
        DC_OBJ_CmdNGetRsp = 24,
        DC_OBJ_CmdNSetRq = 25,
        DC_OBJ_CmdNSetRsp = 26,
        DC_OBJ_Dict = 27,
        DC_OBJ_Elem = 28,
        DC_OBJ_ElemList = 29,
        DC_OBJ_ElemSq = 30,
        DC_OBJ_ElemSqItem = 31,
        DC_OBJ_Iod = 32,
        DC_OBJ_List = 33,
        DC_OBJ_Log = 34,
        DC_OBJ_Msg = 35,
        DC_OBJ_MediaMgr = 36,
        DC_OBJ_Msm = 37,
        DC_OBJ_Node = 38,
        DC_OBJ_Record = 39
    }
}
