// Stand-in for pnputil.exe (see README.md): deletes a driver package from the driver
// store of the stand-in host.
using System;
using System.IO;

namespace WinTools
{
   /// <summary>
   /// pnputil commands
   /// </summary>
   static class Pnputil
   {
      /// <summary>
      /// run a command: -d oemN.inf
      /// </summary>
      public static Int32 Run(String[] args)
      {
         if (args.Length != 2 || args[0] != "-d")
         {
            Console.WriteLine("Usage: pnputil -d oemN.inf");
            return 1;
         }
         String package = Path.Combine(Host.DriverStore, Path.GetFileName(args[1]));
         if (!File.Exists(package))
         {
            Console.WriteLine("Deleting the driver package failed : Invalid INF passed as parameter.");
            return 1;
         }
         if (Host.Read("devices.txt").Exists(d => d[3].Equals(Path.GetFileName(args[1]), StringComparison.OrdinalIgnoreCase)))
         {
            Console.WriteLine("Deleting the driver package failed : One or more devices are presently installed using the specified INF.");
            return 1;
         }
         File.Delete(package);
         Console.WriteLine("Driver package deleted successfully.");
         return 0;
      }
   }
}
