using System;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Security.Permissions;

namespace CBFS_Connect
{
    ///<summary>A hard link enumeration context.</summary>
    public abstract class CBHardLinksEnumerationInfo
    {
        /// <summary>
        /// Gets or sets the user context.
        /// </summary>
        public abstract IntPtr UserContext
        {
            // The user context is an opaque pointer kept for the caller across hard link
            // enumeration calls.
            get;
            set;
        }
    }
}
