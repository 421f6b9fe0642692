using System;
using CBFS_Connect;
using Xunit;

public class SettingsTests
{
    [Fact]
    public void IconIsSetAndReset()
    {
        NativeStorage native;
        using (CBFSConnect cbfs = Behind.Storage(out native))
        {
            Assert.False(cbfs.IconInstalled("disk_icon"));
            cbfs.SetIcon("disk_icon");
            Assert.True(cbfs.IconInstalled("disk_icon"));
            // An empty icon name is refused with 87.
            Assert.Equal(87, Behind.Code(() => cbfs.SetIcon("")));
            cbfs.ResetIcon();
            Assert.False(cbfs.IconInstalled("disk_icon"));
        }
        // With no storage, icon calls throw with this exact message.
        Assert.Equal("Storage is Not Active", Assert.Throws<ECBFSConnectError>(() => new CBFSConnect().SetIcon("disk_icon")).Message);
    }

    [Fact]
    public void ProcessesAreGrantedAndDeniedByNameOrById()
    {
        NativeStorage native;
        using (CBFSConnect cbfs = Behind.Storage(out native))
        {
            cbfs.AddGrantedProcess("notepad.exe", 0, true, CBDesiredAccess.daRead | CBDesiredAccess.daWrite);
            // A rule is keyed by name or by process id; the empty name here means the id is used.
            cbfs.AddDeniedProcess("", 42, false, CBDesiredAccess.daWrite);
            Assert.Equal("notepad.exe", native.GrantedProcesses[0].Name);
            Assert.True(native.GrantedProcesses[0].IncludeChildren);
            Assert.Equal(3u, native.GrantedProcesses[0].DesiredAccess);
            Assert.Equal(42u, native.DeniedProcesses[0].ProcessId);
            // Giving both a name and a nonzero id is refused with 87, when adding and when
            // deleting.
            Assert.Equal(87, Behind.Code(() => cbfs.AddGrantedProcess("calc.exe", 7, false, CBDesiredAccess.daRead)));
            Assert.Equal(87, Behind.Code(() => cbfs.DeleteDeniedProcess("calc.exe", 7)));
            // Names compare without case, so this counts as a duplicate and fails with 183.
            Assert.Equal(183, Behind.Code(() => cbfs.AddGrantedProcess("NOTEPAD.EXE", 0, false, CBDesiredAccess.daRead)));

            cbfs.DeleteGrantedProcess("notepad.exe", 0);
            cbfs.DeleteDeniedProcess("", 42);
            Assert.Empty(native.GrantedProcesses);
            Assert.Empty(native.DeniedProcesses);
            // Deleting a rule that does not exist fails with 1168.
            Assert.Equal(1168, Behind.Code(() => cbfs.DeleteGrantedProcess("", 42)));
        }
    }

    [Fact]
    public void CachePoliciesAndRouteCacheReachTheStorage()
    {
        NativeStorage native;
        using (CBFSConnect cbfs = Behind.Storage(out native))
        {
            cbfs.CachePolicyPurgeOnClose = true;
            cbfs.CachePolicyWriteThrough = true;
            cbfs.CachePolicyPurgeOnClose = false;
            // The policies are kept as bits; after the purge flag is cleared, only write-through
            // is left, which is 2.
            Assert.Equal(2u, native.CachePolicy);
            cbfs.DisableRouteCache(true);
            Assert.True(native.RouteCacheDisabled && native.RoutedFilesInvalidated);
        }
        Assert.Throws<ECBFSConnectError>(() => new CBFSConnect().CachePolicyWriteThrough = true);
    }

    [Fact]
    public void SettingRulesAreKept()
    {
        using (CBFSConnect cbfs = new CBFSConnect())
        {
            // 2000 is refused as a sector size, while 1024 is accepted.
            Assert.Throws<ArgumentException>(() => cbfs.SectorSize = 2000);
            cbfs.SectorSize = 1024;
            // ClusterSize follows SectorSize until it is set on its own.
            Assert.Equal(1024u, cbfs.ClusterSize);
            Assert.Throws<ArgumentException>(() => cbfs.ClusterSize = 1536);
            cbfs.ClusterSize = 4096;
            Assert.Equal(4096u, cbfs.ClusterSize);
            // The name is 11 characters, which is over the limit.
            Assert.Equal(87, Behind.Code(() => cbfs.FileSystemName = "ELEVENCHARS"));
            Assert.Equal(87, Behind.Code(() => cbfs.HandleUSNJournalPolicy = (CBHandleUSNJournalPolicy)7));
            cbfs.SerializeCallbacks = true;
            Assert.True(cbfs.SerializeCallbacks);
        }
    }

    [Fact]
    public void MasksMatchWithAndWithoutCase()
    {
        Assert.True(CBFSConnect.IsMatchMask("Report.TXT", "*.txt", false));
        Assert.False(CBFSConnect.IsMatchMask("Report.TXT", "*.txt", true));
        Assert.True(CBFSConnect.IsMatchMask("abcd", "a?c*", true));
        Assert.True(CBFSConnect.IsMatchMask("axbxcd", "*b*d", true));
        Assert.False(CBFSConnect.IsMatchMask("abc", "a*x", true));
        // "?" matches exactly one character, so two of them cannot match three.
        Assert.False(CBFSConnect.IsMatchMask("abc", "??", true));
    }

    [Fact]
    public void ShutdownRequestIsForwarded()
    {
        Assert.True(CBFSConnect.ShutdownSystem(30, true, false));
        Assert.Equal(Tuple.Create(30u, true, false), Module1.ShutdownRequest);
    }

    [Fact]
    public unsafe void StorageDeviceIoControlNeedsAStorageWithMountedMedia()
    {
        const uint checkVerify = 0x2D4800;
        uint bytesReturned = 99;
        using (CBFSConnect cbfs = new CBFSConnect())
            Assert.False(cbfs.StorageDeviceIoControl(checkVerify));
        NativeStorage native;
        using (CBFSConnect cbfs = Behind.Storage(out native))
        {
            Assert.False(cbfs.StorageDeviceIoControl(checkVerify));
            // Storage without mounted media fails the request and resets bytesReturned from 99 to
            // 0.
            Assert.False(cbfs.StorageDeviceIoControl(checkVerify, null, 0, null, 0, &bytesReturned));
            Assert.Equal(0u, bytesReturned);
        }
    }
}
