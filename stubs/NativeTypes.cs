using System;

// Stand-in: the native blocks of the Windows-only file-system library and its kernel driver,
// which can't be had here, laid out as this stand-in uses them. See Module1.cs beside this file.

/// <summary>
/// The Win32 locally unique identifier of a logon session.
/// </summary>
public struct LUID
{
    public UInt32 LowPart;
    public Int32 HighPart;
}

internal struct _LARGE_INTEGER
{
    public Int64 QuadPart;
}

/// <summary>
/// A file block: one for each open file, shared by all its handles. Context is the GCHandle of
/// the CBFileInfo kept in it.
/// </summary>
internal unsafe struct CBFSCONNECT_FCB
{
    public void* Context;
    public UInt32 OpenCount;
    public UInt32 HandleCount;
}

/// <summary>
/// A handle block: one for each open of a file or of the volume. Context, the first field, is the
/// GCHandle of the CBHandleInfo kept in it.
/// </summary>
internal unsafe struct CBFSCONNECT_CCB
{
    public void* Context;
    public CBFSCONNECT_FCB* Fcb;
    public UInt32 ProcessId;
    public void* CreatorToken;
    public Int32 CleanedUp;
}

/// <summary>
/// The volume block of a mounted storage. OriginatorToken is set while a request runs.
/// </summary>
internal unsafe struct CBFSCONNECT_VCB
{
    public UInt32 StorageId;
    public void* OriginatorToken;
    public UInt32 Timeout;
}

/// <summary>
/// Times are FILETIME values (0 for none).
/// </summary>
internal struct _CBFSCONNECT_FILE_ATTRIBUTES
{
    public Int64 CreationTime;
    public Int64 LastAccessTime;
    public Int64 LastWriteTime;
    public Int64 ChangeTime;
    public Int64 EndOfFile;
    public Int64 AllocationSize;
    public Int64 FileId;
    public UInt32 FileAttributes;
    public UInt32 ReparseTag;
}

/// <summary>
/// The function pointers handed to CbFsRegisterCallbacks, one for each native callback.
/// </summary>
internal unsafe struct CBFSCONNECT_CALLBACKS
{
    public void* Mount, Unmount, GetVolumeSize, GetVolumeLabel, SetVolumeLabel, GetVolumeId;
    public void* CreateFile, OpenFile, CleanupFile, CloseFile, GetFileAttributes, EnumerateDirectory;
    public void* SetAllocationSize, SetEndOfFile, SetValidDataLength, SetFileAttributes;
    public void* CanFileBeDeleted, RenameOrMoveFile, ReadFile, WriteFile, IsDirectoryEmpty;
    public void* EnumerateNamedStreams, SetFileSecurity, GetFileSecurity, GetFileNameByFileId;
    public void* Flush, NotifyStorageDestroyed, GetHardLinks, CreateHardLink, Fsctl;
    public void* OpenVolume, CleanupVolume, CloseVolume;
    public void* QueryQuotas, SetQuotas, QueryQuotasControlInformation, SetQuotasControlInformation;
    public void* SetReparsePoint, GetReparsePoint, DeleteReparsePoint, GetReparseData;
    public void* LockFile, UnlockFile, WorkerThreadCreation, WorkerThreadTermination;
}

/// <summary>
/// The settings handed to CbFsRegisterCallbacks; the live setters change the same values later.
/// Flags are 0 or 1.
/// </summary>
internal unsafe struct CBFSCONNECT_MOUNT_PARAMS
{
    public UInt32 SectorSize, ClusterSize;
    public char* FileSystemName;
    public UInt32 MaxFileNameLength, MaxFilePathLength;
    public UInt32 MinWorkerThreadCount, MaxWorkerThreadCount;
    public UInt32 FileCacheType;
    public Int64 FileCacheSize;
    public Int32 MetaDataCacheEnabled;
    public UInt32 MetaDataCacheSize;
    public Int32 NonexistentFilesCacheEnabled;
    public UInt32 NonexistentFilesCacheSize;
    public UInt32 MaxReadBlockSize, MaxWriteBlockSize;
    public Int64 MaxFileSize;
    public Int32 ProcessRestrictions;
    public UInt32 HandleUSNJournalPolicy;
    public Int32 CallAllOpenCloseCallbacks, ShortFileNameSupport, UseFileCreationFlags, AllowParallelProcessing;
    public Int32 CaseSensitiveFileNames, ChangeTimeAttributeSupported, LastAccessTimeAttributeSupported;
    public Int32 AllowAccessToOtherCBFSDisks, AllowReadBeyondEof, CallSetEndOfFileOnWrite, CorrectAllocationSize;
    public Int32 HandleAllFsctls, FastRenameMove, UseProtectiveFSFilter, SkipFsFiltersOverVolume;
}
