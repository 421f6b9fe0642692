/*
 * Holds the state of one file that all of its open handles share: the owning volume, the native
 * FCB pointer, the name, the delete-on-close flag, a caller-set context pointer, an open counter,
 * and a linked list of the handle objects on the file. Handles join and leave that list through
 * their own preallocated node, so adding and removing take constant time. AllocPointer wraps the
 * object in a GCHandle and returns a raw pointer that native code can hold. FromPointer turns that
 * pointer back into the object, and FreePointer releases the GCHandle, after which the pointer
 * must not be used again.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Security.Permissions;
using CBFS_Connect;

internal class CBFileInfoImpl : CBFileInfo, System.IDisposable
{
    CBFSConnect mVolume;
    unsafe CBFSCONNECT_FCB* mFcb;
    unsafe void* mFileContext;
    bool mDeleteFile;
    string mFileName;
    /// <summary>
    /// Open counter changed only by IncrementRef and DecrementRef, with no locking and no bounds;
    /// RefCnt reads it.
    /// </summary>
    int mRef;
    /// <summary>
    /// Holds the handle objects currently linked to this file, in the order they were added.
    /// </summary>
    LinkedList<CBHandleInfoImpl> mCcbContextList;

    /// <summary>
    /// Made on the first open of a file, and kept in its FCB until its last handle is closed.
    /// </summary>
    public unsafe CBFileInfoImpl(CBFSConnect Volume, CBFSCONNECT_FCB* Fcb, string FileName)
    {
        mVolume = Volume;
        mFcb = Fcb;
        mFileName = FileName;
        mCcbContextList = new LinkedList<CBHandleInfoImpl>();
    }

    /// <summary>
    /// Empties the list of handles open on the file.
    /// </summary>
    void ClearHandles()
    {
        mCcbContextList.Clear();
    }

    public override CBFSConnect Volume
    {
        get
        {
            return mVolume;
        }
    }

    public override string FileName
    {
        get
        {
            return mFileName;
        }
        set
        {
            mFileName = value;
        }
    }

    /// <summary>
    /// The pointer is stored raw, so the IntPtr given to the setter comes back unchanged,
    /// IntPtr.Zero included.
    /// </summary>
    public override unsafe IntPtr UserContext
    {
        get
        {
            return new IntPtr(mFileContext);
        }
        set
        {
            mFileContext = value.ToPointer();
        }
    }

    public unsafe CBFSCONNECT_FCB* Fcb
    {
        get
        {
            return mFcb;
        }
    }

    public override bool DeleteFile
    {
        [return: MarshalAs(UnmanagedType.U1)]
        get
        {
            return mDeleteFile;
        }
        [param: MarshalAs(UnmanagedType.U1)]
        internal set
        {
            mDeleteFile = value;
        }
    }

    public int RefCnt
    {
        get
        {
            return mRef;
        }
    }

    public void IncrementRef()
    {
        mRef++;
    }

    public void DecrementRef()
    {
        mRef--;
    }

    /// <summary>
    /// Links the handle's own preallocated node. LinkedList.AddLast throws
    /// InvalidOperationException if the node is already in a list, so a handle cannot be added
    /// twice or to two files.
    /// </summary>
    public void AddHandleRef(ref CBHandleInfoImpl Ccb)
    {
        mCcbContextList.AddLast(Ccb.GetNode());
    }

    public void RemoveHandleRef(ref CBHandleInfoImpl Ccb)
    {
        // Throws InvalidOperationException if the node is not in this list, so each call must pair
        // with an earlier AddHandleRef on the same file.
        mCcbContextList.Remove(Ccb.GetNode());
    }

    /// <summary>
    /// Returns the live list rather than a copy, so later Add or Remove calls show through it, and
    /// it must not be changed while being enumerated.
    /// </summary>
    public LinkedList<CBHandleInfoImpl> OpenedHandles()
    {
        return mCcbContextList;
    }

    // static
    public static unsafe void* AllocPointer(CBFileInfoImpl Value)
    {
        // A normal GCHandle keeps this object alive for as long as native code holds the pointer,
        // until FreePointer releases it.
        return GCHandle.ToIntPtr(GCHandle.Alloc(Value)).ToPointer();
    }
    // static
    public static unsafe void FreePointer(void* Value)
    {
        GCHandle.FromIntPtr(new IntPtr(Value)).Free();
    }
    // static
    public static unsafe CBFileInfoImpl FromPointer(void* Value)
    {
        // The cast throws InvalidCastException if the pointer belongs to a GCHandle of another
        // type.
        return (CBFileInfoImpl)GCHandle.FromIntPtr(new IntPtr(Value)).Target;
    }

    /// <summary>
    /// Only the handle list is emptied; the FCB pointer, the counter and any GCHandle from
    /// AllocPointer are left alone.
    /// </summary>
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        if (disposing)
        {
            mCcbContextList.Clear();
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
