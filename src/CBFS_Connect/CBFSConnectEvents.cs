using System;

namespace CBFS_Connect
{
    // The handlers a CBFSConnect raises, one for each native callback it serves. Their parameters
    // follow the native callback: a file block becomes CBFileInfo, a handle block CBHandleInfo, a
    // name with its length a string, an output pointer a ref parameter, a FILETIME a DateTime and a
    // data buffer a byte[] (the ...Native handlers get the raw pointer instead).

    public delegate void CBMountEvent(CBFSConnect Sender);
    public delegate void CBUnmountEvent(CBFSConnect Sender);
    /// <summary>
    /// Both counts start at 0 and go back unchanged when no handler is assigned. They count
    /// allocation units, not bytes.
    /// </summary>
    public delegate void CBGetVolumeSizeEvent(CBFSConnect Sender, ref Int64 TotalAllocationUnits, ref Int64 AvailableAllocationUnits);
    /// <summary>
    /// The label starts empty, and the part beyond the driver's buffer is cut. The native callback
    /// has no result, so an error thrown here never reaches the driver.
    /// </summary>
    public delegate void CBGetVolumeLabelEvent(CBFSConnect Sender, ref string VolumeLabel);
    public delegate void CBSetVolumeLabelEvent(CBFSConnect Sender, string VolumeLabel);
    /// <summary>
    /// VolumeID starts at 0. As with the label, an error thrown here does not reach the driver.
    /// </summary>
    public delegate void CBGetVolumeIdEvent(CBFSConnect Sender, ref UInt32 VolumeID);
    /// <summary>
    /// Throwing refuses the creation. The handle info is removed again, and so is the file info
    /// when this was the file's only handle.
    /// </summary>
    public delegate void CBCreateFileEvent(CBFSConnect Sender, CBFileInfo FileInfo, CBHandleInfo HandleInfo, string FileName, UInt32 DesiredAccess, UInt32 FileAttributes, UInt32 ShareAccess);
    /// <summary>
    /// Throwing refuses the open, with the same undoing as for OnCreateFile. FileInfo is shared by
    /// every handle open on the same file.
    /// </summary>
    public delegate void CBOpenFileEvent(CBFSConnect Sender, CBFileInfo FileInfo, CBHandleInfo HandleInfo, string FileName, UInt32 DesiredAccess, UInt32 FileAttributes, UInt32 ShareAccess);
    /// <summary>
    /// HandleInfo.OnCleanupCallbackCalled is already set when this runs. The native callback has no
    /// result, so an error thrown here is lost.
    /// </summary>
    public delegate void CBCleanupFileEvent(CBFSConnect Sender, CBFileInfo FileInfo, CBHandleInfo HandleInfo);
    /// <summary>
    /// Raised after any open directory or stream listing of the handle is closed, and before
    /// OnDeleteFile. The handle info is freed right after, even when this throws.
    /// </summary>
    public delegate void CBCloseFileEvent(CBFSConnect Sender, CBFileInfo FileInfo, CBHandleInfo HandleInfo);
    /// <summary>
    /// A file that does not exist is reported by throwing ECBFSConnectError with code 2.
    /// </summary>
    public delegate void CBGetFileInfoEvent(CBFSConnect Sender, string FileName, ref DateTime CreationTime, ref DateTime LastAccessTime, ref DateTime LastWriteTime, ref DateTime ChangeTime, ref Int64 EndOfFile, ref Int64 AllocationSize, ref Int64 FileId, ref UInt32 FileAttributes, ref UInt32 ReparseTag, ref string ShortFileName, ref string RealFileName);
    /// <summary>
    /// Called once for each entry; FileFound stays false after the last one.
    /// </summary>
    public delegate void CBEnumerateDirectoryEvent(CBFSConnect Sender, CBFileInfo DirectoryInfo, CBHandleInfo HandleInfo, CBDirectoryEnumerationInfo EnumerationInfo, string Mask, UInt32 Index, bool Restart, ref bool FileFound, ref string FileName, ref string ShortFileName, ref DateTime CreationTime, ref DateTime LastAccessTime, ref DateTime LastWriteTime, ref DateTime ChangeTime, ref Int64 EndOfFile, ref Int64 AllocationSize, ref Int64 FileId, ref UInt32 FileAttributes, ref UInt32 ReparseTag);
    public delegate void CBSetAllocationSizeEvent(CBFSConnect Sender, CBFileInfo FileInfo, Int64 AllocationSize);
    public delegate void CBSetEndOfFileEvent(CBFSConnect Sender, CBFileInfo FileInfo, Int64 EndOfFile);
    public delegate void CBSetValidDataLengthEvent(CBFSConnect Sender, CBFileInfo FileInfo, Int64 ValidDataLength);
    /// <summary>
    /// A native time of 0 arrives as GlobalObjects.NullDateTime.
    /// </summary>
    public delegate void CBSetFileAttributesEvent(CBFSConnect Sender, CBFileInfo FileInfo, CBHandleInfo HandleInfo, DateTime CreationTime, DateTime LastAccessTime, DateTime LastWriteTime, DateTime ChangeTime, UInt32 FileAttributes);
    /// <summary>
    /// CanBeDeleted starts true. False is answered with 5 (ERROR_ACCESS_DENIED).
    /// </summary>
    public delegate void CBCanFileBeDeletedEvent(CBFSConnect Sender, CBFileInfo FileInfo, CBHandleInfo HandleInfo, ref bool CanBeDeleted);
    /// <summary>
    /// Raised only from the close of a handle that carries the delete flag, with
    /// FileInfo.DeleteFile already true.
    /// </summary>
    public delegate void CBDeleteFileEvent(CBFSConnect Sender, CBFileInfo FileInfo);
    /// <summary>
    /// FileInfo.FileName becomes NewFileName only when the handler returns without throwing.
    /// </summary>
    public delegate void CBRenameOrMoveFileEvent(CBFSConnect Sender, CBFileInfo FileInfo, string NewFileName, bool ReplaceIfExists);
    /// <summary>
    /// Buffer holds as many bytes as the driver asked for. At most that many are copied back,
    /// whatever BytesRead says. Not raised when OnReadFileNative is assigned.
    /// </summary>
    public delegate void CBReadFileEvent(CBFSConnect Sender, CBFileInfo FileInfo, Int64 Position, byte[] Buffer, ref UInt32 BytesRead);
    /// <summary>
    /// Buffer is a copy of the driver's data. Not raised when OnWriteFileNative is assigned.
    /// </summary>
    public delegate void CBWriteFileEvent(CBFSConnect Sender, CBFileInfo FileInfo, Int64 Position, byte[] Buffer, ref UInt32 BytesWritten);
    /// <summary>
    /// Buffer is the driver's own memory, used only for the length of this call.
    /// </summary>
    public delegate void CBReadFileNativeEvent(CBFSConnect Sender, CBFileInfo FileInfo, Int64 Position, IntPtr Buffer, UInt32 BytesToRead, ref UInt32 BytesRead);
    public delegate void CBWriteFileNativeEvent(CBFSConnect Sender, CBFileInfo FileInfo, Int64 Position, IntPtr Buffer, UInt32 BytesToWrite, ref UInt32 BytesWritten);
    /// <summary>
    /// Raised only when the handle closes while its listing is still in progress.
    /// </summary>
    public delegate void CBCloseDirectoryEnumerationEvent(CBFSConnect Sender, CBFileInfo DirectoryInfo, CBDirectoryEnumerationInfo EnumerationInfo);
    public delegate void CBCloseNamedStreamsEnumerationEvent(CBFSConnect Sender, CBFileInfo FileInfo, CBNamedStreamsEnumerationInfo EnumerationInfo);
    /// <summary>
    /// IsEmpty starts true. False is answered with 145 (ERROR_DIR_NOT_EMPTY).
    /// </summary>
    public delegate void CBIsDirectoryEmptyEvent(CBFSConnect Sender, CBFileInfo DirectoryInfo, ref bool IsEmpty);
    /// <summary>
    /// Called once per stream until NamedStreamFound stays false. A name longer than the driver's
    /// buffer is answered with 122.
    /// </summary>
    public delegate void CBEnumerateNamedStreamsEvent(CBFSConnect Sender, CBFileInfo FileInfo, CBHandleInfo HandleInfo, CBNamedStreamsEnumerationInfo EnumerationInfo, ref bool NamedStreamFound, ref string StreamName, ref Int64 StreamSize, ref Int64 StreamAllocationSize);
    public delegate void CBSetFileSecurityEvent(CBFSConnect Sender, CBFileInfo FileInfo, CBHandleInfo HandleInfo, UInt32 SecurityInformation, byte[] SecurityDescriptor);
    /// <summary>
    /// LengthNeeded is the full size of the descriptor, even when it does not fit the buffer.
    /// </summary>
    public delegate void CBGetFileSecurityEvent(CBFSConnect Sender, CBFileInfo FileInfo, CBHandleInfo HandleInfo, UInt32 SecurityInformation, byte[] SecurityDescriptor, ref UInt32 LengthNeeded);
    /// <summary>
    /// A name longer than the driver's buffer is answered with 122 and the name's length.
    /// </summary>
    public delegate void CBGetFileNameByFileIdEvent(CBFSConnect Sender, Int64 FileId, ref string FileName);
    /// <summary>
    /// FileInfo is null when the whole volume is flushed.
    /// </summary>
    public delegate void CBFlushFileEvent(CBFSConnect Sender, CBFileInfo FileInfo);
    public delegate void CBStorageEjectedEvent(CBFSConnect Sender);
    /// <summary>
    /// Called over and over within one request until LinkFound stays false.
    /// OnCloseHardLinksEnumeration follows even when this throws.
    /// </summary>
    public delegate void CBEnumerateHardLinksEvent(CBFSConnect Sender, CBFileInfo FileInfo, CBHandleInfo HandleInfo, CBHardLinksEnumerationInfo EnumerationInfo, ref bool LinkFound, ref string LinkName, ref Int64 ParentId);
    public delegate void CBCloseHardLinksEnumerationEvent(CBFSConnect Sender, CBFileInfo FileInfo, CBHardLinksEnumerationInfo EnumerationInfo);
    public delegate void CBCreateHardLinkEvent(CBFSConnect Sender, CBFileInfo FileInfo, CBHandleInfo HandleInfo, string LinkName);
    /// <summary>
    /// OutputBuffer is as long as the driver's buffer. A BytesReturned beyond that is answered with
    /// 122.
    /// </summary>
    public delegate void CBFsctlEvent(CBFSConnect Sender, CBFileInfo FileInfo, CBHandleInfo HandleInfo, UInt32 Code, byte[] InputBuffer, byte[] OutputBuffer, ref UInt32 BytesReturned);
    /// <summary>
    /// SID is null while the quotas are listed. SIDOut has the driver's size and is copied back
    /// whole.
    /// </summary>
    public delegate void CBQueryQuotasEvent(CBFSConnect Sender, CBHandleInfo HandleInfo, CBDiskQuotasEnumerationInfo EnumerationInfo, byte[] SID, ref bool QuotaFound, ref Int64 QuotaUsed, ref Int64 QuotaThreshold, ref Int64 QuotaLimit, byte[] SIDOut);
    public delegate void CBSetQuotasEvent(CBFSConnect Sender, CBHandleInfo HandleInfo, byte[] SID, Int64 QuotaThreshold, Int64 QuotaLimit);
    public delegate void CBQueryQuotasControlInformationEvent(CBFSConnect Sender, CBHandleInfo HandleInfo, ref Int64 DefaultQuotaThreshold, ref Int64 DefaultQuotaLimit, ref UInt32 FileSystemControlFlags);
    public delegate void CBSetQuotasControlInformationEvent(CBFSConnect Sender, CBHandleInfo HandleInfo, Int64 DefaultQuotaThreshold, Int64 DefaultQuotaLimit, UInt32 FileSystemControlFlags);
    /// <summary>
    /// Raised only when a volume handle closes while its quota listing is in progress.
    /// </summary>
    public delegate void CBCloseQuotasEnumerationEvent(CBFSConnect Sender, CBDiskQuotasEnumerationInfo EnumerationInfo);
    public delegate void CBSetReparsePointEvent(CBFSConnect Sender, CBFileInfo FileInfo, CBHandleInfo HandleInfo, byte[] ReparseBuffer);
    /// <summary>
    /// ReparseBuffer has the driver's size. A ReparseBufferLength beyond it is answered with 122,
    /// after the length is reported.
    /// </summary>
    public delegate void CBGetReparsePointEvent(CBFSConnect Sender, CBFileInfo FileInfo, CBHandleInfo HandleInfo, byte[] ReparseBuffer, ref UInt32 ReparseBufferLength);
    public delegate void CBDeleteReparsePointEvent(CBFSConnect Sender, CBFileInfo FileInfo, CBHandleInfo HandleInfo, byte[] ReparseBuffer);
    public delegate void CBGetReparseDataEvent(CBFSConnect Sender, string FileName, byte[] ReparseData, ref UInt32 ReparseDataLength);
    public delegate void CBLockFileEvent(CBFSConnect Sender, CBFileInfo FileInfo, CBHandleInfo HandleInfo, Int64 ByteOffset, Int64 Length, UInt32 Key, bool ExclusiveLock, bool FailImmediately);
    public delegate void CBUnlockFileEvent(CBFSConnect Sender, CBFileInfo FileInfo, CBHandleInfo HandleInfo, Int64 ByteOffset, Int64 Length, UInt32 Key);
    /// <summary>
    /// The native callback has no result, so an error thrown here is lost.
    /// </summary>
    public delegate void CBWorkerThreadCreationEvent(CBFSConnect Sender);
    public delegate void CBWorkerThreadTerminationEvent(CBFSConnect Sender);
}
