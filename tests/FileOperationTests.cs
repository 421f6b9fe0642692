using System;
using System.Collections.Generic;
using CBFS_Connect;
using Xunit;

/// <summary>
/// Drives the storage callbacks straight through their native delegates and checks both the status
/// code the driver sees and what each event handler received.
/// </summary>
public unsafe class FileOperationTests
{
    [Fact]
    public void SizesAttributesAndTimesAreSet()
    {
        List<string> log = new List<string>();
        NativeStorage native;
        using (CBFSConnect cbfs = Behind.Mounted(out native, c =>
        {
            // Each size event logs its own prefix so the final assert also proves the three calls
            // arrive in order.
            c.OnSetAllocationSize = (s, f, size) => log.Add("allocation " + size);
            c.OnSetEndOfFile = (s, f, size) => log.Add("end " + size);
            c.OnSetValidDataLength = (s, f, size) => log.Add("valid " + size);
            c.OnSetFileAttributes = (s, f, h, creation, access, write, change, attributes) =>
                log.Add(f.FileName + " " + (creation == GlobalObjects.NullDateTime) + " " + write.Year + " " + attributes);
        }))
        {
            CBFSCONNECT_CCB* h;
            native.OpenFile("\\f", true, out h);
            _LARGE_INTEGER size, none, time;
            size.QuadPart = 4096;
            Assert.Equal(0u, native.Callback<CBSetAllocationSizeFuncADSwitchDelegate>(native.Callbacks.SetAllocationSize)(native.Context, h->Fcb, &size));
            size.QuadPart = 100;
            native.Callback<CBSetEndOfFileFuncADSwitchDelegate>(native.Callbacks.SetEndOfFile)(native.Context, h->Fcb, &size);
            size.QuadPart = 50;
            native.Callback<CBSetValidDataLengthFuncADSwitchDelegate>(native.Callbacks.SetValidDataLength)(native.Context, h->Fcb, &size);
            none.QuadPart = 0;
            // Only the write time is set, so the handler must turn the other three zero times into
            // NullDateTime.
            time.QuadPart = new DateTime(2025, 6, 1, 0, 0, 0, DateTimeKind.Utc).ToFileTimeUtc();
            Assert.Equal(0u, native.Callback<CBSetFileAttributesFuncADSwitchDelegate>(native.Callbacks.SetFileAttributes)(native.Context,
                h->Fcb, h, &none, &none, &time, &none, 0x20));
            Assert.Equal(new[] { "allocation 4096", "end 100", "valid 50", "\\f True 2025 32" }, log);
        }
    }

    [Fact]
    public void DeleteRenameAndEmptyDirectoryChecksFollowTheHandlers()
    {
        List<string> renamed = new List<string>();
        NativeStorage native;
        using (CBFSConnect cbfs = Behind.Mounted(out native, c =>
        {
            // Setting the flag to false is what turns into status 5 below; no exception is needed.
            c.OnCanFileBeDeleted = (CBFSConnect s, CBFileInfo f, CBHandleInfo h, ref bool can) => can = f.FileName != "\\keep";
            c.OnRenameOrMoveFile = (s, f, name, replace) =>
            {
                // Only a rename without the replace flag onto the taken name fails, so the same
                // target is tried both ways below.
                if (!replace && name == "\\dir\\taken")
                    throw new ECBFSConnectError(183);
                renamed.Add(f.FileName + ">" + name);
            };
            c.OnIsDirectoryEmpty = (CBFSConnect s, CBFileInfo d, ref bool empty) => empty = d.FileName == "\\empty";
        }))
        {
            CBFSCONNECT_CCB* keep, other, empty;
            native.OpenFile("\\keep", true, out keep);
            native.OpenFile("\\other", true, out other);
            native.OpenFile("\\empty", true, out empty);
            CBCanFileBeDeletedFuncADSwitchDelegate canDelete = native.Callback<CBCanFileBeDeletedFuncADSwitchDelegate>(native.Callbacks.CanFileBeDeleted);
            // "\keep" is refused by the handler, so the driver gets 5; any other name gets 0.
            Assert.Equal(5u, canDelete(native.Context, keep->Fcb, keep));
            Assert.Equal(0u, canDelete(native.Context, other->Fcb, other));

            CBRenameOrMoveFileFuncADSwitchDelegate rename = native.Callback<CBRenameOrMoveFileFuncADSwitchDelegate>(native.Callbacks.RenameOrMoveFile);
            fixed (char* renamedName = "\\renamed")
                Assert.Equal(0u, rename(native.Context, other->Fcb, renamedName, 8, 0));
            fixed (char* taken = "\\dir\\taken")
            {
                // Replace flag 0: the handler's error code 183 passes through unchanged and the
                // file keeps its name.
                Assert.Equal(183u, rename(native.Context, other->Fcb, taken, 10, 0));
                // Replace flag 1 lets the same rename through.
                Assert.Equal(0u, rename(native.Context, other->Fcb, taken, 10, 1));
            }
            // A successful rename updates the FileName on the shared file info, so the next rename
            // starts from the new name.
            Assert.Equal("\\dir\\taken", CBFileInfoImpl.FromPointer(other->Fcb->Context).FileName);
            // The second entry starts from "\renamed", which proves the first rename was kept on
            // the file info.
            Assert.Equal(new[] { "\\other>\\renamed", "\\renamed>\\dir\\taken" }, renamed);

            CBIsDirectoryEmptyFuncADSwitchDelegate isEmpty = native.Callback<CBIsDirectoryEmptyFuncADSwitchDelegate>(native.Callbacks.IsDirectoryEmpty);
            Assert.Equal(0u, isEmpty(native.Context, empty->Fcb));
            // Any directory the handler does not report as empty is answered with 145.
            Assert.Equal(145u, isEmpty(native.Context, keep->Fcb));
        }
    }

