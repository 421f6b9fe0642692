using System;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Security.Permissions;

namespace CBFS_Connect
{
    /// <summary>
    /// Per-handle information for one open of a file; several may refer to the same CBFileInfo.
    /// </summary>
    public abstract class CBHandleInfo
    {
        /// <summary>
        /// Gets or sets the user context of the open file handle.
        /// </summary>
        public abstract IntPtr UserContext
        {
            get;
            set;
        }

        /// <summary>
        /// Retrieves CreateDisposition specified by CreateFile. 
        /// </summary>
        public abstract uint CreateDisposition
        {
            get;
        }

        /// <summary>
        /// Contains the original unfiltered desired access requested by the user.
        /// </summary>
        public abstract uint OriginalDesiredAccess
        {
            get;
        }

        /// <summary>
        /// Returns the name of the process that opened the current handle.
        /// </summary>
        public virtual string GetCreatorProcessName()
        {
            // The base returns an empty name, a zero id and a zero token; derived classes that can
            // reach the creator override these.
            return string.Empty;
        }

        /// <summary>
        /// Returns the identifier of the process that opened the current handle.
        /// </summary>
        public virtual uint GetCreatorProcessId()
        {
            return 0;
        }

        /// <summary>
        /// Returns the identifier of the thread that opened the current handle.
        /// </summary>
        public virtual uint GetCreatorThreadId()
        {
            return 0;
        }

        /// <summary>
        /// Creator process security token.
        /// </summary>
        public virtual IntPtr GetCreatorToken()
        {
            // A zero pointer here means no token is available from this base implementation.
            return IntPtr.Zero;
        }
    }
}
