/*
 * Walks a native snapshot of open files, one entry per GetNextOpenedFile call, and caches the
 * current entry's name, process, counts and closed flag for the property getters. File and process
 * names come back as UTF-16 bytes in two unmanaged buffers that the object owns and grows on
 * demand. The buffers start null with length 0, so the first fetch offers zero-length buffers.
 * Close releases only the snapshot handle. Dispose(true) releases the handle and the buffers once,
 * guarded by mDisposed.
 */
using System;
using System.Security.Permissions;
using System.Runtime;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using CBFS_Connect;

public partial class CBOpenedFilesSnapshotImpl : CBOpenedFilesSnapshot, IDisposable
{
    protected string mFileName;
    protected string mProcessName;
    protected uint mProcessId;
    protected SafeFileHandle mSnapshot;
    protected uint mFileNameLength;
    protected uint mProcessNameLength;
    protected unsafe byte* mFileNameBuf;
    protected unsafe byte* mProcNameBuf;
    protected bool mHandleClosed;

    // Flag: Has Dispose already been called?
    protected bool mDisposed = false;
    protected uint mHandleCount;
    protected uint mOpenCount;

    /// <summary>
    /// Takes ownership of the handle: both Close and Dispose close it.
    /// </summary>
    internal CBOpenedFilesSnapshotImpl(SafeFileHandle Snapshot)
    {
        mSnapshot = Snapshot;
    }

    /// <summary>
    /// Fetches the next entry into the name buffers; when the native call asks for larger
    /// buffers, they are replaced by ones of the sizes it gives and the call is made again.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public override unsafe bool GetNextOpenedFile()
    {
        // The native results land in locals, and the fields are updated only after a successful
        // call, so a thrown error or a false return leaves the previous entry's values in place.
        uint fileNameLength, processNameLength, processId, handleCount, openCount;
        int handleClosed;
        while (true)
        {
            // The sizes are reset from the current buffer sizes on every pass, because the native
            // call overwrites these locals.
            fileNameLength = mFileNameLength;
            processNameLength = mProcessNameLength;
            // DangerousGetHandle adds no reference, so the SafeFileHandle must not be closed while
            // this call runs.
            int retVal = Module1.CbFsGetNextOpenedFile(mSnapshot.DangerousGetHandle().ToPointer(), mFileNameBuf, &fileNameLength,
                mProcNameBuf, &processNameLength, &processId, &handleCount, &openCount, &handleClosed);
            // The last error is read straight after the call, before anything else can change it,
            // and is ignored when retVal is nonzero.
            uint errCode = Module1.GetLastError();
            if (retVal != 0)
                break;
            // ERROR_NO_MORE_FILES ends the walk with false, without touching the buffers or the
            // cached fields.
            if (errCode == Module1.ERROR_NO_MORE_FILES)
                return false;
            // Any other failure is thrown, and the buffers are left as they were.
            if (errCode != Module1.ERROR_INSUFFICIENT_BUFFER)
                throw new ECBFSConnectError(errCode);

            // The old buffers are freed before new ones are made; their contents are not needed
            // because the retry refills them.
            FreeBuffers();
            mFileNameLength = fileNameLength;
            mProcessNameLength = processNameLength;
            // Example: if the native call leaves 40 and 24 in the size locals, buffers of 40 and
            // 24 bytes are made, and the loop calls again offering those sizes.
            mFileNameBuf = Module1.@new(mFileNameLength);
            mProcNameBuf = Module1.@new(mProcessNameLength);
        }
        // Lengths are in bytes and the buffers hold UTF-16, so halving gives the character count:
        // 40 bytes become a 20-character name, and an odd count drops its last byte.
        mFileName = new string((char*)mFileNameBuf, 0, (int)fileNameLength / 2);
        mProcessName = new string((char*)mProcNameBuf, 0, (int)processNameLength / 2);
        mProcessId = processId;
        mHandleCount = handleCount;
        mOpenCount = openCount;
        // The native int becomes a bool, with any nonzero value counting as true.
        mHandleClosed = handleClosed != 0;
        return true;
    }

    public override uint HandleCount
    {
        get
        {
            return mHandleCount;
        }
    }

    public override uint OpenCount
    {
        get
        {
            return mOpenCount;
        }
    }

    /// <summary>
    /// Runs its body only once; later calls do nothing because mDisposed stays true.
    /// </summary>
    void DisposeSnapshot()
    {
        if (!mDisposed)
        {
            // Dispose managed resources.
            if (mSnapshot != null)
            {
                if (!mSnapshot.IsInvalid)
                {
                    mSnapshot.Close();
                }
            }

            FreeBuffers();

            // Note disposing has been done.
            mDisposed = true;
        }
    }

    /// <summary>
    /// Each pointer is set to null after delete, so a second call frees nothing twice.
    /// </summary>
    unsafe void FreeBuffers()
    {
        // Unmanaged resources are always cleaned up.
        if (mProcNameBuf != null)
        {
            Module1.delete(mProcNameBuf);
            mProcNameBuf = null;
        }
        if (mFileNameBuf != null)
        {
            Module1.delete(mFileNameBuf);
            mFileNameBuf = null;
        }
    }

    /// <summary>
    /// Closes only the snapshot handle; the name buffers stay allocated until Dispose, and
    /// mDisposed is not set.
    /// </summary>
    public override void Close()
    {
        if (mSnapshot != null)
        {
            if (!mSnapshot.IsInvalid)
            {
                mSnapshot.Close();
            }
        }
    }

    public override string FileName
    {
        get
        {
            return mFileName;
        }
    }

    public override uint ProcessId
    {
        get
        {
            return mProcessId;
        }
    }

    public override bool HandleClosed
    {
        [return: MarshalAs(UnmanagedType.U1)]
        get
        {
            return mHandleClosed;
        }
    }

    public override string ProcessName
    {
        get
        {
            return mProcessName;
        }
    }

    [HandleProcessCorruptedStateExceptions]
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        // With disposing true the snapshot handle is closed as well. With false only the unmanaged
        // buffers are freed, and the SafeFileHandle is left to its own finalization.
        if (disposing)
        {
            DisposeSnapshot();
        }
        else
        {
            FreeBuffers();
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}  // CBOpenedFilesSnapshotImpl class
