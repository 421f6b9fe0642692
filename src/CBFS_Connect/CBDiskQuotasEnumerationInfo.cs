using System;
using System.Security.Permissions;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace CBFS_Connect
{
    /// <summary>A disk quotas enumeration context.</summary>
    public abstract class CBDiskQuotasEnumerationInfo
    {
        /// <summary>
        /// Gets or sets the user context.
        /// </summary>
        public abstract IntPtr UserContext
        {
            // The user context is an opaque pointer kept for the caller across quota enumeration
            // calls.
            get;
            set;
        }
    }
}
