using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

/// <summary>
/// Stand-in for the Windows-only native file-system library and its kernel driver, which can't
/// be had here, and for the few Win32 and C++ runtime calls the component makes. Each answer comes
/// from the inputs and the state kept in NativeStorage; a failing call returns 0 and sets the
/// thread's last error, read back through GetLastError() and CbFsGetLastError(). The licence check,
/// CbFsInitialize, always refuses: no key is valid here.
/// </summary>
internal static unsafe class Module1
{
    public const UInt32 ERROR_NOT_ENOUGH_MEMORY = 8;
    public const UInt32 ERROR_INVALID_PARAMETER = 87;
    internal const UInt32 ERROR_INVALID_FUNCTION = 1, ERROR_FILE_NOT_FOUND = 2, ERROR_INVALID_HANDLE = 6;
    internal const UInt32 ERROR_NO_MORE_FILES = 18, ERROR_INSUFFICIENT_BUFFER = 122, ERROR_BUSY = 170;
    internal const UInt32 ERROR_ALREADY_EXISTS = 183, ERROR_NO_TOKEN = 1008, ERROR_NOT_FOUND = 1168;
    internal const UInt32 ERROR_INVALID_KEY = 7055, ERROR_NO_CALLBACK_ACTIVE = 5023;
    const UInt32 IOCTL_STORAGE_CHECK_VERIFY = 0x2D4800;
    const UInt32 SYMLINK_SIMPLE = 65536, SYMLINK_DRIVE_LETTER_NOTIFY_ASYNC = 536870912;

    [ThreadStatic] static UInt32 mLastError;
    [ThreadStatic] internal static bool InCall;
    [ThreadStatic] internal static IntPtr CurrentCcb;

    static readonly Dictionary<UInt32, NativeStorage> mStorages = new Dictionary<UInt32, NativeStorage>();
    static UInt32 mLastStorageId;
    static readonly Dictionary<IntPtr, object> mHandles = new Dictionary<IntPtr, object>();
    static long mLastHandle = 0x40000000;
    static readonly Dictionary<UInt32, IntPtr> mTokens = new Dictionary<UInt32, IntPtr>();

    /// <summary>
    /// The last DsShutdownSystem request: timeout, force and reboot. Nothing is shut down.
    /// </summary>
    internal static Tuple<UInt32, bool, bool> ShutdownRequest;

    internal static int Fail(UInt32 ErrorCode)
    {
        mLastError = ErrorCode;
        return 0;
    }

    public static UInt32 GetLastError()
    {
        return mLastError;
    }

    public static UInt32 CbFsGetLastError()
    {
        return mLastError;
    }

    /// <summary>
    /// Applies Set to the storage and answers 1, or answers 0 when StorageId names none.
    /// </summary>
    static int Change(UInt32 StorageId, Action<NativeStorage> Set)
    {
        NativeStorage storage = Storage(StorageId);
        if (storage == null)
            return 0;
        Set(storage);
        return 1;
    }

    static NativeStorage Storage(UInt32 StorageId)
    {
        NativeStorage storage;
        lock (mStorages)
        {
            if (mStorages.TryGetValue(StorageId, out storage))
                return storage;
        }
        Fail(ERROR_INVALID_HANDLE);
        return null;
    }

    /// <summary>
    /// Driver side: the storage created with this GUID.
    /// </summary>
    internal static NativeStorage FindStorage(Guid StorageGuid)
    {
        lock (mStorages)
        {
            foreach (NativeStorage storage in mStorages.Values)
                if (storage.Guid == StorageGuid)
                    return storage;
        }
        return null;
    }

    internal static void RemoveStorage(NativeStorage Storage)
    {
        lock (mStorages)
        {
            mStorages.Remove(Storage.Id);
        }
        foreach (NativeMountingPoint point in Storage.MountingPoints)
            Marshal.FreeHGlobal(point.NamePtr);
        Storage.MountingPoints.Clear();
    }

    internal static void* NewHandle(object Value)
    {
        lock (mHandles)
        {
            IntPtr handle = new IntPtr(++mLastHandle);
            mHandles[handle] = Value;
            return handle.ToPointer();
        }
    }

    internal static object HandleObject(void* Handle)
    {
        object value;
        lock (mHandles)
        {
            mHandles.TryGetValue(new IntPtr(Handle), out value);
        }
        return value;
    }

