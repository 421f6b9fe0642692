/*
 * Holds the state of one open handle: the native CCB pointer, the access, share and disposition
 * values given at open, a caller-set context, and flags recording whether the close and cleanup
 * callbacks have run. Each handle also owns a CbFsEnumerationInfo for enumerations made through
 * it. It carries a LinkedListNode that CBFileInfoImpl.AddHandleRef and RemoveHandleRef use to put
 * the handle into its file's list and take it out again. AllocPointer, FromPointer and FreePointer
 * turn the object into a raw pointer for native storage and back, through a GCHandle. Dispose
 * drops the enumeration state and the node, so GetNode returns null afterwards.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Security.Permissions;
using System.Collections.Generic;
using CBFS_Connect;

class CBHandleInfoImpl : CBHandleInfo, System.IDisposable
{
    unsafe CBFSCONNECT_CCB* mCcb;
    CbFsEnumerationInfo mEnumInfo;
    /// <summary>
    /// DesiredAccess and ShareMode can be changed after construction through their setters, while
    /// CreateDisposition and OriginalDesiredAccess stay fixed. mOpenFlags starts at 0 and changes
    /// only through FileOpenFlags.
    /// </summary>
    uint mOpenFlags, mDesiredAccess, mOriginalDesiredAccess, mShareMode, mCreateDisposition;
    IntPtr mUserContext;
    /// <summary>
    /// Both flags start false and change only through their setters; this class reads them nowhere
    /// else.
    /// </summary>
    bool mOnCloseCallbackCalled;
    bool mOnCleanupCallbackCalled;
    LinkedListNode<CBHandleInfoImpl> mCcbContext;

    /// <summary>
    /// Made for each open of a file or of the volume, with a fresh enumeration state and the node
    /// that links it into its file's list of handles.
    /// </summary>
    public unsafe CBHandleInfoImpl(CBFSCONNECT_CCB* Ccb, uint DesiredAccess, uint ShareMode, uint CreateDisposition, uint OriginalDesiredAccess)
    {
        mCcb = Ccb;
        mDesiredAccess = DesiredAccess;
        mShareMode = ShareMode;
        mCreateDisposition = CreateDisposition;
        mOriginalDesiredAccess = OriginalDesiredAccess;
        mEnumInfo = new CbFsEnumerationInfo();
        // The node is made once and reused, so the handle always enters and leaves a file's list
        // as this exact node, which lets LinkedList.Remove run in constant time.
        mCcbContext = new LinkedListNode<CBHandleInfoImpl>(this);
    }

    /// <summary>
    /// Clears the same two references as Dispose(true).
    /// </summary>
    void ResetContext()
    {
        mEnumInfo = null;
        mCcbContext = null;
    }

    public override IntPtr UserContext
    {
        get
        {
            return mUserContext;
        }
        set
        {
            mUserContext = value;
        }
    }

    public CbFsEnumerationInfo EnumCtx
    {
        get
        {
            return mEnumInfo;
        }
    }

    public uint FileOpenFlags
    {
        get
        {
            return mOpenFlags;
        }
        set
        {
            mOpenFlags = value;
        }
    }
    public uint DesiredAccess
    {
        get
        {
            return mDesiredAccess;
        }
        set
        {
            mDesiredAccess = value;
        }
    }
    public uint ShareMode
    {
        get
        {
            return mShareMode;
        }
        set
        {
            mShareMode = value;
        }
    }

    public override uint CreateDisposition
    {
        get
        {
            return mCreateDisposition;
        }
    }

    public override uint OriginalDesiredAccess
    {
        get
        {
            return mOriginalDesiredAccess;
        }
    }

    public bool OnCloseCallbackCalled
    {
        [return: MarshalAs(UnmanagedType.U1)]
        get
        {
            return mOnCloseCallbackCalled;
        }

        [param: MarshalAs(UnmanagedType.U1)]
        set
        {
            mOnCloseCallbackCalled = value;
        }
    }

    public bool OnCleanupCallbackCalled
    {
        [return: MarshalAs(UnmanagedType.U1)]
        get
        {
            return mOnCleanupCallbackCalled;
        }

        [param: MarshalAs(UnmanagedType.U1)]
        set
        {
            mOnCleanupCallbackCalled = value;
        }
    }

    public override unsafe IntPtr GetCreatorToken()
    {
        // A zero token counts as failure. The native last error is read at once and thrown as
        // ECBFSConnectError, so this override never returns IntPtr.Zero, unlike the base class
        // default.
        IntPtr resultToken = new IntPtr(Module1.CbFsGetCreatorToken(mCcb));
        if (resultToken == IntPtr.Zero)
        {
            throw new ECBFSConnectError(Module1.CbFsGetLastError());
        }
        return resultToken;
    }

    // static
    public static unsafe void* AllocPointer(CBHandleInfoImpl Value)
    {
        // A normal GCHandle keeps the handle object alive and reachable from the returned pointer
        // until FreePointer releases it.
        return GCHandle.ToIntPtr(GCHandle.Alloc(Value)).ToPointer();
    }
    // static
    public static unsafe void FreePointer(void* Value)
    {
        // After this call the pointer is dead and must not be passed to FromPointer or FreePointer
        // again.
        GCHandle.FromIntPtr(new IntPtr(Value)).Free();
    }
    //static
    public static unsafe CBHandleInfoImpl FromPointer(void* Value)
    {
        // The cast throws InvalidCastException if the pointer came from a GCHandle to another
        // type, such as CBFileInfoImpl.
        return (CBHandleInfoImpl)GCHandle.FromIntPtr(new IntPtr(Value)).Target;
    }

    /// <summary>
    /// Returns null once the object has been disposed; AddHandleRef or RemoveHandleRef would then
    /// throw ArgumentNullException.
    /// </summary>
    public LinkedListNode<CBHandleInfoImpl> GetNode()
    {
        return mCcbContext;
    }

    /// <summary>
    /// Only managed references are dropped; the CCB pointer and any GCHandle from AllocPointer are
    /// left alone.
    /// </summary>
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        if (disposing)
        {
            mEnumInfo = null;
            mCcbContext = null;
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
