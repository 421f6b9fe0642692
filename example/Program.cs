using System;
using System.Threading;
using CBFS_Connect;

/// <summary>
/// One short caller of the component: example.exe [registration key] [product name]. It serves an
/// empty virtual disk at Z: for ten seconds.
/// </summary>
class Program
{
    static int Main(string[] args)
    {
        CBFSConnect.SetRegistrationKey(args.Length > 0 ? args[0] : string.Empty);
        try
        {
            CBFSConnect.Initialize(args.Length > 1 ? args[1] : "Example");
        }
        catch (ECBFSConnectError e)
        {
            Console.WriteLine("Initialize refused: " + e.Message);
            return 1;
        }

        using (CBFSConnect disk = new CBFSConnect())
        {
            disk.OnGetVolumeSize = (CBFSConnect sender, ref long total, ref long available) => { total = 2048; available = 2048; };
            disk.OnGetVolumeLabel = (CBFSConnect sender, ref string label) => label = "Example";
            disk.CreateStorage();
            disk.MountMedia(30000);
            disk.AddMountingPoint("Z:");
            Console.WriteLine("Serving Z: for ten seconds");
            Thread.Sleep(10000);
            disk.DeleteStorage(true);
        }
        return 0;
    }
}