    /// <summary>
    /// The security token of a process, one handle for each process ID.
    /// </summary>
    internal static void* TokenOf(UInt32 ProcessId)
    {
        lock (mTokens)
        {
            IntPtr token;
            if (!mTokens.TryGetValue(ProcessId, out token))
            {
                token = new IntPtr(NewHandle(ProcessId));
                mTokens[ProcessId] = token;
            }
            return token.ToPointer();
        }
    }

    public static int CbFsInitialize(sbyte* ProductName)
    {
        return Fail(ERROR_INVALID_KEY);
    }

    public static int CbFsCreateStorage(UInt32 StorageType, UInt32 StorageCharacteristics, Guid StorageGuid, char* RegistrationKey, UInt32* StorageId)
    {
        NativeStorage storage = new NativeStorage();
        storage.StorageType = StorageType;
        storage.Characteristics = StorageCharacteristics;
        storage.Guid = StorageGuid;
        storage.RegistrationKey = new string(RegistrationKey);
        lock (mStorages)
        {
            storage.Id = ++mLastStorageId;
            mStorages[storage.Id] = storage;
        }
        *StorageId = storage.Id;
        return 1;
    }

    /// <summary>
    /// Returns a new manual-reset event that is signalled when the storage is destroyed from the
    /// driver side.
    /// </summary>
    public static void* CbFsSetStorageDestroyedNotification(UInt32 StorageId)
    {
        NativeStorage storage = Storage(StorageId);
        if (storage == null)
            return null;
        storage.DestroyedEvent = NewHandle(new ManualResetEvent(false));
        return storage.DestroyedEvent;
    }

    public static int CbFsUnsetStorageDestroyedNotification(UInt32 StorageId)
    {
        return Change(StorageId, storage => storage.DestroyedEvent = null);
    }

    public static int CbFsDestroyStorage(UInt32 StorageId)
    {
        NativeStorage storage = Storage(StorageId);
        if (storage == null)
            return 0;
        if (storage.Registered)
            return Fail(ERROR_BUSY);
        RemoveStorage(storage);
        return 1;
    }

    public static UInt32 WaitForSingleObject(void* Handle, UInt32 Milliseconds)
    {
        // Only handles made by NewHandle that hold a WaitHandle can be waited on in this stub. Any
        // other handle gives 0xFFFFFFFF with ERROR_INVALID_HANDLE, unlike Win32, which waits on
        // any waitable kernel object.
        WaitHandle waitHandle = HandleObject(Handle) as WaitHandle;
        if (waitHandle == null)
        {
            Fail(ERROR_INVALID_HANDLE);
            return 0xFFFFFFFF;
        }
        return waitHandle.WaitOne((int)Milliseconds) ? 0 : 258u;
    }

    public static int CloseHandle(void* Handle)
    {
        // Only handles made by NewHandle are known to this stub. Any other handle fails with
        // ERROR_INVALID_HANDLE, unlike Win32, which closes any valid kernel handle.
        object value = HandleObject(Handle);
        if (value == null)
            return Fail(ERROR_INVALID_HANDLE);
        lock (mHandles)
        {
            mHandles.Remove(new IntPtr(Handle));
        }
        if (value is IDisposable)
            ((IDisposable)value).Dispose();
        return 1;
    }

    public static byte* @new(UInt32 Size)
    {
        return (byte*)Marshal.AllocHGlobal((int)Size).ToPointer();
    }

    public static void delete(void* Value)
    {
        Marshal.FreeHGlobal(new IntPtr(Value));
    }

    public static int CbFsSetIcon(UInt32 StorageId, char* IconId)
    {
        NativeStorage storage = Storage(StorageId);
        if (storage == null)
            return 0;
        string icon = new string(IconId);
        if (icon.Length == 0)
            return Fail(ERROR_INVALID_PARAMETER);
        storage.Icon = icon;
        return 1;
    }

    public static int CbFsResetIcon(UInt32 StorageId)
    {
        return Change(StorageId, storage => storage.Icon = null);
    }

    public static int CbFsIconInstalled(char* IconId)
    {
        string icon = new string(IconId);
        lock (mStorages)
        {
            foreach (NativeStorage storage in mStorages.Values)
                if (storage.Icon == icon)
                    return 1;
        }
        return Fail(ERROR_NOT_FOUND);
    }