    [Fact]
    public void NamesByIdAndSecurityDescriptorsFillSizedBuffers()
    {
        byte[] descriptor = { 1, 2, 3, 4, 5, 6 }, written = null;
        NativeStorage native;
        using (CBFSConnect cbfs = Behind.Mounted(out native, c =>
        {
            c.OnGetFileNameByFileId = (CBFSConnect s, long id, ref string name) =>
            {
                if (id != 7)
                    throw new ECBFSConnectError(2);
                name = "\\found.txt";
            };
            c.OnGetFileSecurity = (CBFSConnect s, CBFileInfo f, CBHandleInfo h, uint information, byte[] buffer, ref uint needed) =>
            {
                needed = (uint)descriptor.Length;
                // The handler always reports the size it needs and only copies when the buffer is
                // large enough.
                if (buffer.Length >= descriptor.Length)
                    descriptor.CopyTo(buffer, 0);
            };
            c.OnSetFileSecurity = (s, f, h, information, buffer) => written = buffer;
        }))
        {
            // The buffer holds 20 characters, but the length passed in is what is treated as its
            // capacity.
            char* name = stackalloc char[20];
            ushort length = 4;
            _LARGE_INTEGER id;
            id.QuadPart = 7;
            CBGetFileNameByFileIdFuncADSwitchDelegate byId = native.Callback<CBGetFileNameByFileIdFuncADSwitchDelegate>(native.Callbacks.GetFileNameByFileId);
            // A capacity of 4 is too small for "\found.txt", so the call answers 122 and writes
            // back the 10 characters it needs.
            Assert.Equal(122u, byId(native.Context, id, name, &length));
            Assert.Equal(10, length);
            length = 20;
            // The same call with capacity 20 succeeds, and length now holds the character count of
            // the name.
            Assert.Equal(0u, byId(native.Context, id, name, &length));
            Assert.Equal("\\found.txt", new string(name, 0, length));
            id.QuadPart = 8;
            // An unknown id makes the handler throw code 2, and that code reaches the driver.
            Assert.Equal(2u, byId(native.Context, id, name, &length));

            CBFSCONNECT_CCB* h;
            native.OpenFile("\\secure", true, out h);
            byte* buffer = stackalloc byte[8];
            uint needed;
            CBGetFileSecurityFuncADSwitchDelegate get = native.Callback<CBGetFileSecurityFuncADSwitchDelegate>(native.Callbacks.GetFileSecurity);
            // Only 2 bytes are offered, so the call answers 122 and reports that 6 are needed.
            Assert.Equal(122u, get(native.Context, h->Fcb, h, 4, buffer, 2, &needed));
            Assert.Equal(6u, needed);
            Assert.Equal(0u, get(native.Context, h->Fcb, h, 4, buffer, 8, &needed));
            // The last of the six descriptor bytes must land at index 5.
            Assert.Equal(6, buffer[5]);
            // Only the 3 bytes named by the length reach the handler, not the whole 8-byte buffer.
            Assert.Equal(0u, native.Callback<CBSetFileSecurityFuncADSwitchDelegate>(native.Callbacks.SetFileSecurity)(native.Context, h->Fcb, h, 4, buffer, 3));
            Assert.Equal(new byte[] { 1, 2, 3 }, written);
        }
    }

