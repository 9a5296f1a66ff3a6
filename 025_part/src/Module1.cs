/*
 * Low-level interop helpers over native memory: range-checked memory copies that report
 * errno-style codes, translation of errno values and Win32 last-error codes into HRESULTs,
 * wrappers that keep COM VARIANT and BSTR values consistent, ATL string accessors, and sized
 * allocators for container nodes. Most members are one-line forwarders that reinterpret the
 * pointer they receive as another struct type and hand it to a helper. No static state is kept;
 * each method works only on the memory its pointers refer to. Failures surface in several ways
 * depending on the member: a returned code, errno plus _invalid_parameter_noinfo,
 * _com_issue_error, or a call to agqw with an HRESULT.
 */
using System;
using System.Runtime.InteropServices;

internal partial class Module1
{
    /// <summary>
    /// Copies _SourceSize bytes with memmove, so overlapping ranges are allowed, after validating
    /// the arguments in a fixed order. The zero-size check comes first, so a zero-length copy
    /// succeeds even when either pointer is null. Each failure sets errno, calls
    /// _invalid_parameter_noinfo, and returns that same code. A null pointer yields 22 and a
    /// destination that is too small yields 34. For example, a 16-byte destination with a 32-byte
    /// source returns 34 and copies nothing.
    /// </summary>
    internal static unsafe int CopyMemorySafe(void* _Destination, ulong _DestinationSize, void* _Source, ulong _SourceSize)
    {
        if (_SourceSize == 0ul) {
            return 0;
        }
        if (_Destination == null) {
            *_errno() = 22;
            _invalid_parameter_noinfo();
            return 22;
        }
        if (_Source == null) {
            *_errno() = 22;
            _invalid_parameter_noinfo();
            return 22;
        }
        // Only the byte counts are compared, so the caller must pass the real capacity of the
        // destination buffer.
        if (_DestinationSize < _SourceSize) {
            *_errno() = 34;
            _invalid_parameter_noinfo();
            return 34;
        }
        memmove(_Destination, _Source, _SourceSize);
        return 0;
    }
    internal static unsafe void RaiseSehException(uint dwExceptionCode, uint dwExceptionFlags)
    {
        RaiseException(dwExceptionCode, dwExceptionFlags, 0u, null);
    }
    /// <summary>
    /// Writes hr into the first four bytes of the exception object, which is where this code keeps
    /// its error value, and returns the same pointer so the call can be chained.
    /// </summary>
    internal static unsafe ATL.CAtlException* SetExceptionHResult(ATL.CAtlException* b, int hr)
    {
        *(int*)b = hr;
        return b;
    }
    /// <summary>
    /// Maps an errno-style code to a result. Codes 0 and 80 are returned unchanged. Every other
    /// path ends by calling agqw with -2147024882, and nError is returned only if agqw returns.
    /// </summary>
    internal static int ErrnoToHResult(int nError)
    {
        switch (nError) {
        case 0:
        case 80:
            return nError;
        // Code 12 skips the switch's other agqw calls and goes straight to the shared call below.
        case 12:
            break;
        // Codes 22 and 34 first pass -2147024809 to agqw, then fall through to the shared call.
        case 22:
        case 34:
            agqw(-2147024809);
            break;
        // Any other code makes three agqw calls in a row: -2147467259, then -2147024809, then the
        // shared one after the switch.
        default:
            agqw(-2147467259);
            agqw(-2147024809);
            break;
        }
        agqw(-2147024882);
        return nError;
    }
    internal static unsafe void InitCriticalSection(ATL.CComCriticalSection* b)
    {
    }
    /// <summary>
    /// Returns 0 when alwd reports success (nonzero). Otherwise it returns an HRESULT built from
    /// GetLastError.
    /// </summary>
    internal static unsafe int TryLockCriticalSection(ATL.CComCriticalSection* b)
    {
        uint c;
        int d = 0;
        if (alwd((_RTL_CRITICAL_SECTION*)b, 0u, 0u) == 0) {
            c = GetLastError();
            uint e;
            // A last-error value that is zero or negative as an int is returned unchanged. If alwd
            // fails while the last error is 0, the method therefore returns 0, the same as
            // success.
            if ((int)c <= 0) {
                e = c;
            } else {
                // A positive Win32 code keeps its low 16 bits and gets 0x80070000 ORed in. For
                // example, error 5 becomes 0x80070005, which is negative as an int and so reads as
                // a failure.
                e = c & 65535u | 2147942400u;
            }
            d = (int)e;
        }
        return d;
    }
    /// <summary>
    /// Returns null when the block holding the string cannot be found. Otherwise agra picks the
    /// entry for id out of the block it found.
    /// </summary>
    internal static unsafe ATL.ATLSTRINGRESOURCEIMAGE* FindStringResource(HINSTANCE__* hInstance, uint id)
    {
        // Win32 string tables hold 16 strings per block, numbered from 1. The block number is
        // id/16 + 1, passed as an integer resource name with resource type 6. For example, id 37
        // shifts to 2 and looks up block 3.
        HRSRC__* b = FindResourceW(hInstance, (char*)(ulong)(uint)(ushort)((id >> 4) + 1u), (char*)6L);
        if (b == null) {
            return null;
        }
        return agra(hInstance, b, id);
    }
    /// <summary>
    /// Registers agrh through _atexit_m so that it runs during exit processing.
    /// </summary>
    internal static unsafe void RegisterExitHandler()
    {
        _atexit_m((delegate*<void>)(&agrh));
    }
    internal static unsafe void* AsStaticInitializer(ATL.ATLImplementationDetails.CAtlStringMgrStaticInitializer* b)
    {
        return (void*)b;
    }
    internal static unsafe void InitStringManager()
    {
        agro();
    }
    /// <summary>
    /// Treats the first 8 bytes of the _bstr_t as a pointer. It releases that pointer through agsf
    /// and then zeroes it, so a second call finds 0 and does nothing.
    /// </summary>
    internal static unsafe void FreeBstr(_bstr_t* b)
    {
        ulong c = (ulong)(*(long*)b);
        if (c != 0ul) {
            agsf(c);
            *(long*)b = 0L;
        }
    }
    internal static unsafe _variant_t* InitVariant(_variant_t* b)
    {
        VariantInit((tagVARIANT*)b);
        return b;
    }
    /// <summary>
    /// Unlike ClearVariantQuiet, a negative HRESULT from VariantClear is raised through
    /// _com_issue_error instead of being ignored.
    /// </summary>
    internal static unsafe void ClearVariant(_variant_t* b)
    {
        int c = VariantClear((tagVARIANT*)b);
        if (c < 0) {
            _com_issue_error(c);
        }
    }
    /// <summary>
    /// Converts in place when pSrc is null. The call is skipped only when source and destination
    /// are the same variant and its type field, the first ushort, already equals vartype. A failed
    /// conversion is raised through _com_issue_error.
    /// </summary>
    internal static unsafe void ChangeVariantType(_variant_t* b, ushort vartype, _variant_t* pSrc)
    {
        if (pSrc == null) {
            pSrc = b;
        }
        // A different source is always converted, even if its type already matches, because the
        // destination has to receive a copy of its value.
        if ((nint)b != (nint)pSrc || vartype != *(ushort*)b) {
            int c = VariantChangeType((tagVARIANT*)b, (tagVARIANT*)pSrc, 0, vartype);
            if (c < 0) {
                _com_issue_error(c);
            }
        }
    }
    internal static unsafe void ClearVariantQuiet(_variant_t* b)
    {
        VariantClear((tagVARIANT*)b);
    }

