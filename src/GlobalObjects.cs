/*
 * Holds one writable static DateTime set to DateTime.MinValue, the starting time values in
 * CbFsEnumerationInfo.
 */
using System;
using System.Security.Permissions;
using System.Runtime.CompilerServices;

unsafe class GlobalObjects
{
    public static DateTime NullDateTime = DateTime.MinValue;
}
