/*
 * Declares one unsafe delegate type per native callback. Each receives an instance pointer, mostly
 * FCB and CCB pointers, UTF-16 name buffers with separate lengths, and out-values passed as
 * pointers. Most return a UInt32 status. Nine return nothing: cleanup and close for files and
 * volumes, volume id and label, storage destroyed, and worker thread creation and termination. If
 * an instance of one of these delegates is handed to native code as a function pointer, it must
 * stay referenced from managed code for as long as native code may call it, or the garbage
 * collector can collect it.
 */
using System;
using System.Runtime;
using System.Security;
using System.Security.Permissions;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using CBFS_Connect;
using Microsoft.VisualC;

// Delegates marshalling proxies for above-app domain calls.
internal unsafe delegate UInt32 CBCanFileBeDeletedFuncADSwitchDelegate(void* CbFsInstance, CBFSCONNECT_FCB* Fcb, CBFSCONNECT_CCB* Ccb);
/// <summary>
/// Returns void, so a file cleanup cannot report failure; CleanupCount arrives by value.
/// </summary>
internal unsafe delegate void CBCleanupFileFuncADSwitchDelegate(void* CbFsInstance, CBFSCONNECT_FCB* Fcb, CBFSCONNECT_CCB* Ccb, UInt32 CleanupCount);
/// <summary>
/// The volume variants take a CCB but no FCB.
/// </summary>
internal unsafe delegate void CBCleanupVolumeFuncADSwitchDelegate(void* CbFsInstance, CBFSCONNECT_CCB* Ccb, UInt32 CleanupCount);
/// <summary>
/// DeleteFile is a 32-bit integer, so nonzero means true.
/// </summary>
internal unsafe delegate void CBCloseFileFuncADSwitchDelegate(void* CbFsInstance, CBFSCONNECT_FCB* Fcb, CBFSCONNECT_CCB* Ccb, UInt32 OpenCount, Int32 DeleteFile);
internal unsafe delegate void CBCloseVolumeFuncADSwitchDelegate(void* CbFsInstance, CBFSCONNECT_CCB* Ccb, UInt32 OpenCount);
/// <summary>
/// Unlike the OpenFile delegate, this one receives no CreateDisposition, OpenCount or
/// OriginalDesiredAccess.
/// </summary>
internal unsafe delegate UInt32 CBCreateFileFuncADSwitchDelegate(void* CbFsInstance, CBFSCONNECT_FCB* Fcb, CBFSCONNECT_CCB* Ccb, char* FileName, UInt32 FileNameLength, UInt32 DesiredAccess, UInt32 FileAttributes, UInt32 ShareAccess);
internal unsafe delegate UInt32 CBCreateHardLinkFuncADSwitchDelegate(void* CbFsInstance, CBFSCONNECT_FCB* Fcb, CBFSCONNECT_CCB* Ccb, char* LinkName, UInt32 LinkNameLength);
internal unsafe delegate UInt32 CBDeleteReparsePointFuncADSwitchDelegate(void* CbFsInstance, CBFSCONNECT_FCB* Fcb, CBFSCONNECT_CCB* Ccb, void* Buffer, UInt32 BufferLength);
/// <summary>
/// FileNameBufferLength is the room offered, and FileNameLength is written back through a pointer.
/// The short name's length is a single byte, so it can report at most 255.
/// </summary>
internal unsafe delegate UInt32 CBEnumerateDirectoryFuncADSwitchDelegate(void* CbFsInstance, CBFSCONNECT_FCB* Fcb, CBFSCONNECT_CCB* Ccb, char* Mask, UInt32 MaskLen, UInt32 Flags, UInt32 Index, UInt32 FileNameBufferLength, char* FileName, UInt32* FileNameLength, char* ShortFileName, byte* ShortFileNameLength, _CBFSCONNECT_FILE_ATTRIBUTES* FileAttributes);
/// <summary>
/// Takes no mask or index, unlike the directory delegate; both sizes come back through
/// _LARGE_INTEGER pointers.
/// </summary>
internal unsafe delegate UInt32 CBEnumerateNamedStreamsFuncADSwitchDelegate(void* CbFsInstance, CBFSCONNECT_FCB* Fcb, CBFSCONNECT_CCB* Ccb, UInt32 StreamNameBufferLength, char* StreamName, UInt32* StreamNameLength, _LARGE_INTEGER* StreamSize, _LARGE_INTEGER* StreamAllocationSize);
/// <summary>
/// Receives only the FCB, with no CCB.
/// </summary>
internal unsafe delegate UInt32 CBFlushFuncADSwitchDelegate(void* CbFsInstance, CBFSCONNECT_FCB* Fcb);
/// <summary>
/// Input and output buffers each carry their own length, and BytesReturned reports how much output
/// was written.
/// </summary>
internal unsafe delegate UInt32 CBFsctlFuncADSwitchDelegate(void* CbFsInstance, CBFSCONNECT_FCB* Fcb, CBFSCONNECT_CCB* Ccb, UInt32 Code, void* InputBuffer, UInt32 InputBufferLength, void* OutputBuffer, UInt32 OutputBufferLength, UInt32* BytesReturned);
/// <summary>
/// Works by name rather than FCB, and its name lengths are 16-bit values passed by pointer.
/// </summary>
internal unsafe delegate UInt32 CBGetFileAttributesFuncADSwitchDelegate(void* CbFsInstance, char* FileName, UInt32 FileNameLength, _CBFSCONNECT_FILE_ATTRIBUTES* FileAttributes, char* ShortFileName, UInt16* ShortFileNameLength, char* RealFileName, UInt16* RealFileNameLength);
/// <summary>
/// FileId is passed by value, not by pointer.
/// </summary>
internal unsafe delegate UInt32 CBGetFileNameByFileIdFuncADSwitchDelegate(void* CbFsInstance, _LARGE_INTEGER FileId, char* FileName, UInt16* FileNameLength);
/// <summary>
/// Length is the buffer size given, and LengthNeeded lets the callee report a different size.
/// </summary>
internal unsafe delegate UInt32 CBGetFileSecurityFuncADSwitchDelegate(void* CbFsInstance, CBFSCONNECT_FCB* Fcb, CBFSCONNECT_CCB* Ccb, UInt32 SecurityInformation, void* SecurityDescriptor, UInt32 Length, UInt32* LengthNeeded);
/// <summary>
/// RequiredLength plays the same role for hard links that LengthNeeded plays for security.
/// </summary>
internal unsafe delegate UInt32 CBGetHardLinksFuncADSwitchDelegate(void* CbFsInstance, CBFSCONNECT_FCB* Fcb, CBFSCONNECT_CCB* Ccb, void* Buffer, UInt32 BufferLength, UInt32* RequiredLength);
internal unsafe delegate UInt32 CBGetReparseDataFuncADSwitchDelegate(void* CbFsInstance, char* FileName, UInt32 FileNameLength, byte* ReparseData, UInt32* ReparseDataLength);
/// <summary>
/// BufferLength is passed by pointer here, but by value in the set and delete reparse delegates.
/// </summary>
internal unsafe delegate UInt32 CBGetReparsePointFuncADSwitchDelegate(void* CbFsInstance, CBFSCONNECT_FCB* Fcb, CBFSCONNECT_CCB* Ccb, void* Buffer, UInt32* BufferLength);
internal unsafe delegate void CBGetVolumeIdFuncADSwitchDelegate(void* CbFsInstance, UInt32* VolumeID);
/// <summary>
/// The label length is a 16-bit value passed by pointer, while SetVolumeLabel takes a 32-bit length
/// by value.
/// </summary>
internal unsafe delegate void CBGetVolumeLabelFuncADSwitchDelegate(void* CbFsInstance, char* VolumeLabel, UInt16* LabelLength);
/// <summary>
/// Both totals come back through _LARGE_INTEGER pointers.
/// </summary>
internal unsafe delegate UInt32 CBGetVolumeSizeFuncADSwitchDelegate(void* CbFsInstance, _LARGE_INTEGER* TotalAllocationUnits, _LARGE_INTEGER* AvailableAllocationUnits);
internal unsafe delegate UInt32 CBIsDirectoryEmptyFuncADSwitchDelegate(void* CbFsInstance, CBFSCONNECT_FCB* Fcb);
/// <summary>
/// ExclusiveLock and FailImmediately are 32-bit integers, so nonzero means true.
/// </summary>
internal unsafe delegate UInt32 CBLockFileFuncADSwitchDelegate(void* CbFsInstance, CBFSCONNECT_FCB* Fcb, CBFSCONNECT_CCB* Ccb, _LARGE_INTEGER* ByteOffset, _LARGE_INTEGER* Length, UInt32 Key, Int32 ExclusiveLock, Int32 FailImmediately);
/// <summary>
/// The only delegate here whose first parameter is a VCB pointer rather than the instance pointer.
/// </summary>
internal unsafe delegate UInt32 CBMountFuncADSwitchDelegate(CBFSCONNECT_VCB* Vcb, void* CbFsInstance);
internal unsafe delegate void CBNotifyStorageDestroyedFuncADSwitchDelegate(void* CbFsInstance);
/// <summary>
/// Carries DesiredAccess, ShareAccess, CreateDisposition and OriginalDesiredAccess, the values the
/// CBHandleInfoImpl constructor takes, plus OpenCount and the name.
/// </summary>
internal unsafe delegate UInt32 CBOpenFileFuncADSwitchDelegate(void* CbFsInstance, CBFSCONNECT_FCB* Fcb, CBFSCONNECT_CCB* Ccb, UInt32 OpenCount, char* FileName, UInt32 FileNameLength, UInt32 DesiredAccess, UInt32 FileAttributes, UInt32 ShareAccess, UInt32 CreateDisposition, UInt32 OriginalDesiredAccess);
/// <summary>
/// Volume open: no FCB, no name and no disposition.
/// </summary>
internal unsafe delegate UInt32 CBOpenVolumeFuncADSwitchDelegate(void* CbFsInstance, CBFSCONNECT_CCB* Ccb, UInt32 OpenCount, UInt32 DesiredAccess, UInt32 ShareAccess);
/// <summary>
/// Every value is returned through a pointer.
/// </summary>
internal unsafe delegate UInt32 CBQueryQuotasControlInformationFuncADSwitchDelegate(void* CbFsInstance, CBFSCONNECT_CCB* Ccb, _LARGE_INTEGER* DefaultQuotaThreshold, _LARGE_INTEGER* DefaultQuotaLimit, UInt32* FileSystemControlFlags);
/// <summary>
/// SID and SIDLength are inputs, while QuotaFound and the three amounts come back through pointers,
/// with SIDOut sized by SIDOutLength.
/// </summary>
internal unsafe delegate UInt32 CBQueryQuotasFuncADSwitchDelegate(void* CbFsInstance, CBFSCONNECT_CCB* Ccb, void* SID, UInt32 SIDLength, UInt32* QuotaFound, _LARGE_INTEGER* QuotaUsed, _LARGE_INTEGER* QuotaThreshold, _LARGE_INTEGER* QuotaLimit, void* SIDOut, UInt32 SIDOutLength);
/// <summary>
/// Position arrives by pointer, and BytesRead reports how much was actually read.
/// </summary>
internal unsafe delegate UInt32 CBReadFileFuncADSwitchDelegate(void* CbFsInstance, CBFSCONNECT_FCB* Fcb, _LARGE_INTEGER* Position, void* Buffer, UInt32 BytesToRead, UInt32* BytesRead);
/// <summary>
/// ReplaceIfExists is a 32-bit integer, so nonzero means true.
/// </summary>
internal unsafe delegate UInt32 CBRenameOrMoveFileFuncADSwitchDelegate(void* CbFsInstance, CBFSCONNECT_FCB* Fcb, char* NewFileName, UInt32 NewFileNameLength, Int32 ReplaceIfExists);
internal unsafe delegate UInt32 CBSetAllocationSizeFuncADSwitchDelegate(void* CbFsInstance, CBFSCONNECT_FCB* Fcb, _LARGE_INTEGER* AllocationSize);
internal unsafe delegate UInt32 CBSetEndOfFileFuncADSwitchDelegate(void* CbFsInstance, CBFSCONNECT_FCB* Fcb, _LARGE_INTEGER* EndOfFile);
/// <summary>
/// The times are FILETIME values, where 0 means the time is not changed.
/// </summary>
internal unsafe delegate UInt32 CBSetFileAttributesFuncADSwitchDelegate(void* CbFsInstance, CBFSCONNECT_FCB* Fcb, CBFSCONNECT_CCB* Ccb, _LARGE_INTEGER* CreationTime, _LARGE_INTEGER* LastAccessTime, _LARGE_INTEGER* LastWriteTime, _LARGE_INTEGER* ChangeTime, UInt32 FileAttributes);
/// <summary>
/// Length arrives by value, with no way to report a needed size, unlike the get delegate.
/// </summary>
internal unsafe delegate UInt32 CBSetFileSecurityFuncADSwitchDelegate(void* CbFsInstance, CBFSCONNECT_FCB* Fcb, CBFSCONNECT_CCB* Ccb, UInt32 SecurityInformation, void* SecurityDescriptor, UInt32 Length);
internal unsafe delegate UInt32 CBSetQuotasFuncADSwitchDelegate(void* CbFsInstance, CBFSCONNECT_CCB* Ccb, void* SID, UInt32 SIDLength, _LARGE_INTEGER* QuotaThreshold, _LARGE_INTEGER* QuotaLimit);
/// <summary>
/// The control flags are passed by value here, but by pointer in the query delegate.
/// </summary>
internal unsafe delegate UInt32 CBSetQuotasControlInformationFuncADSwitchDelegate(void* CbFsInstance, CBFSCONNECT_CCB* Ccb, _LARGE_INTEGER* DefaultQuotaThreshold, _LARGE_INTEGER* DefaultQuotaLimit, UInt32 FileSystemControlFlags);
internal unsafe delegate UInt32 CBSetReparsePointFuncADSwitchDelegate(void* CbFsInstance, CBFSCONNECT_FCB* Fcb, CBFSCONNECT_CCB* Ccb, void* Buffer, UInt32 BufferLength);
internal unsafe delegate UInt32 CBSetValidDataLengthFuncADSwitchDelegate(void* CbFsInstance, CBFSCONNECT_FCB* Fcb, _LARGE_INTEGER* ValidDataLength);
internal unsafe delegate UInt32 CBSetVolumeLabelFuncADSwitchDelegate(void* CbFsInstance, char* VolumeLabel, UInt32 LabelLength);
/// <summary>
/// Same shape as the lock delegate, without the two flag integers.
/// </summary>
internal unsafe delegate UInt32 CBUnlockFileFuncADSwitchDelegate(void* CbFsInstance, CBFSCONNECT_FCB* Fcb, CBFSCONNECT_CCB* Ccb, _LARGE_INTEGER* ByteOffset, _LARGE_INTEGER* Length, UInt32 Key);
/// <summary>
/// Takes only the instance pointer and returns a status.
/// </summary>
internal unsafe delegate UInt32 CBUnmountFuncADSwitchDelegate(void* CbFsInstance);
/// <summary>
/// Worker thread creation and termination return nothing, so they cannot report failure.
/// </summary>
internal unsafe delegate void CBWorkerThreadCreationFuncADSwitchDelegate(void* CbFsInstance);
internal unsafe delegate void CBWorkerThreadTerminationFuncADSwitchDelegate(void* CbFsInstance);
/// <summary>
/// Position arrives by pointer, and BytesWritten reports how much was actually written.
/// </summary>
internal unsafe delegate UInt32 CBWriteFileFuncADSwitchDelegate(void* CbFsInstance, CBFSCONNECT_FCB* Fcb, _LARGE_INTEGER* Position, void* Buffer, UInt32 BytesToWrite, UInt32* BytesWritten);
