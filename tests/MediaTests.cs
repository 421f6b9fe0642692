using System;
using System.Collections.Generic;
using System.Threading;
using CBFS_Connect;
using Xunit;

public unsafe class MediaTests
{
    [Fact]
    public void MountAndUnmountRaiseTheirHandlersAndActiveFollows()
    {
        List<string> calls = new List<string>();
        NativeStorage native;
        using (CBFSConnect cbfs = Behind.Storage(out native, c =>
        {
            c.OnMount = s => calls.Add("mount");
            c.OnUnmount = s => calls.Add("unmount");
        }))
        {
            // The timeout given to MountMedia is stored in the VCB.
            cbfs.MountMedia(5000);
            Assert.True(cbfs.Active);
            Assert.Equal(5000u, native.Vcb->Timeout);
            Assert.True(cbfs.StorageDeviceIoControl(0x2D4800));
            cbfs.UnmountMedia();
            Assert.False(cbfs.Active);
            Assert.Equal(new[] { "mount", "unmount" }, calls);
            // A second UnmountMedia, with no media left, fails with code 1.
            Assert.Equal(1, Behind.Code(() => cbfs.UnmountMedia()));
        }
    }

    [Fact]
    public void UnmountMediaOfAFixedPnPDiskIsRefused()
    {
        NativeStorage native;
        using (CBFSConnect cbfs = Behind.Mounted(out native, c => c.StorageType = CBStorageType.stDiskPnP))
        {
            // A PnP disk refuses to unmount its media with 5 and stays active.
            Assert.Equal(5, Behind.Code(() => cbfs.UnmountMedia()));
            Assert.True(cbfs.Active);
        }
    }

    [Fact]
    public void MountMediaHandsOnTheStoredSettings()
    {
        NativeStorage native;
        using (CBFSConnect cbfs = Behind.Mounted(out native, c =>
        {
            c.SectorSize = 4096;
            c.FileSystemName = "VFS";
            c.MaxFileNameLength = 128;
            c.SerializeCallbacks = true;
            c.CaseSensitiveFileNames = true;
            c.FileCacheType = CBFileCacheType.fctUser;
            c.FileCacheEnabled = true;
            c.CacheSize = 1 << 20;
            c.MaxReadWriteBlockSize = 65536;
            c.MaxFileSize = 1L << 32;
            c.ProcessRestrictionsEnabled = true;
            c.MetaDataCacheEnabled = true;
            c.NonexistentFilesCacheSize = 50;
            c.HandleUSNJournalPolicy = CBHandleUSNJournalPolicy.hjpBypass;
        }))
        {
            CBFSCONNECT_MOUNT_PARAMS p = native.Params;
            // ClusterSize follows SectorSize. SerializeCallbacks pins both worker counts to 1. The
            // user cache type maps to 2. MaxReadWriteBlockSize fills both read and write limits,
            // and the bypass journal policy maps to 1.
            Assert.Equal(new uint[] { 4096, 4096, 128, 1, 1, 2, 65536, 65536, 50, 1 }, new uint[] { p.SectorSize, p.ClusterSize,
                p.MaxFileNameLength, p.MinWorkerThreadCount, p.MaxWorkerThreadCount, p.FileCacheType, p.MaxReadBlockSize,
                p.MaxWriteBlockSize, p.NonexistentFilesCacheSize, p.HandleUSNJournalPolicy });
            Assert.Equal("VFS", native.FileSystemName);
            Assert.Equal(new long[] { 1 << 20, 1L << 32 }, new long[] { p.FileCacheSize, p.MaxFileSize });
            // A nonexistent-files cache size alone does not turn that cache on.
            Assert.Equal(new[] { 1, 1, 1, 0 }, new[] { p.CaseSensitiveFileNames, p.ProcessRestrictions, p.MetaDataCacheEnabled, p.NonexistentFilesCacheEnabled });
        }
    }

