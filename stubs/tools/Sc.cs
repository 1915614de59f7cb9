// Stand-in for sc.exe (see README.md): create, query, stop and delete on the service
// table of the stand-in host (services.txt: name, type, start, binpath, depend, state).
using System;
using System.Collections.Generic;

namespace WinTools
{
   /// <summary>
   /// sc commands
   /// </summary>
   static class Sc
   {
      /// <summary>
      /// service table
      /// </summary>
      private const String Services = "services.txt";

      /// <summary>
      /// run a command: create NAME binpath= PATH type= TYPE start= START depend= SERVICE, query NAME, stop NAME, delete NAME
      /// </summary>
      public static Int32 Run(String[] args)
      {
         if (args.Length < 2)
         {
            Console.WriteLine("DESCRIPTION:\r\n        SC is a command line program used for communicating with the Service Control Manager and services.");
            return 1;
         }
         List<String[]> services = Host.Read(Services);
         String[] service = services.Find(s => s[0].Equals(args[1], StringComparison.OrdinalIgnoreCase));
         if (args[0] == "create")
         {
            if (service != null)
            {
               return Failed("CreateService", 1073, "The specified service already exists.");
            }
            String[] created = { args[1], Option(args, "type=", "own"), Option(args, "start=", "demand"), Option(args, "binpath=", ""), Option(args, "depend=", ""), "1  STOPPED" };
            services.Add(created);
            Host.Write(Services, services);
            Console.WriteLine("[SC] CreateService SUCCESS");
            return 0;
         }
         if (service == null)
         {
            return Failed(args[0] == "query" ? "EnumQueryServicesStatus:OpenService" : "OpenService", 1060,
               "The specified service does not exist as an installed service.");
         }
         switch (args[0])
         {
            case "query":
               Status(service);
               return 0;
            case "stop":
               service[5] = "1  STOPPED";
               Host.Write(Services, services);
               Status(service);
               return 0;
            case "delete":
               services.Remove(service);
               Host.Write(Services, services);
               Console.WriteLine("[SC] DeleteService SUCCESS");
               return 0;
         }
         Console.WriteLine("[SC] " + args[0] + ": not a command of this stand-in");
         return 1;
      }

      /// <summary>
      /// the value after "name=", or the default
      /// </summary>
      private static String Option(String[] args, String name, String defaultValue)
      {
         Int32 i = Array.FindIndex(args, a => a.Equals(name, StringComparison.OrdinalIgnoreCase));
         return i >= 0 && i + 1 < args.Length ? args[i + 1] : defaultValue;
      }

      /// <summary>
      /// print a failure as sc does and return its code
      /// </summary>
      private static Int32 Failed(String call, Int32 code, String message)
      {
         Console.WriteLine("[SC] " + call + " FAILED " + code + ":\r\n\r\n" + message + "\r\n");
         return code;
      }

      /// <summary>
      /// print the status block of a service
      /// </summary>
      private static void Status(String[] service)
      {
         Console.WriteLine("\r\nSERVICE_NAME: " + service[0]);
         Console.WriteLine("        TYPE               : " + (service[1] == "kernel" ? "1  KERNEL_DRIVER  " : "10  WIN32_OWN_PROCESS  "));
         Console.WriteLine("        STATE              : " + service[5]);
         Console.WriteLine("        WIN32_EXIT_CODE    : 0  (0x0)");
         Console.WriteLine("        SERVICE_EXIT_CODE  : 0  (0x0)");
         Console.WriteLine("        CHECKPOINT         : 0x0");
         Console.WriteLine("        WAIT_HINT          : 0x0");
      }
   }
}