    [Fact]
    public void NamedStreamsAreListedUntilTheHandleClosesTheListing()
    {
        int closed = 0;
        NativeStorage native;
        using (CBFSConnect cbfs = Behind.Mounted(out native, c =>
        {
            c.OnEnumerateNamedStreams = (CBFSConnect s, CBFileInfo f, CBHandleInfo h, CBNamedStreamsEnumerationInfo e, ref bool found,
                ref string name, ref long size, ref long allocation) =>
            {
                // UserContext works as a counter kept across calls; it starts at zero for a new
                // listing.
                int next = (int)e.UserContext;
                // Entries 0 and 1 are reported; on the third call found is false.
                found = next < 2;
                name = ":s" + next;
                size = 10 * next;
                e.UserContext = new IntPtr(next + 1);
            };
            c.OnCloseNamedStreamsEnumeration = (s, f, e) => closed++;
        }))
        {
            CBFSCONNECT_CCB* h;
            native.OpenFile("\\streams", true, out h);
            // The name buffer holds 8 characters; the ":sN" names fit.
            char* name = stackalloc char[8];
            uint length;
            _LARGE_INTEGER size, allocation;
            CBEnumerateNamedStreamsFuncADSwitchDelegate next = native.Callback<CBEnumerateNamedStreamsFuncADSwitchDelegate>(native.Callbacks.EnumerateNamedStreams);
            Assert.Equal(0u, next(native.Context, h->Fcb, h, 8, name, &length, &size, &allocation));
            Assert.Equal(":s0", new string(name, 0, (int)length));
            Assert.Equal(0u, next(native.Context, h->Fcb, h, 8, name, &length, &size, &allocation));
            Assert.Equal(":s1", new string(name, 0, (int)length));
            // The size of ":s1" is 10 * 1.
            Assert.Equal(10, size.QuadPart);
            // With no entry left, the driver gets 18, but the listing stays open.
            Assert.Equal(18u, next(native.Context, h->Fcb, h, 8, name, &length, &size, &allocation));
            Assert.Equal(0, closed);
            // The close event fires only when the handle that owns the listing is closed.
            native.Close(h, false);
            Assert.Equal(1, closed);
        }
    }

    [Fact]
    public void HardLinksAreListedIntoTheBufferAndCreated()
    {
        int closed = 0;
        string created = null;
        NativeStorage native;
        using (CBFSConnect cbfs = Behind.Mounted(out native, c =>
        {
            c.OnEnumerateHardLinks = (CBFSConnect s, CBFileInfo f, CBHandleInfo h, CBHardLinksEnumerationInfo e, ref bool found,
                ref string name, ref long parent) =>
            {
                // UserContext counts the calls the same way as in the named stream listing.
                int next = (int)e.UserContext;
                found = next < 2;
                name = next == 0 ? "a.txt" : "link.txt";
                parent = 5 + next;
                e.UserContext = new IntPtr(next + 1);
            };
            c.OnCloseHardLinksEnumeration = (s, f, e) => closed++;
            c.OnCreateHardLink = (s, f, h, name) => created = f.FileName + ">" + name;
        }))
        {
            CBFSCONNECT_CCB* h;
            native.OpenFile("\\a.txt", true, out h);
            byte* buffer = stackalloc byte[64];
            uint required;
            CBGetHardLinksFuncADSwitchDelegate links = native.Callback<CBGetHardLinksFuncADSwitchDelegate>(native.Callbacks.GetHardLinks);
            // 16 bytes cannot hold both links, so the call answers 122 and reports the full 64
            // bytes.
            Assert.Equal(122u, links(native.Context, h->Fcb, h, buffer, 16, &required));
            Assert.Equal(64u, required);
            Assert.Equal(0u, links(native.Context, h->Fcb, h, buffer, 64, &required));
            // The listing is closed inside GetHardLinks itself, once per call, so the two calls
            // give 2.
            Assert.Equal(2, closed);
            // Each entry is next-entry offset (4 bytes), name length in characters (4), parent id
            // (8), then the name. "a.txt" takes 16 + 10 bytes, rounded up to 32; "link.txt" takes
            // 16 + 16 = 32. That gives 64 in all, and offset 0 marks the last entry.
            Assert.Equal(new uint[] { 32, 5, 0, 8 }, new[] { *(uint*)buffer, *(uint*)(buffer + 4), *(uint*)(buffer + 32), *(uint*)(buffer + 36) });
            Assert.Equal(6, *(long*)(buffer + 40));
            Assert.Equal("link.txt", new string((char*)(buffer + 48), 0, 8));

            fixed (char* link = "\\b.txt")
                Assert.Equal(0u, native.Callback<CBCreateHardLinkFuncADSwitchDelegate>(native.Callbacks.CreateHardLink)(native.Context, h->Fcb, h, link, 6));
            Assert.Equal("\\a.txt>\\b.txt", created);
        }
    }

