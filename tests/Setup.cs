using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EllaTro.Tests
{
   /// <summary>
   /// EllaTro.exe run as its Main runs it, in an application domain of its own (Form1 keeps
   /// its state in static fields); the members run in that domain and read the window
   /// </summary>
   public class Setup : MarshalByRefObject
   {
      /// <summary>
      /// RunOnce key of the registry
      /// </summary>
      private const String RunOnceKey = "Software\\Microsoft\\Windows\\CurrentVersion\\RunOnce";

      /// <summary>
      /// thread running Main
      /// </summary>
      private Thread _Program;

      /// <summary>
      /// main window
      /// </summary>
      private Form _Form;

      /// <summary>
      /// set when the window's thread waits for the user, or has ended
      /// </summary>
      private readonly ManualResetEvent _Idle = new ManualResetEvent(false);

      /// <summary>
      /// set when the message is changed on a thread other than the window's
      /// </summary>
      private bool _MessageOffThread;

      /// <summary>
      /// start the exe with the command line in a new domain, added to the list, and wait for its first screen
      /// </summary>
      public static Setup Start(System.Collections.Generic.List<AppDomain> domains, String exe, params String[] args)
      {
         AppDomain domain = AppDomain.CreateDomain("EllaTro", null, AppDomain.CurrentDomain.SetupInformation);
         domains.Add(domain);
         Setup setup = (Setup)domain.CreateInstanceAndUnwrap(typeof(Setup).Assembly.FullName, typeof(Setup).FullName);
         setup.Run(exe ?? typeof(Form1).Assembly.Location, args);
         return setup;
      }

      /// <summary>
      /// run Main on a thread of this domain until the window waits for the user
      /// </summary>
      public void Run(String exe, String[] args)
      {
         // no RunOnce value before the run: each domain reads Mono's registry once and keeps it, so it is cleared and read here
         using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RunOnceKey))
         {
            key.DeleteValue("EllaTro", false);
         }
         // the command line's first word, as "mono EllaTro.exe" gives it: Application.StartupPath is its folder
         mono_runtime_set_main_args(1, new[] { exe });
         Application.Idle += (sender, e) => _Idle.Set();
         _Program = new Thread(() =>
         {
            try
            {
               AppDomain.CurrentDomain.ExecuteAssembly(exe, args);
            }
            finally
            {
               _Idle.Set();
            }
         });
         _Program.SetApartmentState(ApartmentState.STA);
         _Program.Start();
         _Idle.WaitOne(10000);
         _Form = Application.OpenForms.Cast<Form>().First(f => f.GetType().Name == "Form1");
         Control("lblMessage").TextChanged += (sender, e) => _MessageOffThread |= Thread.CurrentThread != _Program;
      }

      /// <summary>
      /// sets what Environment.GetCommandLineArgs returns
      /// </summary>
      [DllImport("__Internal")]
      private static extern Int32 mono_runtime_set_main_args(Int32 argc, String[] argv);

      /// <summary>
      /// message on the window
      /// </summary>
      public String Message
      {
         get { return Control("lblMessage").Text; }
      }

      /// <summary>
      /// true when the message has been changed on a thread other than the window's
      /// </summary>
      public bool MessageOffThread
      {
         get { return _MessageOffThread; }
      }

      /// <summary>
      /// texts of the visible buttons, separated by |
      /// </summary>
      public String Buttons
      {
         get { return String.Join("|", VisibleButtons().Select(b => b.Text)); }
      }

      /// <summary>
      /// value EllaTro of the RunOnce key
      /// </summary>
      public Object RunOnce
      {
         get
         {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RunOnceKey))
            {
               return key.GetValue("EllaTro");
            }
         }
      }

      /// <summary>
      /// true when the "(*) Disable driver signature enforcement..." note shows
      /// </summary>
      public bool SignatureNote
      {
         get { return Control("lblDriveSignature").Visible; }
      }

      /// <summary>
      /// click the visible button with that text, and wait until the step it runs ends or shows a message box
      /// </summary>
      public void Click(String text)
      {
         Send(((Button)VisibleButtons().Single(b => b.Text == text)).PerformClick);
      }

      /// <summary>
      /// text of the open message box, or null when none opens within a few seconds
      /// </summary>
      public String Box()
      {
         Form box = null;
         Host.Wait(() => (box = OpenBox(null)) != null);
         return box == null ? null : (String)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
      }

      /// <summary>
      /// close the open message box with its button, and wait until the step goes on (its end may come a little later)
      /// </summary>
      public void CloseBox()
      {
         Form box = OpenBox(null);
         Send(box.Controls.OfType<Button>().Single(b => b.Visible).PerformClick);
         Host.Wait(() => OpenBox(null) != box);
         Send(() => { });
      }

      /// <summary>
      /// true when the program has ended within the time
      /// </summary>
      public bool Ended(Int32 milliseconds)
      {
         return _Program.Join(milliseconds);
      }

      /// <summary>
      /// end the program if it still runs, as closing its window would
      /// </summary>
      public void End()
      {
         if (_Program.IsAlive)
         {
            _Form.BeginInvoke(new MethodInvoker(Application.Exit));
            _Program.Join(5000);
         }
      }

      /// <summary>
      /// a control of the window by its field name
      /// </summary>
      private Control Control(String name)
      {
         return (Control)_Form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_Form);
      }

      /// <summary>
      /// the open message box other than that one, or null
      /// </summary>
      private static Form OpenBox(Form except)
      {
         return Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f != except);
      }

      /// <summary>
      /// the window's visible buttons, from the left
      /// </summary>
      private System.Collections.Generic.IEnumerable<Control> VisibleButtons()
      {
         return new[] { "button1", "button2", "button3" }.Select(Control).Where(b => b.Visible);
      }

      /// <summary>
      /// run the action on the window's thread, and wait until that thread waits for the user again
      /// (in the window or in a message box), or has ended
      /// </summary>
      private void Send(MethodInvoker action)
      {
         ManualResetEvent started = new ManualResetEvent(false);
         _Form.BeginInvoke(new MethodInvoker(() =>
         {
            _Idle.Reset();
            started.Set();
            action();
         }));
         started.WaitOne(10000);
         _Idle.WaitOne(10000);
      }
   }
}
