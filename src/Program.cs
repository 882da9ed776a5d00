using System;
using StandIn;

namespace HotK2BinObj
{
    /// <summary>
    /// Starts the service on the stand-in server, whose clip library is the folder named by the
    /// first argument ("media" when none is given), and stops it when Enter is pressed.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            string libraryRoot = args.Length > 0 ? args[0] : "media";
            HotK2Bin service;
            try
            {
                service = new HotK2Bin(new StandInServer(libraryRoot), new StandInXfrQueue(libraryRoot));
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
            Console.ReadLine();
            service.StopImportMonitor();
            return 0;
        }
    }
}
