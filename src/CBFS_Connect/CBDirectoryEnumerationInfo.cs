using System;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Security.Permissions;

namespace CBFS_Connect
{
    ///<summary>A directory enumeration context.</summary>
    public abstract class CBDirectoryEnumerationInfo
    {
        /// <summary>
        /// Gets or sets the user context.
        /// </summary>
        public abstract IntPtr UserContext
        {
            // The user context is an opaque pointer the caller owns; this library only stores and
            // returns it.
            get;
            set;
        }
    }
}
