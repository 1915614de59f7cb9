// Stand-ins for the Windows tools that the setup runs (see README.md): this one program
// acts as the tool its file is named after, on the state of the stand-in host.
using System;
using System.IO;
using System.Reflection;

namespace WinTools
{
   /// <summary>
   /// runs the tool named by the file name
   /// </summary>
   static class Program
   {
      /// <summary>
      /// entry point: returns the tool's exit code
      /// </summary>
      static Int32 Main(String[] args)
      {
         String tool = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location).ToLowerInvariant();
         switch (tool)
         {
            case "devcon":
               return Devcon.Run(args);
            case "certmgr":
               return Certmgr.Run(args);
            case "sc":
               return Sc.Run(args);
            case "pnputil":
               return Pnputil.Run(args);
            default:
               Console.Error.WriteLine(tool + ": not a stand-in tool");
               return 1;
         }
      }
   }
}