    public static int CbFsCreateSimpleSymLink(UInt32 StorageId, char* MountingPoint)
    {
        NativeStorage storage = Storage(StorageId);
        if (storage == null)
            return 0;
        if (MountingPoint == null || *MountingPoint == '\0')
            return Fail(ERROR_INVALID_PARAMETER);
        string name = new string(MountingPoint);
        if (CbFsIsCallbackFsVolume(MountingPoint) != 0)
            return Fail(ERROR_ALREADY_EXISTS);
        NativeMountingPoint point = new NativeMountingPoint();
        point.NamePtr = Marshal.StringToHGlobalUni(name);
        point.Flags = SYMLINK_SIMPLE;
        storage.MountingPoints.Add(point);
        return 1;
    }

    public static int CbFsGetMountingPointCount(UInt32 StorageId, int* Count)
    {
        NativeStorage storage = Storage(StorageId);
        if (storage == null)
            return 0;
        *Count = storage.MountingPoints.Count;
        return 1;
    }

    /// <summary>
    /// The name stays owned by the library, valid until the mounting point is deleted.
    /// </summary>
    public static char* CbFsGetMountingPoint(UInt32 StorageId, int Index, UInt32* Flags, LUID* AuthenticationId)
    {
        NativeStorage storage = Storage(StorageId);
        if (storage == null)
            return null;
        if (Index < 0 || Index >= storage.MountingPoints.Count)
        {
            Fail(ERROR_INVALID_PARAMETER);
            return null;
        }
        NativeMountingPoint point = storage.MountingPoints[Index];
        *Flags = point.Flags;
        *AuthenticationId = point.AuthenticationId;
        return (char*)point.NamePtr.ToPointer();
    }

    /// <summary>
    /// The drive-letter notify flag is an option of the call, not part of the point's type.
    /// </summary>
    public static int CbFsDeleteSymLink(UInt32 StorageId, char* MountingPoint, UInt32 Flags, LUID AuthenticationId)
    {
        NativeStorage storage = Storage(StorageId);
        if (storage == null)
            return 0;
        string name = new string(MountingPoint);
        foreach (NativeMountingPoint point in storage.MountingPoints)
        {
            if (string.Equals(point.Name, name, StringComparison.OrdinalIgnoreCase) &&
                point.Flags == (Flags & ~SYMLINK_DRIVE_LETTER_NOTIFY_ASYNC) &&
                point.AuthenticationId.LowPart == AuthenticationId.LowPart &&
                point.AuthenticationId.HighPart == AuthenticationId.HighPart)
            {
                storage.MountingPoints.Remove(point);
                Marshal.FreeHGlobal(point.NamePtr);
                return 1;
            }
        }
        return Fail(ERROR_FILE_NOT_FOUND);
    }

    /// <summary>
    /// True when the path is a mounting point of a storage, or lies below one.
    /// </summary>
    public static int CbFsIsCallbackFsVolume(char* VolumePath)
    {
        string path = new string(VolumePath);
        lock (mStorages)
        {
            foreach (NativeStorage storage in mStorages.Values)
                foreach (NativeMountingPoint point in storage.MountingPoints)
                    if (path.StartsWith(point.Name, StringComparison.OrdinalIgnoreCase) &&
                        (path.Length == point.Name.Length || path[point.Name.Length] == '\\' || point.Name.EndsWith("\\")))
                        return 1;
        }
        return Fail(ERROR_FILE_NOT_FOUND);
    }

    public static int DsShutdownSystem(UInt32 Timeout, int ForceAppsClosed, int RebootAfterShutdown)
    {
        ShutdownRequest = Tuple.Create(Timeout, ForceAppsClosed != 0, RebootAfterShutdown != 0);
        return 1;
    }

    public static int CbFsStorageDeviceIoControl(UInt32 StorageId, UInt32 IoControlCode, void* InBuffer, UInt32 InBufferSize,
        void* OutBuffer, UInt32 OutBufferSize, UInt32* BytesReturned)
    {
        NativeStorage storage = Storage(StorageId);
        if (storage == null)
            return 0;
        if (BytesReturned != null)
            *BytesReturned = 0;
        // The one request a storage device answers here: whether its media is mounted.
        if (IoControlCode != IOCTL_STORAGE_CHECK_VERIFY)
            return Fail(ERROR_INVALID_FUNCTION);
        return storage.Registered ? 1 : Fail(ERROR_INVALID_FUNCTION);
    }

    static int AddProcess(List<NativeProcessEntry> List, string Name, UInt32 ProcessId, int IncludeChildren, UInt32 DesiredAccess)
    {
        if (FindProcess(List, Name, ProcessId) != null)
            return Fail(ERROR_ALREADY_EXISTS);
        NativeProcessEntry entry = new NativeProcessEntry();
        entry.Name = Name;
        entry.ProcessId = ProcessId;
        entry.IncludeChildren = IncludeChildren != 0;
        entry.DesiredAccess = DesiredAccess;
        List.Add(entry);
        return 1;
    }

