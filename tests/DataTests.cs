using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using CBFS_Connect;
using Xunit;

public unsafe class DataTests
{
    [Fact]
    public void FileInfoIsReadIntoTheNativeAttributes()
    {
        DateTime written = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        NativeStorage native;
        using (CBFSConnect cbfs = Behind.Mounted(out native, c => c.OnGetFileInfo = (CBFSConnect s, string name, ref DateTime creation,
            ref DateTime access, ref DateTime write, ref DateTime change, ref long eof, ref long allocation, ref long id,
            ref uint attributes, ref uint tag, ref string shortName, ref string realName) =>
        {
            write = written;
            eof = 10;
            allocation = 512;
            id = 77;
            attributes = 0x20;
            tag = 0xA000000C;
            shortName = "REPORT~1.TXT";
            realName = name.ToUpperInvariant();
        }))
        {
            _CBFSCONNECT_FILE_ATTRIBUTES attributes;
            char* shortName = stackalloc char[12];
            char* realName = stackalloc char[8];
            ushort shortLength = 12, realLength = 8;
            // 11 is the char count of "\report.txt", passed with the name pointer.
            fixed (char* name = "\\report.txt")
                Assert.Equal(0u, native.Callback<CBGetFileAttributesFuncADSwitchDelegate>(native.Callbacks.GetFileAttributes)(
                    native.Context, name, 11, &attributes, shortName, &shortLength, realName, &realLength));
            // The handler never sets the creation time, so it reads back as 0. Written times
            // arrive as UTC file times.
            Assert.Equal(new long[] { 0, written.ToFileTimeUtc(), 10, 512, 77 },
                new long[] { attributes.CreationTime, attributes.LastWriteTime, attributes.EndOfFile, attributes.AllocationSize, attributes.FileId });
            Assert.Equal(new uint[] { 0x20, 0xA000000C }, new uint[] { attributes.FileAttributes, attributes.ReparseTag });
            Assert.Equal("REPORT~1.TXT", new string(shortName, 0, shortLength));
            Assert.Equal("\\REPORT.", new string(realName, 0, realLength));
        }
    }

    /// <summary>
    /// Writes "hello" at 2 through the driver into a file, then reads 7 bytes from 0.
    /// </summary>
    static string WriteThenRead(NativeStorage Native)
    {
        CBFSCONNECT_CCB* handle;
        Native.OpenFile("\\data.bin", true, out handle);
        _LARGE_INTEGER position;
        position.QuadPart = 2;
        uint done;
        byte[] buffer = new byte[7];
        fixed (byte* data = System.Text.Encoding.ASCII.GetBytes("hello"))
            Assert.Equal(0u, Native.Callback<CBWriteFileFuncADSwitchDelegate>(Native.Callbacks.WriteFile)(Native.Context, handle->Fcb, &position, data, 5, &done));
        Assert.Equal(5u, done);
        position.QuadPart = 0;
        fixed (byte* data = buffer)
            Assert.Equal(0u, Native.Callback<CBReadFileFuncADSwitchDelegate>(Native.Callbacks.ReadFile)(Native.Context, handle->Fcb, &position, data, 7, &done));
        Assert.Equal(7u, done);
        return System.Text.Encoding.ASCII.GetString(buffer);
    }

    [Fact]
    public void DataWrittenThroughOneHandlerKindIsReadBackThroughTheOther()
    {
        // Ten bytes leave room for "hello" written at 2, which ends at index 7.
        byte[] file = System.Text.Encoding.ASCII.GetBytes("..........");
        NativeStorage native;
        using (CBFSConnect cbfs = Behind.Mounted(out native, c =>
        {
            c.OnWriteFile = (CBFSConnect s, CBFileInfo f, long position, byte[] buffer, ref uint written) =>
            {
                Array.Copy(buffer, 0, file, position, buffer.Length);
                written = (uint)buffer.Length;
            };
            // This handler throws, so the expected result holds only if the native read handler is
            // used whenever both are set.
            c.OnReadFile = (CBFSConnect s, CBFileInfo f, long position, byte[] buffer, ref uint read) => { throw new InvalidOperationException(); };
            c.OnReadFileNative = (CBFSConnect s, CBFileInfo f, long position, IntPtr buffer, uint count, ref uint read) =>
            {
                Marshal.Copy(file, (int)position, buffer, (int)count);
                read = count;
            };
        }))
            Assert.Equal("..hello", WriteThenRead(native));

        file = System.Text.Encoding.ASCII.GetBytes("----------");
        using (CBFSConnect cbfs = Behind.Mounted(out native, c =>
        {
            // Likewise, the byte-array write handler throws, so the write must go through the
            // native handler.
            c.OnWriteFile = (CBFSConnect s, CBFileInfo f, long position, byte[] buffer, ref uint written) => { throw new InvalidOperationException(); };
            c.OnWriteFileNative = (CBFSConnect s, CBFileInfo f, long position, IntPtr buffer, uint count, ref uint written) =>
            {
                Marshal.Copy(buffer, file, (int)position, (int)count);
                written = count;
            };
            c.OnReadFile = (CBFSConnect s, CBFileInfo f, long position, byte[] buffer, ref uint read) =>
            {
                Array.Copy(file, position, buffer, 0, buffer.Length);
                read = (uint)buffer.Length;
            };
        }))
            Assert.Equal("--hello", WriteThenRead(native));
    }