    /// <summary>
    /// Returns 0 when agrc finds no module for nID. Otherwise it returns agtm's result for loading
    /// nID from that module into b.
    /// </summary>
    internal static unsafe int LoadStringById(ATL.bq* b, uint nID)
    {
        HINSTANCE__* c = agrc(nID, 0);
        if (c == null) {
            return 0;
        }
        return agtm(b, c, nID);
    }

    /// <summary>
    /// agua derives a value from b, and agtz builds the returned string from it.
    /// </summary>
    internal static unsafe ATL.bq* DuplicateString(ATL.bq* b)
    {
        return agtz(agua(b));
    }

    internal static unsafe ATL.bq* AssignString(ATL.bq* b, ATL.bq* strSrc)
    {
        aguf((ATL.bs*)b, (ATL.bs*)strSrc);
        return b;
    }

    internal static unsafe void ReleaseString(ATL.bq* b)
    {
        agug((ATL.bs*)b);
    }

    /// <summary>
    /// Attaches the string manager returned by agro to b and returns b so the call can be chained.
    /// </summary>
    internal static unsafe ATL.bq* AssignStringWithManager(ATL.bq* b)
    {
        ATL.IAtlStringMgr* c = agro();
        aguh((ATL.bs*)b, c);
        return b;
    }

    /// <summary>
    /// The string object's first field is the pointer to its character buffer. This method and
    /// GetStringChars read the same field.
    /// </summary>
    internal static unsafe char* GetStringBuffer(ATL.bs* b)
    {
        return *(char**)b;
    }

    internal static unsafe ATL.CStringData* GetStringData(ATL.bs* b)
    {
        // The string's header sits 24 bytes before the character buffer. For example, a buffer at
        // 0x1018 gives a header at 0x1000.
        return (ATL.CStringData*)(*(long*)b - 24L);
    }

    internal static unsafe char* GetStringChars(ATL.bs* b)
    {
        return *(char**)b;
    }

    internal static void ThrowOutOfMemory()
    {
        agqw(-2147024882);
    }

    internal static void ThrowOutOfMemoryNoReturn()
    {
        agqw(-2147024882);
    }

    /// <summary>
    /// Adds two ints, checking for overflow past int.MaxValue before adding. For example,
    /// 2,000,000,000 + 200,000,000: int.MaxValue minus tLeft is 147,483,647, which is less than
    /// tRight. agqw is called with -2147024362, and 0 is returned if agqw returns.
    /// </summary>
    internal static int CheckedAddInt(int tLeft, int tRight)
    {
        int b = default;
        if (int.MaxValue - tLeft >= tRight) {
            b = tLeft + tRight;
        } else {
            agqw(-2147024362);
        }
        return b;
    }

    /// <summary>
    /// Sets the wrapper's pointer field to 0 so that it owns no BSTR.
    /// </summary>
    internal static unsafe _bstr_t* InitEmptyBstr(_bstr_t* b)
    {
        *(long*)b = 0L;
        return b;
    }

    /// <summary>
    /// Calls agvf with 0 before reading the field, then returns the value stored in the wrapper's
    /// first 8 bytes.
    /// </summary>
    internal static unsafe char** GetBstrAddress(_bstr_t* b)
    {
        agvf(b, 0L);
        return (char**)*(long*)b;
    }

    internal static unsafe void ResetList(OpaqueBlock48* b)
    {
        agvq((OpaqueBlock15*)b, (std.eb*)b);
    }