    static int RemoveProcess(List<NativeProcessEntry> List, string Name, UInt32 ProcessId)
    {
        NativeProcessEntry entry = FindProcess(List, Name, ProcessId);
        if (entry == null)
            return Fail(ERROR_NOT_FOUND);
        List.Remove(entry);
        return 1;
    }

    static NativeProcessEntry FindProcess(List<NativeProcessEntry> List, string Name, UInt32 ProcessId)
    {
        foreach (NativeProcessEntry entry in List)
            if (Name != null ? string.Equals(entry.Name, Name, StringComparison.OrdinalIgnoreCase) : entry.ProcessId == ProcessId)
                return entry;
        return null;
    }

    public static int CbFsAddAccessGrantedProcessById(UInt32 StorageId, UInt32 ProcessId, int IncludeChildren, UInt32 DesiredAccess)
    {
        NativeStorage storage = Storage(StorageId);
        return storage == null ? 0 : AddProcess(storage.GrantedProcesses, null, ProcessId, IncludeChildren, DesiredAccess);
    }

    public static int CbFsAddAccessGrantedProcessByName(UInt32 StorageId, char* ProcessName, int IncludeChildren, UInt32 DesiredAccess)
    {
        NativeStorage storage = Storage(StorageId);
        return storage == null ? 0 : AddProcess(storage.GrantedProcesses, new string(ProcessName), 0, IncludeChildren, DesiredAccess);
    }

    public static int CbFsAddAccessDeniedProcessById(UInt32 StorageId, UInt32 ProcessId, int IncludeChildren, UInt32 DesiredAccess)
    {
        NativeStorage storage = Storage(StorageId);
        return storage == null ? 0 : AddProcess(storage.DeniedProcesses, null, ProcessId, IncludeChildren, DesiredAccess);
    }

    public static int CbFsAddAccessDeniedProcessByName(UInt32 StorageId, char* ProcessName, int IncludeChildren, UInt32 DesiredAccess)
    {
        NativeStorage storage = Storage(StorageId);
        return storage == null ? 0 : AddProcess(storage.DeniedProcesses, new string(ProcessName), 0, IncludeChildren, DesiredAccess);
    }

    public static int CbFsRemoveAccessGrantedProcessById(UInt32 StorageId, UInt32 ProcessId)
    {
        NativeStorage storage = Storage(StorageId);
        return storage == null ? 0 : RemoveProcess(storage.GrantedProcesses, null, ProcessId);
    }

    public static int CbFsRemoveAccessGrantedProcessByName(UInt32 StorageId, char* ProcessName)
    {
        NativeStorage storage = Storage(StorageId);
        return storage == null ? 0 : RemoveProcess(storage.GrantedProcesses, new string(ProcessName), 0);
    }

    public static int CbFsRemoveAccessDeniedProcessById(UInt32 StorageId, UInt32 ProcessId)
    {
        NativeStorage storage = Storage(StorageId);
        return storage == null ? 0 : RemoveProcess(storage.DeniedProcesses, null, ProcessId);
    }

    public static int CbFsRemoveAccessDeniedProcessByName(UInt32 StorageId, char* ProcessName)
    {
        NativeStorage storage = Storage(StorageId);
        return storage == null ? 0 : RemoveProcess(storage.DeniedProcesses, new string(ProcessName), 0);
    }

    public static int CbFsEnableProcessRestriction(UInt32 StorageId, int Enable)
    {
        return Change(StorageId, storage => storage.Params.ProcessRestrictions = Enable != 0 ? 1 : 0);
    }

    public static int CbFsDisableRouteCache(UInt32 StorageId, int InvalidateRoutedFiles)
    {
        NativeStorage storage = Storage(StorageId);
        if (storage == null)
            return 0;
        storage.RouteCacheDisabled = true;
        storage.RoutedFilesInvalidated = InvalidateRoutedFiles != 0;
        return 1;
    }

