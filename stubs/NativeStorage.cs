using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

/// <summary>
/// Stand-in: one storage of the native library (see Module1.cs), and its driver side, which a test
/// or a try uses to play the operating system: it calls the callbacks the storage registered with
/// file, handle and volume blocks, keeps the handle of the running request for CbFsGetCcb, keeps
/// the open handles for the opened-files snapshot, and can eject the storage.
/// </summary>
internal unsafe class NativeStorage
{
    public UInt32 Id, StorageType, Characteristics;
    public Guid Guid;
    public string RegistrationKey, Icon, FileSystemName;
    public readonly List<NativeMountingPoint> MountingPoints = new List<NativeMountingPoint>();
    public readonly List<NativeProcessEntry> GrantedProcesses = new List<NativeProcessEntry>();
    public readonly List<NativeProcessEntry> DeniedProcesses = new List<NativeProcessEntry>();
    public readonly List<Tuple<string, UInt32>> Notifications = new List<Tuple<string, UInt32>>();
    public UInt32 CachePolicy;
    public bool RouteCacheDisabled, RoutedFilesInvalidated, Registered;
    public void* DestroyedEvent;
    public CBFSCONNECT_MOUNT_PARAMS Params;
    public CBFSCONNECT_CALLBACKS Callbacks;
    public void* Context;
    public CBFSCONNECT_VCB* Vcb;
    /// <summary>
    /// The open handle blocks, of files and of the volume, in the order they were opened.
    /// </summary>
    public readonly List<IntPtr> Handles = new List<IntPtr>();
    readonly Dictionary<string, IntPtr> mFiles = new Dictionary<string, IntPtr>(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<IntPtr, string> mNames = new Dictionary<IntPtr, string>();

    internal UInt32 Register(CBFSCONNECT_CALLBACKS* Callbacks, CBFSCONNECT_MOUNT_PARAMS* Params, void* UserContext, UInt32 Timeout)
    {
        this.Callbacks = *Callbacks;
        this.Params = *Params;
        FileSystemName = Params->FileSystemName == null ? null : new string(Params->FileSystemName);
        this.Params.FileSystemName = null;
        Context = UserContext;
        Vcb = Alloc<CBFSCONNECT_VCB>();
        Vcb->StorageId = Id;
        Vcb->Timeout = Timeout;
        Registered = true;
        UInt32 result;
        using (Request(null))
            result = Callback<CBMountFuncADSwitchDelegate>(this.Callbacks.Mount)(Vcb, Context);
        if (result != 0)
            Unregister();
        return result;
    }

    internal UInt32 Deregister(bool Force)
    {
        if (Handles.Count != 0 && !Force)
            return Module1.ERROR_BUSY;
        foreach (IntPtr handle in Handles.ToArray())
            Close((CBFSCONNECT_CCB*)handle.ToPointer(), false);
        UInt32 result;
        using (Request(null))
            result = Callback<CBUnmountFuncADSwitchDelegate>(Callbacks.Unmount)(Context);
        if (result != 0 && !Force)
            return result;
        Unregister();
        return 0;
    }

    void Unregister()
    {
        Registered = false;
        Marshal.FreeHGlobal(new IntPtr(Vcb));
        Vcb = null;
    }

    internal void ReleaseUnusedFiles()
    {
        foreach (IntPtr handle in Handles.ToArray())
        {
            CBFSCONNECT_CCB* ccb = (CBFSCONNECT_CCB*)handle.ToPointer();
            if (ccb->Fcb != null && ccb->CleanedUp != 0)
                Close(ccb, false);
        }
    }

    internal Queue<NativeOpenedFile> OpenedFiles()
    {
        Queue<NativeOpenedFile> entries = new Queue<NativeOpenedFile>();
        foreach (IntPtr handle in Handles)
        {
            CBFSCONNECT_CCB* ccb = (CBFSCONNECT_CCB*)handle.ToPointer();
            if (ccb->Fcb == null)
                continue;
            NativeOpenedFile entry = new NativeOpenedFile();
            entry.FileName = mNames[new IntPtr(ccb->Fcb)];
            entry.ProcessName = mNames[handle];
            entry.ProcessId = ccb->ProcessId;
            entry.HandleCount = ccb->Fcb->HandleCount;
            entry.OpenCount = ccb->Fcb->OpenCount;
            entry.HandleClosed = ccb->CleanedUp != 0;
            entries.Enqueue(entry);
        }
        return entries;
    }

    static T* Alloc<T>() where T : unmanaged
    {
        T* block = (T*)Marshal.AllocHGlobal(Marshal.SizeOf(typeof(T))).ToPointer();
        *block = default(T);
        return block;
    }

    /// <summary>
    /// The callback behind a function pointer the storage registered.
    /// </summary>
    public T Callback<T>(void* Function) where T : class
    {
        return (T)(object)Marshal.GetDelegateForFunctionPointer(new IntPtr(Function), typeof(T));
    }

    /// <summary>
    /// Runs a request on the calling thread until disposed: CbFsGetCcb answers Ccb, and the
    /// volume's originator is the process of Ccb, or this process.
    /// </summary>
    public IDisposable Request(CBFSCONNECT_CCB* Ccb)
    {
        return new NativeRequest(this, Ccb);
    }

    sealed class NativeRequest : IDisposable
    {
        readonly NativeStorage mStorage;
        readonly bool mInCall;
        readonly IntPtr mCcb, mToken;

        public NativeRequest(NativeStorage Storage, CBFSCONNECT_CCB* Ccb)
        {
            mStorage = Storage;
            mInCall = Module1.InCall;
            mCcb = Module1.CurrentCcb;
            Module1.InCall = true;
            Module1.CurrentCcb = new IntPtr(Ccb);
            if (Storage.Vcb != null)
            {
                mToken = new IntPtr(Storage.Vcb->OriginatorToken);
                Storage.Vcb->OriginatorToken = Module1.TokenOf(Ccb != null ? Ccb->ProcessId : (UInt32)Process.GetCurrentProcess().Id);
            }
        }

        public void Dispose()
        {
            Module1.InCall = mInCall;
            Module1.CurrentCcb = mCcb;
            if (mStorage.Vcb != null)
                mStorage.Vcb->OriginatorToken = mToken.ToPointer();
        }
    }

    /// <summary>
    /// Creates or opens a file for a process (this one by default), as CreateFile or OpenFile;
    /// handles of one name share one file block. Returns the callback's result, and the new
    /// handle block when it is 0.
    /// </summary>
    public UInt32 OpenFile(string FileName, bool Create, out CBFSCONNECT_CCB* Ccb, UInt32 DesiredAccess = 0x80000000,
        UInt32 ShareAccess = 3, UInt32 CreateDisposition = 1, int ProcessId = 0, string ProcessName = null)
    {
        Process process = Process.GetCurrentProcess();
        IntPtr fcbPtr;
        if (!mFiles.TryGetValue(FileName, out fcbPtr))
            fcbPtr = new IntPtr(Alloc<CBFSCONNECT_FCB>());
        CBFSCONNECT_FCB* fcb = (CBFSCONNECT_FCB*)fcbPtr.ToPointer();
        CBFSCONNECT_CCB* ccb = Alloc<CBFSCONNECT_CCB>();
        ccb->Fcb = fcb;
        ccb->ProcessId = (UInt32)(ProcessId != 0 ? ProcessId : process.Id);
        ccb->CreatorToken = Module1.TokenOf(ccb->ProcessId);
        UInt32 result;
        IntPtr name = Marshal.StringToHGlobalUni(FileName);
        using (Request(ccb))
        {
            if (Create)
                result = Callback<CBCreateFileFuncADSwitchDelegate>(Callbacks.CreateFile)(Context, fcb, ccb,
                    (char*)name.ToPointer(), (UInt32)FileName.Length, DesiredAccess, 0, ShareAccess);
            else
                result = Callback<CBOpenFileFuncADSwitchDelegate>(Callbacks.OpenFile)(Context, fcb, ccb, fcb->OpenCount,
                    (char*)name.ToPointer(), (UInt32)FileName.Length, DesiredAccess, 0, ShareAccess, CreateDisposition, DesiredAccess);
        }
        Marshal.FreeHGlobal(name);
        Ccb = null;
        if (result != 0)
        {
            Marshal.FreeHGlobal(new IntPtr(ccb));
            if (fcb->OpenCount == 0)
                Marshal.FreeHGlobal(fcbPtr);
            return result;
        }
        mFiles[FileName] = fcbPtr;
        mNames[fcbPtr] = FileName;
        mNames[new IntPtr(ccb)] = ProcessName ?? process.ProcessName;
        fcb->OpenCount++;
        fcb->HandleCount++;
        Handles.Add(new IntPtr(ccb));
        Ccb = ccb;
        return 0;
    }

    /// <summary>
    /// The last user handle of an open is gone: CleanupFile, or CleanupVolume for the volume.
    /// </summary>
    public void Cleanup(CBFSCONNECT_CCB* Ccb)
    {
        CBFSCONNECT_FCB* fcb = Ccb->Fcb;
        using (Request(Ccb))
        {
            if (fcb != null)
                Callback<CBCleanupFileFuncADSwitchDelegate>(Callbacks.CleanupFile)(Context, fcb, Ccb, fcb->HandleCount - 1);
            else
                Callback<CBCleanupVolumeFuncADSwitchDelegate>(Callbacks.CleanupVolume)(Context, Ccb, (UInt32)Handles.Count - 1);
        }
        Ccb->CleanedUp = 1;
        if (fcb != null)
            fcb->HandleCount--;
    }

    /// <summary>
    /// Closes an open, cleaning it up first when that was not done, and frees its blocks; a file
    /// block goes with its last open.
    /// </summary>
    public void Close(CBFSCONNECT_CCB* Ccb, bool DeleteFile)
    {
        if (Ccb->CleanedUp == 0)
            Cleanup(Ccb);
        CBFSCONNECT_FCB* fcb = Ccb->Fcb;
        using (Request(Ccb))
        {
            if (fcb != null)
                Callback<CBCloseFileFuncADSwitchDelegate>(Callbacks.CloseFile)(Context, fcb, Ccb, fcb->OpenCount - 1, DeleteFile ? 1 : 0);
            else
                Callback<CBCloseVolumeFuncADSwitchDelegate>(Callbacks.CloseVolume)(Context, Ccb, (UInt32)Handles.Count - 1);
        }
        Handles.Remove(new IntPtr(Ccb));
        mNames.Remove(new IntPtr(Ccb));
        Marshal.FreeHGlobal(new IntPtr(Ccb));
        if (fcb != null && --fcb->OpenCount == 0)
        {
            mFiles.Remove(mNames[new IntPtr(fcb)]);
            mNames.Remove(new IntPtr(fcb));
            Marshal.FreeHGlobal(new IntPtr(fcb));
        }
    }

    /// <summary>
    /// Opens the volume itself; the handle block has no file block.
    /// </summary>
    public UInt32 OpenVolume(out CBFSCONNECT_CCB* Ccb, UInt32 DesiredAccess = 0x80000000, UInt32 ShareAccess = 3)
    {
        CBFSCONNECT_CCB* ccb = Alloc<CBFSCONNECT_CCB>();
        ccb->ProcessId = (UInt32)Process.GetCurrentProcess().Id;
        ccb->CreatorToken = Module1.TokenOf(ccb->ProcessId);
        UInt32 result;
        using (Request(ccb))
            result = Callback<CBOpenVolumeFuncADSwitchDelegate>(Callbacks.OpenVolume)(Context, ccb, (UInt32)Handles.Count, DesiredAccess, ShareAccess);
        Ccb = null;
        if (result != 0)
        {
            Marshal.FreeHGlobal(new IntPtr(ccb));
            return result;
        }
        Handles.Add(new IntPtr(ccb));
        Ccb = ccb;
        return 0;
    }

    /// <summary>
    /// The storage is removed from the driver side: NotifyStorageDestroyed is called, the storage
    /// is gone, and its destroyed event is signalled.
    /// </summary>
    public void Eject()
    {
        if (Registered)
        {
            Callback<CBNotifyStorageDestroyedFuncADSwitchDelegate>(Callbacks.NotifyStorageDestroyed)(Context);
            Handles.Clear();
            Unregister();
        }
        Module1.RemoveStorage(this);
        ManualResetEvent destroyed = DestroyedEvent == null ? null : Module1.HandleObject(DestroyedEvent) as ManualResetEvent;
        if (destroyed != null)
            destroyed.Set();
    }

    /// <summary>
    /// Starts a worker thread, which reports its creation and its termination, and waits for it;
    /// returns its managed thread ID.
    /// </summary>
    public int RunWorkerThread()
    {
        Thread worker = new Thread(() =>
        {
            Callback<CBWorkerThreadCreationFuncADSwitchDelegate>(Callbacks.WorkerThreadCreation)(Context);
            Callback<CBWorkerThreadTerminationFuncADSwitchDelegate>(Callbacks.WorkerThreadTermination)(Context);
        });
        worker.Start();
        worker.Join();
        return worker.ManagedThreadId;
    }
}

internal class NativeMountingPoint
{
    public IntPtr NamePtr;
    public UInt32 Flags;
    public LUID AuthenticationId;

    public string Name
    {
        get
        {
            return Marshal.PtrToStringUni(NamePtr);
        }
    }
}

internal class NativeProcessEntry
{
    public string Name;
    public UInt32 ProcessId, DesiredAccess;
    public bool IncludeChildren;
}

internal class NativeOpenedFile
{
    public string FileName, ProcessName;
    public UInt32 ProcessId, HandleCount, OpenCount;
    public bool HandleClosed;
}
