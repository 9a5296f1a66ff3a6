/*
 * Helpers that sit between managed code and native structures. They allocate arrays of fixed-size
 * elements with an overflow guard, pass destroy and free requests to shared routines, and wrap
 * Win32, COM, CRT and rapidjson calls. Several methods reach into a native object by reading or
 * writing the pointer stored in its first eight bytes, so they depend on that layout. Typed list
 * accessors and sort comparers cast to and from a common base list and forward to shared routines.
 * A GCHandle kept in a ResourceKey slot ties a managed zip archive to native code: allocate the
 * handle, then set or get its target, then free it.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security;
using Synapse.Zip;

internal static partial class Module1
{
    /// <summary>
    /// Casting to uint turns any negative value into a very large number, so only targets 0 through
    /// 4 pass. For example, -1 becomes 4294967295 and fails the check.
    /// </summary>
    internal static bool IsValidLogTarget(CIPSSPropertyLogger.LogTarget target)
    {
        return (uint)target <= 4u;
    }

    /// <summary>
    /// Returns raw, unconstructed storage for count elements of 72 bytes each. A zero count gives
    /// null, so callers must not dereference the result when count is 0.
    /// </summary>
    internal unsafe static NativeBlock72No75* AllocateArray72(std.ElementAllocator72* allocator, ulong count)
    {
        // This limit is the largest count whose product with 72 still fits in a ulong, so the
        // multiplication below cannot wrap around. Anything above it raises the vector-too-long
        // error instead.
        if (count > 256204778801521550uL)
        {
            ThrowVectorTooLong();
        }
        ulong num = count * 72uL;
        void* result;
        // Blocks of 4096 bytes or more go to the aligned large-block allocator, and smaller
        // non-empty blocks go to operator new. Memory must be released through the matching path,
        // so the release code has to apply the same size split.
        if (num >= 4096uL)
        {
            result = AllocateLargeAligned(num);
        }
        else if (num != 0uL)
        {
            result = @new(num);
        }
        else
        {
            result = null;
        }
        return (NativeBlock72No75*)result;
    }

    /// <summary>
    /// Releases the string's data, then frees the 8-byte object itself only when bit 0 of flags is
    /// set. When only the contents need tearing down, callers clear that bit and keep the object's
    /// memory.
    /// </summary>
    internal unsafe static void* DestroyAndFreeBq(ATL.StringValue* str, uint flags)
    {
        ReleaseStringData((ATL.StringValueData*)str);
        if ((flags & 1U) != 0U)
        {
            delete((void*)str, 8uL);
        }
        // The pointer is returned in both cases, but after a delete it no longer refers to live
        // memory.
        return (void*)str;
    }

    internal unsafe static void ReleaseXjStorage(NativeBlock16No117* storage)
    {
        ReleaseVectorStorage((std.VectorStorageBase*)storage);
    }

    internal unsafe static int MemStreamNoOp(CMemStreamMDS* stream)
    {
        return 0;
    }

    /// <summary>
    /// Always reports a negative HRESULT, so any caller that checks for failure treats a read on
    /// this stream as failed.
    /// </summary>
    internal unsafe static int MemStreamReadNotImplemented(CMemStreamMDS* stream, byte* pv, _ULARGE_INTEGER numBytes)
    {
        return -2147467263;
    }

    internal unsafe static bool ReadFileIntoBuffer(CBuffer* buffer, _bstr_t* fileName, uint readBlockSizeInBytes)
    {
        // Passes zero for both the offset and the following argument, and forwards the caller's
        // block size.
        return ReadFileIntoBufferAt(buffer, fileName, 0L, 0U, readBlockSizeInBytes);
    }

    internal unsafe static bool AreBstrEqual(_bstr_t* left, _bstr_t* right)
    {
        return BstrEqualsCore(left, right) != 0;
    }

    /// <summary>
    /// Converts the thread's last Win32 error into an HRESULT. A positive code keeps its low 16
    /// bits and has 0x80070000 ORed in. Zero, and any value whose top bit is already set, is
    /// returned unchanged.
    /// </summary>
    internal static int GetLastHResult()
    {
        uint num = GetLastError();
        uint result;
        if ((int)num > 0)
        {
            // Example: error 5 gives 5 | 0x80070000 = 0x80070005, which is negative as an int.
            result = (num & 65535U | 2147942400U);
        }
        else
        {
            result = num;
        }
        return (int)result;
    }

    internal unsafe static void FreeComBstr(ATL.CComBSTR* bstr)
    {
        // The BSTR pointer sits in the wrapper's first field. Only the string is freed; the field
        // still holds the old pointer afterwards.
        SysFreeString(*(char**)bstr);
    }

    internal unsafe static void FreeDispIdString(ATL.CComTypeInfoHolder.stringdispid* entry)
    {
        SysFreeString(*(char**)entry);
    }

    /// <summary>
    /// The flag is cleared first, so it has a defined value before the query runs.
    /// </summary>
    internal unsafe static bool GetInvertedImageInstanceFlag(CDicomUtil* util, bool* isImageInstance)
    {
        *isImageInstance = false;
        bool result = GetImageInstanceFlag(util, isImageInstance);
        // The flag is inverted only when the query succeeds. On failure it keeps whatever value
        // the query left in it.
        if (result)
        {
            *isImageInstance = !*isImageInstance;
        }
        return result;
    }

    [DebuggerStepThrough]
    internal unsafe static void DestroyYlStorage(OpaqueBlock62* storage)
    {
        DestroyElements48((OpaqueBlock29*)storage, (std.ElementAllocator48*)storage);
    }

    internal unsafe static void DestroyMgStorage(NativeBlock16No2* storage)
    {
        DestroyElements40((OpaqueBlock26*)storage, (std.ElementAllocator40*)storage);
    }

    internal unsafe static bool StringEquals(ATL.StringValue* str1, ATL.StringValue* str2)
    {
        // Reads str2's character pointer from its first field and compares str1 against that raw
        // buffer.
        char* data = *(char**)str2;
        return StringEqualsCore(str1, data) != 0;
    }

    [DebuggerStepThrough]
    internal unsafe static void DestroyYzStorage(NativeBlock16No109* storage)
    {
        DestroyNodeRange((std.NodeStorageBase*)storage);
    }

    internal unsafe static NativeBlock40No85* AllocateArray40(std.ElementAllocator40* allocator, ulong count)
    {
        // 461168601842738790 is the largest count whose product with 40 fits in a ulong. Above it
        // the vector-too-long error is raised before the multiplication.
        if (count > 461168601842738790uL)
        {
            ThrowVectorTooLong();
        }
        ulong num = count * 40uL;
        void* result;
        if (num >= 4096uL)
        {
            result = AllocateLargeAligned(num);
        }
        else if (num != 0uL)
        {
            result = @new(num);
        }
        else
        {
            result = null;
        }
        return (NativeBlock40No85*)result;
    }

    internal unsafe static NativeBlock48No88* AllocateArray48(std.ElementAllocator48* allocator, ulong count)
    {
        // Same overflow guard for 48-byte elements; 384307168202282325 times 48 still fits in a
        // ulong.
        if (count > 384307168202282325uL)
        {
            ThrowVectorTooLong();
        }
        ulong num = count * 48uL;
        void* result;
        if (num >= 4096uL)
        {
            result = AllocateLargeAligned(num);
        }
        else if (num != 0uL)
        {
            result = @new(num);
        }
        else
        {
            result = null;
        }
        return (NativeBlock48No88*)result;
    }

    [DebuggerStepThrough]
    internal unsafe static void DestroyZbStorage(NativeBlock16No130* storage)
    {
        DestroyNodeRange((std.NodeStorageBase*)storage);
    }

    [DebuggerStepThrough]
    internal unsafe static void DestroyZeStorage(NativeBlock16No106* storage)
    {
        DestroyPointerRange((std.PointerStorageBase*)storage);
    }

    [DebuggerStepThrough]
    internal unsafe static void DestroyZgStorage(NativeBlock16No127* storage)
    {
        DestroyPointerRange((std.PointerStorageBase*)storage);
    }

    /// <summary>
    /// Copies _SourceSize bytes and returns 0 on success or an errno code on failure. The checks
    /// run in a fixed order: empty copy, null destination, null source, size.
    /// </summary>
    internal unsafe static int CopyMemorySafe2(void* _Destination, ulong _DestinationSize, void* _Source, ulong _SourceSize)
    {
        // A zero-length copy succeeds before any pointer check, so null pointers are accepted when
        // nothing is copied.
        if (_SourceSize == 0uL)
        {
            return 0;
        }
        if (_Destination == null)
        {
            *_errno() = 22;
            // Each failure sets errno, calls the CRT invalid-parameter handler and also returns
            // the same code (22 for a null pointer). The caller sees the error both ways.
            _invalid_parameter_noinfo();
            return 22;
        }
        if (_Source == null)
        {
            *_errno() = 22;
            _invalid_parameter_noinfo();
            return 22;
        }
        // Copies that do not fit fail with 34. Example: a 10-byte destination and a 16-byte source
        // write nothing.
        if (_DestinationSize < _SourceSize)
        {
            *_errno() = 34;
            _invalid_parameter_noinfo();
            return 34;
        }
        // memmove is correct even when the source and destination regions overlap.
        memmove(_Destination, _Source, _SourceSize);
        return 0;
    }

    internal unsafe static void ReleaseTagInfo(AnonymizedDicomTagInfo* info)
    {
        ReleaseStringData((ATL.StringValueData*)info);
    }

    internal unsafe static void DestroyAacHolder(OpaqueBlock45* holder)
    {
        DestroyAacHolderAndFree(holder);
    }

    /// <summary>
    /// The holder's first field points at a 24-byte node. The tree reachable from that node is
    /// erased first, and then the node itself is deleted. The holder's field is not cleared
    /// afterwards.
    /// </summary>
    [DebuggerStepThrough]
    internal unsafe static void DestroyAacHolderAndFree(OpaqueBlock45* holder)
    {
        EraseNodeTree((std.NodeAllocator24*)holder, *(std.TreeNode24**)holder);
        delete(*(void**)holder, 24uL);
    }

    internal unsafe static OpaqueBlock12* InitNodeHead(OpaqueBlock12* head, NativeBlock80No89* node, OpaqueBlock30* list)
    {
        *(NativeBlock80No89**)head = node;
        return head;
    }

    internal unsafe static int CompareMultiByteStrings(ATL.MultiByteString* str, sbyte* psz)
    {
        if (psz == null)
        {
            // A null psz raises an HRESULT failure before _mbscmp can dereference it.
            ThrowHResult(-2147467259);
        }
        // Returns _mbscmp's result: negative, zero or positive, depending on how the stored string
        // orders against psz.
        return _mbscmp(*(byte**)str, (byte*)psz);
    }

    internal unsafe static void FreeStringBuffer(ATL.StringBuffer* buffer)
    {
        free(*(void**)buffer);
    }

    internal unsafe static std.TreeNode24* AllocateArray24(std.NodeAllocator24* allocator, ulong count)
    {
        // 768614336404564650 times 24 is the largest product that fits in a ulong. Larger counts
        // raise the vector-too-long error.
        if (count > 768614336404564650uL)
        {
            ThrowVectorTooLong();
        }
        ulong num = count * 24uL;
        void* result;
        if (num >= 4096uL)
        {
            result = AllocateLargeAligned(num);
        }
        else if (num != 0uL)
        {
            result = @new(num);
        }
        else
        {
            result = null;
        }
        return (std.TreeNode24*)result;
    }

    internal unsafe static void AllocateStringBuffer(ATL.StringBuffer* buffer, ulong nBytes)
    {
        // The buffer is sized in bytes, not characters, so callers must multiply by the character
        // size themselves.
        char* ptr = (char*)malloc(nBytes);
        if (ptr == null)
        {
            // An allocation failure raises an HRESULT. The buffer's pointer is written only after
            // a successful malloc, so on failure it keeps its previous value. FreeStringBuffer
            // releases the pointer with free, matching this malloc.
            ThrowHResult(-2147024882);
        }
        *(char**)buffer = ptr;
    }

    /// <summary>
    /// Returns tLeft * tRight, or raises an HRESULT if the product would not fit in a ulong.
    /// </summary>
    internal static ulong MultiplyChecked(ulong tLeft, ulong tRight)
    {
        ulong result = 0uL;
        if (tLeft == 0uL)
        {
            // A zero left operand returns 0 early, which also avoids dividing by zero in the check
            // below.
            result = 0uL;
        }
        else
        {
            // The product fits exactly when tRight is no larger than ulong.MaxValue / tLeft.
            // Example: tLeft = 2 and tRight = 2^63 gives a quotient of 2^63 - 1, which is smaller
            // than 2^63, so the call throws.
            if (0xFFFFFFFFFFFFFFFFuL / tLeft >= tRight)
            {
                result = tLeft * tRight;
            }
            else
            {
                ThrowHResult(-2147024362);
            }
        }
        return result;
    }

    internal unsafe static void DestroyAauStorage(std.StageVectorHolder* holder)
    {
        DestroyStageVector((std.StageVectorStorage*)holder);
    }

    internal unsafe static NativeBlock48No73* AllocateArrayAap48(std.PairAllocator48* allocator, ulong count)
    {
        // Same 48-byte overflow limit as AllocateArray48, for a different element type.
        if (count > 384307168202282325uL)
        {
            ThrowVectorTooLong();
        }
        ulong num = count * 48uL;
        void* result;
        if (num >= 4096uL)
        {
            result = AllocateLargeAligned(num);
        }
        else if (num != 0uL)
        {
            result = @new(num);
        }
        else
        {
            result = null;
        }
        return (NativeBlock48No73*)result;
    }

    internal unsafe static NativeBlock80No89* AllocateArray80(std.NodeAllocator80* allocator, ulong count)
    {
        // 230584300921369395 is the largest count whose product with 80 fits in a ulong.
        if (count > 230584300921369395uL)
        {
            ThrowVectorTooLong();
        }
        ulong num = count * 80uL;
        void* result;
        if (num >= 4096uL)
        {
            result = AllocateLargeAligned(num);
        }
        else if (num != 0uL)
        {
            result = @new(num);
        }
        else
        {
            result = null;
        }
        return (NativeBlock80No89*)result;
    }

    internal unsafe static void DestroyAbeStorage(NativeBlock16No115* storage)
    {
        DestroyTreeStorageA((std.TreeStorageA*)storage);
    }

    [DebuggerStepThrough]
    internal unsafe static void DestroyAbfStorage(NativeBlock16No131* storage)
    {
        DestroyTreeStorageB((std.TreeStorageB*)storage);
    }

    internal unsafe static int MessageBox(HWND__* hWnd, char* lpText, char* lpCaption, uint uType)
    {
        return MessageBoxW(hWnd, lpText, lpCaption, uType);
    }

    internal unsafe static bool IsStringBlankOrNull(ATL.StringValue* str)
    {
        // Evaluates left to right: the blank test runs only when the string is not empty.
        return IsStringEmpty(str) || IsStringBlank(str);
    }

    internal unsafe static void RegisterExitCleanupA()
    {
        // Registers ExitCleanupA to run at process exit. Each call adds another registration, so
        // calling it twice runs the cleanup twice.
        _atexit_m(&ExitCleanupA);
    }

    internal unsafe static void RegisterExitCleanupB()
    {
        _atexit_m(&ExitCleanupB);
    }

    internal unsafe static CDicomDirTag* GetDicomDirTagAt(CDicomDirTagList* list, ulong nPos)
    {
        // Each typed accessor casts its list to the shared base list and casts the stored void
        // pointer back to the element type. The list must actually hold elements of that type.
        return (CDicomDirTag*)GetListItemAt((CBaseList*)list, nPos);
    }

    internal unsafe static bool AddDirRecordEntry(CDicomDirRecordEntryList* list, CDicomDirRecordEntry* newItem)
    {
        return AddListItem((CBaseList*)list, (void*)newItem);
    }

    internal unsafe static CDicomDirRecordEntry* GetDirRecordEntryByType(CDicomDirRecordEntryList* list, DirEntryType entryType)
    {
        return FindDirRecordEntryByType(list, entryType);
    }

    internal unsafe static bool HasPointerValue(OpaqueBlock132* holder)
    {
        // The holder stores a single pointer in its first eight bytes. HasPointerValue,
        // IsPointerNull, GetUtilCorePointer and SetUtilCorePointer all read or write that same
        // slot.
        return *(void**)holder != null;
    }

    internal unsafe static CDicomUtilCore* GetUtilCorePointer(OpaqueBlock132* holder)
    {
        return *(CDicomUtilCore**)holder;
    }

    internal unsafe static bool StringEqualsCharPtr(char* psz1, ATL.StringValue* str2)
    {
        return StringEqualsCore(str2, psz1) != 0;
    }

    internal unsafe static bool HasParseError(rapidjson.ParseResult* parseResult)
    {
        // A nonzero first field in the parse result marks an error; zero means the parse
        // succeeded.
        return *(int*)parseResult != 0;
    }

    /// <summary>
    /// Tears down the descriptor's contents, then frees its 24 bytes only when bit 0 of flags is
    /// set. This follows the same pattern as DestroyAndFreeBq.
    /// </summary>
    internal unsafe static void* DestroyAcyAndFree(BufferDescriptor* descriptor, uint flags)
    {
        DestroyBufferDescriptor(descriptor);
        if ((flags & 1U) != 0U)
        {
            delete((void*)descriptor, 24uL);
        }
        return (void*)descriptor;
    }

    internal unsafe static bool CheckVolumeFreeSpace(CMediaFileset* fileset, char* currentVolume, ulong* currentFreeSpace)
    {
        return QueryVolumeFreeSpace(currentVolume, currentFreeSpace);
    }

    internal unsafe static DcDirDicomDir* GetDicomDirPointer(OpaqueBlock133* holder)
    {
        return *(DcDirDicomDir**)holder;
    }

    internal unsafe static void ClearStageInfoRange(BufferDescriptor* descriptor, FileStageInfo** first, FileStageInfo** last)
    {
    }

    internal unsafe static void EmptyJbHandler(rapidjson.ArrayHandler* handler)
    {
    }

    internal unsafe static OpaqueBlock132* SetUtilCorePointer(OpaqueBlock132* holder, CDicomUtilCore* pointer)
    {
        *(CDicomUtilCore**)holder = pointer;
        return holder;
    }

    internal unsafe static bool IsPointerNull(OpaqueBlock132* holder, void* unused)
    {
        return *(void**)holder == null;
    }

    internal unsafe static FileStageInfo** AllocateStageInfoPointers(std.StagePointerAllocator* allocator, ulong count)
    {
        // Eight-byte pointer elements: 2305843009213693951 times 8 is the largest product below
        // the ulong limit.
        if (count > 2305843009213693951uL)
        {
            ThrowVectorTooLong();
        }
        ulong num = count * 8uL;
        void* result;
        if (num >= 4096uL)
        {
            result = AllocateLargeAligned(num);
        }
        else if (num != 0uL)
        {
            result = @new(num);
        }
        else
        {
            result = null;
        }
        return (FileStageInfo**)result;
    }

    internal unsafe static void ReleaseClearStackOnExit(rapidjson.StackScope.ClearStackOnExit* scope)
    {
        // The scope's first field is the stack that ClearStack receives.
        ClearStack(*(void**)scope);
    }

    internal unsafe static void ProcessJsonStream(rapidjson.ReaderScope* reader, rapidjson.InputStream* stream)
    {
        ParseJsonStream(stream);
    }

    internal unsafe static uint GetCurrentDirectory(uint nBufferLength, char* lpBuffer)
    {
        return GetCurrentDirectoryW(nBufferLength, lpBuffer);
    }

    /// <summary>
    /// Each Desc comparer passes its arguments in swapped order to the shared comparison, which
    /// reverses the sort. For example, with key Order3, Desc(a, b) returns what Asc(b, a) returns.
    /// </summary>
    internal unsafe static bool CompareVolumeKey3Desc(void* pMfiX, void* pMfiY)
    {
        return CompareVolumeInfo(pMfiY, pMfiX, CVolumeInfoList.SortKey.Order3);
    }

    internal unsafe static bool CompareVolumeKey3Asc(void* pMfiX, void* pMfiY)
    {
        return CompareVolumeInfo(pMfiX, pMfiY, CVolumeInfoList.SortKey.Order3);
    }

    internal unsafe static bool CompareVolumeKey5Desc(void* pMfiX, void* pMfiY)
    {
        return CompareVolumeInfo(pMfiY, pMfiX, CVolumeInfoList.SortKey.Order5);
    }

    internal unsafe static bool CompareVolumeKey5Asc(void* pMfiX, void* pMfiY)
    {
        return CompareVolumeInfo(pMfiX, pMfiY, CVolumeInfoList.SortKey.Order5);
    }

    internal unsafe static bool CompareVolumeKey4Desc(void* pMfiX, void* pMfiY)
    {
        return CompareVolumeInfo(pMfiY, pMfiX, CVolumeInfoList.SortKey.Order4);
    }

    internal unsafe static bool CompareVolumeKey4Asc(void* pMfiX, void* pMfiY)
    {
        return CompareVolumeInfo(pMfiX, pMfiY, CVolumeInfoList.SortKey.Order4);
    }

    internal unsafe static bool CompareVolumeKey6Desc(void* pMfiX, void* pMfiY)
    {
        return CompareVolumeInfo(pMfiY, pMfiX, CVolumeInfoList.SortKey.Order6);
    }

    internal unsafe static bool CompareVolumeKey6Asc(void* pMfiX, void* pMfiY)
    {
        return CompareVolumeInfo(pMfiX, pMfiY, CVolumeInfoList.SortKey.Order6);
    }

    internal unsafe static bool RemoveDirectoryRecursive(CFileUtil* fileUtil, _bstr_t* directoryName)
    {
        // Passes an empty callback and true, so no per-entry callback runs during the removal.
        return RemoveDirectoryWithCallback(fileUtil, directoryName, default(CFileUtil.DirFn), true);
    }

    internal unsafe static bool DeleteFileBstr(CFileUtil* fileUtil, _bstr_t* fileName)
    {
        return DeleteFileCore(fileUtil, fileName);
    }

    internal unsafe static bool DeleteFileString(CFileUtil* fileUtil, ATL.StringValue* fileName)
    {
        return DeleteFileCore(fileUtil, fileName);
    }

    internal unsafe static bool RemoveDirectoryString(CFileUtil* fileUtil, ATL.StringValue* directoryName)
    {
        return RemoveDirectoryCore(fileUtil, directoryName);
    }

    internal unsafe static bool RemoveDirectoryTree(CFileUtil* fileUtil, ATL.StringValue* directoryName, bool deleteSubfolders)
    {
        return RemoveDirectoryTreeCore(fileUtil, directoryName, deleteSubfolders);
    }

    internal unsafe static CMediaItem* GetMediaItemAt(CMediaItemList* list, int nPos)
    {
        // nPos must not be negative, because the cast to ulong would turn a negative index into a
        // very large one.
        return (CMediaItem*)GetListItemAt((CBaseList*)list, (ulong)nPos);
    }

    internal unsafe static void ResetJdState(rapidjson.ParseState* state)
    {
    }

    internal unsafe static void DestroyAdeValue(rapidjson.JsonValue* value)
    {
        DestroyJsonValueData((rapidjson.JsonValueData*)value);
    }

    /// <summary>
    /// Each setter writes the rapidjson type tag first and then stores the payload, so the tag and
    /// the data stay consistent. The copy argument is not passed on to SetJsonString.
    /// </summary>
    internal unsafe static bool SetStringValue(rapidjson.JsonValue* value, char* str, uint length, bool copy)
    {
        SetJsonType(value, rapidjson.Type.kStringType);
        return SetJsonString((rapidjson.JsonValueData*)value, str, length);
    }

    internal unsafe static bool SetDoubleValue(rapidjson.JsonValue* value, double number)
    {
        SetJsonType(value, rapidjson.Type.kNumberType);
        return SetJsonDouble((rapidjson.JsonValueData*)value, number);
    }

    internal unsafe static bool SetUInt64Value(rapidjson.JsonValue* value, ulong number)
    {
        SetJsonType(value, rapidjson.Type.kNumberType);
        return SetJsonUInt64((rapidjson.JsonValueData*)value, number);
    }

    internal unsafe static bool SetInt64Value(rapidjson.JsonValue* value, long number)
    {
        SetJsonType(value, rapidjson.Type.kNumberType);
        return SetJsonInt64((rapidjson.JsonValueData*)value, number);
    }

    internal unsafe static bool SetUIntValue(rapidjson.JsonValue* value, uint number)
    {
        SetJsonType(value, rapidjson.Type.kNumberType);
        return SetJsonUInt((rapidjson.JsonValueData*)value, number);
    }

    internal unsafe static bool SetIntValue(rapidjson.JsonValue* value, int number)
    {
        SetJsonType(value, rapidjson.Type.kNumberType);
        return SetJsonInt((rapidjson.JsonValueData*)value, number);
    }

    internal unsafe static bool SetBoolValue(rapidjson.JsonValue* value, bool flag)
    {
        // Booleans have no single rapidjson type; the true and false types are chosen from flag.
        rapidjson.Type type = flag ? rapidjson.Type.kTrueType : rapidjson.Type.kFalseType;
        SetJsonType(value, type);
        return SetJsonBool((rapidjson.JsonValueData*)value, flag);
    }

    internal unsafe static bool SetNullValue(rapidjson.JsonValue* value)
    {
        SetJsonType(value, rapidjson.Type.kNullType);
        return SetJsonNull((rapidjson.JsonValueData*)value);
    }

    /// <summary>
    /// The ResourceKey's first eight bytes hold a GCHandle as an integer. This rebuilds the handle
    /// and returns its target cast to SynapseZipArchive, which is null until SetArchiveInHandle has
    /// stored one.
    /// </summary>
    [SecuritySafeCritical]
    internal unsafe static SynapseZipArchive GetArchiveFromHandle(ResourceKey* key)
    {
        IntPtr pointer = new IntPtr(*(long*)key);
        GCHandle handle = (GCHandle)pointer;
        return (SynapseZipArchive)handle.Target;
    }

    /// <summary>
    /// Replaces the target of the handle already stored in the key. The key must hold a live handle
    /// from AllocArchiveHandle that has not yet been freed.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static ResourceKey* SetArchiveInHandle(ResourceKey* key, SynapseZipArchive archive)
    {
        IntPtr pointer = new IntPtr(*(long*)key);
        GCHandle handle = (GCHandle)pointer;
        handle.Target = archive;
        return key;
    }

    /// <summary>
    /// Frees the handle and zeroes the slot, so the key no longer refers to a handle. A new
    /// AllocArchiveHandle is needed before the key can be used again.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void FreeArchiveHandle(ResourceKey* key)
    {
        IntPtr pointer = new IntPtr(*(long*)key);
        GCHandle handle = (GCHandle)pointer;
        handle.Free();
        *(long*)key = 0L;
    }

    /// <summary>
    /// Allocates a normal GCHandle with a null target and stores it in the key's first eight bytes.
    /// Each call must be paired with one FreeArchiveHandle, or the handle stays allocated.
    /// </summary>
    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal unsafe static ResourceKey* AllocArchiveHandle(ResourceKey* key)
    {
        IntPtr pointer = (IntPtr)GCHandle.Alloc(null);
        *(void**)key = pointer.ToPointer();
        return key;
    }

    internal unsafe static bool AddDirItem(CImapi2DirItemList* list, CImapi2DirItem* item)
    {
        return AddListItem((CBaseList*)list, (void*)item);
    }

    /// <summary>
    /// Adds up GetDirItemSize for every non-null entry and skips null slots. An empty list returns
    /// 0 straight away.
    /// </summary>
    internal unsafe static ulong GetTotalDirItemSize(CImapi2DirItemList* list)
    {
        ulong num = 0uL;
        ulong num2 = (ulong)GetListCount((CBaseList*)list);
        if (0uL == num2)
        {
            return 0uL;
        }
        ulong num3 = 0uL;
        if (0uL < num2)
        {
            do
            {
                CImapi2DirItem* ptr = (CImapi2DirItem*)GetListItemAt((CBaseList*)list, num3);
                if (ptr != null)
                {
                    // Example: entries of size 100, null and 250 give a total of 350.
                    num = GetDirItemSize(ptr) + num;
                }
                num3 += 1uL;
            }
            while (num3 < num2);
        }
        return num;
    }

    internal unsafe static bool QueryDiscUnitByPath(CBrilanixDiscWriter* writer, CDiscUnitInfo* unitInfo, char* pathName, bool queryOnlyRecorders, bool queryCurrentMedia, bool acquireExclusiveAccess)
    {
        // Fixes the sort key to Order4 and forwards the caller's three flags unchanged.
        return QueryDiscUnitByPathSorted(writer, unitInfo, pathName, CDiscUnitInfoList.SortKey.Order4, queryOnlyRecorders, queryCurrentMedia, acquireExclusiveAccess);
    }

    internal unsafe static bool AddEnumerator(CImapi2EnumList* list, CImapi2Enumerator* enumerator)
    {
        return AddListItem((CBaseList*)list, (void*)enumerator);
    }

    internal unsafe static bool LogItemTrace(CImapiItem* item, ATL.StringValue* file, ATL.StringValue* method, ATL.StringValue* lineNumber)
    {
        return LogTrace((CComBase*)item, file, method, lineNumber);
    }

    internal unsafe static bool AddDiscUnitInfo(CDiscUnitInfoList* list, CDiscUnitInfo* unit)
    {
        return AddListItem((CBaseList*)list, (void*)unit);
    }

    internal unsafe static CDiscUnitInfo* GetDiscUnitInfoAt(CDiscUnitInfoList* list, ulong nPos)
    {
        return (CDiscUnitInfo*)GetListItemAt((CBaseList*)list, nPos);
    }

    internal unsafe static bool AddWriteSpeedInfo(CWriteSpeedInfoList* list, CWriteSpeedInfo* item)
    {
        return AddListItem((CBaseList*)list, (void*)item);
    }

    /// <summary>
    /// Like the volume comparers, each Desc variant swaps its arguments before calling the shared
    /// write-speed comparison.
    /// </summary>
    internal unsafe static bool CompareWriteSpeedKey0Desc(void* pItemX, void* pItemY)
    {
        return CompareWriteSpeedInfo(pItemY, pItemX, CWriteSpeedInfoList.SortKey.Order0);
    }

    internal unsafe static bool CompareWriteSpeedKey0Asc(void* pItemX, void* pItemY)
    {
        return CompareWriteSpeedInfo(pItemX, pItemY, CWriteSpeedInfoList.SortKey.Order0);
    }

    internal unsafe static bool CompareWriteSpeedKey1Desc(void* pItemX, void* pItemY)
    {
        return CompareWriteSpeedInfo(pItemY, pItemX, CWriteSpeedInfoList.SortKey.Order1);
    }

    internal unsafe static bool CompareWriteSpeedKey1Asc(void* pItemX, void* pItemY)
    {
        return CompareWriteSpeedInfo(pItemX, pItemY, CWriteSpeedInfoList.SortKey.Order1);
    }

    internal unsafe static bool CompareWriteSpeedKey2Desc(void* pItemX, void* pItemY)
    {
        return CompareWriteSpeedInfo(pItemY, pItemX, CWriteSpeedInfoList.SortKey.Order2);
    }

    internal unsafe static bool CompareWriteSpeedKey2Asc(void* pItemX, void* pItemY)
    {
        return CompareWriteSpeedInfo(pItemX, pItemY, CWriteSpeedInfoList.SortKey.Order2);
    }

    internal unsafe static bool CompareWriteSpeedKey3Desc(void* pItemX, void* pItemY)
    {
        return CompareWriteSpeedInfo(pItemY, pItemX, CWriteSpeedInfoList.SortKey.Order3);
    }

    internal unsafe static bool CompareWriteSpeedKey3Asc(void* pItemX, void* pItemY)
    {
        return CompareWriteSpeedInfo(pItemX, pItemY, CWriteSpeedInfoList.SortKey.Order3);
    }

    internal unsafe static bool CompareWriteSpeedKey4Desc(void* pItemX, void* pItemY)
    {
        return CompareWriteSpeedInfo(pItemY, pItemX, CWriteSpeedInfoList.SortKey.Order4);
    }

    internal unsafe static bool CompareWriteSpeedKey4Asc(void* pItemX, void* pItemY)
    {
        return CompareWriteSpeedInfo(pItemX, pItemY, CWriteSpeedInfoList.SortKey.Order4);
    }

    internal static int GetBlockSize()
    {
        return 2048;
    }

    internal unsafe static bool IsCDMedia(CCurrentDiscMedia* media, bool* isCDMedia)
    {
        return IsCDMediaCore(media, isCDMedia);
    }

    internal unsafe static bool IsDVDMedia(CCurrentDiscMedia* media, bool* isDVDMedia)
    {
        return IsDVDMediaCore(media, isDVDMedia);
    }

    internal unsafe static bool IsHDDVDMedia(CCurrentDiscMedia* media, bool* isHDDVDMedia)
    {
        return IsHDDVDMediaCore(media, isHDDVDMedia);
    }

    internal unsafe static CDicomObjectProperties* GetDicomObjectAt(CDicomObjectList* list, int nPos)
    {
        return (CDicomObjectProperties*)GetListItemAt((CBaseList*)list, (ulong)nPos);
    }

    internal unsafe static bool CompareMfiReversed(void* pMfiX, void* pMfiY)
    {
        // The arguments are swapped, so this sorts in the reverse of CompareMfi's order.
        return CompareMfi(pMfiY, pMfiX);
    }

    internal unsafe static CMultiFrameImageList* GetMultiFrameListAt(CMultiFrameListSet* listSet, int iPos)
    {
        return (CMultiFrameImageList*)GetListItemAt((CBaseList*)listSet, (ulong)iPos);
    }

    internal unsafe static CSeries* GetSeriesAt(CSeriesList* list, int nPos)
    {
        return (CSeries*)GetListItemAt((CBaseList*)list, (ulong)nPos);
    }

    internal unsafe static CStudy* GetStudyAt(CStudyList* list, int nPos)
    {
        return (CStudy*)GetListItemAt((CBaseList*)list, (ulong)nPos);
    }

    internal unsafe static CPatient* GetPatientAt(CPatientList* list, int nPos)
    {
        return (CPatient*)GetListItemAt((CBaseList*)list, (ulong)nPos);
    }

    [DebuggerStepThrough]
    internal unsafe static void DestroyAerStorage(QueueRecord* record)
    {
        DestroyQueueRecordStorage(record);
    }

    internal unsafe static void ClearAesRange(QueueRecord* record, OpaqueBlock128* first, OpaqueBlock128* last)
    {
    }

    internal unsafe static OpaqueBlock128* AllocateArray8(std.QueuePointerAllocator* allocator, ulong count)
    {
        // Eight-byte elements use the same overflow limit as AllocateStageInfoPointers.
        if (count > 2305843009213693951uL)
        {
            ThrowVectorTooLong();
        }
        ulong num = count * 8uL;
        void* result;
        if (num >= 4096uL)
        {
            result = AllocateLargeAligned(num);
        }
        else if (num != 0uL)
        {
            result = @new(num);
        }
        else
        {
            result = null;
        }
        return (OpaqueBlock128*)result;
    }

    internal unsafe static void ResetAevState(OpaqueBlock36* state)
    {
    }

    internal unsafe static char* GetProcessorBuffer(CImageMediaProcessor* processor)
    {
        return *(char**)processor;
    }

    internal unsafe static uint GetPrivateProfileString(char* lpAppName, char* lpKeyName, char* lpDefault, char* lpReturnedString, uint nSize, char* lpFileName)
    {
        return GetPrivateProfileStringW(lpAppName, lpKeyName, lpDefault, lpReturnedString, nSize, lpFileName);
    }

    /// <summary>
    /// The product is computed in 64 bits, so it cannot wrap before the check. Sizes above
    /// uint.MaxValue return null without allocating; for example, 65536 × 65536 = 4294967296 is
    /// rejected.
    /// </summary>
    internal unsafe static void* AllocCoTaskMem(uint nCount, uint nSize)
    {
        ulong cb = (ulong)nCount * (ulong)nSize;
        if (cb > 4294967295uL)
        {
            return null;
        }
        return CoTaskMemAlloc((uint)cb);
    }

    internal unsafe static void* ReallocCoTaskMem(void* pvMemory, uint nCount, uint nSize)
    {
        // The same 64-bit size check applies here. On rejection null is returned without calling
        // CoTaskMemRealloc, so pvMemory is left allocated and still belongs to the caller.
        ulong cb = (ulong)nCount * (ulong)nSize;
        if (cb > 4294967295uL)
        {
            return null;
        }
        return CoTaskMemRealloc(pvMemory, (uint)cb);
    }

    /// <summary>
    /// Converts a Win32 error code the same way GetLastHResult does. Example: 2 becomes 0x80070002,
    /// while 0 stays 0 and codes with the top bit set pass through unchanged.
    /// </summary>
    internal static int ToHResult(uint nError)
    {
        uint result;
        if ((int)nError > 0)
        {
            result = (nError & 65535U | 2147942400U);
        }
        else
        {
            result = nError;
        }
        return (int)result;
    }

    internal unsafe static int GetClassObjectNotImplemented(ATL.CRegObject* regObject, _GUID* clsid, void** ppv)
    {
        // Always returns a negative HRESULT and never writes to ppv.
        return -2147467263;
    }

    /// <summary>
    /// GetOneStub and GetZeroStub ignore the object and return the fixed values 1 and 0.
    /// </summary>
    internal unsafe static uint GetOneStub(ATL.CRegObject* regObject)
    {
        return 1u;
    }

    internal unsafe static uint GetZeroStub(ATL.CRegObject* regObject)
    {
        return 0u;
    }
}