    /// <summary>
    /// A null psz triggers agqw with -2147467259 before the comparison. The comparison is
    /// case-insensitive, and like _wcsicmp it returns zero when the strings match and a signed
    /// order otherwise.
    /// </summary>
    internal static unsafe int CompareStringIgnoreCase(ATL.bq* b, char* psz)
    {
        if (psz == null) {
            agqw(-2147467259);
        }
        return _wcsicmp(*(char**)b, psz);
    }

    /// <summary>
    /// Stores only the node pointer in the iterator's first field and returns the iterator.
    /// </summary>
    internal static unsafe OpaqueBlock02* InitIterator(OpaqueBlock02* b, NativeBlock48No74* _Pnode, OpaqueBlock15* _Plist)
    {
        *(long*)b = (long)_Pnode;
        return b;
    }

    internal static unsafe void ReleaseBuffer(OpaqueBlock70* b)
    {
        agug((ATL.bs*)b);
    }

    internal static unsafe char* wcsstr(char* _String, char* _SubStr)
    {
        return aney(_String, _SubStr);
    }

    /// <summary>
    /// Returns null when the wrapper holds no string. Otherwise it allocates a new BSTR with the
    /// same byte length and contents, so the caller owns an independent copy. A failed allocation
    /// is raised through _com_issue_error with -2147024882.
    /// </summary>
    internal static unsafe char* CopyBstrData(_bstr_t.Data_t* b)
    {
        char* c;
        ulong d = (ulong)(*(long*)b);
        if (d != 0ul) {
            c = SysAllocStringByteLen((sbyte*)*(long*)b, SysStringByteLen((char*)d));
            if (c == null) {
                _com_issue_error(-2147024882);
            }
            return c;
        }
        return null;
    }

    internal static unsafe void ClearVectorStorage(ThreadContext* b)
    {
        agxr(b);
    }

    /// <summary>
    /// True when agxt compares the two strings as equal, that is, when it returns 0. str2's
    /// character buffer is read from its first field.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool StringsEqual(ATL.bq* str1, ATL.bq* str2)
    {
        char* b = *(char**)str2;
        return (byte)(agxt(str1, b) == 0 ? 1 : 0) != 0;
    }

    internal static unsafe void ReleaseVectorRange(ThreadContext* b, void** _First, void** _Last)
    {
    }

    internal static unsafe void** AllocatePointerArray(std.eh* b, ulong _Count)
    {
        if (_Count > 2305843009213693951ul) {
            agvw();
        }
        ulong c = _Count * 8ul;
        void* d;
        if (c >= 4096ul) {
            d = agyc(c);
        } else if (c != 0ul) {
            d = @new(c);
        } else {
            d = null;
        }
        return (void**)d;
    }

    internal static unsafe void ResetTree(OpaqueBlock54* b)
    {
        agzt((OpaqueBlock21*)b, (std.fi*)b);
    }

    internal static unsafe void ReleaseMapBuffer(OpaqueBlock76* b)
    {
        agug((ATL.bs*)b);
    }

    /// <summary>
    /// Stores the node that agzr finds for _Keyval into c's first field and returns c. The other
    /// Find methods follow the same pattern.
    /// </summary>
    internal static unsafe NativeBlock8No62* FindTreeNode(std.fc* b, NativeBlock8No62* c, ATL.bq* _Keyval)
    {
        *(long*)c = (long)agzr(b, _Keyval);
        return c;
    }

    internal static unsafe NativeBlock48No80* AllocateTreeNodes(std.fi* b, ulong _Count)
    {
        if (_Count > 384307168202282325ul) {
            agvw();
        }
        ulong c = _Count * 48ul;
        void* d;
        if (c >= 4096ul) {
            d = agyc(c);
        } else if (c != 0ul) {
            d = @new(c);
        } else {
            d = null;
        }
        return (NativeBlock48No80*)d;
    }

    internal static unsafe NativeBlock48No91* AllocateListNodes(std.fj* b, ulong _Count)
    {
        if (_Count > 384307168202282325ul) {
            agvw();
        }
        ulong c = _Count * 48ul;
        void* d;
        if (c >= 4096ul) {
            d = agyc(c);
        } else if (c != 0ul) {
            d = @new(c);
        } else {
            d = null;
        }
        return (NativeBlock48No91*)d;
    }

    internal static unsafe void ResetDequeMap(NativeBlock16No112* b)
    {
        ahak((std.fs*)b);
    }

    internal static unsafe void ResetDequeBlocks(NativeBlock16No133* b)
    {
        ahak((std.fs*)b);
    }

    internal static unsafe void ResetSetNodes(NativeBlock16No122* b)
    {
        ahal((std.fu*)b);
    }

    /// <summary>
    /// Passing a null buffer with size 0 makes the formatter count the characters the output would
    /// need instead of writing them. Any negative result is reported as -1.
    /// </summary>
    internal static unsafe int FormatWideToBuffer(char* pszFormat, sbyte* args)
    {
        // ORs flag bits 6 into the current printf options for this single call.
        int b = __stdio_common_vswprintf((ulong)(*(long*)__local_stdio_printf_options() | 6L), null, 0ul, pszFormat, null, args);
        int c;
        if (b >= 0) {
            c = b;
        } else {
            c = -1;
        }
        return c;
    }

    internal static unsafe void NoOpReleaseHf(std.hf* b)
    {
    }

    internal static unsafe void NoOpReleaseBxty(std.hh._Bxty* b)
    {
    }

    /// <summary>
    /// Reports long.MaxValue as the limit regardless of b.
    /// </summary>
    internal static unsafe ulong MaxSizeBytes(OpaqueBlock42* b)
    {
        return 9223372036854775807ul;
    }

