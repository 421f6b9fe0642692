using System;
using System.Reflection;
using CBFS_Connect;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Tests begin behind the licence check, which no key passes here: Licence is the one place that
/// sets the component's private mInitialized flag.
/// </summary>
static class Behind
{
    public static void Licence(bool Initialized = true)
    {
        typeof(CBFSConnect).GetField("mInitialized", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, Initialized);
    }

    /// <summary>
    /// A component with a created storage, set up first by Setup, and that storage's native side.
    /// </summary>
    public static CBFSConnect Storage(out NativeStorage Native, Action<CBFSConnect> Setup = null)
    {
        Licence();
        CBFSConnect cbfs = new CBFSConnect();
        Guid guid = Guid.NewGuid();
        cbfs.StorageGuid = guid;
        if (Setup != null)
            Setup(cbfs);
        cbfs.CreateStorage();
        Native = Module1.FindStorage(guid);
        return cbfs;
    }

    public static CBFSConnect Mounted(out NativeStorage Native, Action<CBFSConnect> Setup = null)
    {
        CBFSConnect cbfs = Storage(out Native, Setup);
        cbfs.MountMedia(0);
        return cbfs;
    }

    public static int Code(Action Call)
    {
        return Assert.Throws<ECBFSConnectError>(Call).ErrorCode;
    }
}
