using System;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Security.Permissions;

namespace CBFS_Connect
{
    ///<summary>A named stream enumeration context.</summary>
    public abstract class CBNamedStreamsEnumerationInfo
    {
        /// <summary>
        /// Gets or sets the user context.
        /// </summary>
        public abstract IntPtr UserContext
        {
            // The user context is an opaque pointer the caller owns and carries between
            // enumeration calls.
            get;
            set;
        }
    }
}
