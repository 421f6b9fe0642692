using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace CBFS_Connect
{
    /// <summary>
    /// The storage, mounting-point and media members of CBFSConnect, and the proxies through which
    /// the native library calls the event handlers.
    /// </summary>
    public partial class CBFSConnect
    {
        /// <summary>
        /// Defaults for a new component: no storage (the 0xFFFFFFFF sentinel) and 512-byte sectors.
        /// The GCHandle in mCbFsUserContext lets the proxies find this component again;
        /// ReleaseResources frees it.
        /// </summary>
        unsafe void ObjectInit()
        {
            mStorageID = 0xFFFFFFFF;
            mStorageType = CBStorageType.stDisk;
            mSectorSize = 512;
            mMaxFileNameLength = 255;
            mMaxFilePathLength = 32767;
            mFileSystemName = String.Empty;
            mFileCacheType = CBFileCacheType.fctSecondLevel;
            mADSwitchDelegates = new List<Delegate>();
            // A normal GCHandle keeps this component reachable until ReleaseResources frees it.
            // Its pointer is what the native library hands back to every proxy as CbFsInstance.
            mCbFsUserContext = GCHandle.ToIntPtr(GCHandle.Alloc(this)).ToPointer();
        }

        /// <summary>
        /// Teardown for Dispose: the storage goes with its mounting points, then the GCHandle.
        /// </summary>
        unsafe void ReleaseResources()
        {
            // DeleteStorage can throw; the finally still frees the GCHandle and the proxies.
            try
            {
                // The storage goes first, so that no callback can arrive after the GCHandle that
                // FromInstance resolves is freed.
                DeleteStorage(true);
            }
            finally
            {
                if (null != mCbFsUserContext)
                {
                    // From here on, FromInstance on the old pointer is no longer valid.
                    GCHandle.FromIntPtr(new IntPtr(mCbFsUserContext)).Free();
                    mCbFsUserContext = null;
                }
                // This drops the last references to the proxy delegates, which lets the garbage
                // collector take them.
                mADSwitchDelegates.Clear();
            }
        }

        /// <summary>
        /// Asks the native library whether the media is mounted, so it follows MountMedia,
        /// UnmountMedia and an ejected storage alike.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)] bool GetActive()
        {
            // With no storage, the native library is not asked at all.
            return GetStoragePresent() && Module1.CbFsGetActive(mStorageID) != 0;
        }

        /// <summary>
        /// Creates the storage with the type, characteristics and GUID set so far, and the key
        /// given to SetRegistrationKey. Initialize must have succeeded first.
        /// </summary>
        public unsafe void CreateStorage()
        {
            if (!mInitialized)
                throw new ECBFSConnectError(21);
            // The storage can only be created while the component is inactive.
            CheckInactive();

            UInt32 storageId;
            IntPtr keyPtr = Marshal.StringToHGlobalUni(mLicenseKey);
            int retVal = Module1.CbFsCreateStorage((UInt32)mStorageType, (UInt32)mStorageCharacteristics, mStorageGuid,
                (char*)keyPtr.ToPointer(), &storageId);
            // The error is read before FreeHGlobal, whose own system calls could replace it.
            UInt32 errCode = Module1.GetLastError();
            // The key copy is freed whether or not the creation succeeded.
            Marshal.FreeHGlobal(keyPtr);

            if (0 == retVal)
                throw new ECBFSConnectError(errCode);

            mStorageDestroyedEvent = Module1.CbFsSetStorageDestroyedNotification(storageId);
            // mStorageID is set last, so a failed creation leaves the 0xFFFFFFFF sentinel in
            // place.
            mStorageID = storageId;
        }

        unsafe int GetMountingPointCount()
        {
            CheckActive();
            int count;
            if (0 == Module1.CbFsGetMountingPointCount(mStorageID, &count))
                throw new ECBFSConnectError(Module1.GetLastError());
            return count;
        }

        /// <summary>
        /// Returns the name, flags and authentication LUID of the mounting point at Index.
        /// </summary>
        public unsafe void GetMountingPoint(int Index, out string MountingPoint, out UInt32 Flags, out LUID AuthenticationId)
        {
            // The valid range is 0 to count minus 1. GetMountingPointCount runs CheckActive, so an
            // inactive component throws from there first.
            if (Index < 0 || Index >= GetMountingPointCount())
                throw new ECBFSConnectError(ECBFSConnectError.errInvalidMountingPointIndex, Module1.ERROR_INVALID_PARAMETER);

            UInt32 flags;
            LUID authenticationId;
            char* pChar = Module1.CbFsGetMountingPoint(mStorageID, Index, &flags, &authenticationId);
            if (null == pChar)
                throw new ECBFSConnectError(Module1.GetLastError());

            // The native name is read up to its terminating null character.
            MountingPoint = new string(pChar);
            Flags = flags;
            AuthenticationId = authenticationId;
        }

        public unsafe void DeleteMountingPoint(string MountingPoint, UInt32 Flags, LUID AuthenticationId)
        {
            CheckActive();

            IntPtr MountingPointPtr = Marshal.StringToHGlobalUni(MountingPoint);
            int retVal = Module1.CbFsDeleteSymLink(mStorageID, (char*)MountingPointPtr.ToPointer(), Flags, AuthenticationId);
            // Read before the free, as in CreateStorage.
            UInt32 errCode = Module1.GetLastError();
            Marshal.FreeHGlobal(MountingPointPtr);

            if (0 == retVal)
                throw new ECBFSConnectError(errCode);
        }

        /// <summary>
        /// A snapshot of the handles open on the storage, stepped through with GetNextOpenedFile.
        /// </summary>
        public unsafe CBOpenedFilesSnapshot CreateOpenedFilesSnapshot()
        {
            CheckActive();

            void* snapshot = Module1.CbFsCreateOpenedFilesSnapshot(mStorageID);
            if (null == snapshot)
                throw new ECBFSConnectError(Module1.GetLastError());

            // With ownsHandle true, releasing the SafeFileHandle closes the snapshot handle.
            return new CBOpenedFilesSnapshotImpl(new SafeFileHandle(new IntPtr(snapshot), true));
        }

        /// <summary>
        /// Mounts the media: one proxy per native callback, kept alive in mADSwitchDelegates, goes
        /// to the native registration with mCbFsUserContext and every setting the properties
        /// stored. Timeout is the time the driver waits for a callback, in milliseconds.
        /// </summary>
        public unsafe void MountMedia(int Timeout)
        {
            CheckActive();

            // A new mount replaces the proxies kept from the previous one.
            mADSwitchDelegates.Clear();
            CBFSCONNECT_CALLBACKS callbacks = new CBFSCONNECT_CALLBACKS();
            // Every delegate goes through Proxy. GetFunctionPointerForDelegate does not keep a
            // delegate alive, and a collected delegate leaves the driver with a pointer that is no
            // longer valid.
            callbacks.Mount = Proxy(new CBMountFuncADSwitchDelegate(MountProxy));
            callbacks.Unmount = Proxy(new CBUnmountFuncADSwitchDelegate(UnmountProxy));
            callbacks.GetVolumeSize = Proxy(new CBGetVolumeSizeFuncADSwitchDelegate(GetVolumeSizeProxy));
            callbacks.GetVolumeLabel = Proxy(new CBGetVolumeLabelFuncADSwitchDelegate(GetVolumeLabelProxy));
            callbacks.SetVolumeLabel = Proxy(new CBSetVolumeLabelFuncADSwitchDelegate(SetVolumeLabelProxy));
            callbacks.GetVolumeId = Proxy(new CBGetVolumeIdFuncADSwitchDelegate(GetVolumeIdProxy));
            callbacks.CreateFile = Proxy(new CBCreateFileFuncADSwitchDelegate(CreateFileProxy));
            callbacks.OpenFile = Proxy(new CBOpenFileFuncADSwitchDelegate(OpenFileProxy));
            callbacks.CleanupFile = Proxy(new CBCleanupFileFuncADSwitchDelegate(CleanupFileProxy));
            callbacks.CloseFile = Proxy(new CBCloseFileFuncADSwitchDelegate(CloseFileProxy));
            callbacks.OpenVolume = Proxy(new CBOpenVolumeFuncADSwitchDelegate(OpenVolumeProxy));
            callbacks.CleanupVolume = Proxy(new CBCleanupVolumeFuncADSwitchDelegate(CleanupVolumeProxy));
            callbacks.CloseVolume = Proxy(new CBCloseVolumeFuncADSwitchDelegate(CloseVolumeProxy));
            callbacks.NotifyStorageDestroyed = Proxy(new CBNotifyStorageDestroyedFuncADSwitchDelegate(NotifyStorageDestroyedProxy));
            callbacks.WorkerThreadCreation = Proxy(new CBWorkerThreadCreationFuncADSwitchDelegate(WorkerThreadCreationProxy));
            callbacks.WorkerThreadTermination = Proxy(new CBWorkerThreadTerminationFuncADSwitchDelegate(WorkerThreadTerminationProxy));
            callbacks.GetFileAttributes = Proxy(new CBGetFileAttributesFuncADSwitchDelegate(GetFileAttributesProxy));
            callbacks.ReadFile = Proxy(new CBReadFileFuncADSwitchDelegate(ReadFileProxy));
            callbacks.WriteFile = Proxy(new CBWriteFileFuncADSwitchDelegate(WriteFileProxy));
            callbacks.EnumerateDirectory = Proxy(new CBEnumerateDirectoryFuncADSwitchDelegate(EnumerateDirectoryProxy));
            callbacks.Flush = Proxy(new CBFlushFuncADSwitchDelegate(FlushProxy));
            callbacks.SetAllocationSize = Proxy(new CBSetAllocationSizeFuncADSwitchDelegate(SetAllocationSizeProxy));
            callbacks.SetEndOfFile = Proxy(new CBSetEndOfFileFuncADSwitchDelegate(SetEndOfFileProxy));
            callbacks.SetValidDataLength = Proxy(new CBSetValidDataLengthFuncADSwitchDelegate(SetValidDataLengthProxy));
            callbacks.SetFileAttributes = Proxy(new CBSetFileAttributesFuncADSwitchDelegate(SetFileAttributesProxy));
            callbacks.CanFileBeDeleted = Proxy(new CBCanFileBeDeletedFuncADSwitchDelegate(CanFileBeDeletedProxy));
            callbacks.RenameOrMoveFile = Proxy(new CBRenameOrMoveFileFuncADSwitchDelegate(RenameOrMoveFileProxy));
            callbacks.IsDirectoryEmpty = Proxy(new CBIsDirectoryEmptyFuncADSwitchDelegate(IsDirectoryEmptyProxy));
            callbacks.GetFileNameByFileId = Proxy(new CBGetFileNameByFileIdFuncADSwitchDelegate(GetFileNameByFileIdProxy));
            callbacks.GetFileSecurity = Proxy(new CBGetFileSecurityFuncADSwitchDelegate(GetFileSecurityProxy));
            callbacks.SetFileSecurity = Proxy(new CBSetFileSecurityFuncADSwitchDelegate(SetFileSecurityProxy));
            callbacks.EnumerateNamedStreams = Proxy(new CBEnumerateNamedStreamsFuncADSwitchDelegate(EnumerateNamedStreamsProxy));
            callbacks.GetHardLinks = Proxy(new CBGetHardLinksFuncADSwitchDelegate(GetHardLinksProxy));
            callbacks.CreateHardLink = Proxy(new CBCreateHardLinkFuncADSwitchDelegate(CreateHardLinkProxy));
            callbacks.Fsctl = Proxy(new CBFsctlFuncADSwitchDelegate(FsctlProxy));
            callbacks.QueryQuotas = Proxy(new CBQueryQuotasFuncADSwitchDelegate(QueryQuotasProxy));
            callbacks.SetQuotas = Proxy(new CBSetQuotasFuncADSwitchDelegate(SetQuotasProxy));
            callbacks.QueryQuotasControlInformation = Proxy(new CBQueryQuotasControlInformationFuncADSwitchDelegate(QueryQuotasControlInformationProxy));
            callbacks.SetQuotasControlInformation = Proxy(new CBSetQuotasControlInformationFuncADSwitchDelegate(SetQuotasControlInformationProxy));
            callbacks.SetReparsePoint = Proxy(new CBSetReparsePointFuncADSwitchDelegate(SetReparsePointProxy));
            callbacks.GetReparsePoint = Proxy(new CBGetReparsePointFuncADSwitchDelegate(GetReparsePointProxy));
            callbacks.DeleteReparsePoint = Proxy(new CBDeleteReparsePointFuncADSwitchDelegate(DeleteReparsePointProxy));
            callbacks.GetReparseData = Proxy(new CBGetReparseDataFuncADSwitchDelegate(GetReparseDataProxy));
            callbacks.LockFile = Proxy(new CBLockFileFuncADSwitchDelegate(LockFileProxy));
            callbacks.UnlockFile = Proxy(new CBUnlockFileFuncADSwitchDelegate(UnlockFileProxy));

            CBFSCONNECT_MOUNT_PARAMS mountParams = new CBFSCONNECT_MOUNT_PARAMS();
            mountParams.SectorSize = mSectorSize;
            mountParams.ClusterSize = ClusterSize;
            mountParams.MaxFileNameLength = mMaxFileNameLength;
            mountParams.MaxFilePathLength = mMaxFilePathLength;
            mountParams.MinWorkerThreadCount = mMinWorkerThreadCount;
            mountParams.MaxWorkerThreadCount = mMaxWorkerThreadCount;
            // 0 is no file cache, 1 second-level and 2 user, as FileCacheEnabled applies them live.
            mountParams.FileCacheType = !mFileCacheEnabled ? 0u : (mFileCacheType == CBFileCacheType.fctUser ? 2u : 1u);
            mountParams.FileCacheSize = mFileCacheSize;
            mountParams.MetaDataCacheEnabled = mMetaDataCacheEnabled ? 1 : 0;
            mountParams.MetaDataCacheSize = mMetaDataCacheSize;
            mountParams.NonexistentFilesCacheEnabled = mNonexistentFilesCacheEnabled ? 1 : 0;
            mountParams.NonexistentFilesCacheSize = mNonexistentFilesCacheSize;
            mountParams.MaxReadBlockSize = mMaxReadBlockSize;
            mountParams.MaxWriteBlockSize = mMaxWriteBlockSize;
            mountParams.MaxFileSize = mMaxFileSize;
            mountParams.ProcessRestrictions = mProcessRestrictions ? 1 : 0;
            mountParams.HandleUSNJournalPolicy = mHandleUSNJournalPolicy;
            mountParams.CallAllOpenCloseCallbacks = mCallAllOpenCloseCallbacks ? 1 : 0;
            mountParams.ShortFileNameSupport = mShortFileNameSupport ? 1 : 0;
            mountParams.UseFileCreationFlags = mUseFileCreationFlags ? 1 : 0;
            mountParams.AllowParallelProcessing = mAllowParallelProcessing ? 1 : 0;
            mountParams.CaseSensitiveFileNames = mCaseSensitiveFileNames ? 1 : 0;
            mountParams.ChangeTimeAttributeSupported = mChangeTimeAttributeSupported ? 1 : 0;
            mountParams.LastAccessTimeAttributeSupported = mLastAccessTimeAttributeSupported ? 1 : 0;
            mountParams.AllowAccessToOtherCBFSDisks = mAllowAccessToOtherCBFSDisks ? 1 : 0;
            mountParams.AllowReadBeyondEof = mAllowReadBeyondEof ? 1 : 0;
            mountParams.CallSetEndOfFileOnWrite = mCallSetEndOfFileOnWrite ? 1 : 0;
            mountParams.CorrectAllocationSize = mCorrectAllocationSize ? 1 : 0;
            mountParams.HandleAllFsctls = mHandleAllFsctls ? 1 : 0;
            mountParams.FastRenameMove = mFastRenameMove ? 1 : 0;
            mountParams.UseProtectiveFSFilter = mUseProtectiveFSFilter ? 1 : 0;
            mountParams.SkipFsFiltersOverVolume = mSkipFsFiltersOverVolume ? 1 : 0;

            IntPtr fileSystemNamePtr = Marshal.StringToHGlobalUni(mFileSystemName);
            mountParams.FileSystemName = (char*)fileSystemNamePtr.ToPointer();
            // The timeout is passed through as unsigned, so a negative Timeout becomes a very
            // large value.
            int retVal = Module1.CbFsRegisterCallbacks(mStorageID, &callbacks, &mountParams, mCbFsUserContext, (UInt32)Timeout);
            // Read before the free, as in CreateStorage.
            UInt32 errCode = Module1.GetLastError();
            Marshal.FreeHGlobal(fileSystemNamePtr);

            if (0 == retVal)
                throw new ECBFSConnectError(errCode);
        }

        unsafe void* Proxy(Delegate Value)
        {
            // The list keeps the delegate reachable for as long as the driver may call the
            // pointer.
            mADSwitchDelegates.Add(Value);
            return Marshal.GetFunctionPointerForDelegate(Value).ToPointer();
        }

        static unsafe CBFSConnect FromInstance(void* CbFsInstance)
        {
            // The target is the component that ObjectInit pinned in mCbFsUserContext.
            return (CBFSConnect)GCHandle.FromIntPtr(new IntPtr(CbFsInstance)).Target;
        }

        /// <summary>
        /// Runs a proxy's body for the component behind CbFsInstance. The result for the native
        /// library is 0, the ErrorCode of an ECBFSConnectError the handler threw, or
        /// ERROR_INTERNAL_ERROR (1359) for any other exception.
        /// </summary>
        static unsafe UInt32 Call(void* CbFsInstance, Action<CBFSConnect> Body)
        {
            // No exception may cross back into native code, so FromInstance and the body are both
            // inside the try. For example, ECBFSConnectError(5) gives 5, and an
            // InvalidOperationException gives 1359.
            try
            {
                Body(FromInstance(CbFsInstance));
                return 0;
            }
            catch (ECBFSConnectError e)
            {
                return (UInt32)e.ErrorCode;
            }
            catch (Exception)
            {
                return 1359;
            }
        }

        /// <summary>
        /// The CBFileInfo kept in the FCB; the first open of a file makes it and keeps it there.
        /// </summary>
        unsafe CBFileInfoImpl FileInfoOf(CBFSCONNECT_FCB* Fcb, string FileName)
        {
            // A null FCB, as in a volume-wide flush, gives a null file info.
            if (null == Fcb)
                return null;
            if (null != Fcb->Context)
                return CBFileInfoImpl.FromPointer(Fcb->Context);
            // FileName is only used here, on the first open. Later callers pass null and get the
            // stored info.
            CBFileInfoImpl fileInfo = new CBFileInfoImpl(this, Fcb, FileName);
            Fcb->Context = CBFileInfoImpl.AllocPointer(fileInfo);
            return fileInfo;
        }

        static unsafe CBHandleInfoImpl HandleInfoOf(CBFSCONNECT_CCB* Ccb)
        {
            return (null == Ccb || null == Ccb->Context) ? null : CBHandleInfoImpl.FromPointer(Ccb->Context);
        }

        /// <summary>
        /// Makes the handle info of a new open, keeps it in the CCB and adds it to the file's
        /// handles; a handler that refuses the open undoes it all.
        /// </summary>
        static unsafe UInt32 OpenHandle(void* CbFsInstance, CBFSCONNECT_FCB* Fcb, CBFSCONNECT_CCB* Ccb, char* FileName,
            UInt32 FileNameLength, UInt32 DesiredAccess, UInt32 FileAttributes, UInt32 ShareAccess, UInt32 CreateDisposition,
            UInt32 OriginalDesiredAccess, bool Create)
        {
            CBFSConnect cbfs = FromInstance(CbFsInstance);
            // The native name is counted, not null-terminated, so the length is applied.
            string fileName = new string(FileName, 0, (int)FileNameLength);
            CBFileInfoImpl fileInfo = cbfs.FileInfoOf(Fcb, fileName);
            CBHandleInfoImpl handleInfo = new CBHandleInfoImpl(Ccb, DesiredAccess, ShareAccess, CreateDisposition, OriginalDesiredAccess);
            // The CCB holds the handle info before the handler runs. That way HandleInfoOf works
            // inside the handler, and ReleaseHandle can find it if the open fails.
            Ccb->Context = CBHandleInfoImpl.AllocPointer(handleInfo);
            // Each open handle adds one handle entry and one reference, and ReleaseHandle removes
            // both.
            fileInfo.AddHandleRef(ref handleInfo);
            fileInfo.IncrementRef();

            UInt32 result = Call(CbFsInstance, c =>
            {
                if (Create && null != c.mOnCreateFile)
                    c.mOnCreateFile(c, fileInfo, handleInfo, fileName, DesiredAccess, FileAttributes, ShareAccess);
                else if (!Create && null != c.mOnOpenFile)
                    c.mOnOpenFile(c, fileInfo, handleInfo, fileName, DesiredAccess, FileAttributes, ShareAccess);
            });
            // A nonzero result refuses the open, so nothing of it may stay behind.
            if (0 != result)
                ReleaseHandle(fileInfo, Fcb, Ccb);
            return result;
        }

        /// <summary>
        /// Frees a handle's info and, with the file's last handle, the file's info.
        /// </summary>
        static unsafe void ReleaseHandle(CBFileInfoImpl FileInfo, CBFSCONNECT_FCB* Fcb, CBFSCONNECT_CCB* Ccb)
        {
            // The handle info is read before its pointer in the CCB is freed.
            CBHandleInfoImpl handleInfo = HandleInfoOf(Ccb);
            CBHandleInfoImpl.FreePointer(Ccb->Context);
            Ccb->Context = null;
            FileInfo.RemoveHandleRef(ref handleInfo);
            handleInfo.Dispose();
            FileInfo.DecrementRef();
            // With the last reference gone, the FCB's context is cleared, so the next open of the
            // file makes a new CBFileInfo.
            if (0 == FileInfo.RefCnt)
            {
                CBFileInfoImpl.FreePointer(Fcb->Context);
                Fcb->Context = null;
                FileInfo.Dispose();
            }
        }

        static unsafe UInt32 MountProxy(CBFSCONNECT_VCB* Vcb, void* CbFsInstance)
        {
            return Call(CbFsInstance, c =>
            {
                // VCB is stored before OnMount, so the handler can already use it.
                c.VCB = new IntPtr(Vcb);
                if (null != c.mOnMount)
                    c.mOnMount(c);
            });
        }

        static unsafe UInt32 UnmountProxy(void* CbFsInstance)
        {
            return Call(CbFsInstance, c =>
            {
                if (null != c.mOnUnmount)
                    c.mOnUnmount(c);
            });
        }

        static unsafe UInt32 GetVolumeSizeProxy(void* CbFsInstance, _LARGE_INTEGER* TotalAllocationUnits, _LARGE_INTEGER* AvailableAllocationUnits)
        {
            return Call(CbFsInstance, c =>
            {
                Int64 total = 0, available = 0;
                if (null != c.mOnGetVolumeSize)
                    c.mOnGetVolumeSize(c, ref total, ref available);
                TotalAllocationUnits->QuadPart = total;
                AvailableAllocationUnits->QuadPart = available;
            });
        }

        /// <summary>
        /// LabelLength holds the buffer's size in characters on entry; a longer label is cut.
        /// </summary>
        static unsafe void GetVolumeLabelProxy(void* CbFsInstance, char* VolumeLabel, UInt16* LabelLength)
        {
            // The native callback returns nothing, so Call's result is dropped. After an error,
            // LabelLength keeps its entry value.
            Call(CbFsInstance, c =>
            {
                string label = String.Empty;
                if (null != c.mOnGetVolumeLabel)
                    c.mOnGetVolumeLabel(c, ref label);
                *LabelLength = (UInt16)CopyName(label, VolumeLabel, *LabelLength);
            });
        }

        /// <summary>
        /// Copies as much of Value as fits Capacity characters, and returns the count copied.
        /// </summary>
        static unsafe int CopyName(string Value, char* Buffer, int Capacity)
        {
            // A null Value counts as empty. For example, "abc" with Capacity 2 copies "ab" and
            // returns 2. No terminating null is written.
            int length = Math.Min(null == Value ? 0 : Value.Length, Capacity);
            for (int i = 0; i < length; i++)
                Buffer[i] = Value[i];
            return length;
        }

        static unsafe UInt32 SetVolumeLabelProxy(void* CbFsInstance, char* VolumeLabel, UInt32 LabelLength)
        {
            return Call(CbFsInstance, c =>
            {
                if (null != c.mOnSetVolumeLabel)
                    c.mOnSetVolumeLabel(c, new string(VolumeLabel, 0, (int)LabelLength));
            });
        }

        static unsafe void GetVolumeIdProxy(void* CbFsInstance, UInt32* VolumeID)
        {
            Call(CbFsInstance, c =>
            {
                UInt32 volumeId = 0;
                if (null != c.mOnGetVolumeId)
                    c.mOnGetVolumeId(c, ref volumeId);
                *VolumeID = volumeId;
            });
        }

        static unsafe UInt32 CreateFileProxy(void* CbFsInstance, CBFSCONNECT_FCB* Fcb, CBFSCONNECT_CCB* Ccb, char* FileName,
            UInt32 FileNameLength, UInt32 DesiredAccess, UInt32 FileAttributes, UInt32 ShareAccess)
        {
            // A creation has no disposition (0), and its original access is the access asked for.
            return OpenHandle(CbFsInstance, Fcb, Ccb, FileName, FileNameLength, DesiredAccess, FileAttributes, ShareAccess, 0, DesiredAccess, true);
        }

        static unsafe UInt32 OpenFileProxy(void* CbFsInstance, CBFSCONNECT_FCB* Fcb, CBFSCONNECT_CCB* Ccb, UInt32 OpenCount,
            char* FileName, UInt32 FileNameLength, UInt32 DesiredAccess, UInt32 FileAttributes, UInt32 ShareAccess,
            UInt32 CreateDisposition, UInt32 OriginalDesiredAccess)
        {
            return OpenHandle(CbFsInstance, Fcb, Ccb, FileName, FileNameLength, DesiredAccess, FileAttributes, ShareAccess,
                CreateDisposition, OriginalDesiredAccess, false);
        }

        static unsafe void CleanupFileProxy(void* CbFsInstance, CBFSCONNECT_FCB* Fcb, CBFSCONNECT_CCB* Ccb, UInt32 CleanupCount)
        {
            Call(CbFsInstance, c =>
            {
                CBHandleInfoImpl handleInfo = HandleInfoOf(Ccb);
                // The flag is set before the handler, so it stays set even when the handler
                // throws.
                handleInfo.OnCleanupCallbackCalled = true;
                if (null != c.mOnCleanupFile)
                    c.mOnCleanupFile(c, c.FileInfoOf(Fcb, null), handleInfo);
            });
        }

        /// <summary>
        /// Ends the handle's enumerations in progress, raises OnCloseFile and, with the DeleteFile
        /// flag, OnDeleteFile; the handle's info is freed whatever a handler throws.
        /// </summary>
        static unsafe void CloseFileProxy(void* CbFsInstance, CBFSCONNECT_FCB* Fcb, CBFSCONNECT_CCB* Ccb, UInt32 OpenCount, Int32 DeleteFile)
        {
            Call(CbFsInstance, c =>
            {
                // With a null name, FileInfoOf returns the info the first open stored.
                CBFileInfoImpl fileInfo = c.FileInfoOf(Fcb, null);
                CBHandleInfoImpl handleInfo = HandleInfoOf(Ccb);
                try
                {
                    CbFsEnumerationInfo enumInfo = handleInfo.EnumCtx;
                    // Each flag is cleared before its close handler runs, so a throwing handler
                    // cannot leave the listing marked as open.
                    if (enumInfo.DirectoryEnumerationInProgress)
                    {
                        enumInfo.DirectoryEnumerationInProgress = false;
                        if (null != c.mOnCloseDirectoryEnumeration)
                            c.mOnCloseDirectoryEnumeration(c, fileInfo, enumInfo.DirectoryEnumerationContext);
                    }
                    if (enumInfo.StreamEnumerationInProgress)
                    {
                        enumInfo.StreamEnumerationInProgress = false;
                        if (null != c.mOnCloseNamedStreamsEnumeration)
                            c.mOnCloseNamedStreamsEnumeration(c, fileInfo, enumInfo.NamedStreamsEnumerationContext);
                    }
                    if (null != c.mOnCloseFile)
                        c.mOnCloseFile(c, fileInfo, handleInfo);
                    // Set only when OnCloseFile returned without throwing.
                    handleInfo.OnCloseCallbackCalled = true;
                    if (0 != DeleteFile)
                    {
                        // DeleteFile is already true when OnDeleteFile runs.
                        fileInfo.DeleteFile = true;
                        if (null != c.mOnDeleteFile)
                            c.mOnDeleteFile(c, fileInfo);
                    }
                }
                finally
                {
                    // The handle is released whatever a handler threw. The error itself is lost,
                    // because the native callback returns nothing.
                    ReleaseHandle(fileInfo, Fcb, Ccb);
                }
            });
        }

        /// <summary>
        /// A volume handle carries a handle info, without a file, for the quota enumeration.
        /// </summary>
        static unsafe UInt32 OpenVolumeProxy(void* CbFsInstance, CBFSCONNECT_CCB* Ccb, UInt32 OpenCount, UInt32 DesiredAccess, UInt32 ShareAccess)
        {
            // A volume handle gets no file info, and its open never calls a handler and always
            // succeeds.
            Ccb->Context = CBHandleInfoImpl.AllocPointer(new CBHandleInfoImpl(Ccb, DesiredAccess, ShareAccess, 0, DesiredAccess));
            return 0;
        }

        static unsafe void CleanupVolumeProxy(void* CbFsInstance, CBFSCONNECT_CCB* Ccb, UInt32 CleanupCount)
        {
            // This runs outside Call, so an exception here is not turned into a result.
            HandleInfoOf(Ccb).OnCleanupCallbackCalled = true;
        }

        static unsafe void CloseVolumeProxy(void* CbFsInstance, CBFSCONNECT_CCB* Ccb, UInt32 OpenCount)
        {
            // The handle info is taken before Call, so it is freed even when OnCloseQuotas throws.
            CBHandleInfoImpl handleInfo = HandleInfoOf(Ccb);
            Call(CbFsInstance, c =>
            {
                CbFsEnumerationInfo enumInfo = handleInfo.EnumCtx;
                if (enumInfo.DiskQuotasEnumerationInProgress)
                {
                    enumInfo.DiskQuotasEnumerationInProgress = false;
                    if (null != c.mOnCloseQuotas)
                        c.mOnCloseQuotas(c, enumInfo.DiskQuotasEnumerationContext);
                }
            });
            CBHandleInfoImpl.FreePointer(Ccb->Context);
            Ccb->Context = null;
            handleInfo.Dispose();
        }

        static unsafe void NotifyStorageDestroyedProxy(void* CbFsInstance)
        {
            Call(CbFsInstance, c =>
            {
                if (null != c.mOnStorageDestroyed)
                    c.mOnStorageDestroyed(c);
            });
        }

        static unsafe void WorkerThreadCreationProxy(void* CbFsInstance)
        {
            Call(CbFsInstance, c =>
            {
                if (null != c.mOnWorkerThreadCreation)
                    c.mOnWorkerThreadCreation(c);
            });
        }

        static unsafe void WorkerThreadTerminationProxy(void* CbFsInstance)
        {
            Call(CbFsInstance, c =>
            {
                if (null != c.mOnWorkerThreadTermination)
                    c.mOnWorkerThreadTermination(c);
            });
        }

        /// <summary>
        /// A time as FILETIME, where GlobalObjects.NullDateTime, a time not set, is 0.
        /// </summary>
        static Int64 ToFileTime(DateTime Value)
        {
            // This is the counterpart of FromFileTime: NullDateTime and 0 map to each other both
            // ways.
            return Value == GlobalObjects.NullDateTime ? 0 : Value.ToFileTimeUtc();
        }

        static unsafe void SetAttributes(_CBFSCONNECT_FILE_ATTRIBUTES* Attributes, DateTime CreationTime, DateTime LastAccessTime,
            DateTime LastWriteTime, DateTime ChangeTime, Int64 EndOfFile, Int64 AllocationSize, Int64 FileId, UInt32 FileAttributes,
            UInt32 ReparseTag)
        {
            Attributes->CreationTime = ToFileTime(CreationTime);
            Attributes->LastAccessTime = ToFileTime(LastAccessTime);
            Attributes->LastWriteTime = ToFileTime(LastWriteTime);
            Attributes->ChangeTime = ToFileTime(ChangeTime);
            Attributes->EndOfFile = EndOfFile;
            Attributes->AllocationSize = AllocationSize;
            Attributes->FileId = FileId;
            Attributes->FileAttributes = FileAttributes;
            Attributes->ReparseTag = ReparseTag;
        }

        /// <summary>
        /// The short and real name lengths hold their buffers' sizes in characters on entry.
        /// </summary>
        static unsafe UInt32 GetFileAttributesProxy(void* CbFsInstance, char* FileName, UInt32 FileNameLength,
            _CBFSCONNECT_FILE_ATTRIBUTES* FileAttributes, char* ShortFileName, UInt16* ShortFileNameLength, char* RealFileName,
            UInt16* RealFileNameLength)
        {
            return Call(CbFsInstance, c =>
            {
                // With no handler assigned, every time is unset, every number 0 and both names
                // empty.
                DateTime creationTime = GlobalObjects.NullDateTime, lastAccessTime = GlobalObjects.NullDateTime;
                DateTime lastWriteTime = GlobalObjects.NullDateTime, changeTime = GlobalObjects.NullDateTime;
                Int64 endOfFile = 0, allocationSize = 0, fileId = 0;
                UInt32 attributes = 0, reparseTag = 0;
                string shortName = String.Empty, realName = String.Empty;
                if (null != c.mOnGetFileInfo)
                    c.mOnGetFileInfo(c, new string(FileName, 0, (int)FileNameLength), ref creationTime, ref lastAccessTime,
                        ref lastWriteTime, ref changeTime, ref endOfFile, ref allocationSize, ref fileId, ref attributes,
                        ref reparseTag, ref shortName, ref realName);
                SetAttributes(FileAttributes, creationTime, lastAccessTime, lastWriteTime, changeTime, endOfFile, allocationSize,
                    fileId, attributes, reparseTag);
                // A null buffer means the driver does not want that name, and its length is left
                // as it came in.
                if (null != ShortFileName)
                    *ShortFileNameLength = (UInt16)CopyName(shortName, ShortFileName, *ShortFileNameLength);
                if (null != RealFileName)
                    *RealFileNameLength = (UInt16)CopyName(realName, RealFileName, *RealFileNameLength);
            });
        }

        /// <summary>
        /// OnReadFileNative gets the driver's buffer when assigned; otherwise OnReadFile fills a
        /// byte[] that is copied to it.
        /// </summary>
        static unsafe UInt32 ReadFileProxy(void* CbFsInstance, CBFSCONNECT_FCB* Fcb, _LARGE_INTEGER* Position, void* Buffer,
            UInt32 BytesToRead, UInt32* BytesRead)
        {
            return Call(CbFsInstance, c =>
            {
                UInt32 bytesRead = 0;
                if (null != c.mOnReadFileNative)
                    c.mOnReadFileNative(c, c.FileInfoOf(Fcb, null), Position->QuadPart, new IntPtr(Buffer), BytesToRead, ref bytesRead);
                else if (null != c.mOnReadFile)
                {
                    // The buffer has exactly the driver's size. The copy is capped at BytesToRead,
                    // so the driver's buffer is never overrun.
                    byte[] buffer = new byte[BytesToRead];
                    c.mOnReadFile(c, c.FileInfoOf(Fcb, null), Position->QuadPart, buffer, ref bytesRead);
                    Marshal.Copy(buffer, 0, new IntPtr(Buffer), (int)Math.Min(bytesRead, BytesToRead));
                }
                *BytesRead = bytesRead;
            });
        }

        static unsafe UInt32 WriteFileProxy(void* CbFsInstance, CBFSCONNECT_FCB* Fcb, _LARGE_INTEGER* Position, void* Buffer,
            UInt32 BytesToWrite, UInt32* BytesWritten)
        {
            return Call(CbFsInstance, c =>
            {
                UInt32 bytesWritten = 0;
                if (null != c.mOnWriteFileNative)
                    c.mOnWriteFileNative(c, c.FileInfoOf(Fcb, null), Position->QuadPart, new IntPtr(Buffer), BytesToWrite, ref bytesWritten);
                else if (null != c.mOnWriteFile)
                    c.mOnWriteFile(c, c.FileInfoOf(Fcb, null), Position->QuadPart, BytesOf(Buffer, BytesToWrite), ref bytesWritten);
                *BytesWritten = bytesWritten;
            });
        }

        /// <summary>
        /// One entry per call, from OnEnumerateDirectory with the handle's enumeration state. An
        /// entry whose name does not fit FileNameBufferLength is kept in the Prior... fields and
        /// answered with 122 and the length needed; the next call hands it again without calling
        /// the handler. The end is 2 (ERROR_FILE_NOT_FOUND) for a listing that found nothing and
        /// 18 (ERROR_NO_MORE_FILES) after the last entry. A nonzero Flags restarts the listing.
        /// </summary>
        static unsafe UInt32 EnumerateDirectoryProxy(void* CbFsInstance, CBFSCONNECT_FCB* Fcb, CBFSCONNECT_CCB* Ccb, char* Mask,
            UInt32 MaskLen, UInt32 Flags, UInt32 Index, UInt32 FileNameBufferLength, char* FileName, UInt32* FileNameLength,
            char* ShortFileName, byte* ShortFileNameLength, _CBFSCONNECT_FILE_ATTRIBUTES* FileAttributes)
        {
            return Call(CbFsInstance, c =>
            {
                // The listing state lives in the handle, so each open handle lists independently.
                CbFsEnumerationInfo enumInfo = HandleInfoOf(Ccb).EnumCtx;
                string mask = new string(Mask, 0, (int)MaskLen);
                // These Prior values are only returned when the last call's name did not fit;
                // otherwise the handler's results replace them.
                string name = enumInfo.PriorFileName, shortName = enumInfo.PriorShortFileName;
                DateTime creationTime = enumInfo.PriorCreationTime, lastAccessTime = enumInfo.PriorLastAccessTime;
                DateTime lastWriteTime = enumInfo.PriorLastWriteTime, changeTime = enumInfo.PriorChangeTime;
                Int64 endOfFile = enumInfo.PriorEndOfFile, allocationSize = enumInfo.PriorAllocationSize, fileId = enumInfo.PriorFileId;
                UInt32 attributes = enumInfo.PriorFileAttributes, reparseTag = enumInfo.PriorReparseTag;

                // A restart, or the first call on the handle, counts the entries from zero again.
                if (0 != Flags || !enumInfo.DirectoryEnumerationInProgress)
                {
                    enumInfo.EnumerationFound = 0;
                    enumInfo.PriorBufferSmall = false;
                }
                // A retry after 122 skips the handler and hands back the entry kept before.
                if (!enumInfo.PriorBufferSmall)
                {
                    bool found = false;
                    name = String.Empty;
                    shortName = String.Empty;
                    enumInfo.DirectoryEnumerationInProgress = true;
                    if (null != c.mOnEnumerateDirectory)
                        c.mOnEnumerateDirectory(c, c.FileInfoOf(Fcb, null), HandleInfoOf(Ccb), enumInfo.DirectoryEnumerationContext,
                            mask, Index, 0 != Flags, ref found, ref name, ref shortName, ref creationTime, ref lastAccessTime,
                            ref lastWriteTime, ref changeTime, ref endOfFile, ref allocationSize, ref fileId, ref attributes,
                            ref reparseTag);
                    // 2 (ERROR_FILE_NOT_FOUND) when the listing found nothing, 18
                    // (ERROR_NO_MORE_FILES) after the last entry. DirectoryEnumerationInProgress
                    // stays true until a restart or the close.
                    if (!found)
                        throw new ECBFSConnectError(0 == enumInfo.EnumerationFound ? Module1.ERROR_FILE_NOT_FOUND : Module1.ERROR_NO_MORE_FILES);
                    // Only entries actually found are counted.
                    enumInfo.EnumerationFound++;
                }

                // For example, a 12-character name with room for 8 gives 122 and a length of 12.
                // The next call then returns the same entry if 12 characters fit by then.
                enumInfo.PriorBufferSmall = name.Length > FileNameBufferLength;
                if (enumInfo.PriorBufferSmall)
                {
                    enumInfo.PriorMask = mask;
                    enumInfo.PriorFlags = Flags;
                    enumInfo.PriorIndex = Index;
                    enumInfo.PriorBufferLength = FileNameBufferLength;
                    enumInfo.PriorFileName = name;
                    enumInfo.PriorShortFileName = shortName;
                    enumInfo.PriorCreationTime = creationTime;
                    enumInfo.PriorLastAccessTime = lastAccessTime;
                    enumInfo.PriorLastWriteTime = lastWriteTime;
                    enumInfo.PriorChangeTime = changeTime;
                    enumInfo.PriorEndOfFile = endOfFile;
                    enumInfo.PriorAllocationSize = allocationSize;
                    enumInfo.PriorFileId = fileId;
                    enumInfo.PriorFileAttributes = attributes;
                    enumInfo.PriorReparseTag = reparseTag;
                    *FileNameLength = (UInt32)name.Length;
                    throw new ECBFSConnectError(Module1.ERROR_INSUFFICIENT_BUFFER);
                }
                *FileNameLength = (UInt32)CopyName(name, FileName, (int)FileNameBufferLength);
                *ShortFileNameLength = (byte)CopyName(shortName, ShortFileName, MAX_SHORT_NAME_LENGTH);
                SetAttributes(FileAttributes, creationTime, lastAccessTime, lastWriteTime, changeTime, endOfFile, allocationSize,
                    fileId, attributes, reparseTag);
            });
        }

        /// <summary>
        /// A null FCB flushes the whole volume, and OnFlushFile gets a null CBFileInfo.
        /// </summary>
        static unsafe UInt32 FlushProxy(void* CbFsInstance, CBFSCONNECT_FCB* Fcb)
        {
            return Call(CbFsInstance, c =>
            {
                if (null != c.mOnFlushFile)
                    c.mOnFlushFile(c, c.FileInfoOf(Fcb, null));
            });
        }

        /// <summary>
        /// A copy of a native buffer; a null buffer gives an empty array.
        /// </summary>
        static unsafe byte[] BytesOf(void* Buffer, UInt32 Length)
        {
            // A null buffer gives an empty array whatever Length says.
            byte[] value = new byte[null == Buffer ? 0 : Length];
            if (0 != value.Length)
                Marshal.Copy(new IntPtr(Buffer), value, 0, value.Length);
            return value;
        }

        /// <summary>
        /// Copies the first Length bytes of Value to a native buffer of Capacity bytes, or throws
        /// 122 (ERROR_INSUFFICIENT_BUFFER) when they do not fit; the caller has already reported
        /// the length needed.
        /// </summary>
        static unsafe void CopyBytes(byte[] Value, UInt32 Length, void* Buffer, UInt32 Capacity)
        {
            // For example, Length 40 with Capacity 32 throws 122 before anything is written.
            if (Length > Capacity)
                throw new ECBFSConnectError(Module1.ERROR_INSUFFICIENT_BUFFER);
            // Nothing is copied for zero bytes, so Buffer may then be null.
            if (0 != Length)
                Marshal.Copy(Value, 0, new IntPtr(Buffer), (int)Length);
        }

        static DateTime FromFileTime(Int64 Value)
        {
            // A native 0 means the time is not given, and it becomes NullDateTime.
            return 0 == Value ? GlobalObjects.NullDateTime : DateTime.FromFileTimeUtc(Value);
        }

        static unsafe UInt32 SetAllocationSizeProxy(void* CbFsInstance, CBFSCONNECT_FCB* Fcb, _LARGE_INTEGER* AllocationSize)
        {
            return Call(CbFsInstance, c =>
            {
                if (null != c.mOnSetAllocationSize)
                    c.mOnSetAllocationSize(c, c.FileInfoOf(Fcb, null), AllocationSize->QuadPart);
            });
        }

        static unsafe UInt32 SetEndOfFileProxy(void* CbFsInstance, CBFSCONNECT_FCB* Fcb, _LARGE_INTEGER* EndOfFile)
        {
            return Call(CbFsInstance, c =>
            {
                if (null != c.mOnSetEndOfFile)
                    c.mOnSetEndOfFile(c, c.FileInfoOf(Fcb, null), EndOfFile->QuadPart);
            });
        }

        static unsafe UInt32 SetValidDataLengthProxy(void* CbFsInstance, CBFSCONNECT_FCB* Fcb, _LARGE_INTEGER* ValidDataLength)
        {
            return Call(CbFsInstance, c =>
            {
                if (null != c.mOnSetValidDataLength)
                    c.mOnSetValidDataLength(c, c.FileInfoOf(Fcb, null), ValidDataLength->QuadPart);
            });
        }

        static unsafe UInt32 SetFileAttributesProxy(void* CbFsInstance, CBFSCONNECT_FCB* Fcb, CBFSCONNECT_CCB* Ccb,
            _LARGE_INTEGER* CreationTime, _LARGE_INTEGER* LastAccessTime, _LARGE_INTEGER* LastWriteTime, _LARGE_INTEGER* ChangeTime,
            UInt32 FileAttributes)
        {
            return Call(CbFsInstance, c =>
            {
                if (null != c.mOnSetFileAttributes)
                    c.mOnSetFileAttributes(c, c.FileInfoOf(Fcb, null), HandleInfoOf(Ccb), FromFileTime(CreationTime->QuadPart),
                        FromFileTime(LastAccessTime->QuadPart), FromFileTime(LastWriteTime->QuadPart),
                        FromFileTime(ChangeTime->QuadPart), FileAttributes);
            });
        }

        /// <summary>
        /// A file the handler says cannot be deleted is answered with 5 (ERROR_ACCESS_DENIED).
        /// </summary>
        static unsafe UInt32 CanFileBeDeletedProxy(void* CbFsInstance, CBFSCONNECT_FCB* Fcb, CBFSCONNECT_CCB* Ccb)
        {
            return Call(CbFsInstance, c =>
            {
                // A file may be deleted unless a handler says otherwise.
                bool canBeDeleted = true;
                if (null != c.mOnCanFileBeDeleted)
                    c.mOnCanFileBeDeleted(c, c.FileInfoOf(Fcb, null), HandleInfoOf(Ccb), ref canBeDeleted);
                if (!canBeDeleted)
                    throw new ECBFSConnectError(5);
            });
        }

        /// <summary>
        /// After the handler has renamed or moved the file, its CBFileInfo carries the new name.
        /// </summary>
        static unsafe UInt32 RenameOrMoveFileProxy(void* CbFsInstance, CBFSCONNECT_FCB* Fcb, char* NewFileName,
            UInt32 NewFileNameLength, Int32 ReplaceIfExists)
        {
            return Call(CbFsInstance, c =>
            {
                CBFileInfoImpl fileInfo = c.FileInfoOf(Fcb, null);
                string newFileName = new string(NewFileName, 0, (int)NewFileNameLength);
                if (null != c.mOnRenameOrMoveFile)
                    c.mOnRenameOrMoveFile(c, fileInfo, newFileName, 0 != ReplaceIfExists);
                // Reached only when the handler did not throw, so a failed rename keeps the old
                // name.
                fileInfo.FileName = newFileName;
            });
        }

        /// <summary>
        /// A directory that is not empty is answered with 145 (ERROR_DIR_NOT_EMPTY).
        /// </summary>
        static unsafe UInt32 IsDirectoryEmptyProxy(void* CbFsInstance, CBFSCONNECT_FCB* Fcb)
        {
            return Call(CbFsInstance, c =>
            {
                // A directory counts as empty unless a handler says otherwise.
                bool isEmpty = true;
                if (null != c.mOnIsDirectoryEmpty)
                    c.mOnIsDirectoryEmpty(c, c.FileInfoOf(Fcb, null), ref isEmpty);
                if (!isEmpty)
                    throw new ECBFSConnectError(145);
            });
        }

        /// <summary>
        /// FileNameLength holds the buffer's size in characters on entry, and the name's length on
        /// return, also when the name does not fit.
        /// </summary>
        static unsafe UInt32 GetFileNameByFileIdProxy(void* CbFsInstance, _LARGE_INTEGER FileId, char* FileName, UInt16* FileNameLength)
        {
            return Call(CbFsInstance, c =>
            {
                string fileName = String.Empty;
                if (null != c.mOnGetFileNameByFileId)
                    c.mOnGetFileNameByFileId(c, FileId.QuadPart, ref fileName);
                // The capacity is saved before the length field is overwritten. For example, room
                // for 20 characters and a 30-character name gives a length of 30 and 122.
                UInt16 capacity = *FileNameLength;
                *FileNameLength = (UInt16)fileName.Length;
                if (fileName.Length > capacity)
                    throw new ECBFSConnectError(Module1.ERROR_INSUFFICIENT_BUFFER);
                CopyName(fileName, FileName, capacity);
            });
        }

        static unsafe UInt32 GetFileSecurityProxy(void* CbFsInstance, CBFSCONNECT_FCB* Fcb, CBFSCONNECT_CCB* Ccb,
            UInt32 SecurityInformation, void* SecurityDescriptor, UInt32 Length, UInt32* LengthNeeded)
        {
            return Call(CbFsInstance, c =>
            {
                // The handler's array has the driver's size. LengthNeeded is written before
                // CopyBytes, so a buffer that is too small still learns the full size through the
                // 122.
                byte[] descriptor = new byte[Length];
                UInt32 lengthNeeded = 0;
                if (null != c.mOnGetFileSecurity)
                    c.mOnGetFileSecurity(c, c.FileInfoOf(Fcb, null), HandleInfoOf(Ccb), SecurityInformation, descriptor, ref lengthNeeded);
                *LengthNeeded = lengthNeeded;
                CopyBytes(descriptor, lengthNeeded, SecurityDescriptor, Length);
            });
        }

        static unsafe UInt32 SetFileSecurityProxy(void* CbFsInstance, CBFSCONNECT_FCB* Fcb, CBFSCONNECT_CCB* Ccb,
            UInt32 SecurityInformation, void* SecurityDescriptor, UInt32 Length)
        {
            return Call(CbFsInstance, c =>
            {
                if (null != c.mOnSetFileSecurity)
                    c.mOnSetFileSecurity(c, c.FileInfoOf(Fcb, null), HandleInfoOf(Ccb), SecurityInformation, BytesOf(SecurityDescriptor, Length));
            });
        }

        /// <summary>
        /// One stream per call, with the handle's enumeration state; closing the handle ends the
        /// listing. The end is 2 when no stream was found and 18 after the last one.
        /// </summary>
        static unsafe UInt32 EnumerateNamedStreamsProxy(void* CbFsInstance, CBFSCONNECT_FCB* Fcb, CBFSCONNECT_CCB* Ccb,
            UInt32 StreamNameBufferLength, char* StreamName, UInt32* StreamNameLength, _LARGE_INTEGER* StreamSize,
            _LARGE_INTEGER* StreamAllocationSize)
        {
            return Call(CbFsInstance, c =>
            {
                CbFsEnumerationInfo enumInfo = HandleInfoOf(Ccb).EnumCtx;
                // Only the first call of a listing resets AnyStreamFound. There is no restart; the
                // listing ends when the handle closes.
                if (!enumInfo.StreamEnumerationInProgress)
                {
                    enumInfo.StreamEnumerationInProgress = true;
                    enumInfo.AnyStreamFound = false;
                }
                bool found = false;
                string streamName = String.Empty;
                Int64 streamSize = 0, streamAllocationSize = 0;
                if (null != c.mOnEnumerateNamedStreams)
                    c.mOnEnumerateNamedStreams(c, c.FileInfoOf(Fcb, null), HandleInfoOf(Ccb), enumInfo.NamedStreamsEnumerationContext,
                        ref found, ref streamName, ref streamSize, ref streamAllocationSize);
                if (!found)
                    throw new ECBFSConnectError(enumInfo.AnyStreamFound ? Module1.ERROR_NO_MORE_FILES : Module1.ERROR_FILE_NOT_FOUND);
                // The stream counts as found even when its name then does not fit.
                enumInfo.AnyStreamFound = true;
                *StreamNameLength = (UInt32)streamName.Length;
                if (streamName.Length > StreamNameBufferLength)
                    throw new ECBFSConnectError(Module1.ERROR_INSUFFICIENT_BUFFER);
                // The name's full length is already known to fit here.
                CopyName(streamName, StreamName, streamName.Length);
                StreamSize->QuadPart = streamSize;
                StreamAllocationSize->QuadPart = streamAllocationSize;
            });
        }

        /// <summary>
        /// Fills Buffer with every link from repeated OnEnumerateHardLinks calls, then ends the
        /// listing with OnCloseHardLinksEnumeration. Each entry, 8-byte aligned, is the offset of
        /// the next (0 for the last), the name's length in characters, the parent's file ID and the
        /// name. RequiredLength is the size of all entries.
        /// </summary>
        static unsafe UInt32 GetHardLinksProxy(void* CbFsInstance, CBFSCONNECT_FCB* Fcb, CBFSCONNECT_CCB* Ccb, void* Buffer,
            UInt32 BufferLength, UInt32* RequiredLength)
        {
            return Call(CbFsInstance, c =>
            {
                CBFileInfoImpl fileInfo = c.FileInfoOf(Fcb, null);
                CBHardLinksEnumerationInfoImpl enumInfo = new CBHardLinksEnumerationInfoImpl();
                List<string> names = new List<string>();
                List<Int64> parents = new List<Int64>();
                try
                {
                    // With no handler assigned, there are no links and RequiredLength is 0.
                    bool found = null != c.mOnEnumerateHardLinks;
                    while (found)
                    {
                        string linkName = String.Empty;
                        Int64 parentId = 0;
                        // Reset on every pass, so a handler that leaves found untouched ends the
                        // loop.
                        found = false;
                        c.mOnEnumerateHardLinks(c, fileInfo, HandleInfoOf(Ccb), enumInfo, ref found, ref linkName, ref parentId);
                        if (found)
                        {
                            names.Add(linkName);
                            parents.Add(parentId);
                        }
                    }
                }
                finally
                {
                    // The close is raised even when the enumeration handler throws; that exception
                    // still reaches Call.
                    if (null != c.mOnCloseHardLinksEnumeration)
                        c.mOnCloseHardLinksEnumeration(c, fileInfo, enumInfo);
                }

                UInt32 required = 0;
                foreach (string linkName in names)
                    required += (UInt32)(16 + linkName.Length * 2 + 7) & ~7u;
                *RequiredLength = required;
                // RequiredLength is written before the check, so the caller learns the size even
                // from a 122. Every link is enumerated again on each call.
                if (required > BufferLength)
                    throw new ECBFSConnectError(Module1.ERROR_INSUFFICIENT_BUFFER);
                byte* entry = (byte*)Buffer;
                for (int i = 0; i < names.Count; i++)
                {
                    // The same rounded size as above, and it also moves entry to the next 8-byte
                    // boundary.
                    UInt32 size = (UInt32)(16 + names[i].Length * 2 + 7) & ~7u;
                    *(UInt32*)entry = i + 1 < names.Count ? size : 0;
                    *(UInt32*)(entry + 4) = (UInt32)names[i].Length;
                    *(Int64*)(entry + 8) = parents[i];
                    // The name follows the 16-byte header without a terminating null.
                    CopyName(names[i], (char*)(entry + 16), names[i].Length);
                    entry += size;
                }
            });
        }

        static unsafe UInt32 CreateHardLinkProxy(void* CbFsInstance, CBFSCONNECT_FCB* Fcb, CBFSCONNECT_CCB* Ccb, char* LinkName, UInt32 LinkNameLength)
        {
            return Call(CbFsInstance, c =>
            {
                if (null != c.mOnCreateHardLink)
                    c.mOnCreateHardLink(c, c.FileInfoOf(Fcb, null), HandleInfoOf(Ccb), new string(LinkName, 0, (int)LinkNameLength));
            });
        }

        static unsafe UInt32 FsctlProxy(void* CbFsInstance, CBFSCONNECT_FCB* Fcb, CBFSCONNECT_CCB* Ccb, UInt32 Code, void* InputBuffer,
            UInt32 InputBufferLength, void* OutputBuffer, UInt32 OutputBufferLength, UInt32* BytesReturned)
        {
            return Call(CbFsInstance, c =>
            {
                // The handler's array has the driver's size. BytesReturned is written before
                // CopyBytes, so a count beyond the buffer is reported along with the 122.
                byte[] output = new byte[OutputBufferLength];
                UInt32 bytesReturned = 0;
                if (null != c.mOnFsctl)
                    c.mOnFsctl(c, c.FileInfoOf(Fcb, null), HandleInfoOf(Ccb), Code, BytesOf(InputBuffer, InputBufferLength), output, ref bytesReturned);
                *BytesReturned = bytesReturned;
                CopyBytes(output, bytesReturned, OutputBuffer, OutputBufferLength);
            });
        }

        /// <summary>
        /// On a volume handle: without a SID, one entry of the quota listing per call, which
        /// closing the handle ends; with a SID, that user's quota.
        /// </summary>
        static unsafe UInt32 QueryQuotasProxy(void* CbFsInstance, CBFSCONNECT_CCB* Ccb, void* SID, UInt32 SIDLength, UInt32* QuotaFound,
            _LARGE_INTEGER* QuotaUsed, _LARGE_INTEGER* QuotaThreshold, _LARGE_INTEGER* QuotaLimit, void* SIDOut, UInt32 SIDOutLength)
        {
            return Call(CbFsInstance, c =>
            {
                CbFsEnumerationInfo enumInfo = HandleInfoOf(Ccb).EnumCtx;
                // A query for one SID does not mark a listing, so closing the handle raises no
                // OnCloseQuotas for it.
                if (null == SID)
                    enumInfo.DiskQuotasEnumerationInProgress = true;
                bool found = false;
                Int64 quotaUsed = 0, quotaThreshold = 0, quotaLimit = 0;
                byte[] sidOut = new byte[SIDOutLength];
                if (null != c.mOnQueryQuotas)
                    c.mOnQueryQuotas(c, HandleInfoOf(Ccb), enumInfo.DiskQuotasEnumerationContext, null == SID ? null : BytesOf(SID, SIDLength),
                        ref found, ref quotaUsed, ref quotaThreshold, ref quotaLimit, sidOut);
                *QuotaFound = found ? 1u : 0u;
                QuotaUsed->QuadPart = quotaUsed;
                QuotaThreshold->QuadPart = quotaThreshold;
                QuotaLimit->QuadPart = quotaLimit;
                // The whole SID buffer is copied whether or not a quota was found. Its length
                // equals the capacity, so this never throws.
                CopyBytes(sidOut, SIDOutLength, SIDOut, SIDOutLength);
            });
        }

        static unsafe UInt32 SetQuotasProxy(void* CbFsInstance, CBFSCONNECT_CCB* Ccb, void* SID, UInt32 SIDLength,
            _LARGE_INTEGER* QuotaThreshold, _LARGE_INTEGER* QuotaLimit)
        {
            return Call(CbFsInstance, c =>
            {
                if (null != c.mOnSetQuotas)
                    c.mOnSetQuotas(c, HandleInfoOf(Ccb), BytesOf(SID, SIDLength), QuotaThreshold->QuadPart, QuotaLimit->QuadPart);
            });
        }

        static unsafe UInt32 QueryQuotasControlInformationProxy(void* CbFsInstance, CBFSCONNECT_CCB* Ccb, _LARGE_INTEGER* DefaultQuotaThreshold,
            _LARGE_INTEGER* DefaultQuotaLimit, UInt32* FileSystemControlFlags)
        {
            return Call(CbFsInstance, c =>
            {
                Int64 defaultQuotaThreshold = 0, defaultQuotaLimit = 0;
                UInt32 fileSystemControlFlags = 0;
                if (null != c.mOnQueryQuotasControlInformation)
                    c.mOnQueryQuotasControlInformation(c, HandleInfoOf(Ccb), ref defaultQuotaThreshold, ref defaultQuotaLimit,
                        ref fileSystemControlFlags);
                DefaultQuotaThreshold->QuadPart = defaultQuotaThreshold;
                DefaultQuotaLimit->QuadPart = defaultQuotaLimit;
                *FileSystemControlFlags = fileSystemControlFlags;
            });
        }

        static unsafe UInt32 SetQuotasControlInformationProxy(void* CbFsInstance, CBFSCONNECT_CCB* Ccb, _LARGE_INTEGER* DefaultQuotaThreshold,
            _LARGE_INTEGER* DefaultQuotaLimit, UInt32 FileSystemControlFlags)
        {
            return Call(CbFsInstance, c =>
            {
                if (null != c.mOnSetQuotasControlInformation)
                    c.mOnSetQuotasControlInformation(c, HandleInfoOf(Ccb), DefaultQuotaThreshold->QuadPart, DefaultQuotaLimit->QuadPart,
                        FileSystemControlFlags);
            });
        }

        static unsafe UInt32 SetReparsePointProxy(void* CbFsInstance, CBFSCONNECT_FCB* Fcb, CBFSCONNECT_CCB* Ccb, void* Buffer, UInt32 BufferLength)
        {
            return Call(CbFsInstance, c =>
            {
                if (null != c.mOnSetReparsePoint)
                    c.mOnSetReparsePoint(c, c.FileInfoOf(Fcb, null), HandleInfoOf(Ccb), BytesOf(Buffer, BufferLength));
            });
        }

        /// <summary>
        /// BufferLength holds the buffer's size on entry and the reparse data's size on return.
        /// </summary>
        static unsafe UInt32 GetReparsePointProxy(void* CbFsInstance, CBFSCONNECT_FCB* Fcb, CBFSCONNECT_CCB* Ccb, void* Buffer, UInt32* BufferLength)
        {
            return Call(CbFsInstance, c =>
            {
                // The capacity is saved before BufferLength is overwritten with the data's size,
                // and length starts at 0.
                UInt32 capacity = *BufferLength, length = 0;
                byte[] reparseBuffer = new byte[capacity];
                if (null != c.mOnGetReparsePoint)
                    c.mOnGetReparsePoint(c, c.FileInfoOf(Fcb, null), HandleInfoOf(Ccb), reparseBuffer, ref length);
                *BufferLength = length;
                // The size is already reported when a too-long length gives 122.
                CopyBytes(reparseBuffer, length, Buffer, capacity);
            });
        }

        static unsafe UInt32 DeleteReparsePointProxy(void* CbFsInstance, CBFSCONNECT_FCB* Fcb, CBFSCONNECT_CCB* Ccb, void* Buffer, UInt32 BufferLength)
        {
            return Call(CbFsInstance, c =>
            {
                if (null != c.mOnDeleteReparsePoint)
                    c.mOnDeleteReparsePoint(c, c.FileInfoOf(Fcb, null), HandleInfoOf(Ccb), BytesOf(Buffer, BufferLength));
            });
        }

        /// <summary>
        /// Reads a file's reparse data by name; ReparseDataLength is in and out as in GetReparsePoint.
        /// </summary>
        static unsafe UInt32 GetReparseDataProxy(void* CbFsInstance, char* FileName, UInt32 FileNameLength, byte* ReparseData,
            UInt32* ReparseDataLength)
        {
            return Call(CbFsInstance, c =>
            {
                // Same order as in GetReparsePointProxy: the size is reported first, then the copy
                // may give 122.
                UInt32 capacity = *ReparseDataLength, length = 0;
                byte[] reparseData = new byte[capacity];
                if (null != c.mOnGetReparseData)
                    c.mOnGetReparseData(c, new string(FileName, 0, (int)FileNameLength), reparseData, ref length);
                *ReparseDataLength = length;
                CopyBytes(reparseData, length, ReparseData, capacity);
            });
        }

        static unsafe UInt32 LockFileProxy(void* CbFsInstance, CBFSCONNECT_FCB* Fcb, CBFSCONNECT_CCB* Ccb, _LARGE_INTEGER* ByteOffset,
            _LARGE_INTEGER* Length, UInt32 Key, Int32 ExclusiveLock, Int32 FailImmediately)
        {
            return Call(CbFsInstance, c =>
            {
                if (null != c.mOnLockFile)
                    c.mOnLockFile(c, c.FileInfoOf(Fcb, null), HandleInfoOf(Ccb), ByteOffset->QuadPart, Length->QuadPart, Key,
                        0 != ExclusiveLock, 0 != FailImmediately);
            });
        }

        static unsafe UInt32 UnlockFileProxy(void* CbFsInstance, CBFSCONNECT_FCB* Fcb, CBFSCONNECT_CCB* Ccb, _LARGE_INTEGER* ByteOffset,
            _LARGE_INTEGER* Length, UInt32 Key)
        {
            return Call(CbFsInstance, c =>
            {
                if (null != c.mOnUnlockFile)
                    c.mOnUnlockFile(c, c.FileInfoOf(Fcb, null), HandleInfoOf(Ccb), ByteOffset->QuadPart, Length->QuadPart, Key);
            });
        }
    }
}