    [Fact]
    public void QuotasAreListedOnAVolumeHandleAndSet()
    {
        int closed = 0;
        List<string> set = new List<string>();
        NativeStorage native;
        using (CBFSConnect cbfs = Behind.Mounted(out native, c =>
        {
            c.OnQueryQuotas = (CBFSConnect s, CBHandleInfo h, CBDiskQuotasEnumerationInfo e, byte[] sid, ref bool found, ref long used,
                ref long threshold, ref long limit, byte[] sidOut) =>
            {
                // Only the first call finds an entry, because UserContext is zero only before the
                // handler has set it.
                found = e.UserContext == IntPtr.Zero;
                used = 100;
                limit = 1000;
                // The handler writes into the SID buffer the driver passed in, so sid[0] is read
                // straight from native memory.
                sidOut[0] = 9;
                e.UserContext = new IntPtr(1);
            };
            c.OnCloseQuotasEnumeration = (s, e) => closed++;
            c.OnSetQuotas = (s, h, sid, threshold, limit) => set.Add(sid.Length + " " + limit);
            c.OnQueryQuotasControlInformation = (CBFSConnect s, CBHandleInfo h, ref long threshold, ref long limit, ref uint flags) =>
            {
                threshold = 1;
                limit = 2;
                flags = 3;
            };
            c.OnSetQuotasControlInformation = (s, h, threshold, limit, flags) => set.Add(threshold + " " + limit + " " + flags);
        }))
        {
            CBFSCONNECT_CCB* volume;
            native.OpenVolume(out volume);
            uint found, flags;
            _LARGE_INTEGER used, threshold, limit;
            byte* sid = stackalloc byte[4];
            CBQueryQuotasFuncADSwitchDelegate query = native.Callback<CBQueryQuotasFuncADSwitchDelegate>(native.Callbacks.QueryQuotas);
            Assert.Equal(0u, query(native.Context, volume, null, 0, &found, &used, &threshold, &limit, sid, 4));
            // found is passed back as 1 for true.
            Assert.Equal(new long[] { 1, 100, 1000, 9 }, new long[] { found, used.QuadPart, limit.QuadPart, sid[0] });
            Assert.Equal(0u, query(native.Context, volume, null, 0, &found, &used, &threshold, &limit, sid, 4));
            // The second query ends the listing with status 0 and found 0, not with an error code.
            Assert.Equal(0u, found);

            Assert.Equal(0u, native.Callback<CBSetQuotasFuncADSwitchDelegate>(native.Callbacks.SetQuotas)(native.Context, volume, sid, 4, &threshold, &limit));
            Assert.Equal(0u, native.Callback<CBQueryQuotasControlInformationFuncADSwitchDelegate>(native.Callbacks.QueryQuotasControlInformation)(
                native.Context, volume, &threshold, &limit, &flags));
            Assert.Equal(new long[] { 1, 2, 3 }, new long[] { threshold.QuadPart, limit.QuadPart, flags });
            Assert.Equal(0u, native.Callback<CBSetQuotasControlInformationFuncADSwitchDelegate>(native.Callbacks.SetQuotasControlInformation)(
                native.Context, volume, &threshold, &limit, 7));
            // The SID reaches OnSetQuotas as a 4-byte array.
            Assert.Equal(new[] { "4 1000", "1 2 7" }, set);

            native.Close(volume, false);
            // The quota listing is tied to the volume handle and is closed when that handle
            // closes.
            Assert.Equal(1, closed);
        }
    }

