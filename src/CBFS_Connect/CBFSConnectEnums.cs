using System;

namespace CBFS_Connect
{
    /// <summary>
    /// The kind of device a storage is created as; a PnP disk may unmount its media only when it
    /// is removable.
    /// </summary>
    public enum CBStorageType
    {
        stDisk = 0,
        stDiskPnP = 1
    }

    /// <summary>
    /// The file cache used while FileCacheEnabled is set: second-level maps to native 1 and user
    /// to native 2.
    /// </summary>
    public enum CBFileCacheType
    {
        fctSecondLevel = 0,
        fctUser = 1
    }

    /// <summary>
    /// How the USN journal of the volume is handled: emulate is native 0 and bypass is native 1.
    /// </summary>
    public enum CBHandleUSNJournalPolicy
    {
        hjpEmulate = 0,
        hjpBypass = 1
    }

    /// <summary>
    /// The access a granted or denied process entry applies to; passed to the native call as is.
    /// </summary>
    [Flags]
    public enum CBDesiredAccess
    {
        daRead = 1,
        daWrite = 2
    }

    /// <summary>
    /// The change reported by NotifyDirectoryChange, with the native action codes.
    /// </summary>
    public enum CBNotifyFileAction
    {
        fanAdded = 1,
        fanRemoved = 2,
        fanModified = 3
    }
}
