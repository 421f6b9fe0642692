using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Security.Permissions;

namespace CBFS_Connect
{
    /// <summary>
    /// Base for a snapshot of currently open handles; callers step through it with
    /// GetNextOpenedFile and read the current entry through the properties below, then call Close.
    /// </summary>
    public abstract class CBOpenedFilesSnapshot
    {
        /// <definition>
        /// Proceeds to the next open handle to file / directory in the snapshot.
        /// </definition>
        /// <description>
        /// <para>
        /// Returns true if next open handle information is successfully fetched, false otherwise.
        /// </para>
        /// </description>
        [return: MarshalAs(UnmanagedType.U1)]
        public abstract bool GetNextOpenedFile();

        /// <definition>
        /// Closes the open files snapshot.
        /// </definition>
        public abstract void Close();

        /// <definition>
        /// Returns the handle count of the current opened file.
        /// </definition>
        public abstract uint HandleCount
        {
            // Like the other properties here, this describes the entry most recently fetched by
            // GetNextOpenedFile.
            get;
        }

        /// <definition>
        /// Returns the open count of the current opened file.
        /// </definition>
        public abstract uint OpenCount
        {
            get;
        }

        /// <definition>
        /// Returns the file name of the opened file or directory.
        /// </definition>
        public abstract string FileName
        {
            get;
        }

        /// <definition>
        /// Returns the process name of the current opened handle.
        /// </definition>
        public abstract string ProcessName
        {
            get;
        }

        /// <definition>
        /// Returns the identifier of the process that owns the current opened handle.
        /// </definition>
        public abstract uint ProcessId
        {
            get;
        }

        /// <definition>
        /// Returns whether the handle has already been closed.
        /// </definition>
        public abstract bool HandleClosed
        {
            // The getter return is marshalled as a one-byte boolean, matching the
            // GetNextOpenedFile return.
            [return: MarshalAs(UnmanagedType.U1)]
            get;
        }
    }
}