    /// <summary>
    /// '*' matches any run of characters and '?' any one character.
    /// </summary>
    public static int CbFsIsMatchMask(char* Name, char* Mask, int CaseSensitive)
    {
        string name = new string(Name), mask = new string(Mask);
        if (CaseSensitive == 0)
        {
            name = name.ToUpperInvariant();
            mask = mask.ToUpperInvariant();
        }
        int n = 0, m = 0, starMask = -1, starName = 0;
        while (n < name.Length)
        {
            if (m < mask.Length && (mask[m] == '?' || mask[m] == name[n]))
            {
                n++;
                m++;
            }
            else if (m < mask.Length && mask[m] == '*')
            {
                starMask = m++;
                starName = n;
            }
            else if (starMask >= 0)
            {
                m = starMask + 1;
                n = ++starName;
            }
            else
                return 0;
        }
        while (m < mask.Length && mask[m] == '*')
            m++;
        return m == mask.Length ? 1 : 0;
    }

    public static int CbFsSetICachePolicy(UInt32 StorageId, UInt32 Policy)
    {
        return Change(StorageId, storage => storage.CachePolicy |= Policy);
    }

    public static int CbFsClearICachePolicy(UInt32 StorageId, UInt32 Policy)
    {
        return Change(StorageId, storage => storage.CachePolicy &= ~Policy);
    }

    /// <summary>
    /// Type 0 turns the file cache off, 1 is second-level and 2 is user.
    /// </summary>
    public static int CbFsSetICacheType(UInt32 StorageId, UInt32 CacheType, Int64 CacheSize)
    {
        NativeStorage storage = Storage(StorageId);
        if (storage == null)
            return 0;
        if (CacheType > 2)
            return Fail(ERROR_INVALID_PARAMETER);
        storage.Params.FileCacheType = CacheType;
        storage.Params.FileCacheSize = CacheSize;
        return 1;
    }

    public static int CbFsSetMaxReadBlockSize(UInt32 StorageId, UInt32 Size)
    {
        return Change(StorageId, storage => storage.Params.MaxReadBlockSize = Size);
    }

    public static int CbFsSetMaxWriteBlockSize(UInt32 StorageId, UInt32 Size)
    {
        return Change(StorageId, storage => storage.Params.MaxWriteBlockSize = Size);
    }

    public static int CbFsSetMetaDataCacheSize(UInt32 StorageId, UInt32 Size)
    {
        return Change(StorageId, storage => storage.Params.MetaDataCacheSize = Size);
    }

    public static int CbFsDisableMetaDataCache(UInt32 StorageId, int Disable)
    {
        return Change(StorageId, storage => storage.Params.MetaDataCacheEnabled = Disable != 0 ? 0 : 1);
    }

    public static int CbFsDisableNonexistentFilesCache(UInt32 StorageId, int Disable)
    {
        return Change(StorageId, storage => storage.Params.NonexistentFilesCacheEnabled = Disable != 0 ? 0 : 1);
    }

    public static int CbFsSetNonexistentFilesCacheSize(UInt32 StorageId, UInt32 Size)
    {
        return Change(StorageId, storage => storage.Params.NonexistentFilesCacheSize = Size);
    }

    public static int CbFsSetMaxFileSize(UInt32 StorageId, Int64 Size)
    {
        NativeStorage storage = Storage(StorageId);
        if (storage == null)
            return 0;
        if (Size < 0)
            return Fail(ERROR_INVALID_PARAMETER);
        storage.Params.MaxFileSize = Size;
        return 1;
    }

    /// <summary>
    /// Mounts the media: keeps the callbacks, user context and settings, then calls Mount. A
    /// Mount that fails leaves the media unmounted.
    /// </summary>
    public static int CbFsRegisterCallbacks(UInt32 StorageId, CBFSCONNECT_CALLBACKS* Callbacks, CBFSCONNECT_MOUNT_PARAMS* Params,
        void* UserContext, UInt32 Timeout)
    {
        NativeStorage storage = Storage(StorageId);
        if (storage == null)
            return 0;
        if (storage.Registered)
            return Fail(ERROR_BUSY);
        UInt32 result = storage.Register(Callbacks, Params, UserContext, Timeout);
        return result == 0 ? 1 : Fail(result);
    }

    /// <summary>
    /// Unmounts the media. Open handles make it fail unless forced; forced, they are closed first.
    /// </summary>
    public static int CbFsDeregisterCallback(UInt32 StorageId, int ForceUnmount)
    {
        NativeStorage storage = Storage(StorageId);
        if (storage == null)
            return 0;
        if (!storage.Registered)
            return Fail(ERROR_INVALID_FUNCTION);
        UInt32 result = storage.Deregister(ForceUnmount != 0);
        return result == 0 ? 1 : Fail(result);
    }

    public static int CbFsGetActive(UInt32 StorageId)
    {
        NativeStorage storage = Storage(StorageId);
        return storage != null && storage.Registered ? 1 : 0;
    }

