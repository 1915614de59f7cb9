// Stand-in for devcon.exe (see README.md): install, update, remove and driverfiles
// on the device table of the stand-in host (devices.txt: port, hardware id, driver
// version, oem inf, caption).
using System;
using System.Collections.Generic;
using System.IO;

namespace WinTools
{
   /// <summary>
   /// devcon commands
   /// </summary>
   static class Devcon
   {
      /// <summary>
      /// device table
      /// </summary>
      private const String Devices = "devices.txt";

      /// <summary>
      /// run a command: install INF HWID, update INF HWID, [-r] remove HWID, driverfiles HWID
      /// </summary>
      public static Int32 Run(String[] args)
      {
         Int32 first = args.Length > 0 && args[0] == "-r" ? 1 : 0;
         String command = args.Length > first ? args[first] : "";
         if (command == "install" && args.Length == 3)
         {
            return Install(args[1], args[2]);
         }
         if (command == "update" && args.Length == 3)
         {
            return Update(args[1], args[2]);
         }
         if (command == "remove" && args.Length == first + 2)
         {
            return Remove(args[first + 1]);
         }
         if (command == "driverfiles" && args.Length == 2)
         {
            return DriverFiles(args[1]);
         }
         Console.WriteLine("devcon: invalid command line");
         return 3;
      }

      /// <summary>
      /// add a device COMn (the next free n from 3) with the driver of the INF
      /// </summary>
      private static Int32 Install(String inf, String hwid)
      {
         Inf driver = new Inf(inf, hwid);
         if (driver.Description == null)
         {
            Console.WriteLine("devcon failed: " + inf + " has no driver for " + hwid);
            return 2;
         }
         List<String[]> devices = Host.Read(Devices);
         Int32 n = 3;
         while (devices.Exists(d => d[0] == "COM" + n))
         {
            n++;
         }
         String port = "COM" + n;
         devices.Add(new[] { port, driver.HardwareId, driver.Version, Store(inf), driver.Description + " (" + port + ")" });
         Host.Write(Devices, devices);
         Host.Port("start " + port + " " + driver.Version);
         Console.WriteLine("Device node created. Install is complete when drivers are installed...");
         Console.WriteLine("Updating drivers for " + hwid + " from " + Path.GetFullPath(inf) + ".");
         Console.WriteLine("Drivers installed successfully.");
         return 0;
      }

      /// <summary>
      /// give the existing devices the driver of the INF and restart their ports
      /// </summary>
      private static Int32 Update(String inf, String hwid)
      {
         Inf driver = new Inf(inf, hwid);
         List<String[]> devices = Host.Read(Devices);
         List<String[]> matching = devices.FindAll(d => Inf.SameId(d[1], hwid));
         if (driver.Description == null || matching.Count == 0)
         {
            Console.WriteLine("devcon failed: no device " + hwid + " to update from " + inf);
            return 2;
         }
         String oem = Store(inf);
         foreach (String[] device in matching)
         {
            device[2] = driver.Version;
            device[3] = oem;
            device[4] = driver.Description + " (" + device[0] + ")";
         }
         Host.Write(Devices, devices);
         foreach (String[] device in matching)
         {
            Host.Port("start " + device[0] + " " + driver.Version);
         }
         Console.WriteLine("Updating drivers for " + hwid + " from " + Path.GetFullPath(inf) + ".");
         Console.WriteLine("Drivers installed successfully.");
         return 0;
      }

      /// <summary>
      /// remove the devices and stop their ports
      /// </summary>
      private static Int32 Remove(String hwid)
      {
         List<String[]> devices = Host.Read(Devices);
         List<String[]> matching = devices.FindAll(d => Inf.SameId(d[1], hwid));
         devices.RemoveAll(matching.Contains);
         Host.Write(Devices, devices);
         foreach (String[] device in matching)
         {
            Host.Port("stop " + device[0]);
            Console.WriteLine(device[1] + " : Removed");
         }
         Console.WriteLine(matching.Count + " device(s) were removed.");
         return 0;
      }

      /// <summary>
      /// print the devices with the oemN.inf each was installed from
      /// </summary>
      private static Int32 DriverFiles(String hwid)
      {
         List<String[]> matching = Host.Read(Devices).FindAll(d => Inf.SameId(d[1], hwid));
         foreach (String[] device in matching)
         {
            Console.WriteLine(device[1]);
            Console.WriteLine("    Name: " + device[4]);
            Console.WriteLine("    Driver installed from " + Path.Combine(Host.DriverStore, device[3]) + " [Install]. 1 file(s) used by driver:");
            Console.WriteLine("        " + Path.Combine(Host.DriverStore, device[3]));
         }
         Console.WriteLine(matching.Count + " matching device(s) found.");
         return 0;
      }

      /// <summary>
      /// copy the INF into the driver store as the next free oemN.inf
      /// </summary>
      private static String Store(String inf)
      {
         Directory.CreateDirectory(Host.DriverStore);
         Int32 n = 0;
         while (File.Exists(Path.Combine(Host.DriverStore, "oem" + n + ".inf")))
         {
            n++;
         }
         String oem = "oem" + n + ".inf";
         File.Copy(inf, Path.Combine(Host.DriverStore, oem));
         return oem;
      }
   }
}
