/*
 * Records, per handle, where directory, named-stream and disk-quota enumerations stand. Each of
 * the three kinds has its own caller-visible context object, created fresh in the constructor, and
 * an in-progress flag. For directories the Prior fields also keep a mask, flags, index and buffer
 * length, plus the name, times, sizes, id, attributes and reparse tag of an entry. The class only
 * stores values: every property is a plain get and set with no checks, so whoever drives an
 * enumeration decides when to read, update or reset them. CBHandleInfoImpl creates one of these in
 * its constructor and exposes it as EnumCtx.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Security.Permissions;
using CBFS_Connect;

public class CbFsEnumerationInfo
{
    /// <summary>
    /// The three context fields are typed as the public abstract classes, so a setter can swap in
    /// any implementation, or null.
    /// </summary>
    CBDirectoryEnumerationInfo mDirectoryEnumerationContext;
    bool mPriorBufferSmall;
    string mPriorMask, mPriorFileName, mPriorShortFileName;
    /// <summary>
    /// mEnumerationFound and mPriorBufferLength start at 0; mPriorIndex alone starts at a nonzero
    /// value.
    /// </summary>
    uint mPriorFlags, mPriorIndex, mEnumerationFound, mPriorBufferLength, mPriorFileAttributes, mPriorReparseTag;
    DateTime mPriorCreationTime, mPriorLastAccessTime, mPriorLastWriteTime, mPriorChangeTime;
    long mPriorEndOfFile, mPriorAllocationSize, mPriorFileId;
    bool mDirectoryEnumerationInProgress;
    CBNamedStreamsEnumerationInfo mStreamEnumerationContext;
    bool mAnyStreamFound;
    bool mStreamEnumerationInProgress;
    CBDiskQuotasEnumerationInfo mDiskQuotasEnumerationContext;
    bool mDiskQuotasEnumerationInProgress;

    public CbFsEnumerationInfo()
    {
        mEnumerationFound = 0;
        mPriorBufferSmall = false;
        // Strings start empty rather than null, so PriorMask and PriorFileName can be compared
        // without a null check.
        mPriorMask = string.Empty;
        mPriorFlags = 0;
        // Starting at uint.MaxValue rather than 0 means a recorded index of 0 can be told apart
        // from the initial state.
        mPriorIndex = uint.MaxValue;
        // PriorShortFileName gets no value here and reads as null until set, unlike PriorFileName.
        mPriorFileName = string.Empty;
        mPriorBufferLength = 0;
        // DateTime.MinValue is the same value GlobalObjects.NullDateTime holds.
        mPriorCreationTime = DateTime.MinValue;
        mPriorLastAccessTime = DateTime.MinValue;
        mPriorLastWriteTime = DateTime.MinValue;
        mPriorChangeTime = DateTime.MinValue;
        mPriorEndOfFile = 0;
        mPriorAllocationSize = 0;
        mPriorFileId = 0;
        mPriorFileAttributes = 0;
        mPriorReparseTag = 0;
        mDirectoryEnumerationInProgress = false;
        mAnyStreamFound = false;
        mStreamEnumerationInProgress = false;
        mDiskQuotasEnumerationInProgress = false;
        // Each info object gets its own three context objects, so a user context set during one
        // handle's enumeration is not seen through another handle.
        mDirectoryEnumerationContext = new CBDirectoryEnumerationInfoImpl();
        mStreamEnumerationContext = new CBNamedStreamsEnumerationInfoImpl();
        mDiskQuotasEnumerationContext = new CBDiskQuotasEnumerationInfoImpl();
    }

    /// <summary>
    /// The setter accepts null, after which the getter returns null until a new object is assigned.
    /// </summary>
    public CBDirectoryEnumerationInfo DirectoryEnumerationContext
    {
        get
        {
            return mDirectoryEnumerationContext;
        }
        set
        {
            mDirectoryEnumerationContext = value;
        }
    }

    /// <summary>
    /// Only stored; no code in this class sets it.
    /// </summary>
    public bool PriorBufferSmall
    {
        [return: MarshalAs(UnmanagedType.U1)]
        get
        {
            return mPriorBufferSmall;
        }

        [param: MarshalAs(UnmanagedType.U1)]
        set
        {
            mPriorBufferSmall = value;
        }
    }
    public string PriorMask
    {
        get
        {
            return mPriorMask;
        }
        set
        {
            mPriorMask = value;
        }
    }
    public uint PriorFlags
    {
        get
        {
            return mPriorFlags;
        }
        set
        {
            mPriorFlags = value;
        }
    }
    /// <summary>
    /// Holds whatever index was last stored; the initial uint.MaxValue stays until the first
    /// assignment.
    /// </summary>
    public uint PriorIndex
    {
        get
        {
            return mPriorIndex;
        }
        set
        {
            mPriorIndex = value;
        }
    }
    public uint PriorBufferLength
    {
        get
        {
            return mPriorBufferLength;
        }
        set
        {
            mPriorBufferLength = value;
        }
    }
    /// <summary>
    /// The four Prior time properties are independent: setting one leaves the others, and their
    /// MinValue defaults, unchanged.
    /// </summary>
    public DateTime PriorCreationTime
    {
        get
        {
            return mPriorCreationTime;
        }
        set
        {
            mPriorCreationTime = value;
        }
    }
    public DateTime PriorLastAccessTime
    {
        get
        {
            return mPriorLastAccessTime;
        }
        set
        {
            mPriorLastAccessTime = value;
        }
    }
    public DateTime PriorLastWriteTime
    {
        get
        {
            return mPriorLastWriteTime;
        }
        set
        {
            mPriorLastWriteTime = value;
        }
    }
    public DateTime PriorChangeTime
    {
        get
        {
            return mPriorChangeTime;
        }
        set
        {
            mPriorChangeTime = value;
        }
    }
    /// <summary>
    /// Sizes and id are signed 64-bit values stored unchecked, so negative values are kept as
    /// given.
    /// </summary>
    public long PriorEndOfFile
    {
        get
        {
            return mPriorEndOfFile;
        }
        set
        {
            mPriorEndOfFile = value;
        }
    }
    public long PriorAllocationSize
    {
        get
        {
            return mPriorAllocationSize;
        }
        set
        {
            mPriorAllocationSize = value;
        }
    }
    public long PriorFileId
    {
        get
        {
            return mPriorFileId;
        }
        set
        {
            mPriorFileId = value;
        }
    }
    public uint PriorFileAttributes
    {
        get
        {
            return mPriorFileAttributes;
        }
        set
        {
            mPriorFileAttributes = value;
        }
    }
    public uint PriorReparseTag
    {
        get
        {
            return mPriorReparseTag;
        }
        set
        {
            mPriorReparseTag = value;
        }
    }
    public string PriorFileName
    {
        get
        {
            return mPriorFileName;
        }
        set
        {
            mPriorFileName = value;
        }
    }
    public string PriorShortFileName
    {
        get
        {
            return mPriorShortFileName;
        }
        set
        {
            mPriorShortFileName = value;
        }
    }
    /// <summary>
    /// A uint counter rather than a bool; this class neither increments nor resets it.
    /// </summary>
    public uint EnumerationFound
    {
        get
        {
            return mEnumerationFound;
        }
        set
        {
            mEnumerationFound = value;
        }
    }
    /// <summary>
    /// The three InProgress flags are separate, so directory, stream and quota enumerations on the
    /// same handle can all be marked active at once.
    /// </summary>
    public bool DirectoryEnumerationInProgress
    {
        [return: MarshalAs(UnmanagedType.U1)]
        get
        {
            return mDirectoryEnumerationInProgress;
        }

        [param: MarshalAs(UnmanagedType.U1)]
        set
        {
            mDirectoryEnumerationInProgress = value;
        }
    }

    public CBNamedStreamsEnumerationInfo NamedStreamsEnumerationContext
    {
        get
        {
            return mStreamEnumerationContext;
        }
        set
        {
            mStreamEnumerationContext = value;
        }
    }
    /// <summary>
    /// Starts false and changes only through this setter.
    /// </summary>
    public bool AnyStreamFound
    {
        [return: MarshalAs(UnmanagedType.U1)]
        get
        {
            return mAnyStreamFound;
        }

        [param: MarshalAs(UnmanagedType.U1)]
        set
        {
            mAnyStreamFound = value;
        }
    }
    public bool StreamEnumerationInProgress
    {
        [return: MarshalAs(UnmanagedType.U1)]
        get
        {
            return mStreamEnumerationInProgress;
        }

        [param: MarshalAs(UnmanagedType.U1)]
        set
        {
            mStreamEnumerationInProgress = value;
        }
    }

    /// <summary>
    /// As with the other two context properties, replacing the object means the old object's
    /// UserContext is no longer reachable here.
    /// </summary>
    public CBDiskQuotasEnumerationInfo DiskQuotasEnumerationContext
    {
        get
        {
            return mDiskQuotasEnumerationContext;
        }
        set
        {
            mDiskQuotasEnumerationContext = value;
        }
    }
    public bool DiskQuotasEnumerationInProgress
    {
        [return: MarshalAs(UnmanagedType.U1)]
        get
        {
            return mDiskQuotasEnumerationInProgress;
        }

        [param: MarshalAs(UnmanagedType.U1)]
        set
        {
            mDiskQuotasEnumerationInProgress = value;
        }
    }
}    // class CbFsEnumerationInfo
