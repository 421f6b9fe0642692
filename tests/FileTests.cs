using System;
using System.Collections.Generic;
using CBFS_Connect;
using Xunit;

/// <summary>
/// Tests how file infos and handles are shared and released, how handler errors turn into status
/// codes, and the snapshot of open files.
/// </summary>
public unsafe class FileTests
{
    [Fact]
    public void HandlesOfOneFileShareItsFileInfoUntilTheLastIsClosed()
    {
        List<string> log = new List<string>();
        List<CBFileInfo> created = new List<CBFileInfo>();
        CBHandleInfo inHandler = null;
        IntPtr creatorToken = IntPtr.Zero, originatorToken = IntPtr.Zero;
        NativeStorage native;
        using (CBFSConnect cbfs = Behind.Mounted(out native, c =>
        {
            c.OnCreateFile = (s, f, h, name, access, attributes, share) =>
            {
                created.Add(f);
                // Handle info and originator token can only be read while a handler is running, so
                // they are captured here.
                inHandler = s.GetHandleInfo();
                creatorToken = h.GetCreatorToken();
                originatorToken = s.GetOriginatorToken();
                // ResetTimeout writes the new value straight into the VCB.
                Assert.True(s.ResetTimeout(60000));
            };
            // A second open of the same path raises OnOpenFile with the file info made by
            // OnCreateFile, so the compare is True.
            c.OnOpenFile = (s, f, h, name, access, attributes, share) => log.Add("open " + name + " " + (f == created[0]));
            c.OnCleanupFile = (s, f, h) => log.Add("cleanup");
            c.OnCloseFile = (s, f, h) => log.Add("close " + f.FileName);
        }))
        {
            CBFSCONNECT_CCB* first, second, third;
            Assert.Equal(0u, native.OpenFile("\\a.txt", true, out first));
            Assert.Equal(0u, native.OpenFile("\\a.txt", false, out second, CreateDisposition: 3));
            Assert.Same(cbfs, created[0].Volume);
            Assert.Equal("\\a.txt", created[0].FileName);
            Assert.Same(CBHandleInfoImpl.FromPointer(first->Context), inHandler);
            Assert.Equal(3u, CBHandleInfoImpl.FromPointer(second->Context).CreateDisposition);
            Assert.Equal(new IntPtr(first->CreatorToken), creatorToken);
            Assert.Equal(creatorToken, originatorToken);
            Assert.Equal(60000u, native.Vcb->Timeout);
            // Outside a handler there is no current handle, so the call fails with 5023.
            Assert.Equal(5023, Behind.Code(() => cbfs.GetHandleInfo()));
            Assert.Equal(IntPtr.Zero, cbfs.GetOriginatorToken());
            second->CreatorToken = null;
            // Once the CCB's creator token is cleared, reading it throws 1008.
            Assert.Equal(1008, Behind.Code(() => CBHandleInfoImpl.FromPointer(second->Context).GetCreatorToken()));

            native.Close(first, false);
            // Closing one handle leaves the file info alive with the other handle.
            Assert.Single(((CBFileInfoImpl)created[0]).OpenedHandles());
            native.Close(second, false);
            Assert.Equal(0, ((CBFileInfoImpl)created[0]).RefCnt);
            // After the last close the file info is released, so a new open builds a fresh one.
            Assert.Equal(0u, native.OpenFile("\\a.txt", true, out third));
            Assert.NotSame(created[0], created[1]);
            // Cleanup and close fire once per handle, not once per file.
            Assert.Equal(new[] { "open \\a.txt True", "cleanup", "close \\a.txt", "cleanup", "close \\a.txt" }, log);
        }
    }

    [Fact]
    public void ClosingWithTheDeleteFlagRaisesOnDeleteFile()
    {
        CBFileInfo deleted = null;
        NativeStorage native;
        using (CBFSConnect cbfs = Behind.Mounted(out native, c => c.OnDeleteFile = (s, f) => deleted = f))
        {
            CBFSCONNECT_CCB* handle;
            native.OpenFile("\\kept.txt", true, out handle);
            native.Close(handle, false);
            Assert.Null(deleted);
            native.OpenFile("\\gone.txt", true, out handle);
            native.Close(handle, true);
            Assert.Equal("\\gone.txt", deleted.FileName);
            Assert.True(deleted.DeleteFile);
        }
    }

    [Fact]
    public void HandlerErrorsReachTheDriverAsWin32Codes()
    {
        NativeStorage native;
        using (CBFSConnect cbfs = Behind.Mounted(out native, c => c.OnCreateFile = (s, f, h, name, access, attributes, share) =>
        {
            if (name == "\\denied")
                throw new ECBFSConnectError(5);
            // Any exception that is not ECBFSConnectError reaches the driver as 1359.
            throw new InvalidOperationException();
        }))
        {
            CBFSCONNECT_CCB* handle;
            Assert.Equal(5u, native.OpenFile("\\denied", true, out handle));
            Assert.Equal(1359u, native.OpenFile("\\broken", true, out handle));
            // A failed create leaves no handle registered.
            Assert.Empty(native.Handles);
        }
    }

    [Fact]
    public void OpenedFilesSnapshotListsEachOpenHandle()
    {
        NativeStorage native;
        using (CBFSConnect cbfs = Behind.Mounted(out native))
        {
            CBFSCONNECT_CCB* first, second, third;
            native.OpenFile("\\a.txt", true, out first);
            native.OpenFile("\\a.txt", false, out second, ProcessId: 4242, ProcessName: "editor");
            // After cleanup the second handle is still listed, now with HandleClosed set.
            native.Cleanup(second);
            native.OpenFile("\\dir\\b.txt", true, out third);

            CBOpenedFilesSnapshot snapshot = cbfs.CreateOpenedFilesSnapshot();
            Assert.True(snapshot.GetNextOpenedFile());
            // After the cleanup the file has 1 handle but 2 opens.
            Assert.Equal(new object[] { "\\a.txt", 1u, 2u, false }, new object[] { snapshot.FileName, snapshot.HandleCount, snapshot.OpenCount, snapshot.HandleClosed });
            Assert.Equal((uint)System.Diagnostics.Process.GetCurrentProcess().Id, snapshot.ProcessId);
            Assert.True(snapshot.GetNextOpenedFile());
            Assert.Equal(new object[] { "\\a.txt", "editor", 4242u, true }, new object[] { snapshot.FileName, snapshot.ProcessName, snapshot.ProcessId, snapshot.HandleClosed });
            Assert.True(snapshot.GetNextOpenedFile());
            Assert.Equal("\\dir\\b.txt", snapshot.FileName);
            Assert.False(snapshot.GetNextOpenedFile());
            snapshot.Close();

            // The cleaned-up handle is released, which takes the count from 3 to 2.
            Assert.True(cbfs.ReleaseUnusedFiles());
            Assert.Equal(2, native.Handles.Count);
        }
    }
}
