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
        /// The GCHandle in mCbFsUserContext lets the proxies find this component again; ig frees it.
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
            mCbFsUserContext = GCHandle.ToIntPtr(GCHandle.Alloc(this)).ToPointer();
        }

        /// <summary>
        /// Teardown for Dispose: the storage goes with its mounting points, then the GCHandle.
        /// </summary>
        unsafe void ig()
        {
            try
            {
                DeleteStorage(true);
            }
            finally
            {
                if (null != mCbFsUserContext)
                {
                    GCHandle.FromIntPtr(new IntPtr(mCbFsUserContext)).Free();
                    mCbFsUserContext = null;
                }
                mADSwitchDelegates.Clear();
            }
        }

        /// <summary>
        /// Asks the native library whether the media is mounted, so it follows MountMedia,
        /// UnmountMedia and an ejected storage alike.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)] bool GetActive()
        {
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
            CheckInactive();

            UInt32 storageId;
            IntPtr keyPtr = Marshal.StringToHGlobalUni(mLicenseKey);
            int retVal = Module1.CbFsCreateStorage((UInt32)mStorageType, (UInt32)mStorageCharacteristics, mStorageGuid,
                (char*)keyPtr.ToPointer(), &storageId);
            UInt32 errCode = Module1.id();
            Marshal.FreeHGlobal(keyPtr);

            if (0 == retVal)
                throw new ECBFSConnectError(errCode);

            mStorageDestroyedEvent = Module1.CbFsSetStorageDestroyedNotification(storageId);
            mStorageID = storageId;
        }

        unsafe int GetMountingPointCount()
        {
            CheckActive();
            int count;
            if (0 == Module1.CbFsGetMountingPointCount(mStorageID, &count))
                throw new ECBFSConnectError(Module1.id());
            return count;
        }

        /// <summary>
        /// Returns the name, flags and authentication LUID of the mounting point at Index.
        /// </summary>
        public unsafe void GetMountingPoint(int Index, out string MountingPoint, out UInt32 Flags, out LUID AuthenticationId)
        {
            if (Index < 0 || Index >= GetMountingPointCount())
                throw new ECBFSConnectError(ECBFSConnectError.errInvalidMountingPointIndex, Module1.ERROR_INVALID_PARAMETER);

            UInt32 flags;
            LUID authenticationId;
            char* pChar = Module1.CbFsGetMountingPoint(mStorageID, Index, &flags, &authenticationId);
            if (null == pChar)
                throw new ECBFSConnectError(Module1.id());

            MountingPoint = new string(pChar);
            Flags = flags;
            AuthenticationId = authenticationId;
        }

        public unsafe void DeleteMountingPoint(string MountingPoint, UInt32 Flags, LUID AuthenticationId)
        {
            CheckActive();

            IntPtr MountingPointPtr = Marshal.StringToHGlobalUni(MountingPoint);
            int retVal = Module1.CbFsDeleteSymLink(mStorageID, (char*)MountingPointPtr.ToPointer(), Flags, AuthenticationId);
            UInt32 errCode = Module1.id();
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
                throw new ECBFSConnectError(Module1.id());

            return new CBOpenedFilesSnapshotImpl(new SafeFileHandle(new IntPtr(snapshot), true));
        }
    }
}
