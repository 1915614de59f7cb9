/*
 * Drives the EllaTro setup through its whole dialog flow: detecting an installed driver,
 * installing, updating, removing, restarting, and the check runs started with -ci or -cu. Each
 * test resets Host, then starts one or more Setup instances through StartExe, which records them
 * so Dispose can end them and unload the application domains gathered in _Domains. A test clicks
 * buttons by their label and then asserts on the setup's message and button row, or on the files
 * Host writes (services.txt, certificates.txt, devices.txt, restarts.log). Button rows are
 * compared as labels joined by '|'.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace EllaTro.Tests
{
   /// <summary>
   /// each job of the setup, run through EllaTro.exe on the stand-in host
   /// </summary>
   public class SetupTests : IDisposable
   {
      /// <summary>
      /// setups started by the test
      /// </summary>
      private readonly List<Setup> _Setups = new List<Setup>();

      /// <summary>
      /// their application domains
      /// </summary>
      private readonly List<AppDomain> _Domains = new List<AppDomain>();

      /// <summary>
      /// every test starts on an empty host
      /// </summary>
      public SetupTests()
      {
         // xUnit builds a new instance of this class for every test, so this reset runs once
         // before each test.
         Host.Reset();
      }

      /// <summary>
      /// unload the setups
      /// </summary>
      public void Dispose()
      {
         // Every setup is told to end before any domain is unloaded, so End runs while its domain
         // still exists.
         _Setups.ForEach(s => s.End());
         foreach (AppDomain domain in _Domains)
         {
            AppDomain.Unload(domain);
         }
      }

      /// <summary>
      /// start EllaTro.exe with the command line
      /// </summary>
      private Setup Start(params String[] args)
      {
         return StartExe(null, args);
      }

      /// <summary>
      /// start that copy of EllaTro.exe (null: the built one) with the command line
      /// </summary>
      private Setup StartExe(String exe, params String[] args)
      {
         // _Domains is passed along so the domain a setup runs in can be collected and unloaded in
         // Dispose.
         _Setups.Add(Setup.Start(_Domains, exe, args));
         // The last entry is the setup just added by this call.
         return _Setups[_Setups.Count - 1];
      }

      [Fact]
      public void Start_WithoutDevice_AsksToInstall_AndCancelEnds()
      {
         Setup setup = Start();

         // Without a device the first page asks to install, and its message carries a trailing
         // newline.
         Assert.StartsWith("Install VCOM driver?\n", setup.Message);
         Assert.Equal("Install >|Cancel", setup.Buttons);
         setup.Click("Cancel");
         Assert.True(setup.Ended(5000));
      }

      [Fact]
      public void Install_RegistersFilterCertificateAndDevice_ThenAsksToRestart()
      {
         Setup setup = Start();
         setup.Click("Install >");

         Assert.True(File.Exists(Host.FilterFile));
         // services.txt holds one tab-separated line per service: its name, kernel type, auto
         // start, and a path ending in aevcomfilter.sys.
         Assert.Matches("^AEVCOMFlt\tkernel\tauto\t.*aevcomfilter.sys\t", Host.Read("services.txt"));
         Assert.Equal("localMachine\ttrustedpublisher\tMBSwCert.cer\nlocalMachine\troot\tMBSwCert.cer\n", Host.Read("certificates.txt"));
         // devices.txt fields are port, hardware id, driver version, published inf name and
         // friendly name; an install on an empty driver store is published as oem0.inf.
         Assert.Equal("COM3\tUMDF\\IxviRenVCOM\t1.2.0.0\toem0.inf\tIxviRenVCOM Virtual COM Port (COM3)\n", Host.Read("devices.txt"));
         Assert.True(File.Exists(Path.Combine(Host.Folder, "DriverStore", "oem0.inf")));
         Assert.Equal("The system is to be restarted because the changes will take effect.", setup.Message);
         Assert.Equal("Restart|Cancel", setup.Buttons);
      }

      [Fact]
      public void Install_WithNoFilterOption_LeavesTheFilterOut()
      {
         Setup setup = Start("-nf");
         setup.Click("Install >");

         Assert.False(File.Exists(Host.FilterFile));
         // With -nf no service is created at all, but the device is still installed.
         Assert.Equal("", Host.Read("services.txt"));
         Assert.Contains("(COM3)", Host.Read("devices.txt"));
      }

      [Fact]
      public void Detect_OlderDriver_OffersRemoveAndUpdate_AndCancelCleansTemp()
      {
         Host.AddDevice("1.1.0.0");
         Setup setup = Start();

         Assert.Equal("Found IxviRenVCOM Virtual COM Port (COM3).\nV.01.01.0000", setup.Message);
         Assert.Equal("Remove|Update|Cancel", setup.Buttons);
         // The package is already written to Host.Folder at detection, before any button is
         // clicked.
         Assert.True(File.Exists(Path.Combine(Host.Folder, "IxviRenVCOM.inf")));
         setup.Click("Cancel");
         Assert.True(setup.Ended(5000));
         // Cancel deletes every file listed in Host.Package again.
         Assert.DoesNotContain(Host.Package, file => File.Exists(Path.Combine(Host.Folder, file)));
      }

      [Fact]
      public void Detect_SameDriver_OffersOnlyRemove_WithoutBack()
      {
         Host.AddDevice("1.2.0.0");
         Setup setup = Start();

         Assert.EndsWith("V.01.02.0000\nThe installed driver is newer or the same version of the one of this setup package.", setup.Message);
         Assert.Equal("Remove >|Cancel", setup.Buttons);
         setup.Click("Remove >");
         Assert.Equal("The VCOM driver will be removed.", setup.Message);
         Assert.Equal("Remove >|Cancel", setup.Buttons);
      }

      [Fact]
      public void Detect_PortThatCannotBeOpened_ShowsPortInUse()
      {
         Host.AddDevice("1.1.0.0");
         // Stopping COM3 makes the port impossible to open, so the setup stops at a page whose
         // only button is Cancel.
         Host.Run("vcomport", "stop COM3");
         Setup setup = Start();

         Assert.EndsWith("VCOM port in use. Close the application that is using the VCOM port and restart this setup.", setup.Message);
         Assert.Equal("Cancel", setup.Buttons);
      }

      [Fact]
      public void Install_WhenThePackageCannotBeWritten_ShowsTheError_AndCancelEnds()
      {
         // A directory with the inf file's name blocks writing the package, so the install fails
         // and shows Error -3.
         Directory.CreateDirectory(Path.Combine(Host.Folder, "IxviRenVCOM.inf"));
         Setup setup = Start();
         setup.Click("Install >");

         Assert.Equal("Error -3 occurred.\n", setup.Message);
         Assert.Equal("Cancel", setup.Buttons);
         setup.Click("Cancel");
         Assert.True(setup.Ended(5000));
      }

      [Fact]
      public void Update_ReplacesFilterAndDriver_AfterBackAndForth_AndRestartChecksTheUpdate()
      {
         Host.AddDevice("1.1.0.0");
         // A filter service already points at old.sys; after the update it must point at
         // aevcomfilter.sys instead.
         Host.Run("sc.exe", "create AEVCOMFlt binpath= old.sys type= kernel start= auto depend= wudfsvc");
         Setup setup = Start();
         setup.Click("Update");
         Assert.Equal("< Back|Update >|Cancel", setup.Buttons);
         // Back returns from the update page to the three detection choices.
         setup.Click("< Back");
         Assert.Equal("Remove|Update|Cancel", setup.Buttons);
         setup.Click("Update");
         setup.Click("Update >");

         Assert.Matches("^AEVCOMFlt\tkernel\tauto\t.*aevcomfilter.sys\t", Host.Read("services.txt"));
         Assert.StartsWith("COM3\tUMDF\\IxviRenVCOM\t1.2.0.0\toem1.inf\t", Host.Read("devices.txt"));
         Assert.Equal("Restart|Cancel", setup.Buttons);
         setup.Click("Restart");
         // After an update, RunOnce starts the copied exe with -cu; after an install it uses -ci
         // (compare the restart test).
         Assert.Equal("\"" + Path.Combine(Host.Folder, "EllaTro.exe") + "\" -cu", setup.RunOnce);
      }

      [Fact]
      public void Remove_DeletesFilterDeviceAndDriverPackage_ThenAsksToRestart()
      {
         Host.AddDevice("1.1.0.0");
         Host.Run("sc.exe", "create AEVCOMFlt binpath= aevcomfilter.sys type= kernel start= auto depend= wudfsvc");
         // The filter file must exist so the test can check that Remove deletes it.
         File.WriteAllText(Host.FilterFile, "");
         Setup setup = Start();
         setup.Click("Remove");
         Assert.Equal("< Back|Remove >|Cancel", setup.Buttons);
         setup.Click("Remove >");

         Assert.Equal("VCOM driver successfully removed", setup.Message);
         Assert.Equal("", Host.Read("services.txt"));
         Assert.False(File.Exists(Host.FilterFile));
         Assert.Equal("", Host.Read("devices.txt"));
         // Remove also deletes the driver package from DriverStore.
         Assert.Empty(Directory.GetFiles(Path.Combine(Host.Folder, "DriverStore")));
         setup.Click("End >");
         Assert.Equal("Restart|Cancel", setup.Buttons);
      }

      [Fact]
      public void Restart_AfterInstall_CopiesTheExe_SetsRunOnce_CleansTemp_AndShutsDown()
      {
         Setup setup = Start();
         setup.Click("Install >");
         setup.Click("Restart");

         String copy = Path.Combine(Host.Folder, "EllaTro.exe");
         Assert.True(File.Exists(copy));
         Assert.Equal("\"" + copy + "\" -ci", setup.RunOnce);
         Assert.DoesNotContain(Host.Package, file => File.Exists(Path.Combine(Host.Folder, file)));
         // The shutdown command is logged asynchronously, so the test waits for restarts.log
         // before it checks the line.
         Host.Wait(() => Host.Read("restarts.log") != "");
         Assert.EndsWith(" shutdown /r /t 0\n", Host.Read("restarts.log"));
         Assert.Equal("The system is restarting ...", setup.Message);
      }

      [Fact]
      public void CheckInstall_RunAsTheTempCopy_ShowsTheDriver_AndCloseLeavesTheBatToDeleteIt()
      {
         Host.AddDevice("1.2.0.0");
         Host.Run("sc.exe", "create AEVCOMFlt binpath= aevcomfilter.sys type= kernel start= auto depend= wudfsvc");
         String copy = Path.Combine(Host.Folder, "EllaTro.exe");
         // The built assembly is copied to the path that the restart step uses for its copy, so
         // the check run starts as that copy.
         File.Copy(typeof(Form1).Assembly.Location, copy);
         Setup setup = StartExe(copy, "-ci");

         Assert.Equal("Drive install successfully executed(*).\nVersion: V.01.02.0000\nIxviRenVCOM Virtual COM Port (COM3)", setup.Message);
         Assert.True(setup.SignatureNote);
         setup.Click("Close");
         Assert.True(setup.Ended(5000));
         // Closing leaves _delete_.bat behind; the wait below shows that the copy and the bat file
         // are then both removed.
         Assert.True(File.Exists(Path.Combine(Host.Folder, "_delete_.bat")));
         Host.Wait(() => !File.Exists(copy) && !File.Exists(Path.Combine(Host.Folder, "_delete_.bat")));
         Assert.False(File.Exists(copy));
         Assert.False(File.Exists(Path.Combine(Host.Folder, "_delete_.bat")));
      }

      [Fact]
      public void CheckUpdate_WithoutDevice_ReportsTheFailure()
      {
         Setup setup = Start("-cu");

         Assert.Equal("Driver update failed.", setup.Message);
         Assert.Equal("Close", setup.Buttons);
         // SignatureNote is false when the check fails and true after a successful check.
         Assert.False(setup.SignatureNote);
      }

      [Fact]
      public void DebugInstall_ShowsEachStepInABox_WhileTheProgressMessageGrowsDots()
      {
         // With -d each step is first shown in a box that must be closed before the setup
         // continues.
         Setup setup = Start("-d");
         setup.Click("Install >");

         Assert.Equal("Install filter '" + Host.FilterFile + "'", setup.Box());
         // While the first box is open, the progress message keeps gaining dots; the pause gives
         // it time to grow.
         Thread.Sleep(1500);
         Assert.Matches("^Installing driver \\.+$", setup.Message);
         // The progress message has to be updated on the form's thread.
         Assert.False(setup.MessageOffThread);
         setup.CloseBox();
         // The second box shows the output of the service creation command.
         Assert.Equal("[SC] CreateService SUCCESS\r\n", setup.Box());
         setup.CloseBox();
         Assert.Equal("Install driver", setup.Box());
         setup.CloseBox();
         // After the last box is closed, the buttons appear asynchronously, so the test waits for
         // them.
         Host.Wait(() => setup.Buttons != "");
         Assert.Equal("Restart|Cancel", setup.Buttons);
         setup.Click("Restart");
         Assert.Equal("Restart", setup.Box());
         setup.CloseBox();
         Host.Wait(() => Host.Read("restarts.log") != "");
         Assert.EndsWith(" shutdown /r /t 0\n", Host.Read("restarts.log"));
      }
   }
}
