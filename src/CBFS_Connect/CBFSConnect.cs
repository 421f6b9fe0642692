/*
 * Wraps a native virtual-storage library, reached through Module1 calls, as a designer-visible
 * Component that holds the storage's settings and event handlers. mStorageID is the shared state:
 * 0xFFFFFFFF means no storage exists, and CheckActive/CheckInactive compare against it to decide
 * which members may run. Most settings and handler setters are allowed only while no storage
 * exists. The cache and block-size properties are stored and also pushed to the native side when
 * Active reports true. Native calls follow one pattern: marshal managed strings into unmanaged
 * HGlobal buffers, call the Module1 function, read GetLastError right away, free the buffer, then
 * throw ECBFSConnectError when the call returned zero. DeleteStorage undoes a live storage in a
 * fixed order: unset the destroyed notification, deregister the callbacks, remove the mounting
 * points from last to first, destroy the storage, then reset mStorageID.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.ComponentModel;
using System.Security;
using System.Security.Authentication;

namespace CBFS_Connect
{
    [ToolboxBitmap(typeof(CBFSConnect))]
    [ToolboxItem(true)]
    public partial class CBFSConnect : Component
    {

		/// <summary>
		/// Initialize sets this to true only after CbFsInitialize returns non-zero. Because the
		/// field is static, one initialization is shared by every instance in the process.
		/// </summary>
		static bool mInitialized = false;

        /// <summary>
        /// MAX_FILE_SYSTEM_NAME_LENGTH is enforced by the FileSystemName setter: a 10-character
        /// name is accepted and an 11-character name is rejected with ERROR_INVALID_PARAMETER.
        /// </summary>
        public const Int16 MAX_SHORT_NAME_LENGTH = 12;
        public const Int16 MAX_FILE_SYSTEM_NAME_LENGTH = 10;

        /// <summary>
        /// Each sc value is a single bit, so several can be ORed into StorageCharacteristics, e.g.
        /// scRemovableMedia | scAllowEjection = 16 | 32768 = 32784. UnmountMedia tests the
        /// scRemovableMedia bit of that sum.
        /// </summary>
        public const UInt32 scFloppyDiskette = 1;
        public const UInt32 scReadOnlyDevice = 2;
        public const UInt32 scWriteOnceMedia = 8;
        public const UInt32 scRemovableMedia = 16;
        public const UInt32 scAutoCreateDriveLetter = 8192;
        public const UInt32 scShowInEjectionTray = 16384;
        public const UInt32 scAllowEjection = 32768;

        /// <summary>
        /// These module values are distinct powers of two and can be ORed together. Their numbers
        /// overlap with some SYMLINK values below (65536 and 131072 appear in both), so the two
        /// groups must not be mixed in one mask.
        /// </summary>
        public const UInt32 CBFSCONNECT_MODULE_PNP_BUS = 1;
        public const UInt32 CBFSCONNECT_MODULE_DRIVER = 2;
        public const UInt32 CBFSCONNECT_MODULE_NET_REDIRECTOR_DLL = 65536;
        public const UInt32 CBFSCONNECT_MODULE_MOUNT_NOTIFIER_DLL = 131072;

        /// <summary>
        /// Mounting-point type flags. DeleteStorage ORs
        /// CBFSCONNECT_SYMLINK_DRIVE_LETTER_NOTIFY_ASYNC (536870912) into the type it reads back
        /// for each mounting point before deleting it.
        /// </summary>
        public const UInt32 CBFSCONNECT_SYMLINK_SIMPLE = 65536;
        public const UInt32 CBFSCONNECT_SYMLINK_MOUNT_MANAGER = 131072;
        public const UInt32 CBFSCONNECT_SYMLINK_NETWORK = 262144;
        public const UInt32 CBFSCONNECT_SYMLINK_LOCAL = 268435456;
        public const UInt32 CBFSCONNECT_SYMLINK_DRIVE_LETTER_NOTIFY_ASYNC = 536870912;

        /// <summary>
        /// The network flags use the low bits 1, 2, 4 and 8, a separate range from the SYMLINK type
        /// flags above, so a value such as 1 | 8 = 9 is meaningful only within this group.
        /// </summary>
        public const UInt32 CBFSCONNECT_SYMLINK_NETWORK_ALLOW_MAP_AS_DRIVE = 1;
        public const UInt32 CBFSCONNECT_SYMLINK_NETWORK_HIDDEN_SHARE = 2;
        public const UInt32 CBFSCONNECT_SYMLINK_NETWORK_READ_NETWORK_ACCESS = 4;
        public const UInt32 CBFSCONNECT_SYMLINK_NETWORK_WRITE_NETWORK_ACCESS = 8;

        /// <summary>
        /// Single-bit route flags meant to be ORed into one mask, e.g. OPEN_CALLBACK |
        /// CLOSE_CALLBACK = 32 | 128 = 160.
        /// </summary>
        public const UInt32 CBFSCONNECT_ROUTE_FILE_READ_ONLY = 1;
        public const UInt32 CBFSCONNECT_ROUTE_FILE_OPEN_CALLBACK = 32;
        public const UInt32 CBFSCONNECT_ROUTE_FILE_CLEANUP_CALLBACK = 64;
        public const UInt32 CBFSCONNECT_ROUTE_FILE_CLOSE_CALLBACK = 128;
        public const UInt32 CBFSCONNECT_ROUTE_FILE_ENUMERATE_DIRECTORY_CALLBACK = 512;
        public const UInt32 CBFSCONNECT_ROUTE_FILE_SET_SECURITY_CALLBACK = 1024;
        public const UInt32 CBFSCONNECT_ROUTE_FILE_GET_SECURITY_CALLBACK = 2048;
        public const UInt32 CBFSCONNECT_ROUTE_FILE_SET_FILE_ATTRIBUTES_CALLBACK = 8192;
        public const UInt32 CBFSCONNECT_ROUTE_FILE_SET_FILE_SIZES_CALLBACK = 16384;
        public const UInt32 CBFSCONNECT_ROUTE_FILE_SET_VALID_DATA_LENGTH_CALLBACK = 32768;
        public const UInt32 CBFSCONNECT_ROUTE_FILE_CREATE_HARD_LINK_CALLBACK = 131072;
        public const UInt32 CBFSCONNECT_ROUTE_FILE_QUERY_QUOTA_CALLBACK = 262144;
        public const UInt32 CBFSCONNECT_ROUTE_FILE_SET_QUOTA_CALLBACK = 524288;
        public const UInt32 CBFSCONNECT_ROUTE_FILE_CAN_FILE_BE_DELETED_CALLBACK = 2097152;
        public const UInt32 CBFSCONNECT_ROUTE_FILE_IS_DIRECTORY_EMPTY_CALLBACK = 4194304;
        public const UInt32 CBFSCONNECT_ROUTE_FILE_RENAME_CALLBACK = 8388608;

        /// <summary>
        /// Each ROUTE_CACHE constant has the same value as the ROUTE_FILE constant with the
        /// matching suffix, so a mask built from one group gives the same number when built from
        /// the other.
        /// </summary>
        public const UInt32 CBFSCONNECT_ROUTE_CACHE_READ_ONLY = 1;
        public const UInt32 CBFSCONNECT_ROUTE_CACHE_OPEN_CALLBACK = 32;
        public const UInt32 CBFSCONNECT_ROUTE_CACHE_CLEANUP_CALLBACK = 64;
        public const UInt32 CBFSCONNECT_ROUTE_CACHE_CLOSE_CALLBACK = 128;
        public const UInt32 CBFSCONNECT_ROUTE_CACHE_ENUMERATE_DIRECTORY_CALLBACK = 512;
        public const UInt32 CBFSCONNECT_ROUTE_CACHE_SET_SECURITY_CALLBACK = 1024;
        public const UInt32 CBFSCONNECT_ROUTE_CACHE_GET_SECURITY_CALLBACK = 2048;
        public const UInt32 CBFSCONNECT_ROUTE_CACHE_SET_FILE_ATTRIBUTES_CALLBACK = 8192;
        public const UInt32 CBFSCONNECT_ROUTE_CACHE_SET_FILE_SIZES_CALLBACK = 16384;
        public const UInt32 CBFSCONNECT_ROUTE_CACHE_SET_VALID_DATA_LENGTH_CALLBACK = 32768;
        public const UInt32 CBFSCONNECT_ROUTE_CACHE_CREATE_HARD_LINK_CALLBACK = 131072;
        public const UInt32 CBFSCONNECT_ROUTE_CACHE_QUERY_QUOTA_CALLBACK = 262144;
        public const UInt32 CBFSCONNECT_ROUTE_CACHE_SET_QUOTA_CALLBACK = 524288;
        public const UInt32 CBFSCONNECT_ROUTE_CACHE_CAN_FILE_BE_DELETED_CALLBACK = 2097152;
        public const UInt32 CBFSCONNECT_ROUTE_CACHE_IS_DIRECTORY_EMPTY_CALLBACK = 4194304;
        public const UInt32 CBFSCONNECT_ROUTE_CACHE_RENAME_CALLBACK = 8388608;

		/// <summary>
		/// Static, so one key is shared by all instances. SetRegistrationKey overwrites it without
		/// any checks.
		/// </summary>
		static string mLicenseKey = string.Empty;

        /// <summary>
        /// Per-instance settings, copied into by the property setters below. Most of them may be
        /// changed only while mStorageID is 0xFFFFFFFF.
        /// </summary>
        Guid mStorageGuid;
        /// <summary>
        /// Holds 0xFFFFFFFF when no storage exists. CheckActive, CheckInactive, GetStoragePresent,
        /// StorageDeviceIoControl and DeleteStorage all test against that value, and DeleteStorage
        /// writes it back once teardown finishes.
        /// </summary>
        UInt32 mStorageID;
        CBStorageType mStorageType;
        int mStorageCharacteristics;
        bool mSerializeCallbacks;
        /// <summary>
        /// Set only through the write-only VCB property. GetOriginatorToken and ResetTimeout cast
        /// it to a CBFSCONNECT_VCB pointer and pass it to native code as is.
        /// </summary>
        IntPtr mVCB;
        /// <summary>
        /// SerializeCallbacks overwrites both worker counts: 1 and 1 when serializing, 0 and 0
        /// otherwise.
        /// </summary>
        UInt32 mMinWorkerThreadCount;
        UInt32 mMaxWorkerThreadCount;
        bool mCallAllOpenCloseCallbacks;
        bool mProcessRestrictions;
        bool mShortFileNameSupport;
        UInt32 mMaxFileNameLength;
        UInt32 mMaxFilePathLength;
        UInt32 mSectorSize;
        UInt32 mClusterSize;
        UInt32 mMaxReadBlockSize;
        UInt32 mMaxWriteBlockSize;
        /// <summary>
        /// Holds 0 for hjpEmulate and 1 for hjpBypass, as assigned by the HandleUSNJournalPolicy
        /// setter.
        /// </summary>
        UInt32 mHandleUSNJournalPolicy;
        private object mTag;
        /// <summary>
        /// Native event handle. DeleteStorage polls it with a zero timeout, closes it, and sets the
        /// field back to null on both of its paths.
        /// </summary>
        unsafe void *mStorageDestroyedEvent;

        bool mFileCacheEnabled;
        CBFileCacheType mFileCacheType;
        /// <summary>
        /// Passed together with the cache type to CbFsSetICacheType whenever FileCacheEnabled or
        /// FileCacheType applies a change to a live storage.
        /// </summary>
        Int64 mFileCacheSize;
        bool mMetaDataCacheEnabled;
        UInt32 mMetaDataCacheSize;
        bool mNonexistentFilesCacheEnabled;
        UInt32 mNonexistentFilesCacheSize;
        bool mCorrectAllocationSize;
        bool mHandleAllFsctls;
        bool mDiskQuotasSupported;
        bool mUseFileCreationFlags;
        bool mAllowParallelProcessing;
        bool mCaseSensitiveFileNames;
        bool mChangeTimeAttributeSupported;
        bool mLastAccessTimeAttributeSupported;
        bool mAllowAccessToOtherCBFSDisks;
        bool mAllowReadBeyondEof;
        bool mCallSetEndOfFileOnWrite;
        bool mReparsePointsSupported;
        bool mFastRenameMove;
        bool mUseProtectiveFSFilter;
        bool mSkipFsFiltersOverVolume;

        /// <summary>
        /// At most MAX_FILE_SYSTEM_NAME_LENGTH characters, as enforced by the FileSystemName
        /// setter.
        /// </summary>
        string mFileSystemName;
        Int64 mMaxFileSize;

        /// <summary>
        /// Handler delegates behind the public On... properties. Most may be replaced only while no
        /// storage exists. OnStorageEjected (stored in mOnStorageDestroyed) and the two
        /// worker-thread handlers can be replaced at any time.
        /// </summary>
        CBMountEvent mOnMount;
		CBUnmountEvent mOnUnmount;
		CBGetVolumeSizeEvent mOnGetVolumeSize;
		CBGetVolumeLabelEvent mOnGetVolumeLabel;
		CBSetVolumeLabelEvent mOnSetVolumeLabel;
		CBGetVolumeIdEvent mOnGetVolumeId;
		CBCreateFileEvent mOnCreateFile;
		CBOpenFileEvent mOnOpenFile;
		CBCleanupFileEvent mOnCleanupFile;
		CBCloseFileEvent mOnCloseFile;
		CBGetFileInfoEvent mOnGetFileInfo;
		CBEnumerateDirectoryEvent mOnEnumerateDirectory;
		CBSetAllocationSizeEvent mOnSetAllocationSize;
		CBSetEndOfFileEvent mOnSetEndOfFile;
		CBSetFileAttributesEvent mOnSetFileAttributes;
		CBCanFileBeDeletedEvent mOnCanFileBeDeleted;
		CBDeleteFileEvent mOnDeleteFile;
		CBRenameOrMoveFileEvent mOnRenameOrMoveFile;
		CBReadFileEvent mOnReadFile;
		CBWriteFileEvent mOnWriteFile;
		CBReadFileNativeEvent mOnReadFileNative;
		CBWriteFileNativeEvent mOnWriteFileNative;
		CBCloseDirectoryEnumerationEvent mOnCloseDirectoryEnumeration;
		CBCloseNamedStreamsEnumerationEvent mOnCloseNamedStreamsEnumeration;
		CBIsDirectoryEmptyEvent mOnIsDirectoryEmpty;
		CBEnumerateNamedStreamsEvent mOnEnumerateNamedStreams;
		CBSetFileSecurityEvent mOnSetFileSecurity;
		CBGetFileSecurityEvent mOnGetFileSecurity;
		CBGetFileNameByFileIdEvent mOnGetFileNameByFileId;
		CBFlushFileEvent mOnFlushFile;
		CBStorageEjectedEvent mOnStorageDestroyed;
		CBSetValidDataLengthEvent mOnSetValidDataLength;
		CBEnumerateHardLinksEvent mOnEnumerateHardLinks;
		CBCloseHardLinksEnumerationEvent mOnCloseHardLinksEnumeration;
		CBCreateHardLinkEvent mOnCreateHardLink;
		CBFsctlEvent mOnFsctl;
		CBQueryQuotasEvent mOnQueryQuotas;
		CBSetQuotasEvent mOnSetQuotas;
		CBQueryQuotasControlInformationEvent mOnQueryQuotasControlInformation;
		CBSetQuotasControlInformationEvent mOnSetQuotasControlInformation;
		CBCloseQuotasEnumerationEvent mOnCloseQuotas;
		CBSetReparsePointEvent mOnSetReparsePoint;
		CBGetReparsePointEvent mOnGetReparsePoint;
		CBDeleteReparsePointEvent mOnDeleteReparsePoint;
		CBGetReparseDataEvent mOnGetReparseData;
		CBLockFileEvent mOnLockFile;
		CBUnlockFileEvent mOnUnlockFile;
		CBWorkerThreadCreationEvent mOnWorkerThreadCreation;
		CBWorkerThreadTerminationEvent mOnWorkerThreadTermination;

        System.Collections.Generic.List<Delegate> mADSwitchDelegates;
        unsafe void *mCbFsUserContext;

		/// <summary>
		/// Like most handler setters here, it calls CheckInactive first. Assigning while storage
		/// exists therefore throws errStorageIsActive and keeps the previous delegate.
		/// </summary>
		void SetOnIsDirectoryEmpty(CBIsDirectoryEmptyEvent Value)
		{
			CheckInactive();
			mOnIsDirectoryEmpty = Value;
		}
		void SetOnEnumerateNamedStreams(CBEnumerateNamedStreamsEvent Value)
		{
			CheckInactive();
			mOnEnumerateNamedStreams = Value;
		}
		void SetOnSetSecurity(CBSetFileSecurityEvent Value)
		{
			CheckInactive();
			mOnSetFileSecurity = Value;
		}
		void SetOnGetSecurity(CBGetFileSecurityEvent Value)
		{
			CheckInactive();
			mOnGetFileSecurity = Value;
		}
		void SetOnCanFileBeDeleted(CBCanFileBeDeletedEvent Value)
		{
			CheckInactive();
			mOnCanFileBeDeleted = Value;
		}
		void SetOnCloseDirectoryEnumeration(CBCloseDirectoryEnumerationEvent Value)
		{
			CheckInactive();
			mOnCloseDirectoryEnumeration = Value;
		}
		void SetOnCloseNamedStreamsEnumeration(CBCloseNamedStreamsEnumerationEvent Value)
		{
			CheckInactive();
			mOnCloseNamedStreamsEnumeration = Value;
		}
		void SetOnCleanupFile(CBCleanupFileEvent Value)
		{
			CheckInactive();
			mOnCleanupFile = Value;
		}
		void SetOnCloseFile(CBCloseFileEvent Value)
		{
			CheckInactive();
			mOnCloseFile = Value;
		}
		void SetOnCreateFile(CBCreateFileEvent Value)
		{
			CheckInactive();
			mOnCreateFile = Value;
		}
		void SetOnDeleteFile(CBDeleteFileEvent Value)
		{
			CheckInactive();
			mOnDeleteFile = Value;
		}
		void SetOnEnumerateDirectory(CBEnumerateDirectoryEvent Value)
		{
			CheckInactive();
			mOnEnumerateDirectory = Value;
		}
		void SetOnRead(CBReadFileEvent Value)
		{
			CheckInactive();
			mOnReadFile = Value;
		}
		void SetOnWrite(CBWriteFileEvent Value)
		{
			CheckInactive();
			mOnWriteFile = Value;
		}
		void SetOnReadNative(CBReadFileNativeEvent Value)
		{
			CheckInactive();
			mOnReadFileNative = Value;
		}
		void SetOnWriteNative(CBWriteFileNativeEvent Value)
		{
			CheckInactive();
			mOnWriteFileNative = Value;
		}
		void SetOnGetFileInfo(CBGetFileInfoEvent Value)
		{
			CheckInactive();
			mOnGetFileInfo = Value;
		}
		void SetOnGetVolumeId(CBGetVolumeIdEvent Value)
		{
			CheckInactive();
			mOnGetVolumeId = Value;
		}
		void SetOnGetVolumeLabel(CBGetVolumeLabelEvent Value)
		{
			CheckInactive();
			mOnGetVolumeLabel = Value;
		}
		void SetOnGetVolumeSize(CBGetVolumeSizeEvent Value)
		{
			CheckInactive();
			mOnGetVolumeSize = Value;
		}
		void SetOnMount(CBMountEvent Value)
		{
			CheckInactive();
			mOnMount = Value;
		}
		void SetOnOpenFile(CBOpenFileEvent Value)
		{
			CheckInactive();
			mOnOpenFile = Value;
		}
		void SetOnRenameOrMoveFile(CBRenameOrMoveFileEvent Value)
		{
			CheckInactive();
			mOnRenameOrMoveFile = Value;
		}
		void SetOnSetFileAttributes(CBSetFileAttributesEvent Value)
		{
			CheckInactive();
			mOnSetFileAttributes = Value;
		}
		void SetOnSetAllocationSize(CBSetAllocationSizeEvent Value)
		{
			CheckInactive();
			mOnSetAllocationSize = Value;
		}
		void SetOnSetEndOfFile(CBSetEndOfFileEvent Value)
		{
			CheckInactive();
			mOnSetEndOfFile = Value;
		}
		void SetOnSetVolumeLabel(CBSetVolumeLabelEvent Value)
		{
			CheckInactive();
			mOnSetVolumeLabel = Value;
		}
		void SetOnUnmount(CBUnmountEvent Value)
		{
			CheckInactive();
			mOnUnmount = Value;
		}
		void SetOnGetFileNameByFileId(CBGetFileNameByFileIdEvent Value)
		{
			CheckInactive();
			mOnGetFileNameByFileId = Value;
		}
		void SetOnFlushFile(CBFlushFileEvent Value)
		{
			CheckInactive();
			mOnFlushFile = Value;
		}
		/// <summary>
		/// Unlike most handler setters, this one has no CheckInactive call, so the ejection handler
		/// can be swapped while the storage is live.
		/// </summary>
		void SetOnStorageEjected(CBStorageEjectedEvent Value)
		{
			mOnStorageDestroyed = Value;
		}
		void SetOnSetValidDataLength(CBSetValidDataLengthEvent Value)
		{
			CheckInactive();
			mOnSetValidDataLength = Value;
		}
		void SetOnEnumerateHardLinks(CBEnumerateHardLinksEvent Value)
		{
			CheckInactive();
			mOnEnumerateHardLinks = Value;
		}
		void SetOnCloseHardLinksEnumeration(CBCloseHardLinksEnumerationEvent Value)
		{
			CheckInactive();
			mOnCloseHardLinksEnumeration = Value;
		}
		void SetOnCreateHardLink(CBCreateHardLinkEvent Value)
		{
			CheckInactive();
			mOnCreateHardLink = Value;
		}
		void SetOnFsctl(CBFsctlEvent Value)
		{
			CheckInactive();
			mOnFsctl = Value;
		}
		void SetOnQueryQuotas(CBQueryQuotasEvent Value)
		{
			CheckInactive();
			mOnQueryQuotas = Value;
		}
		void SetOnSetQuotas(CBSetQuotasEvent Value)
		{
			CheckInactive();
			mOnSetQuotas = Value;
		}
		void SetOnSetQuotasControlInformation(CBSetQuotasControlInformationEvent Value)
		{
			CheckInactive();
			mOnSetQuotasControlInformation = Value;
		}
		void SetOnQueryQuotasControlInformation(CBQueryQuotasControlInformationEvent Value)
		{
			CheckInactive();
			mOnQueryQuotasControlInformation = Value;
		}
		void SetOnCloseQuotasEnumeration(CBCloseQuotasEnumerationEvent Value)
		{
			CheckInactive();
			mOnCloseQuotas = Value;
		}
		void SetOnSetReparsePoint(CBSetReparsePointEvent Value)
		{
			CheckInactive();
			mOnSetReparsePoint = Value;
		}
		void SetOnGetReparsePoint(CBGetReparsePointEvent Value)
		{
			CheckInactive();
			mOnGetReparsePoint = Value;
		}
		void SetOnDeleteReparsePoint(CBDeleteReparsePointEvent Value)
		{
			CheckInactive();
			mOnDeleteReparsePoint = Value;
		}
		void SetOnGetReparseData(CBGetReparseDataEvent Value)
		{
			CheckInactive();
			mOnGetReparseData = Value;
		}
		void SetOnLockFile(CBLockFileEvent Value)
		{
			CheckInactive();
			mOnLockFile = Value;
		}
		void SetOnUnlockFile(CBUnlockFileEvent Value)
		{
			CheckInactive();
			mOnUnlockFile = Value;
		}
		/// <summary>
		/// No CheckInactive call here, so the creation handler may be replaced while storage
		/// exists. The termination setter below behaves the same way.
		/// </summary>
		void SetOnWorkerThreadCreation(CBWorkerThreadCreationEvent Value)
		{
			mOnWorkerThreadCreation = Value;
		}
		void SetOnWorkerThreadTermination(CBWorkerThreadTerminationEvent Value)
		{
			mOnWorkerThreadTermination = Value;
		}

		/// <summary>
		/// Stores the raw bit mask without validating it. UnmountMedia later reads the
		/// scRemovableMedia bit from it.
		/// </summary>
		void SetStorageCharacteristics(int Value)
        {
            CheckInactive();
            mStorageCharacteristics = Value;
        }

        /// <summary>
        /// Changing the type requires that no storage exists. UnmountMedia treats stDiskPnP
        /// specially.
        /// </summary>
        void SetStorageType(CBStorageType Value)
        {
			CheckInactive();
			mStorageType = Value;
        }

        /// <summary>
        /// True whenever mStorageID holds anything other than the 0xFFFFFFFF sentinel.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)] bool GetStoragePresent()
        {
            return mStorageID != 0xFFFFFFFF;
        }

		/// <summary>
		/// Guard for operations that need a live storage: throws errStorageNotActive while
		/// mStorageID is 0xFFFFFFFF.
		/// </summary>
		protected void CheckActive()
        {
            if (0xFFFFFFFF == mStorageID )
			{
                throw new ECBFSConnectError(ECBFSConnectError.errStorageNotActive);
			}
		}

		/// <summary>
		/// Guard for configuration changes: throws errStorageIsActive once mStorageID holds a real
		/// id, so settings are changed only before the storage is set up or after DeleteStorage
		/// resets the id.
		/// </summary>
		protected void CheckInactive()
        {
            if( mStorageID != 0xFFFFFFFF )
			{
                throw new ECBFSConnectError(ECBFSConnectError.errStorageIsActive);
			}
		}
		
		/// <summary>
		/// If ObjectInit throws, ok stays false and the finally block releases the Component base
		/// before the exception propagates. When construction succeeds, nothing is disposed here.
		/// </summary>
		public CBFSConnect()
        {
			bool ok = false;

            try
            {
				ObjectInit();
                ok = true;
            }
            finally
            {
                if(!ok)
                    base.Dispose(true);
            }
        }

        /// <summary>
        /// Static and unchecked: the last call wins for every instance, and a null key is stored as
        /// is.
        /// </summary>
        public static void SetRegistrationKey(string key)
        {
			mLicenseKey = key;
		}

        /// <summary>
        /// Converts ProductName to an ANSI HGlobal buffer for CbFsInitialize. A null ProductName
        /// yields a zero pointer, which lands in the else branch and is reported as
        /// ERROR_NOT_ENOUGH_MEMORY.
        /// </summary>
        public unsafe static void Initialize(string ProductName)
        {
			sbyte* pByte;
			UInt32 errCode;
            IntPtr productNamePtr = Marshal.StringToHGlobalAnsi(ProductName);
            pByte = (sbyte*)productNamePtr.ToPointer();

            if(null != pByte)
            {
                int retVal = Module1.CbFsInitialize(pByte);
                // The error code is read immediately after CbFsInitialize and before FreeHGlobal,
                // so the thrown code belongs to the initialize call rather than to later work.
                errCode = Module1.GetLastError();
                Marshal.FreeHGlobal((IntPtr)pByte);

                if (0 == retVal)
                    throw new ECBFSConnectError(errCode);

                mInitialized = true;
            }
            else
                throw new ECBFSConnectError(Module1.ERROR_NOT_ENOUGH_MEMORY);
        }

        /// <summary>
        /// Requires a live storage. The id is marshalled as UTF-16, and a null IconId gives a zero
        /// pointer that is reported as ERROR_NOT_ENOUGH_MEMORY before any native call.
        /// </summary>
        public unsafe void SetIcon(string IconId)
        {
            CheckActive();

            char* pChar;
            UInt32 errCode;

            IntPtr IconIdPtr = Marshal.StringToHGlobalUni(IconId);
            pChar = (char*)IconIdPtr.ToPointer();
            if(pChar==null)
            {
                throw new ECBFSConnectError(Module1.ERROR_NOT_ENOUGH_MEMORY);
            }
            int retVal = Module1.CbFsSetIcon(mStorageID, pChar);
            errCode = Module1.GetLastError();
            Marshal.FreeHGlobal((IntPtr)pChar);

            if (0 == retVal)
                throw new ECBFSConnectError(errCode);
        }

        /// <summary>
        /// Requires a live storage, and throws the native last error when CbFsResetIcon returns
        /// zero.
        /// </summary>
        public void ResetIcon()
        {
            CheckActive();

            int retVal = Module1.CbFsResetIcon(mStorageID);
            UInt32 errCode = Module1.GetLastError();

            if (0 == retVal)
                throw new ECBFSConnectError(errCode);
        }

        /// <summary>
        /// Needs no storage, since there is no CheckActive call. Any non-zero native result counts
        /// as installed, and a null IconId throws ERROR_NOT_ENOUGH_MEMORY.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)] public unsafe bool IconInstalled(string IconId)
        {
            char* pChar;
            IntPtr IconIdPtr = Marshal.StringToHGlobalUni(IconId);
            pChar = (char*)IconIdPtr.ToPointer();

            if (pChar == null)
            {
                throw new ECBFSConnectError(Module1.ERROR_NOT_ENOUGH_MEMORY);
            }
            int retVal = Module1.CbFsIconInstalled(pChar);

            Marshal.FreeHGlobal((IntPtr)pChar);

            return retVal != 0;
        }

        /// <summary>
        /// Does nothing when no storage exists. If the destroyed event is already signalled
        /// (WaitForSingleObject returning 0 with a zero timeout), the native side has already torn
        /// the storage down, so only the handle is closed. Otherwise the full teardown runs. Both
        /// paths end by resetting mStorageID, but any throw along the way leaves the id in place so
        /// a later call can try again.
        /// </summary>
        public unsafe void DeleteStorage([MarshalAs(UnmanagedType.U1)] bool ForceUnmount)
        {
            if (0xFFFFFFFF != mStorageID)
            {
                if (null != mStorageDestroyedEvent && 0 == Module1.WaitForSingleObject(mStorageDestroyedEvent, 0))
                {
                    Module1.CloseHandle(mStorageDestroyedEvent);
                    mStorageDestroyedEvent = null;
                }
                else
                {
                    string symLink = null;
                    UInt32 symLinkType = 0;
                    LUID adapter = new LUID();

                    // a placeholder to last index of mounting points
                    int mountPointIndex = GetMountingPointCount() - 1;

                    // mountPointIndex + 1 is the mounting-point count. When ForceUnmount is false
                    // and even one point remains, the method throws code 5 before touching the
                    // storage, e.g. count 2 gives index 1 and is refused.
                    if (!ForceUnmount && 0 != mountPointIndex + 1)
                    {
                        throw new ECBFSConnectError(5);
                    }
                    // The destroyed notification is unset once the refusal above has passed, so
                    // tearing the storage down below does not signal the event this method is about
                    // to close.
                    Module1.CbFsUnsetStorageDestroyedNotification(mStorageID);
                    // check if disk is mounted
                    if (Active && 0 == Module1.CbFsDeregisterCallback(mStorageID, ForceUnmount ? 1 : 0))
                    {
                        // Callbacks are deregistered only when Active reports true. If
                        // deregistration fails, the method throws with the native error and the
                        // mounting points are still in place.
                        throw new ECBFSConnectError(Module1.GetLastError());
                    }

                    // try to delete all remaining mounting points, use last index
                    while (0 <= mountPointIndex)
                    {
                        // Walks from the last index down to 0, e.g. count 3 visits 2, 1, 0, so
                        // each deletion can only affect positions already visited. With a count of
                        // 0 the index starts at -1 and the loop body never runs.
                        GetMountingPoint(mountPointIndex, out symLink, out symLinkType, out adapter);
                        // Adds the async drive-letter notification bit to the type that was read
                        // back, so 65536 becomes 65536 | 536870912 = 536936448 before the point is
                        // deleted.
                        symLinkType |= CBFSConnect.CBFSCONNECT_SYMLINK_DRIVE_LETTER_NOTIFY_ASYNC;
                        DeleteMountingPoint(symLink, symLinkType, adapter);
                        --mountPointIndex;
                    }

                    // delete storage
                    if (0 == Module1.CbFsDestroyStorage(mStorageID))
                    {
                        // A failure here leaves the mounting points removed but mStorageID
                        // unchanged, because the reset below is skipped.
                        throw new ECBFSConnectError( Module1.GetLastError() );
                    }
                    if (null != mStorageDestroyedEvent)
                    {
                        Module1.CloseHandle(mStorageDestroyedEvent);
                        mStorageDestroyedEvent = null;
                    }
                }

                // Reached on both the already-destroyed path and the full-teardown path, returning
                // the instance to the state where configuration setters are allowed again.
                mStorageID = 0xFFFFFFFF;
            }
        }

        /// <summary>
        /// Non-forced form: throws code 5 while any mounting point exists.
        /// </summary>
        public void DeleteStorage()
        {
            DeleteStorage(false);
        }

        /// <summary>
        /// Reads mStorageID once into a local and returns false without calling native code when it
        /// is the sentinel. Only a native result of exactly 1 counts as success, so any other
        /// non-zero value also gives false.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)] public unsafe bool StorageDeviceIoControl(UInt32 IoControlCode, void *InBuffer,
            UInt32 InBufferSize, void *OutBuffer, UInt32 OutBufferSize, UInt32 *BytesReturned)
        {
            int retVal;

            UInt32 volumeId = mStorageID;

            if (0xFFFFFFFF != volumeId)
            {
                retVal = Module1.CbFsStorageDeviceIoControl(volumeId, IoControlCode, 
                    InBuffer, InBufferSize, OutBuffer, OutBufferSize, BytesReturned);
                return retVal==1;
            }

            return false;
        }

        /// <summary>
        /// Same as the buffered overload but passes null buffers, zero sizes and a null byte count,
        /// for control codes that carry no data.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)] public unsafe bool StorageDeviceIoControl(UInt32 IoControlCode)
        {
            int retVal;

            UInt32 volumeId = mStorageID;

            if (0xFFFFFFFF != volumeId)
            {
                retVal = Module1.CbFsStorageDeviceIoControl(volumeId, IoControlCode, 
                    null, 0, null, 0, null);
                return retVal==1;
            }

            return false;
        }

        /// <summary>
        /// Refuses with code 5 for a stDiskPnP storage whose characteristics lack the
        /// scRemovableMedia bit, e.g. 32768 alone is refused and 16 | 32768 is allowed. For other
        /// storage types the bit is not checked.
        /// </summary>
        public void UnmountMedia([MarshalAs(UnmanagedType.U1)] bool ForceUnmount)
        {
            if (CBStorageType.stDiskPnP == StorageType && 
                ((StorageCharacteristics & scRemovableMedia) == 0))
            {
                throw new ECBFSConnectError(5);
            }

            // There is no CheckActive call, so with no storage the sentinel id goes to
            // CbFsDeregisterCallback and any zero result is thrown as its last error.
            if (0 == Module1.CbFsDeregisterCallback(mStorageID, ForceUnmount ? 1 : 0))
            {
                throw new ECBFSConnectError(Module1.GetLastError());
            }
        }

        public void UnmountMedia()
        {
            UnmountMedia(false);
        }

        /// <summary>
        /// Requires a live storage. A null MountingPoint gives a null pointer that is passed to
        /// CbFsCreateSimpleSymLink as is, and the buffer is freed only when one was allocated. The
        /// last error is captured before that free.
        /// </summary>
        public unsafe void AddMountingPoint(string MountingPoint)
        {
            CheckActive();

            char* pChar;
            UInt32 errCode;

            IntPtr MountingPointPtr = Marshal.StringToHGlobalUni(MountingPoint);
            pChar = (char*)MountingPointPtr.ToPointer();

            int retVal = Module1.CbFsCreateSimpleSymLink(mStorageID, pChar);
            errCode = Module1.GetLastError();
            if (pChar != null)
            {
                Marshal.FreeHGlobal((IntPtr)pChar);
            }

            if (0 == retVal)
                throw new ECBFSConnectError(errCode);
        }

        /// <summary>
        /// Looks up the link text, type and adapter at Index, then deletes by those values. Unlike
        /// the DeleteStorage loop, it does not add the async notification bit to the type.
        /// </summary>
        public void DeleteMountingPoint(int Index)
        {
            UInt32 symLinkType;
            LUID adapter;

            string symLink = null;
            adapter = new LUID();

            GetMountingPoint(Index, out symLink, out symLinkType, out adapter);
            DeleteMountingPoint(symLink, symLinkType, adapter);
        }

        /// <summary>
        /// Static and needs no instance or storage. A null VolumePath yields a zero pointer and
        /// returns false without calling native code, and any non-zero native result means true.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)] public unsafe static bool IsCBFSVolume(string VolumePath)
        {
            char* pChar;

            IntPtr VolumePathPtr = Marshal.StringToHGlobalUni(VolumePath);
            pChar = (char*)VolumePathPtr.ToPointer();

            if (null == pChar)
            {
                return false;
            }

            int retVal = Module1.CbFsIsCallbackFsVolume(pChar);

            Marshal.FreeHGlobal((IntPtr)pChar);

            return retVal != 0;
        }

        /// <summary>
        /// The signed timeout is cast to UInt32, so -1 reaches native code as 4294967295. The two
        /// flags are passed as 1 or 0, and any non-zero result is reported as true.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)] public static bool ShutdownSystem(int dwTimeout, [MarshalAs(UnmanagedType.U1)] bool bForceAppsClosed, 
            [MarshalAs(UnmanagedType.U1)] bool bRebootAfterShutdown)
        {
            int retVal = Module1.DsShutdownSystem((UInt32)dwTimeout, bForceAppsClosed ? 1 : 0, 
                bRebootAfterShutdown ? 1 : 0);
            return retVal != 0;
        }

        /// <summary>
        /// No CheckActive call: the token comes from whatever pointer was last stored through VCB.
        /// </summary>
        public unsafe IntPtr GetOriginatorToken()
        {
			return (IntPtr)Module1.CbFsGetOriginatorToken(((CBFSCONNECT_VCB*)mVCB.ToPointer())); 
        }

        /// <summary>
        /// Requires a live storage. Only a native result of exactly 1 is reported as true.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)] public bool ReleaseUnusedFiles()
        {
			CheckActive();
			return Module1.CbFsReleaseUnusedFiles(mStorageID)==1; 
        }

        /// <summary>
        /// Requires a live storage and uses the pointer stored through VCB. The signed Timeout is
        /// cast to UInt32, so negative values become large unsigned ones.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)] public unsafe bool ResetTimeout(int Timeout)
        {
            CheckActive();
            int retVal = Module1.CbFsResetTimeout(((CBFSCONNECT_VCB*)mVCB.ToPointer()), (UInt32)Timeout);

            return retVal != 0;
        }

        /// <summary>
        /// Returns null when there is no CCB, except when the native code reports 5023, which is
        /// thrown instead. The CCB's first field, a pointer-sized GCHandle, identifies the handle
        /// info.
        /// </summary>
        public unsafe CBHandleInfo GetHandleInfo()
        {
            CBFSCONNECT_CCB* ccb = Module1.CbFsGetCcb();

            if (ccb != null)
            {
                return CBHandleInfoImpl.FromPointer(*(void**)ccb);
            }
            else
                if (Module1.GetLastError() == Module1.ERROR_NO_CALLBACK_ACTIVE)
                {
                    throw new ECBFSConnectError(Module1.ERROR_NO_CALLBACK_ACTIVE);
                }

            return null;
        }

        /// <summary>
        /// Requires a live storage. Returns false both for a null FileName and for a zero native
        /// result, so a failure here never throws and the caller has to consult GetLastWin32Error.
        /// Wait is passed as 1 or 0.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)] public unsafe bool NotifyDirectoryChange(string FileName, CBNotifyFileAction Action,
            [MarshalAs(UnmanagedType.U1)] bool Wait)
        {
            CheckActive();

            char* pChar;
            IntPtr FileNamePtr = Marshal.StringToHGlobalUni(FileName);
            pChar = (char*)FileNamePtr.ToPointer();

            if (null != pChar)
            {
                int retVal = Module1.CbFsNotifyChangeFileOutside(mStorageID, pChar, (UInt32)Action, (Wait ? 1 : 0));
                Marshal.FreeHGlobal((IntPtr)pChar);
                if (retVal != 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the calling thread's last native error, which is per-thread, so it must be read
        /// on the same thread right after the failing call.
        /// </summary>
        public static UInt32 GetLastWin32Error()
        {
            return Module1.GetLastError();
        }

        /// <summary>
        /// Selection rules: an empty name with a non-zero id adds by id; a non-empty name with a
        /// non-zero id throws ERROR_INVALID_PARAMETER; any other case adds by name, including an
        /// empty name with id 0. A null name compares below the empty string, so null with id 5
        /// throws invalid parameter, while null with id 0 reaches StringToHGlobalUni, gets a zero
        /// pointer and throws ERROR_NOT_ENOUGH_MEMORY.
        /// </summary>
        public unsafe void AddGrantedProcess(string ProcessName, int ProcessId,
            [MarshalAs(UnmanagedType.U1)] bool IncludeChildren, CBDesiredAccess DesiredAccess)
        {
            char* pChar;
            int retVal;
            UInt32 errCode;

            if (0 == String.Compare(ProcessName, String.Empty))
            {
                if (0 != ProcessId)
                {
                    if (0 == Module1.CbFsAddAccessGrantedProcessById(mStorageID, (UInt32)ProcessId,
                        IncludeChildren ? 1 : 0, (UInt32)DesiredAccess))
                        throw new ECBFSConnectError( Module1.GetLastError() );
                    return;
                }
            }
            else if (0 != ProcessId)
            {
                throw new ECBFSConnectError(Module1.ERROR_INVALID_PARAMETER);
            }

            IntPtr ProcessNamePtr = Marshal.StringToHGlobalUni(ProcessName);
            pChar = (char*)ProcessNamePtr.ToPointer();

            if (null != pChar)
            {
                retVal = Module1.CbFsAddAccessGrantedProcessByName(mStorageID, pChar,
                    IncludeChildren ? 1 : 0, (UInt32)DesiredAccess);
                // Captured before FreeHGlobal so the thrown code comes from the native add call.
                errCode = Module1.GetLastError();
                Marshal.FreeHGlobal((IntPtr)pChar);
            }
            else
            {
                retVal = 0;
                errCode = Module1.ERROR_NOT_ENOUGH_MEMORY;
            }

            if (0 == retVal)
            {
                throw new ECBFSConnectError(errCode);
            }
        }

        /// <summary>
        /// Same name/id selection rules as AddGrantedProcess, but records a denial instead of a
        /// grant. There is no CheckActive call, so mStorageID is passed through whatever it holds.
        /// </summary>
        public unsafe void AddDeniedProcess(string ProcessName, int ProcessId,
            [MarshalAs(UnmanagedType.U1)] bool IncludeChildren, CBDesiredAccess DesiredAccess)
        {
            char* pChar;
            int retVal;
            UInt32 errCode;

            if (0 == String.Compare(ProcessName, String.Empty))
            {
                if (0 != ProcessId)
                {
                    if (0 == Module1.CbFsAddAccessDeniedProcessById(mStorageID, (UInt32)ProcessId,
                        IncludeChildren ? 1 : 0, (UInt32)DesiredAccess))
                        throw new ECBFSConnectError( Module1.GetLastError() );
                    return;
                }
            }
            else if (0 != ProcessId)
            {
                throw new ECBFSConnectError(Module1.ERROR_INVALID_PARAMETER);
            }

            IntPtr ProcessNamePtr = Marshal.StringToHGlobalUni(ProcessName);
            pChar = (char*)ProcessNamePtr.ToPointer();

            if (null != pChar)
            {
                retVal = Module1.CbFsAddAccessDeniedProcessByName(mStorageID, pChar,
                    IncludeChildren ? 1 : 0, (UInt32)DesiredAccess);
                errCode = Module1.GetLastError();
                Marshal.FreeHGlobal((IntPtr)pChar);
            }
            else
            {
                retVal = 0;
                errCode = Module1.ERROR_NOT_ENOUGH_MEMORY;
            }

            if (0 == retVal)
            {
                throw new ECBFSConnectError(errCode);
            }
        }

        /// <summary>
        /// Removes a grant using the same name/id rules as AddGrantedProcess: an empty name with a
        /// non-zero id removes by id, and a non-empty name combined with a non-zero id is rejected.
        /// </summary>
        public unsafe void DeleteGrantedProcess(string ProcessName, int ProcessId)
        {
            char* pChar;
            int retVal;
            UInt32 errCode;

            if (0 == String.Compare(ProcessName, String.Empty))
            {
                if (0 != ProcessId)
                {
                    if (0 == Module1.CbFsRemoveAccessGrantedProcessById(mStorageID, (UInt32)ProcessId))
                        throw new ECBFSConnectError(Module1.GetLastError());
                    return;
                }
            }
            else if (0 != ProcessId)
            {
                throw new ECBFSConnectError(Module1.ERROR_INVALID_PARAMETER);
            }

            IntPtr ProcessNamePtr = Marshal.StringToHGlobalUni(ProcessName);
            pChar = (char*)ProcessNamePtr.ToPointer();

            if (null != pChar)
            {
                retVal = Module1.CbFsRemoveAccessGrantedProcessByName(mStorageID, pChar);
                errCode = Module1.GetLastError();
                Marshal.FreeHGlobal((IntPtr)pChar);
            }
            else
            {
                retVal = 0;
                errCode = Module1.ERROR_NOT_ENOUGH_MEMORY;
            }

            if (0 == retVal)
            {
                throw new ECBFSConnectError(errCode);
            }
        }

        /// <summary>
        /// Removes a denial, mirroring DeleteGrantedProcess case by case. A null name with id 0
        /// ends in ERROR_NOT_ENOUGH_MEMORY because no buffer is produced.
        /// </summary>
        public unsafe void DeleteDeniedProcess(string ProcessName, int ProcessId)
        {
            char* pChar;
            int retVal;
            UInt32 errCode;

            if (0 == String.Compare(ProcessName, String.Empty))
            {
                if (0 != ProcessId)
                {
                    if (0 == Module1.CbFsRemoveAccessDeniedProcessById(mStorageID, (UInt32)ProcessId))
                        throw new ECBFSConnectError(Module1.GetLastError());
                    return;
                }
            }
            else if (0 != ProcessId)
            {
                throw new ECBFSConnectError(Module1.ERROR_INVALID_PARAMETER);
            }

            IntPtr ProcessNamePtr = Marshal.StringToHGlobalUni(ProcessName);
            pChar = (char*)ProcessNamePtr.ToPointer();

            if (null != pChar)
            {
                retVal = Module1.CbFsRemoveAccessDeniedProcessByName(mStorageID, pChar);
                errCode = Module1.GetLastError();
                Marshal.FreeHGlobal((IntPtr)pChar);
            }
            else
            {
                retVal = 0;
                errCode = Module1.ERROR_NOT_ENOUGH_MEMORY;
            }

            if (0 == retVal)
            {
                throw new ECBFSConnectError(errCode);
            }
        }

        /// <summary>
        /// Requires a live storage. InvalidateRoutedFiles is passed as 1 or 0, and a zero native
        /// result throws the last error.
        /// </summary>
        public void DisableRouteCache([MarshalAs(UnmanagedType.U1)] bool InvalidateRoutedFiles)
        {
            CheckActive();
            if (0 == Module1.CbFsDisableRouteCache(mStorageID, InvalidateRoutedFiles ? 1 : 0))
                throw new ECBFSConnectError( Module1.GetLastError() );
        }

        /// <summary>
        /// Static wildcard test that needs no storage. It returns false without calling the matcher
        /// when Name or Mask converts to a zero pointer, and otherwise any non-zero native result
        /// means a match. CaseSensitive is passed as 1 or 0.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)] public unsafe static bool IsMatchMask(string Name, string Mask,
            [MarshalAs(UnmanagedType.U1)] bool CaseSensitive)
        {
            char* pName;
            char* pMask;
            int retVal = 0;

            IntPtr NamePtr = Marshal.StringToHGlobalUni(Name);
            pName = (char*)NamePtr.ToPointer(); 

            if (null != pName)
            {
                IntPtr MaskPtr = Marshal.StringToHGlobalUni(Mask);
                pMask = (char*)MaskPtr.ToPointer();
                if (null != pMask)
                {
                    retVal = Module1.CbFsIsMatchMask(pName, pMask, CaseSensitive ? 1 : 0);
                    Marshal.FreeHGlobal((IntPtr)pName);
                }
                Marshal.FreeHGlobal((IntPtr)pMask);
                if (0 != retVal)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Write-only. Rejected with code 5 while the storage is active and the file cache is
        /// enabled. Otherwise the size is stored and used the next time FileCacheEnabled or
        /// FileCacheType calls CbFsSetICacheType.
        /// </summary>
        public Int64 CacheSize 
        { 
            set {
                if (Active && FileCacheEnabled)
                {
                    throw new ECBFSConnectError(
                        "File cache is active!",
                        5);
                }
                else
                {
                    mFileCacheSize = value;
                }
            }
        }

        /// <summary>
        /// Write-only, and needs a live storage. Policy bit 1 is set for true and cleared for
        /// false. It is independent of the write-through bit 2, so both can be on at once.
        /// </summary>
        public bool CachePolicyPurgeOnClose 
        {
            [param: MarshalAs(UnmanagedType.U1)] set {
                int retVal;

                CheckActive();
                if (value)
                {
                    retVal = Module1.CbFsSetICachePolicy(mStorageID, 1);
                }
                else
                {
                    retVal = Module1.CbFsClearICachePolicy(mStorageID, 1);
                }
                // Read before the zero check so the thrown code is the one left by the set or
                // clear call.
                UInt32 errCode = Module1.GetLastError();
                if (retVal == 0)
                {
                    throw new ECBFSConnectError(errCode);
                }
            }
        }

        /// <summary>
        /// Same pattern as CachePolicyPurgeOnClose, but on policy bit 2.
        /// </summary>
        public bool CachePolicyWriteThrough 
        {
            [param: MarshalAs(UnmanagedType.U1)] set {
                int retVal;

                CheckActive();
                if (value)
                {
                    retVal = Module1.CbFsSetICachePolicy(mStorageID, 2);
                }
                else
                {
                    retVal = Module1.CbFsClearICachePolicy(mStorageID, 2);
                }
                UInt32 errCode = Module1.GetLastError();
                if (retVal == 0)
                {
                    throw new ECBFSConnectError(errCode);
                }
            }
        }

        /// <summary>
        /// This and the following boolean settings (FastRenameMove, UseProtectiveFSFilter,
        /// SkipFsFiltersOverVolume) are stored only while no storage exists, so changing them
        /// requires DeleteStorage first.
        /// </summary>
        public bool FastRenameMove
        {
            [return: MarshalAs(UnmanagedType.U1)] get {
                return mFastRenameMove;
            }
            [param: MarshalAs(UnmanagedType.U1)] set {
                CheckInactive();
                mFastRenameMove = value;
            }
        }

        public bool UseProtectiveFSFilter
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return mUseProtectiveFSFilter;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                CheckInactive();
                mUseProtectiveFSFilter = value;
            }
        }

        public bool SkipFsFiltersOverVolume
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return mSkipFsFiltersOverVolume;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                CheckInactive();
                mSkipFsFiltersOverVolume = value;
            }
        }

        /// <summary>
        /// Write-only. Maps hjpEmulate to 0 and hjpBypass to 1, and any other enum value throws
        /// ERROR_INVALID_PARAMETER, leaving the stored policy unchanged.
        /// </summary>
        public CBHandleUSNJournalPolicy HandleUSNJournalPolicy
        {
             set
            {
                CheckInactive();
                switch (value)
                {
                   case CBHandleUSNJournalPolicy.hjpEmulate:
                        mHandleUSNJournalPolicy = 0;
                        break;
                    case CBHandleUSNJournalPolicy.hjpBypass:
                        mHandleUSNJournalPolicy = 1;
                        break;
                    default:
                        throw new ECBFSConnectError(Module1.ERROR_INVALID_PARAMETER);
                }
            }
        }

        /// <summary>
        /// Delegates to GetActive, and is distinct from StoragePresent, which only checks the
        /// sentinel id.
        /// </summary>
        [Browsable(false)]
        public bool Active {
            [return: MarshalAs(UnmanagedType.U1)] get {
                return GetActive();
            }
        }
        /// <summary>
        /// Recomputed on every read through GetMountingPointCount. DeleteStorage relies on the same
        /// count for its refusal check and its loop.
        /// </summary>
        [Browsable(false)]
        public int MountingPointCount {
            get {
                return GetMountingPointCount();
            }
        }

        public CBStorageType StorageType {
            get {
                return mStorageType;
        }
            set {
                SetStorageType(value);
            }
        }
        [Browsable(false)]
        public bool StoragePresent {
            [return: MarshalAs(UnmanagedType.U1)] get {
                return GetStoragePresent();
            }
        }
        public int StorageCharacteristics {
            get {
                return mStorageCharacteristics;
            }
            set {
                SetStorageCharacteristics(value);
            }
        }
        /// <summary>
        /// Setting this overwrites both worker counts (true gives 1 and 1, false gives 0 and 0).
        /// Set it before MinWorkerThreadCount and MaxWorkerThreadCount, or their values are lost.
        /// </summary>
        public bool SerializeCallbacks {
            [return: MarshalAs(UnmanagedType.U1)] get {
                return mSerializeCallbacks;
            }
            [param: MarshalAs(UnmanagedType.U1)] set {
                CheckInactive();
                if (value)
                {
                    mMaxWorkerThreadCount = 1;
                    mMinWorkerThreadCount = 1;
                }
                else
                {
                    mMaxWorkerThreadCount = 0;
                    mMinWorkerThreadCount = 0;
                }
                mSerializeCallbacks = value;
            }
        }
        /// <summary>
        /// Write-only with no guard. The stored pointer is used as is by GetOriginatorToken and
        /// ResetTimeout.
        /// </summary>
        public IntPtr VCB {
            set {
                mVCB = value;
            }
        }
        /// <summary>
        /// Write-only and allowed only while no storage exists. A later SerializeCallbacks
        /// assignment replaces the value.
        /// </summary>
        public UInt32 MinWorkerThreadCount {
            set {
                CheckInactive();
                mMinWorkerThreadCount = value;
            }
        }
        public UInt32 MaxWorkerThreadCount {
            set {
                CheckInactive();
                mMaxWorkerThreadCount = value;
            }
        }
        /// <summary>
        /// The field is written before the native call, so it keeps the new value even when
        /// CbFsEnableProcessRestriction fails and throws. With no live storage, the value is only
        /// stored.
        /// </summary>
        public bool ProcessRestrictionsEnabled {
            [param: MarshalAs(UnmanagedType.U1)] set {
                mProcessRestrictions = value;

                if (Active)
                {
                    if (0 == Module1.CbFsEnableProcessRestriction(mStorageID, value ? 1 : 0))
                    {
                        throw new ECBFSConnectError(Module1.GetLastError());
                    }
                }
            }
        }
        public bool CallAllOpenCloseCallbacks {
            [return: MarshalAs(UnmanagedType.U1)] get {
                return mCallAllOpenCloseCallbacks;
            }
            [param: MarshalAs(UnmanagedType.U1)] set {
                CheckInactive();
                mCallAllOpenCloseCallbacks = value;
            }
        }
        /// <summary>
        /// Stored only while no storage exists, and not range-checked here.
        /// </summary>
        public UInt32 MaxFileNameLength {
            get {
                return mMaxFileNameLength;
            }
            set {
                CheckInactive();
                mMaxFileNameLength = value;
            }
        }
        public UInt32 MaxFilePathLength {
            get {
                return mMaxFilePathLength;
            }
            set {
                CheckInactive();
                mMaxFilePathLength = value;
            }
        }
        /// <summary>
        /// Accepts only multiples of 512 from 512 through 4096, i.e. 512, 1024, … 4096. Values such
        /// as 1000 or 8192 throw ArgumentException.
        /// </summary>
        public UInt32 SectorSize {
            get {
                return mSectorSize;
            }
            set {
                CheckInactive();
                if (value >= 512 && value <= 4096 && value % 512 == 0)
                {
                    mSectorSize = value;
                }
                else
                    throw new ArgumentException();
            }
        }
        /// <summary>
        /// A stored 0 makes the getter report the sector size, e.g. sector 512 with cluster 0 reads
        /// back as 512. A non-zero value must be a multiple of the current sector size, so 4096
        /// passes with sector 512 and 1000 fails. Set SectorSize first, since it is not rechecked
        /// against the cluster size later.
        /// </summary>
        public UInt32 ClusterSize {
            get {
                UInt32 result = mClusterSize;
                if (result == 0)
                    result = mSectorSize;

                return result;
            }
            set {
                CheckInactive();

                if (value != 0 && (value % mSectorSize != 0))
                {
                    throw new ArgumentException();
                }
                mClusterSize = value;
            }
        }

        /// <summary>
        /// Write-only. Sets both read and write limits. When GetActive reports true, both native
        /// setters are called and their results are ignored.
        /// </summary>
        public UInt32 MaxReadWriteBlockSize {
            set {
                mMaxReadBlockSize = value;
                mMaxWriteBlockSize = value;

                if (GetActive())
                {
                    Module1.CbFsSetMaxReadBlockSize(mStorageID, value);
                    Module1.CbFsSetMaxWriteBlockSize(mStorageID, value);
                }
            }
        }

        /// <summary>
        /// Always stored. It is pushed to native code only while GetActive reports true, and that
        /// call's result is not checked.
        /// </summary>
        public UInt32 MaxReadBlockSize {
            get {
                return mMaxReadBlockSize;
            }
            set {
                mMaxReadBlockSize = value;

                if (GetActive())
                {
                    Module1.CbFsSetMaxReadBlockSize(mStorageID, value);
                }
            }
        }

        /// <summary>
        /// Always stored. It is pushed to native code only while GetActive reports true, and that
        /// call's result is not checked.
        /// </summary>
        public UInt32 MaxWriteBlockSize {
            get {
                return mMaxWriteBlockSize;
            }
            set {
                mMaxWriteBlockSize = value;
                if (GetActive())
                {
                    Module1.CbFsSetMaxWriteBlockSize(mStorageID, value);
                }
            }
        }

        /// <summary>
        /// This and the following boolean settings (ShortFileNameSupport through
        /// CallSetEndOfFileOnWrite) are stored only while no storage exists, so each requires
        /// DeleteStorage before it can be changed.
        /// </summary>
        public bool ShortFileNameSupport {
            [return: MarshalAs(UnmanagedType.U1)] get {
                return mShortFileNameSupport;
            }
            [param: MarshalAs(UnmanagedType.U1)] set {
                CheckInactive();
                mShortFileNameSupport = value;
            }
        }
        public bool UseFileCreationFlags {
            [return: MarshalAs(UnmanagedType.U1)] get {
                return mUseFileCreationFlags;
            }
            [param: MarshalAs(UnmanagedType.U1)] set {
                CheckInactive();
                mUseFileCreationFlags = value;
            }
        }
        public bool ParallelProcessingAllowed {
            [return: MarshalAs(UnmanagedType.U1)] get {
                return mAllowParallelProcessing;
            }
            [param: MarshalAs(UnmanagedType.U1)] set {
                CheckInactive();
                mAllowParallelProcessing = value;
            }
        }
        public bool CaseSensitiveFileNames {
            [return: MarshalAs(UnmanagedType.U1)] get {
                return mCaseSensitiveFileNames;
            }
            [param: MarshalAs(UnmanagedType.U1)] set {
                CheckInactive();
                mCaseSensitiveFileNames = value;
            }
        }
        public bool ChangeTimeAttributeSupported {
            [return: MarshalAs(UnmanagedType.U1)] get {
                return mChangeTimeAttributeSupported;
            }
            [param: MarshalAs(UnmanagedType.U1)] set {
                CheckInactive();
                mChangeTimeAttributeSupported = value;
            }
        }
        public bool LastAccessTimeAttributeSupported {
            [return: MarshalAs(UnmanagedType.U1)] get {
                return mLastAccessTimeAttributeSupported;
            }
            [param: MarshalAs(UnmanagedType.U1)] set {
                CheckInactive();
                mLastAccessTimeAttributeSupported = value;
            }
        }
        public bool AllowAccessToOtherCBFSDisks {
            [return: MarshalAs(UnmanagedType.U1)] get {
                return mAllowAccessToOtherCBFSDisks;
            }
            [param: MarshalAs(UnmanagedType.U1)] set {
                CheckInactive();
                mAllowAccessToOtherCBFSDisks = value;
            }
        }
        public bool AllowReadBeyondEof {
            [return: MarshalAs(UnmanagedType.U1)] get {
                return mAllowReadBeyondEof;
            }
            [param: MarshalAs(UnmanagedType.U1)] set {
                CheckInactive();
                mAllowReadBeyondEof = value;
            }
        }
        public bool CallSetEndOfFileOnWrite {
            [return: MarshalAs(UnmanagedType.U1)] get {
                return mCallSetEndOfFileOnWrite;
            }
            [param: MarshalAs(UnmanagedType.U1)] set {
                CheckInactive();
                mCallSetEndOfFileOnWrite = value;
            }
        }
        /// <summary>
        /// With a live storage, the native size is applied first and the field changes only when
        /// that succeeds. Without one, the value is simply stored.
        /// </summary>
        public UInt32 MetaDataCacheSize {
            get {
                return mMetaDataCacheSize;
            }
            set {
                if (Active)
                {
                    if (0 == Module1.CbFsSetMetaDataCacheSize(mStorageID, value))
                    {
                        throw new ECBFSConnectError(Module1.GetLastError());
                    }
                }
                mMetaDataCacheSize = value;
            }
        }
        /// <summary>
        /// The native call is a disable switch, so the flag is inverted: enabling passes 0 and
        /// disabling passes 1. The field changes only after that call succeeds.
        /// </summary>
        public bool MetaDataCacheEnabled {
            [return: MarshalAs(UnmanagedType.U1)] get {
                return mMetaDataCacheEnabled;
            }
            [param: MarshalAs(UnmanagedType.U1)] set {
                if (Active)
                {
                    int arg = value ? 0 : 1;
                    if (0 == Module1.CbFsDisableMetaDataCache(mStorageID, arg))
                    {
                        throw new ECBFSConnectError(Module1.GetLastError());
                    }
                }
                mMetaDataCacheEnabled = value;
            }
        }

        /// <summary>
        /// With a live storage, disabling passes cache type 0, and enabling maps the stored type
        /// (fctSecondLevel to 1, fctUser to 2) and throws for any other type. Both pass
        /// mFileCacheSize. Without a live storage the flag is only stored.
        /// </summary>
        public bool FileCacheEnabled {
            [return: MarshalAs(UnmanagedType.U1)] get {
                return mFileCacheEnabled;
            }
            [param: MarshalAs(UnmanagedType.U1)] set {
                if (Active)
                {
                    uint cacheType;
                    if (!value)
                    {
                        cacheType = 0;
                    }
                    else
                    {
                        switch (mFileCacheType)
                        {
                            case CBFileCacheType.fctSecondLevel:
                                cacheType = 1;
                                break;
                            case CBFileCacheType.fctUser:
                                cacheType = 2;
                                break;
                            default:
                                throw new ECBFSConnectError(Module1.ERROR_INVALID_PARAMETER);
                        }
                    }
                    if (0 == Module1.CbFsSetICacheType(mStorageID, cacheType, mFileCacheSize))
                    {
                        throw new ECBFSConnectError( Module1.GetLastError() );
                    }
                }
                mFileCacheEnabled = value;
            }
        }
        /// <summary>
        /// Pushed to native code only when the storage is active and the file cache is enabled.
        /// Otherwise any value is stored unchecked, and an unsupported one is rejected later when
        /// FileCacheEnabled is set to true on a live storage.
        /// </summary>
        public CBFileCacheType FileCacheType {
            get {
                return mFileCacheType;
        }
            set {
                if (Active && FileCacheEnabled)
                {
                    uint cacheType;
                    switch (value)
                    {
                        case CBFileCacheType.fctSecondLevel:
                            cacheType = 1;
                            break;
                        case CBFileCacheType.fctUser:
                            cacheType = 2;
                            break;
                        default:
                            throw new ECBFSConnectError(Module1.ERROR_INVALID_PARAMETER);
                    }

                    if (0 == Module1.CbFsSetICacheType(mStorageID, cacheType, mFileCacheSize))
                    {
                        throw new ECBFSConnectError( Module1.GetLastError() );
                    }
                }
                mFileCacheType = value;
            }
        }
        /// <summary>
        /// Inverted like MetaDataCacheEnabled: true passes 0 to the disable call. The field is
        /// updated only after a successful call or when no storage is active.
        /// </summary>
        public bool NonexistentFilesCacheEnabled {
            [return: MarshalAs(UnmanagedType.U1)] get {
                return mNonexistentFilesCacheEnabled;
            }
            [param: MarshalAs(UnmanagedType.U1)] set {
                if (Active)
                {
                    int arg = value ? 0 : 1;
                    if (0 == Module1.CbFsDisableNonexistentFilesCache(mStorageID, arg))
                    {
                        throw new ECBFSConnectError(Module1.GetLastError());
                    }
                }
                mNonexistentFilesCacheEnabled = value;
            }
        }
        /// <summary>
        /// Applied to a live storage first, and the field changes only on success. Otherwise the
        /// value is only stored.
        /// </summary>
        public UInt32 NonexistentFilesCacheSize {
            get {
                return mNonexistentFilesCacheSize;
            }
            set {
                if (Active)
                {
                    if (0 == Module1.CbFsSetNonexistentFilesCacheSize(mStorageID, value))
                    {
                        throw new ECBFSConnectError(Module1.GetLastError());
                    }
                }
                mNonexistentFilesCacheSize = value;
            }
        }
        /// <summary>
        /// CorrectAllocationSize and HandleAllFsctls may be set only while no storage exists.
        /// </summary>
        public bool CorrectAllocationSize {
            [return: MarshalAs(UnmanagedType.U1)] get {
                return mCorrectAllocationSize;
            }
            [param: MarshalAs(UnmanagedType.U1)] set {
                CheckInactive();
                mCorrectAllocationSize = value;
            }
        }
        public bool HandleAllFsctls {
            [return: MarshalAs(UnmanagedType.U1)] get {
                return mHandleAllFsctls;
            }
            [param: MarshalAs(UnmanagedType.U1)] set {
                CheckInactive();
                mHandleAllFsctls = value;
            }
        }
        /// <summary>
        /// HandleDiskQuotas and HandleReparsePoints are read-only views of their fields and have no
        /// setter here.
        /// </summary>
        public bool HandleDiskQuotas {
            [return: MarshalAs(UnmanagedType.U1)] get {
                return mDiskQuotasSupported;
            }
        }
        public bool HandleReparsePoints {
            [return: MarshalAs(UnmanagedType.U1)] get {
                return mReparsePointsSupported;
            }
        }
        /// <summary>
        /// Write-only and allowed only while no storage exists.
        /// </summary>
        public Guid StorageGuid {
            set {
                CheckInactive();
                mStorageGuid = value;
            }
        }
		/// <summary>
		/// Free slot for caller data. It is never read by the code here and can be changed at any
		/// time.
		/// </summary>
		[Browsable( false )]
		public object Tag
        {
			get
			{
				return mTag;
			}
			set
			{
				mTag = value;
			}
		}
        /// <summary>
        /// Checked only while Active is false: a name longer than 10 characters throws
        /// ERROR_INVALID_PARAMETER, and a null value fails on value.Length with a
        /// NullReferenceException. While active, every assignment throws errStorageIsActive with
        /// code 5.
        /// </summary>
        public string FileSystemName {
            set {
                if (!Active)
                {
                    if (value.Length > CBFSConnect.MAX_FILE_SYSTEM_NAME_LENGTH )
                    {
                        throw new ECBFSConnectError( "String length exceeds max file system name", Module1.ERROR_INVALID_PARAMETER);
                    }
                    else
                    {
                        mFileSystemName = value;
                    }
                }
                else
                {
                    throw new ECBFSConnectError(ECBFSConnectError.errStorageIsActive, 
			            5);
                }
            }
        }

        /// <summary>
        /// With a live storage, the field changes only when CbFsSetMaxFileSize returns non-zero,
        /// and a zero result throws the last error. Without one, the value is just stored.
        /// </summary>
        public Int64 MaxFileSize {
            get 
            {
                return mMaxFileSize;
            }
            set 
            {
                if (Active)
                {
                    if (0 != Module1.CbFsSetMaxFileSize(mStorageID, value))
                    {
                        mMaxFileSize = value;
                    }
                    else
                    {
                        throw new ECBFSConnectError( Module1.GetLastError() );
                    }
                }
                else
                {
                    mMaxFileSize = value;
                }
            }
        }

		/// <summary>
		/// Each On... property below returns its field and routes assignment through the matching
		/// SetOn... method, which carries that handler's active-storage check.
		/// </summary>
		public CBIsDirectoryEmptyEvent OnIsDirectoryEmpty
        {
			get
			{
				return mOnIsDirectoryEmpty;
			}
			set
			{
				SetOnIsDirectoryEmpty(value);
			}
		}

		public CBEnumerateNamedStreamsEvent OnEnumerateNamedStreams
        {
			get
			{
				return mOnEnumerateNamedStreams;
			}
			set
			{
				SetOnEnumerateNamedStreams(value);
			}
		}

		public CBSetFileSecurityEvent OnSetFileSecurity
        {
			get
			{
				return mOnSetFileSecurity;
			}
			set
			{
				SetOnSetSecurity (value);
			}
		}

		public CBGetFileSecurityEvent OnGetFileSecurity
        {
			get
			{
				return mOnGetFileSecurity;
			}
			set
			{
				SetOnGetSecurity (value);
			}
		}

		public CBMountEvent OnMount
        {
			get
			{
				return mOnMount;
			}
			set
			{
				SetOnMount (value);
			}
		}

		public CBUnmountEvent OnUnmount
        {
			get
			{
				return mOnUnmount;
			}
			set
			{
				SetOnUnmount (value);
			}
		}

		public CBGetVolumeSizeEvent OnGetVolumeSize
        {
			get
			{
				return mOnGetVolumeSize;
			}
			set
			{
				SetOnGetVolumeSize (value);
			}
		}

		public CBGetVolumeLabelEvent OnGetVolumeLabel
        {
			get
			{
				return mOnGetVolumeLabel;
			}
			set
			{
				SetOnGetVolumeLabel (value);
			}
		}

		public CBSetVolumeLabelEvent OnSetVolumeLabel
        {
			get
			{
				return mOnSetVolumeLabel;
			}
			set
			{
				SetOnSetVolumeLabel (value);
			}
		}

		public CBGetVolumeIdEvent OnGetVolumeId
        {
			get
			{
				return mOnGetVolumeId;
			}
			set
			{
				SetOnGetVolumeId (value);
			}
		}

		public CBCreateFileEvent OnCreateFile
        {
			get
			{
				return mOnCreateFile;
			}
			set
			{
				SetOnCreateFile (value);
			}
		}

		public CBOpenFileEvent OnOpenFile
        {
			get
			{
				return mOnOpenFile;
			}
			set
			{
				SetOnOpenFile (value);
			}
		}

		public CBCleanupFileEvent OnCleanupFile
        {
			get
			{
				return mOnCleanupFile;
			}
			set
			{
				SetOnCleanupFile (value);
			}
		}

		public CBCloseFileEvent OnCloseFile
        {
			get
			{
				return mOnCloseFile;
			}
			set
			{
				SetOnCloseFile (value);
			}
		}

		public CBGetFileInfoEvent OnGetFileInfo
        {
			get
			{
				return mOnGetFileInfo;
			}
			set
			{
				SetOnGetFileInfo (value);
			}
		}

		public CBEnumerateDirectoryEvent OnEnumerateDirectory
        {
			get
			{
				return mOnEnumerateDirectory;
			}
			set
			{
				SetOnEnumerateDirectory (value);
			}
		}

		public CBCloseDirectoryEnumerationEvent OnCloseDirectoryEnumeration
        {
			get
			{
				return mOnCloseDirectoryEnumeration;
			}
			set
			{
				SetOnCloseDirectoryEnumeration (value);
			}
		}

		public CBCloseNamedStreamsEnumerationEvent OnCloseNamedStreamsEnumeration
        {
			get
			{
				return mOnCloseNamedStreamsEnumeration;
			}
			set
			{
				SetOnCloseNamedStreamsEnumeration (value);
			}
		}

		public CBSetAllocationSizeEvent OnSetAllocationSize
        {
			get
			{
				return mOnSetAllocationSize;
			}
			set
			{
				SetOnSetAllocationSize (value);
			}
		}

		public CBSetEndOfFileEvent OnSetEndOfFile
        {
			get
			{
				return mOnSetEndOfFile;
			}
			set
			{
				SetOnSetEndOfFile (value);
			}
		}

		public CBSetFileAttributesEvent OnSetFileAttributes
        {
			get
			{
				return mOnSetFileAttributes;
			}
			set
			{
				SetOnSetFileAttributes (value);
			}
		}

		public CBCanFileBeDeletedEvent OnCanFileBeDeleted
        {
			get
			{
				return mOnCanFileBeDeleted;
			}
			set
			{
				SetOnCanFileBeDeleted (value);
			}
		}

		public CBDeleteFileEvent OnDeleteFile
        {
			get
			{
				return mOnDeleteFile;
			}
			set
			{
				SetOnDeleteFile (value);
			}
		}

		public CBRenameOrMoveFileEvent OnRenameOrMoveFile
        {
			get
			{
				return mOnRenameOrMoveFile;
			}
			set
			{
				SetOnRenameOrMoveFile (value);
			}
		}

		public CBReadFileEvent OnReadFile
        {
			get
			{
				return mOnReadFile;
			}
			set
			{
				SetOnRead (value);
			}
		}

		public CBWriteFileEvent OnWriteFile
        {
			get
			{
				return mOnWriteFile;
			}
			set
			{
				SetOnWrite (value);
			}
		}

		public CBReadFileNativeEvent OnReadFileNative
        {
			get
			{
				return mOnReadFileNative;
			}
			set
			{
				SetOnReadNative (value);
			}
		}

		public CBWriteFileNativeEvent OnWriteFileNative
        {
			get
			{
				return mOnWriteFileNative;
			}
			set
			{
				SetOnWriteNative (value);
			}
		}

		public CBGetFileNameByFileIdEvent OnGetFileNameByFileId
        {
			get
			{
				return mOnGetFileNameByFileId;
			}
			set
			{
				SetOnGetFileNameByFileId (value);
			}
		}

		public CBFlushFileEvent OnFlushFile
        {
			get
			{
				return mOnFlushFile;
			}
			set
			{
				SetOnFlushFile (value);
			}
		}

		/// <summary>
		/// Backed by mOnStorageDestroyed. Its setter has no active check, so it can be replaced
		/// while the storage is live.
		/// </summary>
		public CBStorageEjectedEvent OnStorageEjected
        {
			get
			{
				return mOnStorageDestroyed;
			}
			set
			{
				SetOnStorageEjected (value);
			}
		}

		public CBSetValidDataLengthEvent OnSetValidDataLength
        {
			get
			{
				return mOnSetValidDataLength;
			}
			set
			{
				SetOnSetValidDataLength (value);
			}
		}

		public CBEnumerateHardLinksEvent OnEnumerateHardLinks
        {
			get
			{
				return mOnEnumerateHardLinks;
			}
			set
			{
				SetOnEnumerateHardLinks (value);
			}
		}

		public CBCloseHardLinksEnumerationEvent OnCloseHardLinksEnumeration
        {
			get
			{
				return mOnCloseHardLinksEnumeration;
			}
			set
			{
				SetOnCloseHardLinksEnumeration (value);
			}
		}

		public CBCreateHardLinkEvent OnCreateHardLink
        {
			get
			{
				return mOnCreateHardLink;
			}
			set
			{
				SetOnCreateHardLink (value);
			}
		}

		public CBFsctlEvent OnFsctl
        {
			get
			{
				return mOnFsctl;
			}
			set
			{
				SetOnFsctl (value);
			}
		}

		public CBQueryQuotasEvent OnQueryQuotas
        {
			get
			{
				return mOnQueryQuotas;
			}
			set
			{
				SetOnQueryQuotas (value);
			}
		}

		public CBSetQuotasEvent OnSetQuotas
        {
			get
			{
				return mOnSetQuotas;
			}
			set
			{
				SetOnSetQuotas (value);
			}
		}

		public CBSetQuotasControlInformationEvent OnSetQuotasControlInformation
        {
			get
			{
				return mOnSetQuotasControlInformation;
			}
			set
			{
				SetOnSetQuotasControlInformation (value);
			}
		}

		public CBQueryQuotasControlInformationEvent OnQueryQuotasControlInformation
        {
			get
			{
				return mOnQueryQuotasControlInformation;
			}
			set
			{
				SetOnQueryQuotasControlInformation (value);
			}
		}

		public CBCloseQuotasEnumerationEvent OnCloseQuotasEnumeration
        {
			get
			{
				return mOnCloseQuotas;
			}
			set
			{
				SetOnCloseQuotasEnumeration (value);
			}
		}

		public CBSetReparsePointEvent OnSetReparsePoint
        {
			get
			{
				return mOnSetReparsePoint;
			}
			set
			{
				SetOnSetReparsePoint (value);
			}
		}

		public CBGetReparsePointEvent OnGetReparsePoint
        {
			get
			{
				return mOnGetReparsePoint;
			}
			set
			{
				SetOnGetReparsePoint (value);
			}
		}

		public CBDeleteReparsePointEvent OnDeleteReparsePoint
        {
			get
			{
				return mOnDeleteReparsePoint;
			}
			set
			{
				SetOnDeleteReparsePoint (value);
			}
		}

		public CBGetReparseDataEvent OnGetReparseData
        {
			get
			{
				return mOnGetReparseData;
			}
			set
			{
				SetOnGetReparseData (value);
			}
		}

		public CBLockFileEvent OnLockFile
        {
			get
			{
				return mOnLockFile;
			}
			set
			{
				SetOnLockFile (value);
			}
		}

		public CBUnlockFileEvent OnUnlockFile
        {
			get
			{
				return mOnUnlockFile;
			}
			set
			{
				SetOnUnlockFile (value);
			}
		}

		/// <summary>
		/// OnWorkerThreadCreation and OnWorkerThreadTermination can be reassigned while a storage
		/// exists, because their setters skip CheckInactive.
		/// </summary>
		public CBWorkerThreadCreationEvent OnWorkerThreadCreation
        {
			get
			{
				return mOnWorkerThreadCreation;
			}
			set
			{
				SetOnWorkerThreadCreation (value);
			}
		}

		public CBWorkerThreadTerminationEvent OnWorkerThreadTermination
        {
			get
			{
				return mOnWorkerThreadTermination;
			}
			set
			{
				SetOnWorkerThreadTermination (value);
			}
		}

		/// <summary>
		/// On explicit disposal, the finally block guarantees that base.Dispose(true) runs even if
		/// ReleaseResources throws. The finalizer path (disposing false) skips ReleaseResources and
		/// only calls the base with false.
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if( disposing )
            {
                try
                {
                    ReleaseResources();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }

    }
}