    public static int CbFsNotifyChangeFileOutside(UInt32 StorageId, char* FileName, UInt32 Action, int Wait)
    {
        NativeStorage storage = Storage(StorageId);
        if (storage == null)
            return 0;
        if (!storage.Registered)
            return Fail(ERROR_INVALID_FUNCTION);
        if (Action < 1 || Action > 5)
            return Fail(ERROR_INVALID_PARAMETER);
        storage.Notifications.Add(Tuple.Create(new string(FileName), Action));
        return 1;
    }

    /// <summary>
    /// Closes the handles whose last user handle is gone but that are still open.
    /// </summary>
    public static int CbFsReleaseUnusedFiles(UInt32 StorageId)
    {
        NativeStorage storage = Storage(StorageId);
        if (storage == null)
            return 0;
        if (!storage.Registered)
            return Fail(ERROR_INVALID_FUNCTION);
        storage.ReleaseUnusedFiles();
        return 1;
    }

    public static void* CbFsGetOriginatorToken(CBFSCONNECT_VCB* Vcb)
    {
        if (Vcb == null || Vcb->OriginatorToken == null)
        {
            Fail(ERROR_NO_TOKEN);
            return null;
        }
        return Vcb->OriginatorToken;
    }

    public static int CbFsResetTimeout(CBFSCONNECT_VCB* Vcb, UInt32 Timeout)
    {
        if (Vcb == null)
            return Fail(ERROR_INVALID_PARAMETER);
        Vcb->Timeout = Timeout;
        return 1;
    }

    /// <summary>
    /// The handle block of the request the calling thread serves; outside a callback it fails
    /// with 5023.
    /// </summary>
    public static CBFSCONNECT_CCB* CbFsGetCcb()
    {
        if (!InCall)
        {
            Fail(ERROR_NO_CALLBACK_ACTIVE);
            return null;
        }
        mLastError = 0;
        return (CBFSCONNECT_CCB*)CurrentCcb.ToPointer();
    }

    public static void* CbFsGetCreatorToken(CBFSCONNECT_CCB* Ccb)
    {
        if (Ccb == null || Ccb->CreatorToken == null)
        {
            Fail(ERROR_NO_TOKEN);
            return null;
        }
        return Ccb->CreatorToken;
    }

    public static void* CbFsCreateOpenedFilesSnapshot(UInt32 StorageId)
    {
        NativeStorage storage = Storage(StorageId);
        if (storage == null)
            return null;
        return NewHandle(storage.OpenedFiles());
    }

    /// <summary>
    /// Names are copied as UTF-16 without a terminator; the lengths are in bytes, the buffer sizes
    /// on entry and the lengths written on return. Too small a buffer fails with 122 and the sizes
    /// needed, and the entry stays for the next call. After the last entry it fails with 18.
    /// </summary>
    public static int CbFsGetNextOpenedFile(void* Snapshot, byte* FileName, UInt32* FileNameLength, byte* ProcessName,
        UInt32* ProcessNameLength, UInt32* ProcessId, UInt32* HandleCount, UInt32* OpenCount, Int32* HandleClosed)
    {
        Queue<NativeOpenedFile> entries = HandleObject(Snapshot) as Queue<NativeOpenedFile>;
        if (entries == null)
            return Fail(ERROR_INVALID_HANDLE);
        if (entries.Count == 0)
            return Fail(ERROR_NO_MORE_FILES);
        NativeOpenedFile entry = entries.Peek();
        UInt32 fileNameSize = (UInt32)entry.FileName.Length * 2, processNameSize = (UInt32)entry.ProcessName.Length * 2;
        if (*FileNameLength < fileNameSize || *ProcessNameLength < processNameSize)
        {
            *FileNameLength = fileNameSize;
            *ProcessNameLength = processNameSize;
            return Fail(ERROR_INSUFFICIENT_BUFFER);
        }
        entries.Dequeue();
        Marshal.Copy(entry.FileName.ToCharArray(), 0, new IntPtr(FileName), entry.FileName.Length);
        Marshal.Copy(entry.ProcessName.ToCharArray(), 0, new IntPtr(ProcessName), entry.ProcessName.Length);
        *FileNameLength = fileNameSize;
        *ProcessNameLength = processNameSize;
        *ProcessId = entry.ProcessId;
        *HandleCount = entry.HandleCount;
        *OpenCount = entry.OpenCount;
        *HandleClosed = entry.HandleClosed ? 1 : 0;
        return 1;
    }
}