    [Fact]
    public void ReparsePointsAreSetReadAndDeleted()
    {
        byte[] stored = null;
        NativeStorage native;
        using (CBFSConnect cbfs = Behind.Mounted(out native, c =>
        {
            c.OnSetReparsePoint = (s, f, h, buffer) => stored = buffer;
            c.OnGetReparsePoint = (CBFSConnect s, CBFileInfo f, CBHandleInfo h, byte[] buffer, ref uint length) =>
            {
                // The handler reports the stored length before checking whether the buffer can
                // hold it.
                length = (uint)stored.Length;
                if (buffer.Length >= stored.Length)
                    stored.CopyTo(buffer, 0);
            };
            c.OnGetReparseData = (CBFSConnect s, string name, byte[] data, ref uint length) =>
            {
                length = name == "\\link" ? (uint)stored.Length : 0;
                // A zero length copies nothing.
                Array.Copy(stored, data, length);
            };
            c.OnDeleteReparsePoint = (s, f, h, buffer) => stored = null;
        }))
        {
            CBFSCONNECT_CCB* h;
            native.OpenFile("\\link", true, out h);
            byte* data = stackalloc byte[4];
            byte* read = stackalloc byte[8];
            data[3] = 42;
            uint length = 2;
            Assert.Equal(0u, native.Callback<CBSetReparsePointFuncADSwitchDelegate>(native.Callbacks.SetReparsePoint)(native.Context, h->Fcb, h, data, 4));
            CBGetReparsePointFuncADSwitchDelegate get = native.Callback<CBGetReparsePointFuncADSwitchDelegate>(native.Callbacks.GetReparsePoint);
            // A capacity of 2 is too small for the 4 stored bytes, so the call answers 122 and
            // length is set to 4.
            Assert.Equal(122u, get(native.Context, h->Fcb, h, read, &length));
            Assert.Equal(4u, length);
            length = 8;
            Assert.Equal(0u, get(native.Context, h->Fcb, h, read, &length));
            Assert.Equal(42, read[3]);
            // This is cleared so the check below proves GetReparseData copied the data again.
            read[3] = 0;
            fixed (char* name = "\\link")
                Assert.Equal(0u, native.Callback<CBGetReparseDataFuncADSwitchDelegate>(native.Callbacks.GetReparseData)(native.Context, name, 5, read, &length));
            // Both the length and the data come back from the by-name path, which needs no open
            // handle.
            Assert.Equal(new object[] { 4u, (byte)42 }, new object[] { length, read[3] });
            Assert.Equal(0u, native.Callback<CBDeleteReparsePointFuncADSwitchDelegate>(native.Callbacks.DeleteReparsePoint)(native.Context, h->Fcb, h, data, 4));
            Assert.Null(stored);
        }
    }

    [Fact]
    public void FsctlAnswersWithOutputBytesAndRangesAreLockedAndUnlocked()
    {
        List<string> locks = new List<string>();
        NativeStorage native;
        using (CBFSConnect cbfs = Behind.Mounted(out native, c =>
        {
            c.OnFsctl = (CBFSConnect s, CBFileInfo f, CBHandleInfo h, uint code, byte[] input, byte[] output, ref uint returned) =>
            {
                // The output byte is 40 + 2 = 42, so the input byte and the control code must both
                // arrive intact.
                output[0] = (byte)(input[0] + code);
                returned = 1;
            };
            c.OnLockFile = (s, f, h, offset, length, key, exclusive, immediately) => locks.Add("lock " + offset + " " + length + " " + key + " " + exclusive + " " + immediately);
            c.OnUnlockFile = (s, f, h, offset, length, key) => locks.Add("unlock " + offset + " " + length + " " + key);
        }))
        {
            CBFSCONNECT_CCB* h;
            native.OpenFile("\\f", true, out h);
            byte input = 40, output = 0;
            uint returned;
            Assert.Equal(0u, native.Callback<CBFsctlFuncADSwitchDelegate>(native.Callbacks.Fsctl)(native.Context, h->Fcb, h, 2, &input, 1, &output, 1, &returned));
            Assert.Equal(new uint[] { 1, 42 }, new uint[] { returned, output });

            _LARGE_INTEGER offset, length;
            offset.QuadPart = 100;
            length.QuadPart = 10;
            // The flags 1 and 0 reach the handler as true and false, in that order.
            native.Callback<CBLockFileFuncADSwitchDelegate>(native.Callbacks.LockFile)(native.Context, h->Fcb, h, &offset, &length, 3, 1, 0);
            native.Callback<CBUnlockFileFuncADSwitchDelegate>(native.Callbacks.UnlockFile)(native.Context, h->Fcb, h, &offset, &length, 3);
            Assert.Equal(new[] { "lock 100 10 3 True False", "unlock 100 10 3" }, locks);
        }
    }
}
