/*
 * Concrete disk-quota enumeration context that keeps whatever pointer-sized value is assigned to
 * UserContext and returns it unchanged, with IntPtr.Zero as its starting value.
 */
using System;
using System.Security.Permissions;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using CBFS_Connect;

internal class CBDiskQuotasEnumerationInfoImpl : CBDiskQuotasEnumerationInfo
{
    IntPtr mUserContext;
    public override IntPtr UserContext
    {
        get
        {
            return mUserContext;
        }
        set
        {
            mUserContext = value;
        }
    }
}
