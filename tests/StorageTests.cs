using System;
using CBFS_Connect;
using Xunit;

public class StorageTests
{
    [Fact]
    public void InitializeRefusesTheKeyAndCreateStorageWaitsForIt()
    {
        // With the licence check set to fail, Initialize rejects the key with error 7055.
        // CreateStorage then fails with code 21 even though a key was set.
        Behind.Licence(false);
        CBFSConnect.SetRegistrationKey("ABCD-1234");
        ECBFSConnectError refused = Assert.Throws<ECBFSConnectError>(() => CBFSConnect.Initialize("Example"));
        Assert.Equal(7055, refused.ErrorCode);
        Assert.Equal("Not valid license key", refused.Message);
        using (CBFSConnect cbfs = new CBFSConnect())
            Assert.Equal(21, Behind.Code(() => cbfs.CreateStorage()));
    }

    [Fact]
    public void CreateStorageHandsItsSettingsAndKeyToTheNativeLibrary()
    {
        CBFSConnect.SetRegistrationKey("KEY-1");
        NativeStorage native;
        using (CBFSConnect cbfs = Behind.Storage(out native, c =>
        {
            c.StorageType = CBStorageType.stDiskPnP;
            c.StorageCharacteristics = (int)CBFSConnect.scRemovableMedia;
        }))
        {
            Assert.True(cbfs.StoragePresent);
            Assert.False(cbfs.Active);
            Assert.Equal((uint)CBStorageType.stDiskPnP, native.StorageType);
            Assert.Equal(CBFSConnect.scRemovableMedia, native.Characteristics);
            Assert.Equal("KEY-1", native.RegistrationKey);
            // Once the storage exists, settings such as SectorSize are locked and a second
            // CreateStorage is refused, even while Active is still false.
            Assert.Equal("Storage is Active", Assert.Throws<ECBFSConnectError>(() => cbfs.SectorSize = 1024).Message);
            Assert.Equal("Storage is Active", Assert.Throws<ECBFSConnectError>(() => cbfs.CreateStorage()).Message);
        }
        // Disposing removes the storage from the lookup that FindStorage searches.
        Assert.Null(Module1.FindStorage(native.Guid));
    }

    [Fact]
    public void DeleteStorageRefusesWhileAMountingPointExistsUnlessForced()
    {
        NativeStorage native;
        CBFSConnect cbfs = Behind.Storage(out native);
        cbfs.AddMountingPoint("Q:");
        // An unforced delete fails with code 5 while a mounting point exists and leaves the
        // storage in place. Forcing it also removes the mounting point.
        Assert.Equal(5, Behind.Code(() => cbfs.DeleteStorage()));
        Assert.True(cbfs.StoragePresent);

        cbfs.DeleteStorage(true);
        Assert.False(cbfs.StoragePresent);
        Assert.Null(Module1.FindStorage(native.Guid));
        Assert.False(CBFSConnect.IsCBFSVolume("Q:"));
        // Settings become writable again after deletion, but mounting points need a storage.
        cbfs.SectorSize = 1024;
        Assert.Equal("Storage is Not Active", Assert.Throws<ECBFSConnectError>(() => cbfs.AddMountingPoint("Q:")).Message);
    }

    [Fact]
    public void MountingPointsAreAddedListedAndDeleted()
    {
        NativeStorage native;
        using (CBFSConnect cbfs = Behind.Storage(out native))
        {
            cbfs.AddMountingPoint("M:");
            cbfs.AddMountingPoint("C:\\mnt\\disk");
            // Drive letters match regardless of case, so "m:" duplicates "M:" (code 183).
            Assert.Equal(183, Behind.Code(() => cbfs.AddMountingPoint("m:")));
            Assert.Equal(2, cbfs.MountingPointCount);
            Assert.True(CBFSConnect.IsCBFSVolume("M:\\dir\\file.txt"));
            Assert.True(CBFSConnect.IsCBFSVolume("C:\\mnt\\disk"));
            // A folder mount matches whole path parts only, so "diskette" is not inside "disk".
            Assert.False(CBFSConnect.IsCBFSVolume("C:\\mnt\\diskette"));
            Assert.False(CBFSConnect.IsCBFSVolume("N:\\file.txt"));

            string name;
            UInt32 flags;
            LUID luid;
            // Deleting index 0 shifts the remaining point down to index 0.
            cbfs.DeleteMountingPoint(0);
            cbfs.GetMountingPoint(0, out name, out flags, out luid);
            Assert.Equal("C:\\mnt\\disk", name);
            Assert.Equal(CBFSConnect.CBFSCONNECT_SYMLINK_SIMPLE, flags);
            // The flags must match the ones the point was added with. A mismatch fails with code 2
            // and also sets the last Win32 error.
            Assert.Equal(2, Behind.Code(() => cbfs.DeleteMountingPoint(name, CBFSConnect.CBFSCONNECT_SYMLINK_NETWORK, luid)));
            Assert.Equal(2u, CBFSConnect.GetLastWin32Error());

            cbfs.DeleteMountingPoint(name, flags, luid);
            Assert.Equal(0, cbfs.MountingPointCount);
            Assert.Equal("Invalid Index Value for Mounting Point",
                Assert.Throws<ECBFSConnectError>(() => cbfs.GetMountingPoint(0, out name, out flags, out luid)).Message);
        }
    }

    [Fact]
    public void OpenedFilesSnapshotOfAStorageWithNoOpenHandleYieldsNone()
    {
        NativeStorage native;
        using (CBFSConnect cbfs = Behind.Storage(out native))
        {
            CBOpenedFilesSnapshot snapshot = cbfs.CreateOpenedFilesSnapshot();
            Assert.False(snapshot.GetNextOpenedFile());
            snapshot.Close();
        }
    }
}
