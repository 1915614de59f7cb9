// Stand-in host state (see README.md): plain text tables in the folder named by WINHOST.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace WinTools
{
   /// <summary>
   /// the tables and the driver store of the stand-in host
   /// </summary>
   static class Host
   {
      /// <summary>
      /// host folder
      /// </summary>
      public static String Folder
      {
         get
         {
            String folder = Environment.GetEnvironmentVariable("WINHOST");
            if (String.IsNullOrEmpty(folder))
            {
               throw new InvalidOperationException("WINHOST is not set: run the setup through stubs/winhost");
            }
            return folder;
         }
      }

      /// <summary>
      /// folder of the oemN.inf copies
      /// </summary>
      public static String DriverStore
      {
         get { return Path.Combine(Folder, "DriverStore"); }
      }

      /// <summary>
      /// rows of a table, one line each, fields split by tabs
      /// </summary>
      public static List<String[]> Read(String table)
      {
         List<String[]> rows = new List<String[]>();
         String file = Path.Combine(Folder, table);
         if (File.Exists(file))
         {
            foreach (String line in File.ReadAllLines(file))
            {
               rows.Add(line.Split('\t'));
            }
         }
         return rows;
      }

      /// <summary>
      /// write all the rows of a table
      /// </summary>
      public static void Write(String table, List<String[]> rows)
      {
         List<String> lines = new List<String>();
         foreach (String[] row in rows)
         {
            lines.Add(String.Join("\t", row));
         }
         File.WriteAllLines(Path.Combine(Folder, table), lines);
      }

      /// <summary>
      /// start or stop a device's port (stubs/path/vcomport)
      /// </summary>
      public static void Port(String arguments)
      {
         ProcessStartInfo info = new ProcessStartInfo("vcomport", arguments);
         info.UseShellExecute = false;
         Process.Start(info).WaitForExit();
      }
   }
}