    [Fact]
    public void LiveSettingsReachTheMountedStorage()
    {
        NativeStorage native;
        using (CBFSConnect cbfs = Behind.Mounted(out native))
        {
            cbfs.FileCacheEnabled = true;
            // Turning the file cache on without choosing a type gives type 1; choosing the user
            // type gives 2.
            Assert.Equal(1u, native.Params.FileCacheType);
            cbfs.FileCacheType = CBFileCacheType.fctUser;
            Assert.Equal(2u, native.Params.FileCacheType);
            // The cache size cannot change while mounted and fails with 5.
            Assert.Equal(5, Behind.Code(() => cbfs.CacheSize = 10));
            cbfs.MaxReadBlockSize = 4096;
            cbfs.MaxWriteBlockSize = 8192;
            cbfs.MetaDataCacheEnabled = true;
            cbfs.MetaDataCacheSize = 7;
            cbfs.NonexistentFilesCacheEnabled = true;
            cbfs.NonexistentFilesCacheSize = 9;
            cbfs.MaxFileSize = 1000;
            // A negative size is refused with 87, and the earlier value of 1000 stays.
            Assert.Equal(87, Behind.Code(() => cbfs.MaxFileSize = -1));
            Assert.Equal(1000, cbfs.MaxFileSize);
            cbfs.ProcessRestrictionsEnabled = true;
            CBFSCONNECT_MOUNT_PARAMS p = native.Params;
            Assert.Equal(new uint[] { 4096, 8192, 7, 9 }, new uint[] { p.MaxReadBlockSize, p.MaxWriteBlockSize, p.MetaDataCacheSize, p.NonexistentFilesCacheSize });
            Assert.Equal(new[] { 1, 1, 1 }, new[] { p.MetaDataCacheEnabled, p.NonexistentFilesCacheEnabled, p.ProcessRestrictions });
            Assert.Equal(1000, p.MaxFileSize);

            Assert.True(cbfs.NotifyDirectoryChange("\\a.txt", CBNotifyFileAction.fanAdded, false));
            Assert.Equal(Tuple.Create("\\a.txt", 1u), native.Notifications[0]);
            // An action value outside the enum is refused with false rather than an exception.
            Assert.False(cbfs.NotifyDirectoryChange("\\a.txt", (CBNotifyFileAction)9, false));
        }
    }

    [Fact]
    public void VolumeSizeLabelAndIdComeFromTheHandlers()
    {
        string newLabel = null;
        NativeStorage native;
        using (CBFSConnect cbfs = Behind.Mounted(out native, c =>
        {
            c.OnGetVolumeSize = (CBFSConnect s, ref long total, ref long available) => { total = 100; available = 40; };
            // The label is longer than the 4-character buffer and comes back cut to "DATA".
            c.OnGetVolumeLabel = (CBFSConnect s, ref string label) => label = "DATA-VOLUME";
            c.OnSetVolumeLabel = (s, label) => newLabel = label;
            c.OnGetVolumeId = (CBFSConnect s, ref uint id) => id = 0xBEEF;
        }))
        {
            _LARGE_INTEGER total, available;
            Assert.Equal(0u, native.Callback<CBGetVolumeSizeFuncADSwitchDelegate>(native.Callbacks.GetVolumeSize)(native.Context, &total, &available));
            Assert.Equal(100, total.QuadPart);
            Assert.Equal(40, available.QuadPart);

            char* label = stackalloc char[4];
            ushort length = 4;
            native.Callback<CBGetVolumeLabelFuncADSwitchDelegate>(native.Callbacks.GetVolumeLabel)(native.Context, label, &length);
            Assert.Equal("DATA", new string(label, 0, length));
            fixed (char* name = "NEW")
                Assert.Equal(0u, native.Callback<CBSetVolumeLabelFuncADSwitchDelegate>(native.Callbacks.SetVolumeLabel)(native.Context, name, 3));
            Assert.Equal("NEW", newLabel);

            uint volumeId;
            native.Callback<CBGetVolumeIdFuncADSwitchDelegate>(native.Callbacks.GetVolumeId)(native.Context, &volumeId);
            Assert.Equal(0xBEEFu, volumeId);
        }
    }

    [Fact]
    public void EjectedStorageRaisesOnStorageEjectedAndDeleteStorageOnlyClosesIt()
    {
        bool ejected = false;
        NativeStorage native;
        CBFSConnect cbfs = Behind.Mounted(out native, c => c.OnStorageEjected = s => ejected = true);
        cbfs.AddMountingPoint("E:");
        // Deleting a storage that is still active with a mounting point fails with 5.
        Assert.Equal(5, Behind.Code(() => cbfs.DeleteStorage()));
        native.Eject();
        Assert.True(ejected);
        Assert.False(cbfs.Active);
        // Ejecting clears Active but keeps the storage, so DeleteStorage still has to be called.
        Assert.True(cbfs.StoragePresent);
        cbfs.DeleteStorage();
        Assert.False(cbfs.StoragePresent);
    }

    [Fact]
    public void WorkerThreadHandlersRunOnTheThreadsTheDriverStarts()
    {
        List<int> threads = new List<int>();
        NativeStorage native;
        using (CBFSConnect cbfs = Behind.Mounted(out native, c =>
        {
            c.OnWorkerThreadCreation = s => threads.Add(Thread.CurrentThread.ManagedThreadId);
            c.OnWorkerThreadTermination = s => threads.Add(-Thread.CurrentThread.ManagedThreadId);
        }))
        {
            int worker = native.RunWorkerThread();
            Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, worker);
            // Creation and termination run on the same worker thread; termination is logged
            // negated to tell the two apart.
            Assert.Equal(new[] { worker, -worker }, threads);
        }
    }
}