    /// <summary>
    /// Performs the same checks in the same order as CopyMemorySafe and returns the same codes.
    /// </summary>
    internal static unsafe int CopyMemoryChecked(void* _Destination, ulong _DestinationSize, void* _Source, ulong _SourceSize)
    {
        if (_SourceSize == 0ul) {
            return 0;
        }
        if (_Destination == null) {
            *_errno() = 22;
            _invalid_parameter_noinfo();
            return 22;
        }
        if (_Source == null) {
            *_errno() = 22;
            _invalid_parameter_noinfo();
            return 22;
        }
        if (_DestinationSize < _SourceSize) {
            *_errno() = 34;
            _invalid_parameter_noinfo();
            return 34;
        }
        memmove(_Destination, _Source, _SourceSize);
        return 0;
    }

    internal static unsafe void ReleaseIp(HashSlot* b)
    {
        ahdq(b);
    }

    internal static unsafe void ReleaseIo(StreamState* b)
    {
        ahdr(b);
    }

    /// <summary>
    /// Reads the held pointer from the first field and releases it through ahdr only when it is
    /// nonzero.
    /// </summary>
    internal static unsafe void ReleaseIr(std.ir* b)
    {
        ulong c = (ulong)(*(long*)b);
        if (c != 0ul) {
            ahdr((StreamState*)c);
        }
    }

    /// <summary>
    /// Same pattern as ReleaseIr, but a nonzero pointer is released through ahdq.
    /// </summary>
    internal static unsafe void ReleaseIt(std.it* b)
    {
        ulong c = (ulong)(*(long*)b);
        if (c != 0ul) {
            ahdq((HashSlot*)c);
        }
    }

    internal static unsafe void delete(void* A_0, void* A_1, h.__clr_placement_new_t A_2)
    {
    }

    internal static unsafe void NoOpReleaseHe(std.he* b)
    {
    }

    internal static unsafe void NoOpReleaseHgBxty(std.hg._Bxty* b)
    {
    }

    /// <summary>
    /// Reports long.MaxValue minus one as the element limit regardless of b.
    /// </summary>
    internal static unsafe ulong MaxCountElements(OpaqueBlock43* b)
    {
        return 9223372036854775806ul;
    }

    internal static unsafe char* AllocateCharBuffer(std.hi* b, ulong _Count)
    {
        if (_Count > 9223372036854775807ul) {
            agvw();
        }
        ulong c = _Count * 2ul;
        void* d;
        if (c >= 4096ul) {
            d = agyc(c);
        } else if (c != 0ul) {
            d = @new(c);
        } else {
            d = null;
        }
        return (char*)d;
    }

