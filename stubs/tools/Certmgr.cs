// Stand-in for certmgr.exe (see README.md): adds a certificate file to a store of the
// stand-in host (certificates.txt: location, store, file name).
using System;
using System.Collections.Generic;
using System.IO;

namespace WinTools
{
   /// <summary>
   /// certmgr commands
   /// </summary>
   static class Certmgr
   {
      /// <summary>
      /// run a command: -add FILE -s -r LOCATION STORE
      /// </summary>
      public static Int32 Run(String[] args)
      {
         Int32 add = Array.IndexOf(args, "-add");
         Int32 location = Array.IndexOf(args, "-r");
         if (add < 0 || add + 1 >= args.Length || location < 0 || location + 2 >= args.Length || Array.IndexOf(args, "-s") < 0)
         {
            Console.WriteLine("Usage: CertMgr -add CertFile -s -r location StoreName");
            return 1;
         }
         if (!File.Exists(args[add + 1]))
         {
            Console.WriteLine("Error: Can not find the file " + args[add + 1]);
            Console.WriteLine("CertMgr Failed");
            return 1;
         }
         List<String[]> certificates = Host.Read("certificates.txt");
         certificates.Add(new[] { args[location + 1], args[location + 2], Path.GetFileName(args[add + 1]) });
         Host.Write("certificates.txt", certificates);
         Console.WriteLine("CertMgr Succeeded");
         return 0;
      }
   }
}
