using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace EllaTro.Tests
{
   /// <summary>
   /// the stand-in host that stubs/winhost gives the tests: its folder (also TMPDIR) and its tables
   /// </summary>
   public static class Host
   {
      /// <summary>
      /// host folder
      /// </summary>
      public static readonly String Folder = Environment.GetEnvironmentVariable("WINHOST");

      /// <summary>
      /// the filter driver's file: the setup writes it to Environment.SystemDirectory, "" under Mono
      /// </summary>
      public static readonly String FilterFile = Environment.SystemDirectory + "\\aevcomfilter.sys";

      /// <summary>
      /// the files of the driver package that the setup writes in temp
      /// </summary>
      public static readonly String[] Package = { "ixvirenvcom.cat", "IxviRenVCOM.dll", "IxviRenVCOM.inf", "devcon.exe",
         "WudfUpdate_01011.dll", "MBSwCert.cer", "certmgr.exe", "aevcomfilter.sys" };

      /// <summary>
      /// a host with no device, service, certificate, driver package, restart or file of the setup
      /// </summary>
      public static void Reset()
      {
         Assert.True(Folder != null, "run the tests through stubs/winhost");
         Run("vcomport", "stop");
         Directory.SetCurrentDirectory(Folder);
         foreach (String file in Package.Concat(new[] { "devices.txt", "services.txt", "certificates.txt", "restarts.log", "EllaTro.exe", "_delete_.bat" }))
         {
            if (Directory.Exists(file))
            {
               Directory.Delete(file);
            }
            File.Delete(file);
         }
         foreach (String folder in new[] { "DriverStore", "package" })
         {
            foreach (String file in Directory.Exists(folder) ? Directory.GetFiles(folder) : new String[0])
            {
               File.Delete(file);
            }
         }
         File.Delete(FilterFile);
      }

      /// <summary>
      /// a file of the host folder, "" when it is missing
      /// </summary>
      public static String Read(String file)
      {
         String path = Path.Combine(Folder, file);
         return File.Exists(path) ? File.ReadAllText(path) : "";
      }

      /// <summary>
      /// run a program to its end, return its output
      /// </summary>
      public static String Run(String file, String arguments)
      {
         ProcessStartInfo info = new ProcessStartInfo(file, arguments);
         info.UseShellExecute = false;
         info.RedirectStandardOutput = true;
         using (Process process = Process.Start(info))
         {
            String output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
         }
      }

      /// <summary>
      /// install a device through the devcon stand-in, from the setup's INF with another DriverVer
      /// </summary>
      public static void AddDevice(String driverVersion)
      {
         String folder = Path.Combine(Folder, "package");
         Directory.CreateDirectory(folder);
         using (Stream exe = typeof(Form1).Assembly.GetManifestResourceStream("EllaTro.Res.x64.x64_devcon_exe"))
         using (Stream copy = File.Create(Path.Combine(folder, "devcon.exe")))
         {
            exe.CopyTo(copy);
         }
         using (StreamReader inf = new StreamReader(typeof(Form1).Assembly.GetManifestResourceStream("EllaTro.Res.x64.x64_IxviRenVCOM_inf")))
         {
            File.WriteAllText(Path.Combine(folder, "IxviRenVCOM.inf"), inf.ReadToEnd().Replace("1.2.0.0", driverVersion));
         }
         Run("mono", Path.Combine(folder, "devcon.exe") + " install " + Path.Combine(folder, "IxviRenVCOM.inf") + " UMDF\\IxviRenVCOM");
      }

      /// <summary>
      /// wait up to ten seconds for the condition
      /// </summary>
      public static void Wait(Func<bool> condition)
      {
         for (Int32 i = 0; i < 200 && !condition(); i++)
         {
            Thread.Sleep(50);
         }
      }
   }
}
