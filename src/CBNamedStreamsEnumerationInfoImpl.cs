/*
 * Concrete named-stream enumeration context that keeps whatever pointer-sized value is assigned to
 * UserContext and returns it unchanged, with IntPtr.Zero as its starting value.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Security.Permissions;
using CBFS_Connect;

internal class CBNamedStreamsEnumerationInfoImpl : CBNamedStreamsEnumerationInfo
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