    [Fact]
    public void DirectoryIsListedOneEntryPerCallAndClosedWithItsHandle()
    {
        string[] entries = { "a.txt", "a-name-longer-than-the-buffer.txt", "c.txt" };
        List<string> calls = new List<string>();
        NativeStorage native;
        using (CBFSConnect cbfs = Behind.Mounted(out native, c =>
        {
            c.OnEnumerateDirectory = (CBFSConnect s, CBFileInfo dir, CBHandleInfo h, CBDirectoryEnumerationInfo e, string mask,
                uint index, bool restart, ref bool found, ref string name, ref string shortName, ref DateTime creation,
                ref DateTime access, ref DateTime write, ref DateTime change, ref long eof, ref long allocation, ref long id,
                ref uint attributes, ref uint tag) =>
            {
                // UserContext carries the next entry index between calls, and a restart resets it
                // to 0.
                int next = restart ? 0 : (int)e.UserContext;
                calls.Add(dir.FileName + " " + mask + " " + next);
                // Only "\full" has entries, so "\empty" reports nothing found on its first call.
                found = dir.FileName == "\\full" && next < entries.Length;
                if (found)
                {
                    name = entries[next];
                    eof = next;
                }
                e.UserContext = new IntPtr(next + 1);
            };
            c.OnCloseDirectoryEnumeration = (s, dir, e) => calls.Add("closed " + dir.FileName);
        }))
        {
            CBFSCONNECT_CCB* full, empty;
            native.OpenFile("\\full", true, out full);
            native.OpenFile("\\empty", true, out empty);
            // These buffers are shared by every call below, so each assertion reads what the
            // latest call left.
            char* name = stackalloc char[40];
            char* shortName = stackalloc char[12];
            uint* nameLength = stackalloc uint[1];
            byte* shortLength = stackalloc byte[1];
            _CBFSCONNECT_FILE_ATTRIBUTES* attributes = stackalloc _CBFSCONNECT_FILE_ATTRIBUTES[1];
            Func<IntPtr, uint, uint, uint> next = (handle, flags, capacity) =>
            {
                CBFSCONNECT_CCB* ccb = (CBFSCONNECT_CCB*)handle;
                using (native.Request(ccb))
                fixed (char* mask = "*.txt")
                    return native.Callback<CBEnumerateDirectoryFuncADSwitchDelegate>(native.Callbacks.EnumerateDirectory)(native.Context,
                        ccb->Fcb, ccb, mask, 5, flags, 0, capacity, name, nameLength, shortName, shortLength, attributes);
            };

            Assert.Equal(0u, next(new IntPtr(full), 1, 20));
            Assert.Equal("a.txt", new string(name, 0, (int)*nameLength));
            // A capacity of 20 chars cannot hold the 33-char name. The call fails and reports the
            // needed length in nameLength.
            Assert.Equal(122u, next(new IntPtr(full), 0, 20));
            Assert.Equal(33u, *nameLength);
            // The retry with room for 40 returns the held entry without calling the handler again.
            // The log has one call for index 1, and EndOfFile 1 shows it is that entry.
            Assert.Equal(0u, next(new IntPtr(full), 0, 40));
            Assert.Equal("a-name-longer-than-the-buffer.txt", new string(name, 0, (int)*nameLength));
            Assert.Equal(1, attributes->EndOfFile);
            Assert.Equal(0u, next(new IntPtr(full), 0, 40));
            Assert.Equal("c.txt", new string(name, 0, (int)*nameLength));
            // Index 3 is past the end. An exhausted listing returns a different code than the
            // empty directory below.
            Assert.Equal(18u, next(new IntPtr(full), 0, 40));
            Assert.Equal(2u, next(new IntPtr(empty), 1, 40));

            // Closing each handle ends its enumeration, so the close entries follow all listing
            // calls, in close order.
            native.Close(full, false);
            native.Close(empty, false);
            Assert.Equal(new[] { "\\full *.txt 0", "\\full *.txt 1", "\\full *.txt 2", "\\full *.txt 3", "\\empty *.txt 0",
                "closed \\full", "closed \\empty" }, calls);
        }
    }

    [Fact]
    public void FilesAndTheVolumeAreFlushed()
    {
        List<string> flushed = new List<string>();
        NativeStorage native;
        using (CBFSConnect cbfs = Behind.Mounted(out native, c => c.OnFlushFile = (s, f) => flushed.Add(f == null ? "volume" : f.FileName)))
        {
            CBFSCONNECT_CCB* handle;
            native.OpenFile("\\log.txt", true, out handle);
            CBFlushFuncADSwitchDelegate flush = native.Callback<CBFlushFuncADSwitchDelegate>(native.Callbacks.Flush);
            Assert.Equal(0u, flush(native.Context, handle->Fcb));
            // A null file block flushes the volume, and the handler sees it as a null file.
            Assert.Equal(0u, flush(native.Context, null));
            Assert.Equal(new[] { "\\log.txt", "volume" }, flushed);
        }
    }
}