    /// <summary>
    /// Any VariantClear failure is ignored.
    /// </summary>
    internal static unsafe void ClearComVariant(ATL.CComVariant* b)
    {
        VariantClear((tagVARIANT*)b);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool AlwaysTrue()
    {
        return true;
    }

    /// <summary>
    /// Returns true when agxt, given str2 and the literal, returns 0.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool StringEqualsLiteral(char* psz1, ATL.bq* str2)
    {
        return (byte)(agxt(str2, psz1) == 0 ? 1 : 0) != 0;
    }

    internal static unsafe void ResetStringBr(ATL.br* b)
    {
        ahfw((ATL.bt*)b);
    }

    internal static unsafe void ResetMapKz(OpaqueBlock64* b)
    {
        ahhe((OpaqueBlock31*)b, (std.ll*)b);
    }

    internal static unsafe void ReleaseLa(OpaqueBlock72* b)
    {
        agug((ATL.bs*)b);
    }

    internal static unsafe OpaqueBlock03* InitMapIterator(OpaqueBlock03* b, NativeBlock48No76* _Pnode, OpaqueBlock17* _Plist)
    {
        *(long*)b = (long)_Pnode;
        return b;
    }

    internal static unsafe NativeBlock48No90* AllocateMapNodes(std.ll* b, ulong _Count)
    {
        if (_Count > 384307168202282325ul) {
            agvw();
        }
        ulong c = _Count * 48ul;
        void* d;
        if (c >= 4096ul) {
            d = agyc(c);
        } else if (c != 0ul) {
            d = @new(c);
        } else {
            d = null;
        }
        return (NativeBlock48No90*)d;
    }

    internal static unsafe NativeBlock48No76* AllocateSetNodes(std.lm* b, ulong _Count)
    {
        if (_Count > 384307168202282325ul) {
            agvw();
        }
        ulong c = _Count * 48ul;
        void* d;
        if (c >= 4096ul) {
            d = agyc(c);
        } else if (c != 0ul) {
            d = @new(c);
        } else {
            d = null;
        }
        return (NativeBlock48No76*)d;
    }

    internal static unsafe void ResetLu(NativeBlock16No111* b)
    {
        ahhv((std.lv*)b);
    }

    internal static unsafe void ResetLy(NativeBlock16No132* b)
    {
        ahhv((std.lv*)b);
    }

    internal static unsafe void ResetLz(NativeBlock16No118* b)
    {
        ahhw((std.lx*)b);
    }

    /// <summary>
    /// A third copy with the same validation and return codes as CopyMemorySafe.
    /// </summary>
    internal static unsafe int CopyMemoryCheckedAlt(void* _Destination, ulong _DestinationSize, void* _Source, ulong _SourceSize)
    {
        if (_SourceSize == 0ul) {
            return 0;
        }
        if (_Destination == null) {
            *_errno() = 22;
            _invalid_parameter_noinfo();
            return 22;
        }
        if (_Source == null) {
            *_errno() = 22;
            _invalid_parameter_noinfo();
            return 22;
        }
        if (_DestinationSize < _SourceSize) {
            *_errno() = 34;
            _invalid_parameter_noinfo();
            return 34;
        }
        memmove(_Destination, _Source, _SourceSize);
        return 0;
    }

    internal static unsafe int GetFileStat64(int _FileHandle, stat* _Stat)
    {
        return _fstat64i32(_FileHandle, (_stat64i32*)_Stat);
    }

    /// <summary>
    /// Moves the contents of pSrc into b and leaves pSrc empty. A null source returns -2147024809,
    /// and moving a variant onto itself returns 0 without touching it.
    /// </summary>
    internal static unsafe int MoveComVariant(ATL.CComVariant* b, tagVARIANT* pSrc)
    {
        if (pSrc == null) {
            return -2147024809;
        }
        int c = 0;
        if ((nint)b != (nint)pSrc) {
            // If clearing the old destination value fails, that HRESULT is returned and the source
            // is left unchanged.
            c = VariantClear((tagVARIANT*)b);
            if (c >= 0) {
                // Copies the raw 24-byte variant with the checked copy and passes the copy's
                // result to ErrnoToHResult. It then zeroes the source's type field so that the
                // source no longer owns the moved value and clearing it later does not release it
                // twice.
                ErrnoToHResult(ahid((void*)b, 24ul, (void*)pSrc, 24ul));
                *(short*)pSrc = 0;
                c = 0;
            }
        }
        return c;
    }

    /// <summary>
    /// Forwards b to ahjh with false and returns its answer unchanged.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsDicomUtilReady(CDicomUtilCore* b)
    {
        return ahjh(b, false);
    }

    internal static unsafe OpaqueBlock10* InitMjIterator(OpaqueBlock10* b, NativeBlock40No85* _Pnode, OpaqueBlock26* _Plist)
    {
        *(long*)b = (long)_Pnode;
        return b;
    }

    internal static unsafe NativeBlock8No56* FindMapEntry(std.dv* b, NativeBlock8No56* c, ATL.bq* _Keyval)
    {
        *(long*)c = (long)ahmh(b, _Keyval);
        return c;
    }

    internal static unsafe NativeBlock48No74* AllocateMapBlocks(std.eb* b, ulong _Count)
    {
        if (_Count > 384307168202282325ul) {
            agvw();
        }
        ulong c = _Count * 48ul;
        void* d;
        if (c >= 4096ul) {
            d = agyc(c);
        } else if (c != 0ul) {
            d = @new(c);
        } else {
            d = null;
        }
        return (NativeBlock48No74*)d;
    }

    internal static unsafe void ResetMz(NativeBlock16No116* b)
    {
        ahmp((std.my*)b);
    }

    internal static unsafe void ResetNe(OpaqueBlock52* b)
    {
        ahon((OpaqueBlock19*)b, (std.nm*)b);
    }

    internal static unsafe void ReleaseNg(OpaqueBlock74* b)
    {
        agug((ATL.bs*)b);
    }

    internal static unsafe NativeBlock8No60* FindNodeByKey(std.ni* b, NativeBlock8No60* c, ATL.bq* _Keyval)
    {
        *(long*)c = (long)ahol(b, _Keyval);
        return c;
    }

    internal static unsafe OpaqueBlock05* InitNodeIterator(OpaqueBlock05* b, NativeBlock48No78* _Pnode, OpaqueBlock19* _Plist)
    {
        *(long*)b = (long)_Pnode;
        return b;
    }

    internal static unsafe NativeBlock48No78* AllocateNodeArray(std.nm* b, ulong _Count)
    {
        if (_Count > 384307168202282325ul) {
            agvw();
        }
        ulong c = _Count * 48ul;
        void* d;
        if (c >= 4096ul) {
            d = agyc(c);
        } else if (c != 0ul) {
            d = @new(c);
        } else {
            d = null;
        }
        return (NativeBlock48No78*)d;
    }

    internal static unsafe void ResetNs(NativeBlock16No120* b)
    {
        ahow((std.nr*)b);
    }

    internal static unsafe void ResetNw(OpaqueBlock53* b)
    {
        ahqi((OpaqueBlock20*)b, (std.oe*)b);
    }

    internal static unsafe void ReleaseNy(OpaqueBlock75* b)
    {
        agug((ATL.bs*)b);
    }

    internal static unsafe NativeBlock8No61* FindOrderedEntry(std.oa* b, NativeBlock8No61* c, ATL.bq* _Keyval)
    {
        *(long*)c = (long)ahqg(b, _Keyval);
        return c;
    }

    internal static unsafe OpaqueBlock06* InitOrderedIterator(OpaqueBlock06* b, NativeBlock48No79* _Pnode, OpaqueBlock20* _Plist)
    {
        *(long*)b = (long)_Pnode;
        return b;
    }

    internal static unsafe NativeBlock48No79* AllocateOrderedNodes(std.oe* b, ulong _Count)
    {
        if (_Count > 384307168202282325ul) {
            agvw();
        }
        ulong c = _Count * 48ul;
        void* d;
        if (c >= 4096ul) {
            d = agyc(c);
        } else if (c != 0ul) {
            d = @new(c);
        } else {
            d = null;
        }
        return (NativeBlock48No79*)d;
    }

    internal static unsafe void ResetOk(NativeBlock16No121* b)
    {
        ahqr((std.oj*)b);
    }

    internal static unsafe void ResetOx(OpaqueBlock56* b)
    {
        ahvk((OpaqueBlock23*)b, (std.ql*)b);
    }

    internal static unsafe void ReleaseOy(OpaqueBlock78* b)
    {
        agug((ATL.bs*)b);
    }

    internal static unsafe void ResetPc(OpaqueBlock60* b)
    {
        ahvg((OpaqueBlock27*)b, (std.qj*)b);
    }

    internal static unsafe void ReleasePd(OpaqueBlock73* b)
    {
        agug((ATL.bs*)b);
    }

    internal static unsafe void ResetPj(OpaqueBlock61* b)
    {
        ahvb((OpaqueBlock28*)b, (std.qg*)b);
    }

    internal static unsafe void ReleasePk(OpaqueBlock77* b)
    {
        agug((ATL.bs*)b);
    }

    /// <summary>
    /// True only for values 0 through 50. The unsigned cast turns a negative value into a large
    /// one, so -1 becomes 4294967295 and yields false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsDirectoryEntry(DirEntryType eDirType)
    {
        int b;
        if ((uint)(int)eDirType > 50u) {
            b = 0;
        } else {
            b = 1;
        }
        return (byte)b != 0;
    }

    internal static unsafe NativeBlock8No63* FindPlEntry(std.pp* b, NativeBlock8No63* c, ATL.bq* _Keyval)
    {
        *(long*)c = (long)ahvc(b, _Keyval);
        return c;
    }

    internal static unsafe OpaqueBlock07* InitQfIterator(OpaqueBlock07* b, NativeBlock48No81* _Pnode, OpaqueBlock22* _Plist)
    {
        *(long*)b = (long)_Pnode;
        return b;
    }

    internal static unsafe OpaqueBlock04* InitQiIterator(OpaqueBlock04* b, NativeBlock48No77* _Pnode, OpaqueBlock18* _Plist)
    {
        *(long*)b = (long)_Pnode;
        return b;
    }

    internal static unsafe NativeBlock48No87* AllocateQgNodes(std.qg* b, ulong _Count)
    {
        if (_Count > 384307168202282325ul) {
            agvw();
        }
        ulong c = _Count * 48ul;
        void* d;
        if (c >= 4096ul) {
            d = agyc(c);
        } else if (c != 0ul) {
            d = @new(c);
        } else {
            d = null;
        }
        return (NativeBlock48No87*)d;
    }

    internal static unsafe NativeBlock48No81* AllocateQhNodes(std.qh* b, ulong _Count)
    {
        if (_Count > 384307168202282325ul) {
            agvw();
        }
        ulong c = _Count * 48ul;
        void* d;
        if (c >= 4096ul) {
            d = agyc(c);
        } else if (c != 0ul) {
            d = @new(c);
        } else {
            d = null;
        }
        return (NativeBlock48No81*)d;
    }

    internal static unsafe NativeBlock48No86* AllocateQjNodes(std.qj* b, ulong _Count)
    {
        if (_Count > 384307168202282325ul) {
            agvw();
        }
        ulong c = _Count * 48ul;
        void* d;
        if (c >= 4096ul) {
            d = agyc(c);
        } else if (c != 0ul) {
            d = @new(c);
        } else {
            d = null;
        }
        return (NativeBlock48No86*)d;
    }

    internal static unsafe NativeBlock48No77* AllocateQkNodes(std.qk* b, ulong _Count)
    {
        if (_Count > 384307168202282325ul) {
            agvw();
        }
        ulong c = _Count * 48ul;
        void* d;
        if (c >= 4096ul) {
            d = agyc(c);
        } else if (c != 0ul) {
            d = @new(c);
        } else {
            d = null;
        }
        return (NativeBlock48No77*)d;
    }

    internal static unsafe NativeBlock48No82* AllocateQlNodes(std.ql* b, ulong _Count)
    {
        if (_Count > 384307168202282325ul) {
            agvw();
        }
        ulong c = _Count * 48ul;
        void* d;
        if (c >= 4096ul) {
            d = agyc(c);
        } else if (c != 0ul) {
            d = @new(c);
        } else {
            d = null;
        }
        return (NativeBlock48No82*)d;
    }

    internal static unsafe void ResetRb(NativeBlock16No108* b)
    {
        ahwv((std.rc*)b);
    }

    internal static unsafe void ResetRf(NativeBlock16No107* b)
    {
        ahwx((std.rg*)b);
    }

    internal static unsafe void ResetRl(NativeBlock16No129* b)
    {
        ahwv((std.rc*)b);
    }

    internal static unsafe void ResetRm(NativeBlock16No123* b)
    {
        ahww((std.re*)b);
    }

    internal static unsafe void ResetRn(NativeBlock16No128* b)
    {
        ahwx((std.rg*)b);
    }

    internal static unsafe void ResetRo(NativeBlock16No119* b)
    {
        ahwy((std.ri*)b);
    }

    internal static unsafe void ResetRp(NativeBlock16No124* b)
    {
        ahwz((std.rk*)b);
    }

    internal static unsafe void ResetSn(OpaqueBlock66* b)
    {
        ahzm((OpaqueBlock33*)b, (std.sz*)b);
    }

    internal static unsafe void ReleaseSo(OpaqueBlock79* b)
    {
        agug((ATL.bs*)b);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsNotTransferSyntax(char* pstrTransferSyntax)
    {
        return (byte)(!ahyz(pstrTransferSyntax) ? 1 : 0) != 0;
    }

    internal static unsafe NativeBlock8No65* FindSpEntry(std.st* b, NativeBlock8No65* c, ATL.bq* _Keyval)
    {
        *(long*)c = (long)ahzn(b, _Keyval);
        return c;
    }

    internal static unsafe OpaqueBlock08* InitSyIterator(OpaqueBlock08* b, NativeBlock48No83* _Pnode, OpaqueBlock24* _Plist)
    {
        *(long*)b = (long)_Pnode;
        return b;
    }

    internal static unsafe NativeBlock48No92* AllocateSzNodes(std.sz* b, ulong _Count)
    {
        if (_Count > 384307168202282325ul) {
            agvw();
        }
        ulong c = _Count * 48ul;
        void* d;
        if (c >= 4096ul) {
            d = agyc(c);
        } else if (c != 0ul) {
            d = @new(c);
        } else {
            d = null;
        }
        return (NativeBlock48No92*)d;
    }

    internal static unsafe NativeBlock48No83* AllocateTaNodes(std.ta* b, ulong _Count)
    {
        if (_Count > 384307168202282325ul) {
            agvw();
        }
        ulong c = _Count * 48ul;
        void* d;
        if (c >= 4096ul) {
            d = agyc(c);
        } else if (c != 0ul) {
            d = @new(c);
        } else {
            d = null;
        }
        return (NativeBlock48No83*)d;
    }

    internal static unsafe void ResetTh(NativeBlock16No113* b)
    {
        aiae((std.ti*)b);
    }

    internal static unsafe void ResetTl(NativeBlock16No134* b)
    {
        aiae((std.ti*)b);
    }

    internal static unsafe void ResetTn(NativeBlock16No125* b)
    {
        aiaf((std.tk*)b);
    }

    internal static unsafe void ResetTs(OpaqueBlock58* b)
    {
        aibq((OpaqueBlock25*)b, (std.ui*)b);
    }

    internal static unsafe void ReleaseTv(OpaqueBlock80* b)
    {
        agug((ATL.bs*)b);
    }

    internal static unsafe OpaqueBlock13* InitUfIterator(OpaqueBlock13* b, NativeBlock48No93* _Pnode, OpaqueBlock34* _Plist)
    {
        *(long*)b = (long)_Pnode;
        return b;
    }

    internal static unsafe OpaqueBlock09* InitUgIterator(OpaqueBlock09* b, NativeBlock48No84* _Pnode, OpaqueBlock25* _Plist)
    {
        *(long*)b = (long)_Pnode;
        return b;
    }

    internal static unsafe NativeBlock48No93* AllocateUhNodes(std.uh* b, ulong _Count)
    {
        if (_Count > 384307168202282325ul) {
            agvw();
        }
        ulong c = _Count * 48ul;
        void* d;
        if (c >= 4096ul) {
            d = agyc(c);
        } else if (c != 0ul) {
            d = @new(c);
        } else {
            d = null;
        }
        return (NativeBlock48No93*)d;
    }

    internal static unsafe NativeBlock48No84* AllocateUiNodes(std.ui* b, ulong _Count)
    {
        if (_Count > 384307168202282325ul) {
            agvw();
        }
        ulong c = _Count * 48ul;
        void* d;
        if (c >= 4096ul) {
            d = agyc(c);
        } else if (c != 0ul) {
            d = @new(c);
        } else {
            d = null;
        }
        return (NativeBlock48No84*)d;
    }

    internal static unsafe void ResetUp(NativeBlock16No114* b)
    {
        aicf((std.uq*)b);
    }

    internal static unsafe void ResetUt(OpaqueBlock01* b)
    {
        aicf((std.uq*)b);
    }

    internal static unsafe void ResetUu(NativeBlock16No126* b)
    {
        aicg((std.us*)b);
    }

    /// <summary>
    /// Hands the whole metadata object to aidf.
    /// </summary>
    internal static unsafe void ReleaseMetaInformation(CMetaInformation* b)
    {
        aidf(b);
    }

    internal static unsafe void delete(void* A_0, void* A_1, j.__clr_placement_new_t A_2)
    {
    }

    /// <summary>
    /// Reinterprets the first 8 bytes of b as a pointer and returns it. GetVpValue does the same
    /// for HostRef.
    /// </summary>
    internal static unsafe ATL.vo* GetVnValue(ModeFlags* b)
    {
        return *(ATL.vo**)b;
    }

    internal static unsafe ATL.vq* GetVpValue(HostRef* b)
    {
        return *(ATL.vq**)b;
    }

    /// <summary>
    /// Passes every argument unchanged to FormatMessageW and returns its result.
    /// </summary>
    internal static unsafe uint FormatMessage(uint dwFlags, void* lpSource, uint dwMessageId, uint dwLanguageId,
        char* lpBuffer, uint nSize, sbyte** Arguments)
    {
        return FormatMessageW(dwFlags, lpSource, dwMessageId, dwLanguageId, lpBuffer, nSize, Arguments);
    }

    /// <summary>
    /// True when either aihi or aihh returns true for bstrCur.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsBstrNonEmpty(_bstr_t* bstrCur)
    {
        int b;
        if (!aihi(bstrCur) && !aihh(bstrCur)) {
            b = 0;
        } else {
            b = 1;
        }
        return (byte)b != 0;
    }

    internal static unsafe void ReleaseWg(OpaqueBlock35* b)
    {
    }

    /// <summary>
    /// Reverses the 8-byte pointers in [_First, _Last) in place.
    /// </summary>
    internal static unsafe void ReverseTrivialPointers(void** _First, void** _Last)
    {
        __std_reverse_trivially_swappable_8((void*)_First, (void*)_Last);
    }

    /// <summary>
    /// Initializes b before copying so that VariantCopy always starts from a valid empty variant. A
    /// null source is raised through _com_issue_error before b is touched, and a failed copy is
    /// raised the same way.
    /// </summary>
    internal static unsafe _variant_t* CopyVariant(_variant_t* b, tagVARIANT* pSrc)
    {
        if (pSrc == null) {
            _com_issue_error(-2147467261);
        }
        VariantInit((tagVARIANT*)b);
        int c = VariantCopy((tagVARIANT*)b, pSrc);
        if (c < 0) {
            _com_issue_error(c);
        }
        return b;
    }

    internal static unsafe void ReleasePixelTypes(PixelTypes* b)
    {
        agug((ATL.bs*)b);
    }

    /// <summary>
    /// Each CanFormat method returns true regardless of its arguments.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool CanFormatSeries(CFormatMDS* b, CDicomUtil* oDU)
    {
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool CanFormatStudy(CFormatMDS* b, CDicomUtil* oDU)
    {
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool CanFormatImage(CFormatMDS* b, CDicomUtil* oDU)
    {
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool CanFormatPatient(CFormatMDS* b, CDicomUtil* oDU)
    {
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool CanFormatReport(CFormatMDS* b, CDicomUtil* oDU)
    {
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool CanFormatOverlay(CFormatMDS* b, CDicomUtil* oDU)
    {
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool CanFormatCurve(CFormatMDS* b, CDicomUtil* oDU)
    {
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool CanFormatWaveform(CFormatMDS* b, CDicomUtil* oDU)
    {
        return true;
    }

    /// <summary>
    /// Returns a fixed negative HRESULT, so callers always see failure. The CImageMDS members below
    /// return the same value.
    /// </summary>
    internal static unsafe int SetFormatProperty(CFormatMDS* b, IUnknown* newVal)
    {
        return -2147467263;
    }

    /// <summary>
    /// The same validation and return codes as CopyMemorySafe.
    /// </summary>
    internal static unsafe int CopyMemoryCheckedThird(void* _Destination, ulong _DestinationSize, void* _Source, ulong _SourceSize)
    {
        if (_SourceSize == 0ul) {
            return 0;
        }
        if (_Destination == null) {
            *_errno() = 22;
            _invalid_parameter_noinfo();
            return 22;
        }
        if (_Source == null) {
            *_errno() = 22;
            _invalid_parameter_noinfo();
            return 22;
        }
        if (_DestinationSize < _SourceSize) {
            *_errno() = 34;
            _invalid_parameter_noinfo();
            return 34;
        }
        memmove(_Destination, _Source, _SourceSize);
        return 0;
    }

    internal static unsafe void ReleaseSkipPropInfo(SkipPropInfo* b)
    {
        agug((ATL.bs*)b);
    }

    internal static unsafe int GetImageProperty1(CImageMDS* b, IUnknown** ppVal)
    {
        return -2147467263;
    }

    internal static unsafe int GetImageProperty2(CImageMDS* b, IUnknown** ppVal)
    {
        return -2147467263;
    }

    internal static unsafe int GetImageProperty3(CImageMDS* b, IUnknown** ppVal)
    {
        return -2147467263;
    }

    internal static unsafe int GetImageProperty4(CImageMDS* b, IUnknown** ppVal)
    {
        return -2147467263;
    }

    internal static unsafe int GetImageProperty5(CImageMDS* b, IUnknown** ppVal)
    {
        return -2147467263;
    }

    internal static unsafe int GetImageProperty6(CImageMDS* b, IUnknown** ppVal)
    {
        return -2147467263;
    }

    internal static unsafe int GetImageProperty7(CImageMDS* b, IUnknown** ppVal)
    {
        return -2147467263;
    }

    internal static unsafe int ShowImageWindow(CImageMDS* b, uint hwndClient, uint uMsg)
    {
        return -2147467263;
    }

    internal static unsafe int LoadImageStream(CImageMDS* b, IStream* pStream)
    {
        return -2147467263;
    }

    internal static unsafe int ResetImage(CImageMDS* b)
    {
        return -2147467263;
    }

    internal static unsafe int CloseImage(CImageMDS* b)
    {
        return -2147467263;
    }

    internal static unsafe void ReleaseWy(OpaqueBlock71* b)
    {
        agug((ATL.bs*)b);
    }

    /// <summary>
    /// Registers aitf through _atexit_m for exit processing.
    /// </summary>
    internal static unsafe void RegisterInitExitHandler()
    {
        _atexit_m((delegate*<void>)(&aitf));
    }

    /// <summary>
    /// Calls aity four times in a row on the same object and cursor. The first call that returns
    /// false ends the parse with false, and true is returned only when all four succeed.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ParseIpssProperty(CIpssProperty* b, char** ppCur)
    {
        bool c = false;
        if (!aity(b, ppCur)) {
            return false;
        }
        if (!aity(b, ppCur)) {
            return false;
        }
        if (!aity(b, ppCur)) {
            return false;
        }
        bool d;
        if (!aity(b, ppCur)) {
            d = c;
        } else {
            d = true;
        }
        c = d;
        return c;
    }

    /// <summary>
    /// True only for values 0, 1 and 2. The unsigned cast maps negative values above 2, so they
    /// return false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsValidLogFormat(CIPSSPropertyLogger.LogFormat eFormat)
    {
        int b;
        if ((uint)(int)eFormat > 2u) {
            b = 0;
        } else {
            b = 1;
        }
        return (byte)b != 0;
    }
}
