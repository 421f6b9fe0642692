using System;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Security.Permissions;

namespace CBFS_Connect
{
    /// <summary>
    /// Per-file information shared by every handle opened on the same file.
    /// </summary>
    public abstract class CBFileInfo
    {
        /// <definition>
        /// Returns the CBFSConnect object that the file belongs to.
        /// </definition>
        public abstract CBFSConnect Volume
        {
            get;
        }

        /// <definition>
        /// Specifies the full path of the file or directory.
        /// </definition>
        public abstract string FileName
        {
            get;
            set;
        }

        /// <definition>
        /// Use this property to associate additional user context information with the given file.
        /// </definition>
        public abstract IntPtr UserContext
        {
            get;
            set;
        }

        /// <definition>
        /// Whether to delete the file or directory on close.
        /// </definition>
        public abstract bool DeleteFile
        {
            // Marshalled as a one-byte boolean; the setter is internal, so only this library can
            // mark a file for deletion.
            [return: MarshalAs(UnmanagedType.U1)]
            get;
            [param: MarshalAs(UnmanagedType.U1)]
            internal set;
        }
    }
}
