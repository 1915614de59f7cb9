/*
 * Runs a wizard-style setup window that installs, updates or removes the IxviRenVCOM virtual COM
 * driver and the AEVCOMFlt filter service. Each screen is a CState in the static _Transiction
 * table, indexed by TState. Its run function handles enter, button, run and exit events and
 * returns the next state, ButtonClick chains these transitions, and ManageState copies the state's
 * message and button texts onto the form. Idle probes WMI, the serial port and sc.exe and stores
 * what it finds in its StoreInfo slots. Work states extract embedded files to the temp folder, run
 * devcon, sc, certmgr and pnputil, then reboot with a RunOnce check run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Win32;
using System.Management;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace EllaTro
{
   /// <summary>
   /// main class
   /// </summary>
   public class Form1 : Form
   {
      /// <summary>
      /// Windows status while running external process
      /// </summary>
      private static ProcessWindowStyle _WindowStyle = ProcessWindowStyle.Hidden;

      /// <summary>
      /// driver install package version: 01.02.0000
      /// </summary>
      private static Int32 DRIVER_INSTALL_VERSION = 1020000;

      /// <summary>
      /// Filter Driver Name
      /// </summary>
      private static String FILTER_DRIVER = "AEVCOMFlt";

      /// <summary>
      /// File Names Resources List:
      /// [0] Resource Id
      /// [1] File Name (without path)
      /// </summary>
      private static String[] Resources = { "ixvirenvcom_cat", "ixvirenvcom.cat",
                                             "IxviRenVCOM_dll", "IxviRenVCOM.dll",
                                             "IxviRenVCOM_inf", "IxviRenVCOM.inf",
                                             "devcon_exe", "devcon.exe",
                                             "WudfUpdate_01011_dll", "WudfUpdate_01011.dll",
                                             "MBSwCert_cer", "MBSwCert.cer",
                                             "certmgr_exe", "certmgr.exe",
                                             "aevcomfilter_sys", "aevcomfilter.sys" };

      /// <summary>
      /// Operation result: Ok
      /// </summary>
      private static Int32 RESULT_OK = 0;

      /// <summary>
      /// Operation result: Resource Error
      /// </summary>
      private static Int32 RESULT_RESOURCE_ERROR = -1;

      /// <summary>
      /// Operation result: File Delete Error
      /// </summary>
      private static Int32 RESULT_FILE_DELETE_ERROR = -2;

      /// <summary>
      /// Operation result: File Save Error
      /// </summary>
      private static Int32 RESULT_FILE_SAVE_ERROR = -3;

      /// <summary>
      /// debug mode (command line -d)
      /// </summary>
      private static bool G_Debug = false;

      /// <summary>
      /// configures our label status on the main window
      /// </summary>
      public enum TState
      {
         ////////////////////////////////////////////////////////////////////////////
         // Started with Idle state
         ////////////////////////////////////////////////////////////////////////////
         StateIdle,

         ////////////////////////////////////////////////////////////////////////////
         // VCOM found, do not open, do not extract resources
         ////////////////////////////////////////////////////////////////////////////
         StateVCOMFound,

         ////////////////////////////////////////////////////////////////////////////
         // VCOM failure, already open
         ////////////////////////////////////////////////////////////////////////////
         StateVCOMFoundOpen,

         ////////////////////////////////////////////////////////////////////////////
         // VCOM found, but previous version
         ////////////////////////////////////////////////////////////////////////////
         StateVCOMFoundPrevVer,

         ////////////////////////////////////////////////////////////////////////////
         // Update initial warning
         ////////////////////////////////////////////////////////////////////////////
         StateVCOMUpdateWarning,

         ////////////////////////////////////////////////////////////////////////////
         // Update VCOM driver
         ////////////////////////////////////////////////////////////////////////////
         StateVCOMUpdate,

         ////////////////////////////////////////////////////////////////////////////
         // VCOM driver update successfully executed
         ////////////////////////////////////////////////////////////////////////////
         StateVCOMUpdated,

         ////////////////////////////////////////////////////////////////////////////
         // VCOM driver update error
         ////////////////////////////////////////////////////////////////////////////
         StateVCOMUpdateFailure,

         ////////////////////////////////////////////////////////////////////////////
         // Remove VCOM driver confirm
         ////////////////////////////////////////////////////////////////////////////
         StateVCOMRemoveConfirm,

         ////////////////////////////////////////////////////////////////////////////
         // Remove VCOM driver
         ////////////////////////////////////////////////////////////////////////////
         StateVCOMRemove,

         ////////////////////////////////////////////////////////////////////////////
         // VCOM driver successfully removed
         ////////////////////////////////////////////////////////////////////////////
         StateVCOMRemoved,

         ////////////////////////////////////////////////////////////////////////////
         // VCOM driver removal error
         ////////////////////////////////////////////////////////////////////////////
         StateVCOMRemoveFailure,

         ////////////////////////////////////////////////////////////////////////////
         // Start install warning
         ////////////////////////////////////////////////////////////////////////////
         StateStartWarning,

         ////////////////////////////////////////////////////////////////////////////
         // Install VCOM driver
         ////////////////////////////////////////////////////////////////////////////
         StateVCOMInstall,

         ////////////////////////////////////////////////////////////////////////////
         // VCOM driver successfully installed
         ////////////////////////////////////////////////////////////////////////////
         StateVCOMInstalled,

         ////////////////////////////////////////////////////////////////////////////
         // VCOM driver installation error
         ////////////////////////////////////////////////////////////////////////////
         StateVCOMInstallFailure,

         ////////////////////////////////////////////////////////////////////////////
         // Ask to restart system
         ////////////////////////////////////////////////////////////////////////////
         StateVCOMAskRestartSystem,

         ////////////////////////////////////////////////////////////////////////////
         // Restart system
         ////////////////////////////////////////////////////////////////////////////
         StateVCOMRestartSystem,

         ////////////////////////////////////////////////////////////////////////////
         // Exit application
         ////////////////////////////////////////////////////////////////////////////
         StateVCOMExit
      }

      /// <summary>
      /// configures the results provided by Idle state
      /// </summary>
      public enum TIdleInfo
      {
         /// <summary>
         /// VCOM description
         /// </summary>
         VCOMDescription,

         /// <summary>
         /// VCOM port
         /// </summary>
         VCOMPort,

         /// <summary>
         /// driver version
         /// </summary>
         VCOMDriverVersion,

         /// <summary>
         /// driver version
         /// </summary>
         VCOMDriverVersionInt,

         /// <summary>
         /// VCOM inf file
         /// </summary>
         VCOMInfFile,

         /// <summary>
         /// VCOM filter found
         /// </summary>
         VCOMFilterFound,

         /// <summary>
         /// infos provided
         /// </summary>
         IdleInfoNum
      }

      /// <summary>
      /// event to move to next status
      /// </summary>
      public enum TEvent
      {
         /// <summary>
         /// Sent once when a state becomes current; run functions use it to build their message,
         /// and the table lookup by (Int32)TState only works because the _Transiction entries are
         /// listed in the same order as TState.
         /// </summary>
         EvEnter,
         /// <summary>
         /// EvButton1 to EvButton3 come from the three form buttons, left to right; ManageState
         /// hides a button whose text is empty, so a state only receives the button events it has
         /// labelled.
         /// </summary>
         EvButton1,
         EvButton2,
         EvButton3,
         /// <summary>
         /// Sent by ButtonClick right after the new screen is drawn, and only when EvEnter left the
         /// state unchanged and set RunEvent; the long-running external tools run on this event.
         /// </summary>
         EvRun,
         /// <summary>
         /// Sent to the state being left, just before the switch; no run function has a case for
         /// it, and ButtonClick ignores what it returns.
         /// </summary>
         EvExit
      }

      /// <summary>
      /// define a state
      /// </summary>
      public class CState
      {
         /// <summary>
         /// Signature every state handler shares: it receives one event and returns the state that
         /// should be current next, returning its own state to stay where it is.
         /// </summary>
         public delegate TState Run(TEvent ev);

         /// <summary>
         /// state identifier
         /// </summary>
         private TState _State { get; set; }

         /// <summary>
         /// message
         /// </summary>
         private String _Message;

         /// <summary>
         /// button1 text
         /// </summary>
         private String _Button1Text;

         /// <summary>
         /// button2 text
         /// </summary>
         private String _Button2Text;

         /// <summary>
         /// button3 text
         /// </summary>
         private String _Button3Text;

         /// <summary>
         /// state machine function
         /// </summary>
         private Run _RunFunction;

         /// <summary>
         /// if true runs EvRun event
         /// </summary>
         private bool _RunEvent;

         /// <summary>
         /// store any information
         /// </summary>
         private List<String> _StoreInfo;

         /// <summary>
         /// constructor
         /// </summary>
         public CState(TState state, Int32 infonum, String message, String button1text, String button2text, String button3text, Run runfunction)
         {
            _State = state;
            _Message = message;
            _Button1Text = button1text;
            _Button2Text = button2text;
            _Button3Text = button3text;
            // The run function is a static method of Form1, so all state data lives in Form1's
            // static fields and in the table entries themselves rather than in the handler.
            _RunFunction = runfunction;
            // StoreInfo is pre-filled with infonum empty strings so callers can assign by
            // TIdleInfo index without Add; only the Idle entry gets IdleInfoNum (six) slots, the
            // others get none and any index on them would throw.
            _StoreInfo = new List<string>();
            for (Int32 i = 0; i < infonum; i++)
            {
               _StoreInfo.Add("");
            }
         }

         /// <summary>
         /// manage state status
         /// </summary>
         public TState RunState(TEvent ev)
         {
            // Delegates straight to the handler; sequencing of EvExit, EvEnter and EvRun lives in
            // ButtonClick and Form1_Load, not here.
            return _RunFunction(ev);
         }

         /// <summary>
         /// set and get status message
         /// </summary>
         public String Message
         {
            // Handlers rewrite Message on EvEnter, so the text shown reflects the data at entry
            // time rather than the empty text the table was built with.
            get { return _Message; }
            set { _Message = value; }
         }

         /// <summary>
         /// set and get button1 text
         /// </summary>
         public String Button1Text
         {
            // Empty text makes ManageState hide this button; handlers change the texts at run
            // time, for example to remove < Back on the removal confirmation.
            get { return _Button1Text; }
            set { _Button1Text = value; }
         }

         /// <summary>
         /// set and get button2 text
         /// </summary>
         public String Button2Text
         {
            get { return _Button2Text; }
            set { _Button2Text = value; }
         }

         /// <summary>
         /// set and get button3 text
         /// </summary>
         public String Button3Text
         {
            // Work states set this to Cancel after an extraction error, which is the only way out
            // of such an error screen.
            get { return _Button3Text; }
            set { _Button3Text = value; }
         }

         /// <summary>
         /// get store info
         /// </summary>
         public List<String> StoreInfo
         {
            // Returns the live list, not a copy, so writes through it change the entry; every
            // later state reads and writes the Idle entry's slots this way.
            get { return _StoreInfo; }
         }

         /// <summary>
         /// set and get run event
         /// </summary>
         public bool RunEvent
         {
            // Reading clears the flag, so a second read returns false; ButtonClick relies on this
            // so EvRun runs at most once per entry into a state.
            get { bool res = _RunEvent; _RunEvent = false; return res; }
            set { _RunEvent = value; }
         }

      }

      /// <summary>
      /// information about driver previous installation
      /// </summary>
      public class CInstalled
      {
         /// <summary>
         /// TRUE if driver is installed
         /// </summary>
         public bool VCOMInstalled;

         /// <summary>
         /// TRUE if filter is installed
         /// </summary>
         public bool FilterInstalled;

         /// <summary>
         /// TRUE if drriver is installerd and the filter is installed and working
         /// </summary>
         public bool FilterWorking;

         /// <summary>
         /// constructor
         /// </summary>
         public CInstalled()
         {
            // Every flag starts false; DriverIsInstalled sets each only after its own check
            // succeeds, and FilterWorking is only tested when the first two are already true.
            VCOMInstalled = false;
            FilterInstalled = false;
            FilterWorking = false;
         }

      }

      /// <summary>
      /// state transaction table
      /// </summary>
      public static List<CState> _Transiction = new List<CState>
      {
         new CState(TState.StateIdle, (Int32)TIdleInfo.IdleInfoNum, "", "", "", "", RunStateIdle),
         new CState(TState.StateVCOMFound, 0, "", "Remove", "Update", "Cancel", RunStateVCOMFound),
         new CState(TState.StateVCOMFoundOpen, 0, "", "", "", "Cancel", RunStateVCOMFoundOpen),
         new CState(TState.StateVCOMFoundPrevVer, 0, "", "", "Remove >", "Cancel", RunStateVCOMFoundPrevVer),
         new CState(TState.StateVCOMUpdateWarning, 0, "", "< Back", "Update >", "Cancel", RunStateVCOMUpdateWarning),
         new CState(TState.StateVCOMUpdate, 0, "", "", "", "", RunStateVCOMUpdate),
         new CState(TState.StateVCOMUpdated, 0, "", "", "", "Close", RunStateVCOMUpdated),
         new CState(TState.StateVCOMUpdateFailure, 0, "", "", "", "Close", RunStateVCOMUpdateFailure),
         new CState(TState.StateVCOMRemoveConfirm, 0, "", "< Back", "Remove >", "Cancel", RunStateVCOMRemoveConfirm),
         new CState(TState.StateVCOMRemove, 0, "", "", "", "", RunStateVCOMRemove),
         new CState(TState.StateVCOMRemoved, 0, "", "", "End >", "", RunStateVCOMRemoved),
         new CState(TState.StateVCOMRemoveFailure, 0, "", "", "", "Close", RunStateVCOMRemoveFailure),
         new CState(TState.StateStartWarning, 0, "", "", "Install >", "Cancel", RunStateStartWarning),
         new CState(TState.StateVCOMInstall, 0, "", "", "", "", RunStateVCOMInstall),
         new CState(TState.StateVCOMInstalled, 0, "", "", "", "Close", RunStateVCOMInstalled),
         new CState(TState.StateVCOMInstallFailure, 0, "", "", "", "Close", RunStateVCOMInstallFailure),
         new CState(TState.StateVCOMAskRestartSystem, 0, "", "", "Restart", "Cancel", RunStateVCOMAskRestartSystem),
         new CState(TState.StateVCOMRestartSystem, 0, "", "", "", "", RunStateVCOMRestartSystem),
         new CState(TState.StateVCOMExit, 0, "", "", "", "", RunStateVCOMExit)
      };

      /// <summary>
      /// current state
      /// </summary>
      private static TState _CurrentState = TState.StateIdle;

      /// <summary>
      /// previous state
      /// </summary>
      private static TState _PrevState = TState.StateIdle;

      /// <summary>
      /// message shown while waiting
      /// </summary>
      private static string _WaitMessage = "";

      /// <summary>
      /// blinking status
      /// </summary>
      private static bool _Blinking = false;

      /// <summary>
      /// last update time of the waiting message
      /// </summary>
      private static DateTime _WaitTime;

      /// <summary>
      /// start time of the waiting message
      /// </summary>
      private static DateTime _StartTime;

      /// <summary>
      /// number of dots after the message
      /// </summary>
      private static Int32 _Dots;

      /// <summary>
      /// driver has been installed
      /// </summary>
      private static bool _Installed = false;

      /// <summary>
      /// driver has been updated
      /// </summary>
      private static bool _Updated = false;

      /// <summary>
      /// status timer
      /// </summary>
      private static System.Threading.Timer _StatusTimer;

      /// <summary>
      /// delegate for status timer
      /// </summary>
      private delegate void ShowStatusDelegate();

      /// <summary>
      /// delegate for status timer
      /// </summary>
      private static ShowStatusDelegate _ShowStatus;

      /// <summary>
      /// main form
      /// </summary>
      private static Form1 _MainForm;

      /// <summary>
      /// check if driver has been installed (if TRUE execute only what is needed to check the driver)
      /// </summary>
      private static bool _CheckInstall;

      /// <summary>
      /// check if driver has been updated (if TRUE execute only what is needed to check the driver)
      /// </summary>
      private static bool _CheckUpdate;

      /// <summary>
      /// do not install the filter driver (command line -nf)
      /// </summary>
      private static bool _NoFilterInstall;

      /// <summary>
      /// Default initialization
      /// </summary>
      public Form1()
      {
         // Builds the form without reading any command-line options, so debug, check and no-filter
         // modes all keep their default of off.
         InitializeComponent();
      }

      /// <summary>
      /// First initialization
      /// </summary>
      public Form1(string[] args)
      {
         // Controls are created before the options are read; option parsing only sets static flags
         // that Form1_Load and the state handlers read later.
         InitializeComponent();

         if (args.Length > 0)
         {
            // At most the first ten arguments are examined; any further ones are ignored.
            for (Int32 i = 0; i < args.Length && i < 10; i++)
            {
               // Lower-casing with the invariant culture makes -D and -d equal regardless of
               // system language; unknown arguments match no branch and are silently skipped.
               String arg = args[i].ToLower(System.Globalization.CultureInfo.InvariantCulture);
               if (arg == "-d")
               {
                  // -d makes launched tools show their windows and adds message boxes with
                  // diagnostic output at several steps.
                  G_Debug = true;
               }
               else if (arg == "-ci")
               {
                  // -ci and -cu are the options RunStateVCOMRestartSystem writes into the RunOnce
                  // entry, so the run after the reboot only verifies the install or update instead
                  // of starting the wizard.
                  _CheckInstall = true;
               }
               else if (arg == "-cu")
               {
                  _CheckUpdate = true;
               }
               else if (arg == "-nf")
               {
                  // -nf skips stopping, deleting and creating the filter service during update and
                  // install; removal still handles the filter when Idle found it.
                  _NoFilterInstall = true;
               }
            }
         }
      }

      /// <summary>
      /// on form load
      /// </summary>
      private void Form1_Load(object sender, EventArgs e)
      {
         ////////////////////////////////////////////////////////////////////////////
         // configure backgroud status management
         ////////////////////////////////////////////////////////////////////////////
         _MainForm = this;
         // The delegate is created once so every timer tick can post the same ShowStatusExe call
         // to the form thread.
         _ShowStatus = new ShowStatusDelegate(ShowStatusExe);
         // The timer first fires after one second and then every 200 ms on a pool thread; it runs
         // for the whole session, and only the check of _WaitMessage decides whether anything is
         // drawn.
         _StatusTimer = new System.Threading.Timer(StatusTimerExe, null, 1000, 200);

         ////////////////////////////////////////////////////////////////////////////
         // configure form title
         ////////////////////////////////////////////////////////////////////////////
         String aux = Application.ProductName;
         // Formats DRIVER_INSTALL_VERSION as two.two.four digits: 1020000 gives the
         // seven-character string "1020000", padded to "01020000" and shown as V.01.02.0000.
         String drverShort = DRIVER_INSTALL_VERSION.ToString();
         // Only one zero is ever added, so the layout holds for values of seven or eight digits; a
         // shorter value would make Substring(4, 4) throw.
         if (drverShort.Length < 8)
         {
            drverShort = "0" + drverShort;
         }
         aux += " V." + drverShort.Substring(0, 2) + "." + drverShort.Substring(2, 2) + "." + drverShort.Substring(4, 4);
         // IntPtr.Size is 8 in a 64-bit process; ExtractResouces makes the same test to pick the
         // x64 or x86 resource set, so the title tells which files will be installed.
         if (IntPtr.Size == 8)
         {
            aux += " (64 bit system)";
         }
         else
         {
            aux += " (32 bit system)";
         }
         this.Text = aux;

         if (G_Debug)
         {
            // Every Process in this class copies _WindowStyle, so in debug mode all launched tools
            // get visible windows.
            _WindowStyle = ProcessWindowStyle.Normal;
         }

         // Check mode after the reboot: the state is set directly to a result screen, skipping
         // Idle and every install step.
         if (_CheckInstall || _CheckUpdate)
         {
            ////////////////////////////////////////////////////////////////////////////
            // execution after changing the driver, the Main function has been called with parameters
            // if the driver has been correctly installed, inhibit instantly the option to update
            ////////////////////////////////////////////////////////////////////////////
            CInstalled dinstall = DriverIsInstalled();
            // VCOMInstalled means the found port could be opened; DriverIsInstalled has also
            // filled the description, port and version slots that the result messages read.
            if (dinstall.VCOMInstalled)
            {
               if (dinstall.FilterWorking)
               {
                  // "T" or "F" in this slot decides whether the result message gets the "(*)" mark
                  // and whether ManageState shows the signature footnote label.
                  _Transiction[(Int32)TState.StateIdle].StoreInfo[(Int32)TIdleInfo.VCOMFilterFound] = "T";
               }
               else
               {
                  _Transiction[(Int32)TState.StateIdle].StoreInfo[(Int32)TIdleInfo.VCOMFilterFound] = "F";
               }
               if (_CheckInstall)
               {
                  _CurrentState = TState.StateVCOMInstalled;
               }
               else
               {
                  _CurrentState = TState.StateVCOMUpdated;
               }
               // PrevState is aligned with the current state only on success; on failure it stays
               // StateIdle.
               _PrevState = _CurrentState;
            }
            else
            {
               if (_CheckInstall)
               {
                  _CurrentState = TState.StateVCOMInstallFailure;
               }
               else
               {
                  _CurrentState = TState.StateVCOMUpdateFailure;
               }
            }
            // EvEnter builds the result message; the returned state is stored as current, and
            // these result screens always return themselves on EvEnter.
            _CurrentState = _Transiction[(Int32)_CurrentState].RunState(TEvent.EvEnter);

            // Draws the result screen here; the call at the end of Load draws the same state
            // again.
            ManageState();
         }
         else
         {
            // Normal start: Idle's EvEnter probes the system and returns the first visible screen.
            _CurrentState = TState.StateIdle;
            _PrevState = _CurrentState;
            // Idle never returns itself from EvEnter, so the next EvEnter always goes to the
            // screen Idle chose, such as StateStartWarning when no VCOM device is found.
            _CurrentState = _Transiction[(Int32)_CurrentState].RunState(TEvent.EvEnter);
            // PrevState is kept equal to the screen about to be entered, since ButtonClick is not
            // involved in this first transition.
            _PrevState = _CurrentState;
            _CurrentState = _Transiction[(Int32)_CurrentState].RunState(TEvent.EvEnter);
         }

         // Copies the current state's message and button texts to the form, hiding buttons that
         // have no text.
         ManageState();
      }

      /// <summary>
      /// show a message on the main form
      /// </summary>
      public void ShowMessage(String msg)
      {
         // Used by ShowStatusExe to overwrite the label with the animated wait text without
         // changing the state's stored Message.
         lblMessage.Text = msg;
      }

      /// <summary>
      /// search the installed VCOM and read its driver version
      /// </summary>
      private static TState RunStateIdle(TEvent ev)
      {
         // Idle acts only on EvEnter: it chooses the first screen from what it finds and records
         // the details in its own StoreInfo slots.
         switch (ev)
         {
            case TEvent.EvEnter: //0
               {
                  // An empty result means WMI listed no device whose caption contains both "(COM"
                  // and IxviRenVCOM.
                  String stroriginal = SearchInstalledVCOM();
                  if (stroriginal != "")
                  {
                     _Transiction[(Int32)TState.StateIdle].StoreInfo[(Int32)TIdleInfo.VCOMDescription] = stroriginal;
                     // Extracts the port name between the parentheses: the caption "IxviRenVCOM
                     // (COM5)" gives ind at "(", ind2 at ")" and portname "COM5".
                     Int32 ind = stroriginal.IndexOf("(COM");
                     if (ind >= 0)
                     {
                        Int32 ind2 = stroriginal.IndexOf(")", ind);
                        // If no closing parenthesis follows, IndexOf returns -1 and the port is
                        // never probed; the flow then reaches StateVCOMFound with an empty
                        // version.
                        if (ind2 > ind)
                        {
                           String portname = stroriginal.Substring(ind + 1, ind2 - ind - 1);
                           _Transiction[(Int32)TState.StateIdle].StoreInfo[(Int32)TIdleInfo.VCOMPort] = portname;
                           bool portchecked = false;
                           Int32 oldversion = 0;
                           SerialPort comport = null;
                           // Opening the port doubles as the in-use test: if another program holds
                           // it, Open throws, the empty catch leaves portchecked false and
                           // StateVCOMFoundOpen follows.
                           try
                           {
                              comport = new SerialPort(portname);
                              comport.Open();
                              if (comport.IsOpen)
                              {
                                 String strversion = "";
                                 // Returns 0 when the device does not answer the version query in
                                 // the expected form; the port still counts as checked in that
                                 // case.
                                 Int32 version = GetDriverVersion(comport, ref strversion);
                                 if (version > 0)
                                 {
                                    oldversion = version;
                                    _Transiction[(Int32)TState.StateIdle].StoreInfo[(Int32)TIdleInfo.VCOMDriverVersionInt] = version.ToString();
                                    _Transiction[(Int32)TState.StateIdle].StoreInfo[(Int32)TIdleInfo.VCOMDriverVersion] = strversion;

                                    // Files are extracted only when a version was read, because
                                    // devcon.exe in the temp folder is needed to find the name of
                                    // the installed inf.
                                    String tempPath = Path.GetTempPath();

                                    Int32 ret = ExtractResouces(tempPath);
                                    if (ret == RESULT_OK)
                                    {
                                       // Stores the oemNN.inf name the system gave the installed
                                       // driver, which removal later passes to pnputil -d; it
                                       // stays empty if extraction failed.
                                       String inffile = GetSystemInfFile(tempPath);
                                       _Transiction[(Int32)TState.StateIdle].StoreInfo[(Int32)TIdleInfo.VCOMInfFile] = inffile;
                                    }

                                    // Records whether the filter service exists, so update and
                                    // removal know to stop and delete it before touching the
                                    // driver.
                                    _Transiction[(Int32)TState.StateIdle].StoreInfo[(Int32)TIdleInfo.VCOMFilterFound] = CheckFilterDriver() ? "T" : "F";

                                    if (G_Debug)
                                    {
                                       MessageBox.Show("Filter found: " + _Transiction[(Int32)TState.StateIdle].StoreInfo[(Int32)TIdleInfo.VCOMFilterFound],
                                          Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                                    }
                                 }
                                 // Set for any port that opened, even one whose version query
                                 // returned 0.
                                 portchecked = true;
                              }
                           }
                           catch (Exception)
                           {
                           }
                           finally
                           {
                              // The port is always closed here, also after an exception, so later
                              // devcon runs and the exclusive CreateFile in DriverIsInstalled can
                              // open it.
                              if (comport != null)
                              {
                                 if (comport.IsOpen)
                                 {
                                    comport.Close();
                                 }
                              }
                           }

                           if (!portchecked)
                           {
                              return TState.StateVCOMFoundOpen;
                           }

                           // An equal or newer installed version only offers removal. Example: the
                           // reply V.01.02.0000 gives 1020000, equal to DRIVER_INSTALL_VERSION, so
                           // StateVCOMFoundPrevVer; the reply V.01.01 gives 101, which is smaller.
                           if (oldversion >= DRIVER_INSTALL_VERSION)
                           {
                              return TState.StateVCOMFoundPrevVer;
                           }
                        }
                     }
                     // Reached for an older version, for a version of 0 or for an unparsable port
                     // name; this screen offers both update and removal.
                     return TState.StateVCOMFound;
                  }
                  // No VCOM device was found, so the install prompt is shown.
                  return TState.StateStartWarning;
               }

            default:
               break;
         }

         // Any other event leaves the state unchanged.
         return TState.StateIdle;
      }

      /// <summary>
      /// VCOM found, do not open, do not extract resources
      /// </summary>
      private static TState RunStateVCOMFound(TEvent ev)
      {
         switch (ev)
         {
            case TEvent.EvEnter: //0
               // Shows the description and the version string Idle stored; the version part is
               // empty if the query failed or the port was never probed.
               _Transiction[(Int32)TState.StateVCOMFound].Message = "Found " + _Transiction[(Int32)TState.StateIdle].StoreInfo[(Int32)TIdleInfo.VCOMDescription]
                  + ".\n" + _Transiction[(Int32)TState.StateIdle].StoreInfo[(Int32)TIdleInfo.VCOMDriverVersion];
               break;

            case TEvent.EvButton1: //1
               // Remove leads to a confirmation screen and Update to a warning screen; neither
               // acts immediately.
               return TState.StateVCOMRemoveConfirm;

            case TEvent.EvButton2: //2
               return TState.StateVCOMUpdateWarning;

            case TEvent.EvButton3: //3
               // Cancel goes to StateVCOMExit, whose EvEnter deletes the temp files and ends the
               // application.
               return TState.StateVCOMExit;

            default:
               break;

         }

         return TState.StateVCOMFound;
      }

      /// <summary>
      /// VCOM found, port in use
      /// </summary>
      private static TState RunStateVCOMFoundOpen(TEvent ev)
      {
         switch (ev)
         {
            case TEvent.EvEnter: //0
               // Only Cancel is labelled on this screen, so leaving the program is the only way
               // on; the user has to free the port and start the setup again.
               _Transiction[(Int32)TState.StateVCOMFoundOpen].Message = "Found\n" + _Transiction[(Int32)TState.StateIdle].StoreInfo[(Int32)TIdleInfo.VCOMDescription] +
                  ".\n" + "VCOM port in use. Close the application that is using the VCOM port and restart this setup.";
               break;

            case TEvent.EvButton3: //3
               return TState.StateVCOMExit;

         }

         return TState.StateVCOMFoundOpen;
      }

      /// <summary>
      /// VCOM found, installed version newer or the same
      /// </summary>
      private static TState RunStateVCOMFoundPrevVer(TEvent ev)
      {
         switch (ev)
         {
            case TEvent.EvEnter: //0
               // No update is offered when the installed version is not older; Remove > leads to
               // the confirmation screen, where < Back is then hidden.
               _Transiction[(Int32)TState.StateVCOMFoundPrevVer].Message = "Found " + _Transiction[(Int32)TState.StateIdle].StoreInfo[(Int32)TIdleInfo.VCOMDescription]
                  + ".\n" + _Transiction[(Int32)TState.StateIdle].StoreInfo[(Int32)TIdleInfo.VCOMDriverVersion]
                  + "\nThe installed driver is newer or the same version of the one of this setup package.";
               break;

            case TEvent.EvButton2: //2
               return TState.StateVCOMRemoveConfirm;

            case TEvent.EvButton3: //3
               return TState.StateVCOMExit;

         }

         return TState.StateVCOMFoundPrevVer;
      }

      /// <summary>
      /// update VCOM warning
      /// </summary>
      private static TState RunStateVCOMUpdateWarning(TEvent ev)
      {
         switch (ev)
         {
            case TEvent.EvEnter: //0
               _Transiction[(Int32)TState.StateVCOMUpdateWarning].Message = "Close all the applications before to continue.\n"
                  + "A system restart is needed at the end of the procedure.";
               break;

            case TEvent.EvButton1: //1
               // Back returns to StateVCOMFound, whose EvEnter rebuilds the same message from the
               // Idle slots.
               return TState.StateVCOMFound;

            case TEvent.EvButton2: //2
               return TState.StateVCOMUpdate;

            case TEvent.EvButton3: //3
               return TState.StateVCOMExit;

            default:
               break;

         }

         return TState.StateVCOMUpdateWarning;
      }

      /// <summary>
      /// update VCOM
      /// </summary>
      private static TState RunStateVCOMUpdate(TEvent ev)
      {
         // Every call, button events included, recomputes the temp path; the extracted tools and
         // driver files are run from there.
         String tempPath = Path.GetTempPath();

         switch (ev)
         {
            case TEvent.EvEnter: //0
               {
                  // Extracts again even if Idle already did, overwriting each file; a failure code
                  // of -1, -2 or -3 is shown and only Cancel is offered.
                  Int32 res = ExtractResouces(tempPath);
                  if (res != RESULT_OK)
                  {
                     _Transiction[(Int32)TState.StateVCOMUpdate].Message = "Error " + res.ToString() + " occurred.\n";
                     // Because RunEvent is not set on this path, ButtonClick sends no EvRun and
                     // the state waits on this error screen until Cancel.
                     _Transiction[(Int32)TState.StateVCOMUpdate].Button3Text = "Cancel";
                  }
                  else
                  {
                     _Transiction[(Int32)TState.StateVCOMUpdate].Message = "Updating driver";
                     // Asks ButtonClick to draw this screen first and then send EvRun, where the
                     // blocking work happens.
                     _Transiction[(Int32)TState.StateVCOMUpdate].RunEvent = true;
                     // A non-empty _WaitMessage enables the timer-driven dots animation; both
                     // clocks start now, so ShowStatusExe counts from this moment.
                     _WaitMessage = _Transiction[(Int32)TState.StateVCOMUpdate].Message;
                     _WaitTime = DateTime.Now;
                     _StartTime = _WaitTime;
                     _Dots = 0;
                  }
               }
               break;

            case TEvent.EvRun: //4 (called after change status and show the new status message)
               // The old filter service is stopped and deleted first, but only if Idle found it
               // and -nf was not given.
               if (!_NoFilterInstall && _Transiction[(Int32)TState.StateIdle].StoreInfo[(Int32)TIdleInfo.VCOMFilterFound] == "T")
               {
                  ////////////////////////////////////////////////////////////////////////////
                  // stop filter driver
                  ////////////////////////////////////////////////////////////////////////////
                  Process process1 = new Process();
                  process1.StartInfo.WorkingDirectory = tempPath;
                  process1.StartInfo.FileName = "sc.exe";
                  process1.StartInfo.Arguments = "stop " + FILTER_DRIVER;
                  process1.StartInfo.ErrorDialog = true;
                  process1.StartInfo.WindowStyle = _WindowStyle;
                  process1.Start();
                  // Each sc call may take up to five minutes, and a half-second pause then
                  // separates it from the next sc command.
                  process1.WaitForExit(300000);
                  Thread.Sleep(500);

                  ////////////////////////////////////////////////////////////////////////////
                  // delete filter driver
                  ////////////////////////////////////////////////////////////////////////////
                  Process process2 = new Process();
                  process2.StartInfo.WorkingDirectory = tempPath;
                  process2.StartInfo.FileName = "sc.exe";
                  // delete removes the service registration; the driver file in the system
                  // directory is overwritten by the copy that follows rather than deleted.
                  process2.StartInfo.Arguments = "delete " + FILTER_DRIVER;
                  process2.StartInfo.ErrorDialog = true;
                  process2.StartInfo.WindowStyle = _WindowStyle;
                  process2.Start();
                  process2.WaitForExit(300000);
                  Thread.Sleep(500);
               }

               ////////////////////////////////////////////////////////////////////////////
               // install filter driver
               ////////////////////////////////////////////////////////////////////////////
               if (!_NoFilterInstall && File.Exists(tempPath + "aevcomfilter.sys"))
               {
                  try
                  {
                     // The file is copied into the system directory, overwriting any existing
                     // copy, because the new service's binpath points there.
                     File.Copy(tempPath + "aevcomfilter.sys", Environment.SystemDirectory + "\\aevcomfilter.sys", true);

                     Process process1 = new Process();
                     process1.StartInfo.WorkingDirectory = Environment.SystemDirectory;
                     process1.StartInfo.FileName = "sc.exe";
                     // Creates a kernel service that starts automatically and depends on wudfsvc;
                     // sc syntax needs the space after each "=". Any exception, such as a failed
                     // copy, skips the service creation silently.
                     process1.StartInfo.Arguments = "create " + FILTER_DRIVER + " binpath= \"" + Environment.SystemDirectory + "\\aevcomfilter.sys" + "\" type= kernel start= auto depend= wudfsvc";
                     process1.StartInfo.ErrorDialog = true;
                     process1.StartInfo.WindowStyle = _WindowStyle;
                     process1.Start();
                     process1.WaitForExit(900000);
                  }
                  catch (Exception)
                  {

                  }
               }

               ////////////////////////////////////////////////////////////////////////////
               // update driver
               ////////////////////////////////////////////////////////////////////////////
               Process process = new Process();
               process.StartInfo.WorkingDirectory = tempPath;
               process.StartInfo.FileName = "devcon.exe";
               // devcon updates devices with hardware ID UMDF\IxviRenVCOM from the extracted inf;
               // its exit code is not read here, and the outcome is verified after the restart
               // through -cu.
               process.StartInfo.Arguments = "update IxviRenVCOM.inf UMDF\\IxviRenVCOM";
               process.StartInfo.ErrorDialog = true;
               process.StartInfo.WindowStyle = _WindowStyle;
               process.Start();
               process.WaitForExit(300000);

               // Clearing _WaitMessage stops the animation; _Updated makes the restart state
               // register the -cu check run.
               _WaitMessage = "";
               _Updated = true;
               // Always moves on to the restart prompt, whatever the tools returned.
               return TState.StateVCOMAskRestartSystem;

            case TEvent.EvButton3: //3
               return TState.StateVCOMExit;

            default:
               break;

         }

         return TState.StateVCOMUpdate;
      }

      /// <summary>
      /// update successful
      /// </summary>
      private static TState RunStateVCOMUpdated(TEvent ev)
      {
         switch (ev)
         {
            case TEvent.EvEnter: //0
               {
                  String strfilter = "";
                  // "F" is stored in check mode when the filter is missing or its IOCTL reply was
                  // absent or all zero; "(*)" points to the footnote that ManageState shows on
                  // this screen.
                  if (_Transiction[(Int32)TState.StateIdle].StoreInfo[(Int32)TIdleInfo.VCOMFilterFound] == "F")
                  {
                     strfilter = "(*)";
                  }
                  // In the check run the version comes from DriverIsInstalled, so it is the
                  // version the device reports after the update.
                  _Transiction[(Int32)TState.StateVCOMUpdated].Message = "Drive update successfully executed" + strfilter + ".\n"
                     + "New version: " + _Transiction[(Int32)TState.StateIdle].StoreInfo[(Int32)TIdleInfo.VCOMDriverVersion];
               }
               break;

            case TEvent.EvButton3: //3
               return TState.StateVCOMExit;

         }

         return TState.StateVCOMUpdated;
      }

      /// <summary>
      /// update failed
      /// </summary>
      private static TState RunStateVCOMUpdateFailure(TEvent ev)
      {
         switch (ev)
         {
            case TEvent.EvEnter: //0
               // Reached only in check mode, when no matching device could be found or its port
               // could not be opened after the update.
               _Transiction[(Int32)TState.StateVCOMUpdateFailure].Message = "Driver update failed.";
               break;

            case TEvent.EvButton3: //3
               return TState.StateVCOMExit;

         }

         return TState.StateVCOMUpdateFailure;
      }

      /// <summary>
      /// remove VCOM confirm
      /// </summary>
      private static TState RunStateVCOMRemoveConfirm(TEvent ev)
      {
         switch (ev)
         {
            case TEvent.EvEnter: //0
               _Transiction[(Int32)TState.StateVCOMRemoveConfirm].Message = "The VCOM driver will be removed.";
               // Back leads to StateVCOMFound, so when coming from StateVCOMFoundPrevVer the
               // button is hidden; the cleared text stays in the table for the rest of the run.
               if (_PrevState == TState.StateVCOMFoundPrevVer)
               {
                  _Transiction[(Int32)TState.StateVCOMRemoveConfirm].Button1Text = "";
               }
               break;

            case TEvent.EvButton1: //1
               return TState.StateVCOMFound;

            case TEvent.EvButton2: //2
               return TState.StateVCOMRemove;

            case TEvent.EvButton3: //3
               return TState.StateVCOMExit;

            default:
               break;

         }

         return TState.StateVCOMRemoveConfirm;
      }

      /// <summary>
      /// remove VCOM
      /// </summary>
      private static TState RunStateVCOMRemove(TEvent ev)
      {
         String tempPath = Path.GetTempPath();

         switch (ev)
         {
            case TEvent.EvEnter: //0
               {
                  // Same extraction and error handling as the update state: on failure only Cancel
                  // is offered and EvRun is never sent.
                  Int32 res = ExtractResouces(tempPath);
                  if (res != RESULT_OK)
                  {
                     _Transiction[(Int32)TState.StateVCOMRemove].Message = "Error " + res.ToString() + " occurred.\n";
                     _Transiction[(Int32)TState.StateVCOMRemove].Button3Text = "Cancel";
                  }
                  else
                  {
                     _Transiction[(Int32)TState.StateVCOMRemove].Message = "Removing driver";
                     _Transiction[(Int32)TState.StateVCOMRemove].RunEvent = true;
                     _WaitMessage = _Transiction[(Int32)TState.StateVCOMRemove].Message;
                     _WaitTime = DateTime.Now;
                     _StartTime = _WaitTime;
                     _Dots = 0;
                  }
               }
               break;

            case TEvent.EvRun: //4 (called after change status and show the new status message)
               // Unlike the update path, the filter is stopped and deleted whenever Idle found it,
               // even when -nf was given.
               if (_Transiction[(Int32)TState.StateIdle].StoreInfo[(Int32)TIdleInfo.VCOMFilterFound] == "T")
               {
                  ////////////////////////////////////////////////////////////////////////////
                  // stop filter driver
                  ////////////////////////////////////////////////////////////////////////////
                  Process process1 = new Process();
                  process1.StartInfo.WorkingDirectory = tempPath;
                  process1.StartInfo.FileName = "sc.exe";
                  process1.StartInfo.Arguments = "stop " + FILTER_DRIVER;
                  process1.StartInfo.ErrorDialog = true;
                  process1.StartInfo.WindowStyle = _WindowStyle;
                  if (G_Debug)
                  {
                     // In debug mode output is redirected, which requires UseShellExecute false,
                     // and shown after the tool ends; reading to the end of the stream before
                     // waiting keeps the child from blocking on a full pipe.
                     process1.StartInfo.UseShellExecute = false;
                     process1.StartInfo.RedirectStandardOutput = true;
                     process1.StartInfo.RedirectStandardError = true;
                     process1.StartInfo.CreateNoWindow = true;
                     String outputds = "";
                     process1.Start();
                     while (!process1.StandardOutput.EndOfStream)
                     {
                        String read = process1.StandardOutput.ReadLine() + "\r\n";
                        outputds += read;
                     }
                     process1.WaitForExit(900000);
                     MessageBox.Show(outputds, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                  }
                  else
                  {
                     process1.Start();
                     process1.WaitForExit(900000);
                  }
                  // A half-second pause separates stopping the service from deleting it.
                  Thread.Sleep(500);

                  ////////////////////////////////////////////////////////////////////////////
                  // delete filter driver
                  ////////////////////////////////////////////////////////////////////////////
                  Process process2 = new Process();
                  process2.StartInfo.WorkingDirectory = tempPath;
                  process2.StartInfo.FileName = "sc.exe";
                  process2.StartInfo.Arguments = "delete " + FILTER_DRIVER;
                  process2.StartInfo.ErrorDialog = true;
                  process2.StartInfo.WindowStyle = _WindowStyle;
                  if (G_Debug)
                  {
                     process2.StartInfo.UseShellExecute = false;
                     process2.StartInfo.RedirectStandardOutput = true;
                     process2.StartInfo.RedirectStandardError = true;
                     process2.StartInfo.CreateNoWindow = true;
                     String outputdl = "";
                     process2.Start();
                     while (!process2.StandardOutput.EndOfStream)
                     {
                        String read = process2.StandardOutput.ReadLine() + "\r\n";
                        outputdl += read;
                     }
                     process2.WaitForExit(900000);
                     MessageBox.Show(outputdl, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                  }
                  else
                  {
                     process2.Start();
                     process2.WaitForExit(300000);
                  }
                  Thread.Sleep(500);

                  ////////////////////////////////////////////////////////////////////////////
                  // delete file
                  ////////////////////////////////////////////////////////////////////////////
                  try
                  {
                     // The system copy of the filter file is deleted after its service; a locked
                     // file raises an exception that is ignored, and debug mode then reports that
                     // the file still exists.
                     if (File.Exists(Environment.SystemDirectory + "\\aevcomfilter.sys"))
                     {
                        File.Delete(Environment.SystemDirectory + "\\aevcomfilter.sys");
                     }
                  }
                  catch (Exception)
                  {

                  }

                  if (G_Debug)
                  {
                     if (File.Exists(Environment.SystemDirectory + "\\aevcomfilter.sys"))
                     {
                        MessageBox.Show("File '" + Environment.SystemDirectory + "\\aevcomfilter.sys' still exists",
                           Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                     }
                  }

               }

               ////////////////////////////////////////////////////////////////////////////
               // remove driver
               ////////////////////////////////////////////////////////////////////////////
               Process process = new Process();
               process.StartInfo.WorkingDirectory = tempPath;
               process.StartInfo.FileName = "devcon.exe";
               // Removes all devices with hardware ID UMDF\IxviRenVCOM; success is judged by
               // searching WMI again, not by devcon's exit code.
               process.StartInfo.Arguments = "-r remove UMDF\\IxviRenVCOM";
               process.StartInfo.ErrorDialog = true;
               process.StartInfo.WindowStyle = _WindowStyle;
               process.Start();
               process.WaitForExit(300000);

               {
                  String strcomdrv = SearchInstalledVCOM();

                  // The wait animation stops before either outcome screen.
                  _WaitMessage = "";
                  // Success means WMI no longer lists a matching COM device.
                  if (strcomdrv == "")
                  {
                     ////////////////////////////////////////////////////////////////////////////
                     // remove driver from driver store
                     ////////////////////////////////////////////////////////////////////////////
                     String sysInf = _Transiction[(Int32)TState.StateIdle].StoreInfo[(Int32)TIdleInfo.VCOMInfFile];
                     if (sysInf != "")
                     {
                        try
                        {
                           Process process1 = new Process();
                           process1.StartInfo.FileName = "pnputil.exe";
                           process1.StartInfo.Arguments = "-d " + sysInf;
                           process1.StartInfo.ErrorDialog = true;
                           process1.StartInfo.WindowStyle = _WindowStyle;
                           process1.Start();
                           process1.WaitForExit(300000);
                        }
                        catch (Exception)
                        {

                        }

                     }

                     return TState.StateVCOMRemoved;
                  }

                  // A device that is still listed leads to the failure screen; no restart is
                  // offered from there.
                  return TState.StateVCOMRemoveFailure;
               }

            case TEvent.EvButton3: //3
               return TState.StateVCOMExit;

            default:
               break;

         }

         return TState.StateVCOMRemove;
      }

      /// <summary>
      /// remove VCOM successful
      /// </summary>
      private static TState RunStateVCOMRemoved(TEvent ev)
      {
         switch (ev)
         {
            case TEvent.EvEnter: //0
               _Transiction[(Int32)TState.StateVCOMRemoved].Message = "VCOM driver successfully removed";
               break;

            case TEvent.EvButton2: //2
               // End > goes to the restart prompt; _Installed and _Updated stay false, so no check
               // run is registered after a removal.
               return TState.StateVCOMAskRestartSystem;
         }

         return TState.StateVCOMRemoved;
      }

      /// <summary>
      /// remove VCOM Failure
      /// </summary>
      private static TState RunStateVCOMRemoveFailure(TEvent ev)
      {
         switch (ev)
         {
            case TEvent.EvEnter: //0
               _Transiction[(Int32)TState.StateVCOMRemoveFailure].Message = "VCOM driver removal failure";
               break;

            case TEvent.EvButton3: //3
               return TState.StateVCOMExit;

         }

         return TState.StateVCOMRemoveFailure;
      }

      /// <summary>
      /// start warning
      /// </summary>
      private static TState RunStateStartWarning(TEvent ev)
      {
         switch (ev)
         {
            case TEvent.EvEnter: //0
               {
                  _Transiction[(Int32)TState.StateStartWarning].Message = "Install VCOM driver?\n" +
                     "Close all the applications before to continue.\n" +
                     "A system restart is needed at the end of the procedure.";
               }
               break;

            case TEvent.EvButton2: //2
               // Install > starts the install state, whose EvEnter extracts the files before any
               // change is made.
               return TState.StateVCOMInstall;

            case TEvent.EvButton3: //3
               return TState.StateVCOMExit;

         }

         return TState.StateStartWarning;
      }

      /// <summary>
      /// install VCOM
      /// </summary>
      private static TState RunStateVCOMInstall(TEvent ev)
      {
         String tempPath = Path.GetTempPath();

         switch (ev)
         {
            case TEvent.EvEnter: //0
               { //export the needed files inside the temporary folder
                  // A failure code of -1, -2 or -3 stops the install before any tool runs, leaving
                  // only Cancel.
                  Int32 res = ExtractResouces(tempPath);
                  if (res != RESULT_OK)
                  {
                     _Transiction[(Int32)TState.StateVCOMInstall].Message = "Error " + res.ToString() + " occurred.\n";
                     _Transiction[(Int32)TState.StateVCOMInstall].Button3Text = "Cancel";
                  }
                  else
                  {
                     _Transiction[(Int32)TState.StateVCOMInstall].Message = "Installing driver";
                     _Transiction[(Int32)TState.StateVCOMInstall].RunEvent = true;
                     _WaitMessage = _Transiction[(Int32)TState.StateVCOMInstall].Message;
                     _WaitTime = DateTime.Now;
                     _StartTime = _WaitTime;
                     _Dots = 0;
                  }
               }
               break;

            case TEvent.EvRun: //4 (called after change status and show the new status message)
               {
                  ////////////////////////////////////////////////////////////////////////////
                  // Install publisher certificate
                  ////////////////////////////////////////////////////////////////////////////
                  Process process = new Process();
                  process.StartInfo.WorkingDirectory = tempPath;
                  process.StartInfo.FileName = "certmgr.exe";
                  // The extracted certificate is added to the local machine's trusted publisher
                  // store and then to its root store, both before the driver is installed.
                  process.StartInfo.Arguments = "-add MBSwCert.cer -s -r localMachine trustedpublisher";
                  process.StartInfo.ErrorDialog = true;
                  process.StartInfo.WindowStyle = _WindowStyle;
                  process.Start();
                  process.WaitForExit(300000);
               }

               {
                  ////////////////////////////////////////////////////////////////////////////
                  // Install root certificate
                  ////////////////////////////////////////////////////////////////////////////
                  Process process = new Process();
                  process.StartInfo.WorkingDirectory = tempPath;
                  process.StartInfo.FileName = "certmgr.exe";
                  process.StartInfo.Arguments = "-add MBSwCert.cer -s -r localMachine root";
                  process.StartInfo.ErrorDialog = true;
                  process.StartInfo.WindowStyle = _WindowStyle;
                  process.Start();
                  process.WaitForExit(300000);
               }

               ////////////////////////////////////////////////////////////////////////////
               // install filter driver
               ////////////////////////////////////////////////////////////////////////////
               if (!_NoFilterInstall && File.Exists(tempPath + "aevcomfilter.sys"))
               {
                  // Same filter installation as in the update path, with debug-mode output capture
                  // added.
                  if (G_Debug)
                  {
                     MessageBox.Show("Install filter '" + Environment.SystemDirectory + "\\aevcomfilter.sys'",
                        Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                  }

                  try
                  {
                     File.Copy(tempPath + "aevcomfilter.sys", Environment.SystemDirectory + "\\aevcomfilter.sys", true);

                     Process process1 = new Process();
                     process1.StartInfo.WorkingDirectory = Environment.SystemDirectory;
                     process1.StartInfo.FileName = "sc.exe";
                     // Creates an auto-start kernel service for the copied file that depends on
                     // wudfsvc; any exception skips it silently and the driver install still runs.
                     process1.StartInfo.Arguments = "create " + FILTER_DRIVER + " binpath= \"" + Environment.SystemDirectory + "\\aevcomfilter.sys" + "\" type= kernel start= auto depend= wudfsvc";
                     process1.StartInfo.ErrorDialog = true;
                     process1.StartInfo.WindowStyle = _WindowStyle;
                     if (G_Debug)
                     {
                        process1.StartInfo.UseShellExecute = false;
                        process1.StartInfo.RedirectStandardOutput = true;
                        process1.StartInfo.RedirectStandardError = true;
                        process1.StartInfo.CreateNoWindow = true;
                        String outputdl = "";
                        process1.Start();
                        while (!process1.StandardOutput.EndOfStream)
                        {
                           String read = process1.StandardOutput.ReadLine() + "\r\n";
                           outputdl += read;
                        }
                        process1.WaitForExit(900000);
                        MessageBox.Show(outputdl, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                     }
                     else
                     {
                        process1.Start();
                        process1.WaitForExit(900000);
                     }

                  }
                  catch (Exception)
                  {

                  }

               }

               if (G_Debug)
               {
                  MessageBox.Show("Install driver", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
               }

               ////////////////////////////////////////////////////////////////////////////
               // install driver
               ////////////////////////////////////////////////////////////////////////////
               {
                  Process process = new Process();
                  process.StartInfo.WorkingDirectory = tempPath;
                  process.StartInfo.FileName = "devcon.exe";
                  // devcon install creates a device node with hardware ID UMDF\IxviRenVCOM from
                  // the extracted inf; up to fifteen minutes are allowed.
                  process.StartInfo.Arguments = "install IxviRenVCOM.inf UMDF\\IxviRenVCOM";
                  process.StartInfo.ErrorDialog = true;
                  process.StartInfo.WindowStyle = _WindowStyle;
                  process.Start();
                  process.WaitForExit(900000);
               }

               _WaitMessage = "";
               // _Installed makes the restart state register the -ci check run.
               _Installed = true;
               return TState.StateVCOMAskRestartSystem;

            case TEvent.EvButton3: //3
               return TState.StateVCOMExit;

            default:
               break;

         }

         return TState.StateVCOMInstall;
      }

      /// <summary>
      /// install VCOM successful
      /// </summary>
      private static TState RunStateVCOMInstalled(TEvent ev)
      {
         switch (ev)
         {
            case TEvent.EvEnter: //0
               {
                  String strfilter = "";
                  if (_Transiction[(Int32)TState.StateIdle].StoreInfo[(Int32)TIdleInfo.VCOMFilterFound] == "F")
                  {
                     strfilter = "(*)";
                  }
                  // Also shows the device caption found after the reboot, which contains the
                  // assigned COM port.
                  _Transiction[(Int32)TState.StateVCOMInstalled].Message = "Drive install successfully executed" + strfilter + ".\n"
                     + "Version: " + _Transiction[(Int32)TState.StateIdle].StoreInfo[(Int32)TIdleInfo.VCOMDriverVersion] + "\n"
                     + _Transiction[(Int32)TState.StateIdle].StoreInfo[(Int32)TIdleInfo.VCOMDescription];
               }
               break;

            case TEvent.EvButton3: //3
               return TState.StateVCOMExit;

         }

         return TState.StateVCOMInstalled;
      }

      /// <summary>
      /// install VCOM Failure
      /// </summary>
      private static TState RunStateVCOMInstallFailure(TEvent ev)
      {
         switch (ev)
         {
            case TEvent.EvEnter: //0
               // Reached only in check mode, when no matching device could be found or opened
               // after the install.
               _Transiction[(Int32)TState.StateVCOMInstallFailure].Message = "Driver install failed.";
               break;

            case TEvent.EvButton3: //3
               return TState.StateVCOMExit;

         }

         return TState.StateVCOMInstallFailure;
      }

      /// <summary>
      /// ask to restart system
      /// </summary>
      private static TState RunStateVCOMAskRestartSystem(TEvent ev)
      {
         switch (ev)
         {
            case TEvent.EvEnter: //0
               {
                  _Transiction[(Int32)TState.StateVCOMAskRestartSystem].Message = "The system is to be restarted because the changes will take effect.";
               }
               break;

            case TEvent.EvButton2: //2
               // Restart performs the reboot; Cancel exits without registering any check run.
               return TState.StateVCOMRestartSystem;

            case TEvent.EvButton3: //3
               return TState.StateVCOMExit;

         }

         return TState.StateVCOMAskRestartSystem;
      }

      /// <summary>
      /// restart system
      /// </summary>
      private static TState RunStateVCOMRestartSystem(TEvent ev)
      {
         switch (ev)
         {
            case TEvent.EvEnter: //0
               {
                  // The timer is stopped first so no more status updates are posted while the
                  // system shuts down.
                  _StatusTimer.Dispose();

                  _Transiction[(Int32)TState.StateVCOMRestartSystem].Message = "The system is restarting ...";

                  // A follow-up run is only registered after an install or update; -ci takes
                  // precedence if both flags were set.
                  if (_Installed || _Updated)
                  {
                     String opts; //command line parameters to the same exe
                     if (_Installed)
                     {
                        opts = " -ci";
                     }
                     else
                     {
                        opts = " -cu";
                     }

                     // The program copies itself to the temp folder and registers that copy, which
                     // the check run's exit state later deletes; if the executable's file name
                     // differs from ProductName the copy throws and nothing is registered.
                     String tempname = Path.GetTempPath() + Application.ProductName + ".exe"; //backup copy
                     String srcname = Application.StartupPath + "\\" + Application.ProductName + ".exe"; //original exe

                     try
                     {
                        File.Copy(srcname, tempname, true);
                        //add rerun to windows
                        RegistryKey Key = Registry.LocalMachine.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\RunOnce");
                        // An HKLM RunOnce value starts the copy with -ci or -cu at the next logon;
                        // writing it needs administrator rights, and any failure is swallowed so
                        // the restart still happens.
                        Key.SetValue(Application.ProductName, "\"" + tempname + "\"" + opts, RegistryValueKind.String);
                        Key.Close();
                     }
                     catch (Exception)
                     {

                     }

                  }

                  // Extracted files are deleted; the exe copy is not in the resource list and
                  // remains for the check run.
                  CleanFiles();

                  if (G_Debug)
                  {
                     MessageBox.Show("Restart", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                  }

                  // shutdown /r /t 0 restarts at once; the state returns itself and the
                  // application is closed by the shutdown.
                  Process process = new Process();
                  process.StartInfo.FileName = "shutdown";
                  process.StartInfo.Arguments = "/r /t 0";
                  process.StartInfo.WindowStyle = _WindowStyle;
                  process.Start();
               }
               break;

            default:
               break;

         }

         return TState.StateVCOMRestartSystem;
      }

      /// <summary>
      /// exit
      /// </summary>
      private static TState RunStateVCOMExit(TEvent ev)
      {
         switch (ev)
         {
            case TEvent.EvEnter: //0
               {
                  String tempPath = Path.GetTempPath();
                  // Deletes the extracted files before handling the exe copy.
                  CleanFiles();
                  String tempname = tempPath + Application.ProductName + ".exe"; //terminated temporary exe

                  // The temp exe exists in the check run started from the RunOnce copy; it may be
                  // the running program, so it cannot be deleted directly.
                  if (File.Exists(tempname))
                  {
                     //delayed deletion of the temporary file
                     string batfn = tempPath + "_delete_.bat";
                     TextWriter stream = new StreamWriter(batfn, false);
                     // ping to the loopback address serves as a delay of a few seconds, so this
                     // process has exited and released the exe before del runs.
                     stream.WriteLine("ping 127.0.0.1");
                     stream.WriteLine("del /Q \"" + tempname + "\"");
                     // The batch runs with the temp folder as working directory, so this relative
                     // name makes it delete itself as its last step.
                     stream.WriteLine("del /Q _delete_.bat"); //bat file to delete itself
                     stream.Close();

                     Process process = new Process();
                     process.StartInfo.WorkingDirectory = tempPath;
                     process.StartInfo.FileName = "_delete_.bat";
                     process.StartInfo.Arguments = "";
                     process.StartInfo.ErrorDialog = true;
                     process.StartInfo.WindowStyle = _WindowStyle;
                     // The batch is started and not waited for; Application.Exit follows at once.
                     process.Start();

                  }
               }
               break;

            default:
               break;

         }

         // Reached for every event, not only EvEnter, so any event sent to this state ends the
         // program.
         _StatusTimer.Dispose();

         Application.Exit();

         return TState.StateVCOMExit;
      }

      /// <summary>
      /// clean-up the temporary folder
      /// </summary>
      private static void CleanFiles()
      {
         String tempPath = Path.GetTempPath();

         // Odd indices of Resources hold the file names; each extracted file is deleted if present
         // and errors are ignored, so locked files stay behind.
         for (Int32 res = 1; res < Resources.Length; res += 2)
         {
            if (File.Exists(tempPath + Resources[res]))
            {
               try
               {
                  File.Delete(tempPath + Resources[res]);
               }
               catch (Exception)
               {
               }

            }
         }
      }

      /// <summary>
      /// update the new status
      /// </summary>
      private void ManageState()
      {
         // Shows the current entry's Message; during long work the wait animation overwrites the
         // label through ShowMessage without changing Message.
         lblMessage.Text = _Transiction[(Int32)_CurrentState].Message;

         // The footnote label appears only on the installed or updated screen when the filter slot
         // is "F"; an empty slot hides it.
         if ((_CurrentState == TState.StateVCOMInstalled) || (_CurrentState == TState.StateVCOMUpdated))
         {
            if (_Transiction[(Int32)TState.StateIdle].StoreInfo[(Int32)TIdleInfo.VCOMFilterFound] == "F")
            {
               lblDriveSignature.Visible = true;
            }
            else
            {
               lblDriveSignature.Visible = false;
            }
         }
         else
         {
            lblDriveSignature.Visible = false;
         }

         String txt1 = _Transiction[(Int32)_CurrentState].Button1Text;
         String txt2 = _Transiction[(Int32)_CurrentState].Button2Text;
         String txt3 = _Transiction[(Int32)_CurrentState].Button3Text;
         // Empty text hides the button, which is how each table entry decides which of the three
         // events the user can raise.
         if (txt1 != "")
         {
            button1.Visible = true;
            button1.Text = txt1;
         }
         else
         {
            button1.Visible = false;
         }
         if (txt2 != "")
         {
            button2.Visible = true;
            button2.Text = txt2;
         }
         else
         {
            button2.Visible = false;
         }
         if (txt3 != "")
         {
            button3.Visible = true;
            button3.Text = txt3;
         }
         else
         {
            button3.Visible = false;
         }
      }

      /// <summary>
      /// run a button event on the state machine
      /// </summary>
      private void ButtonClick(TEvent ev)
      {
         // The clicked button's event goes to the current state; a returned state different from
         // the current one starts the transition loop.
         TState retState = _Transiction[(Int32)_CurrentState].RunState(ev);

         // Loops because each EvEnter or EvRun may return yet another state. Example: Update > on
         // StateVCOMUpdateWarning returns StateVCOMUpdate, whose EvEnter sets RunEvent; EvRun then
         // runs the tools and returns StateVCOMAskRestartSystem, which stays put and ends the
         // loop.
         while (retState != _CurrentState)
         {
            _Transiction[(Int32)_CurrentState].RunState(TEvent.EvExit);
            // PrevState becomes the state just left, which RunStateVCOMRemoveConfirm reads to hide
            // < Back.
            _PrevState = _CurrentState;
            _CurrentState = retState;
            // Clears any RunEvent left from an earlier visit, so only a flag set by this EvEnter
            // triggers EvRun.
            _Transiction[(Int32)_CurrentState].RunEvent = false;
            retState = _Transiction[(Int32)_CurrentState].RunState(TEvent.EvEnter);
            // Short-circuit evaluation reads RunEvent only when EvEnter stayed put, and reading it
            // clears it.
            if (retState == _CurrentState && _Transiction[(Int32)_CurrentState].RunEvent)
            {
               // Draws the new message before EvRun occupies the form thread with the external
               // tools.
               ManageState();
               retState = _Transiction[(Int32)_CurrentState].RunState(TEvent.EvRun);
            }
         }

         // Final draw of whichever state the loop settled on.
         ManageState();
      }

      /// <summary>
      /// Each button maps to its own event, and all three go through ButtonClick.
      /// </summary>
      private void button1_Click(object sender, EventArgs e)
      {
         ButtonClick(TEvent.EvButton1);
      }

      private void button2_Click(object sender, EventArgs e)
      {
         ButtonClick(TEvent.EvButton2);
      }

      private void button3_Click(object sender, EventArgs e)
      {
         ButtonClick(TEvent.EvButton3);
      }

      /// <summary>
      /// get driver version starting from serial port, return Int (format: 123456789 -> 01.02.0000.0000)
      /// </summary>
      private static Int32 GetDriverVersion(SerialPort comport, ref String strversion)
      {
         // Stays 0 whenever no valid version reply arrives, which callers treat as an unknown
         // version.
         Int32 res = 0;

         //must be executed before Drive Version command
         Int32 retry = 3;
         // Sends STOPS up to three times, each time waiting 50 ms and then discarding whatever
         // came back, until no more bytes are pending.
         do
         {
            Thread.Sleep(50);
            String command = "STOPS" + '\r'; //command to stop old vcom simulation
            comport.Write(command);
            Thread.Sleep(50);
            comport.DiscardInBuffer();
            comport.ReadExisting();
            retry--;
         }
         while (comport.BytesToRead > 0 && retry > 0);

         // The version is only asked for when the input stays quiet; if bytes keep arriving after
         // three tries the result is 0.
         if (comport.BytesToRead == 0)
         {
            retry = 3;
            bool ok = false;
            do
            {
               String command = "DRVER" + '\r'; //command to retrieve drive version
               // Each try waits 50 ms and reads all pending text at once, so a reply split across
               // two reads does not match.
               comport.Write(command);
               Thread.Sleep(50);
               String retstr = comport.ReadExisting();
               // The reply must be exactly V.rr.ss or V.rr.ss.bbbb followed by a carriage return,
               // with nothing before or after it.
               Regex regex = new Regex("^V\\.(?<rel>\\d{2})\\.(?<subrel>\\d{2})(?:\\.(?<build>\\d{4}))?\r$");
               Match m = regex.Match(retstr);

               if (m.Success)
               {
                  Int32 rel = Int32.Parse(m.Groups[1].Value);
                  Int32 subrel = Int32.Parse(m.Groups[2].Value);
                  Int32 build = 0;
                  // mult is 1 without a build part and 10000 with one. Examples: "V.01.02.0000\r"
                  // gives 1*100*10000 + 2*10000 + 0 = 1020000; "V.01.02\r" gives 1*100 + 2 = 102.
                  Int32 mult = 1;
                  if (m.Groups.Count > 3 && m.Groups[3].Value != "")
                  {
                     build = Int32.Parse(m.Groups[3].Value);
                     mult = 10000;
                  }
                  res = rel * 100 * mult;
                  res += subrel * mult;
                  res += build;
                  // strversion is the reply without its trailing carriage return, for example
                  // "V.01.02.0000".
                  strversion = retstr.Substring(0, retstr.Length - 1);
                  ok = true;
               }
               retry--;
            }
            while (!ok && retry > 0);
         }

         return res;
      }

      /// <summary>
      /// search installed VCOM windows driver, return text found ("" not found)
      /// </summary>
      private static String SearchInstalledVCOM()
      {
         String winInfo = "";

         try
         {
            ////////////////////////////////////////////////////////////////////////////
            // search driver
            ////////////////////////////////////////////////////////////////////////////
            ManagementObjectSearcher searcher =
                   new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PnPEntity");

            // Scans every Plug and Play entity; a caption must contain both "(COM" and
            // IxviRenVCOM, and if several do, the last one enumerated is returned.
            foreach (ManagementObject queryObj in searcher.Get())
            {
               if (queryObj["Caption"] != null && queryObj["Caption"].ToString().Contains("(COM"))
               {
                  String ds = queryObj["Caption"].ToString();
                  if (ds.Contains("IxviRenVCOM"))
                  {
                     winInfo = ds;
                  }
               }
               // Each WMI object is disposed as soon as its caption has been read.
               queryObj.Dispose();
            }
            searcher.Dispose();
         }
         catch (ManagementException e)
         {
            // Only ManagementException is caught; it leaves the result empty, which callers read
            // as no VCOM installed.
            if (G_Debug)
            {
               MessageBox.Show(e.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
         }

         return winInfo;
      }

      /// <summary>
      /// return the inf filename (in system form) of the VCOM driver previously installed (""unknown)
      /// </summary>
      private static String GetSystemInfFile(String tempPath)
      {
         String systemName = "";

         try
         {
            //get system file of VCOM driver
            Process process3 = new Process();
            // Runs devcon.exe by its full path in tempPath, so the resources must already have
            // been extracted there.
            process3.StartInfo.FileName = tempPath + "devcon.exe";
            process3.StartInfo.Arguments = "driverfiles UMDF\\IxviRenVCOM";
            process3.StartInfo.WindowStyle = _WindowStyle;
            process3.StartInfo.UseShellExecute = false;
            process3.StartInfo.RedirectStandardOutput = true;
            process3.StartInfo.RedirectStandardError = true;
            process3.StartInfo.CreateNoWindow = true; //true not to show the window
            String outputds = "";
            process3.Start();
            // Output is read to the end before waiting, so the child cannot block on a full pipe.
            while (!process3.StandardOutput.EndOfStream)
            {
               String read = process3.StandardOutput.ReadLine() + "\r\n";
               outputds += read;
            }
            process3.WaitForExit(300000); //5 min
            if (outputds.Length > 0)
            {
               String[] lines = outputds.Split(new[] { "\r\n" }, System.StringSplitOptions.RemoveEmptyEntries);
               if (lines != null && lines.Length > 0)
               {
                  // Stops at the first line containing oem, digits and .inf; lines are lower-cased
                  // first, so OEM12.INF also matches and yields "oem12.inf".
                  for (Int32 i = 0; i < lines.Length && systemName == ""; i++)
                  {
                     String ln = lines[i].ToLower(System.Globalization.CultureInfo.InstalledUICulture);
                     // The pattern needs at least one character before and after the name, so a
                     // line that consists of the name alone, or ends with it, does not match.
                     Regex regexds = new Regex("^.+(?<inffile>oem\\d+\\.inf).+$");
                     Match mds = regexds.Match(ln);
                     if (mds.Success)
                     {
                        systemName = mds.Groups[1].Value;
                     }
                  }
               }
            }
         }
         catch (Exception)
         {

         }

         // Empty when devcon could not run or reported no oem inf, which makes removal skip the
         // driver-store step.
         return systemName;
      }

      /// <summary>
      /// extract all the needed files and save in the passed folder
      /// </summary>
      private static Int32 ExtractResouces(string folder)
      {
         Int32 res = RESULT_OK;
         // Resource names are a fixed prefix, a platform part and the resource id, for example
         // EllaTro.Res.x64.x64_devcon_exe on 64-bit, saved as devcon.exe.
         String geninfo = "EllaTro.Res";
         if (IntPtr.Size == 8)
         {
            geninfo += ".x64.x64_";
         }
         else
         {
            geninfo += ".x86.x86_";
         }
         var assembly = System.Reflection.Assembly.GetEntryAssembly();

         // Walks the id and file-name pairs and stops at the first failure, so files after a
         // failing one are not written.
         for (Int32 i = 0; i < Resources.Length && res == RESULT_OK; i += 2)
         {
            Stream stream = assembly.GetManifestResourceStream(geninfo + Resources[i]);
            if (stream != null)
            {
               // An existing file is deleted first; if it is locked the result is -2 and nothing
               // is written for it.
               if (File.Exists(folder + Resources[i + 1]))
               {
                  try
                  {
                     File.Delete(folder + Resources[i + 1]);
                  }
                  catch (Exception)
                  {
                     res = RESULT_FILE_DELETE_ERROR;
                  }
               }

               if (res == RESULT_OK)
               {
                  FileStream fs = null;
                  try
                  {
                     fs = new FileStream(folder + Resources[i + 1], FileMode.Create);
                     BinaryWriter bw = new BinaryWriter(fs);
                     // The whole resource is read into one buffer sized by the stream length and
                     // written out in a single call.
                     byte[] ba = new byte[stream.Length];
                     stream.Read(ba, 0, ba.Length);
                     bw.Write(ba);
                     bw.Close();
                  }
                  catch (Exception)
                  {
                     // Any create or write error gives -3; the finally block still closes the
                     // file.
                     res = RESULT_FILE_SAVE_ERROR;
                  }
                  finally
                  {
                     if (fs != null)
                     {
                        fs.Close();
                     }
                  }
               }
               stream.Close();
            }
            else
            {
               // A resource missing from the assembly gives -1.
               res = RESULT_RESOURCE_ERROR;
            }
         }

         // RESULT_OK (0) only if every listed resource was written.
         return res;
      }

      /// <summary>
      /// periodic timer used to update the message (on the main form's thread)
      /// </summary>
      private static void StatusTimerExe(Object par)
      {
         // Runs on a thread-pool thread, so it only posts ShowStatusExe to the form thread with
         // BeginInvoke; posted calls run whenever the form thread is free.
         if (_WaitMessage != "")
         {
            _MainForm.BeginInvoke(_ShowStatus);
         }
      }

      /// <summary>
      /// called by status timer, on the main form's thread
      /// </summary>
      private static void ShowStatusExe()
      {
         // Checked again because a posted call can run after the work has finished and cleared
         // _WaitMessage.
         if (_WaitMessage != "")
         {
            TimeSpan dt = DateTime.Now - _StartTime;
            Double ds = dt.TotalSeconds;
            // About a 70-second cycle: dots for the first 60 seconds, a blinking Please wait from
            // 60 to 70, then a restart. Example: three seconds in, _Dots is 3 and the label reads
            // "Updating driver ...".
            if (ds > 70) //restart cycle
            {
               _StartTime = DateTime.Now;
               _Dots = 0;
            }
            else if (ds >= 60) //blink
            {
               TimeSpan Us = DateTime.Now - _WaitTime;
               // Toggles at most once per second, alternating the text with an empty label.
               if (Us.TotalMilliseconds >= 1000)
               {
                  _WaitTime = DateTime.Now;
                  _Blinking = !_Blinking;
                  if (_Blinking)
                  {
                     _MainForm.ShowMessage("Please wait");
                  }
                  else
                  {
                     _MainForm.ShowMessage("");
                  }
               }
            }
            else //add dots
            {
               _Blinking = false;
               TimeSpan Us = DateTime.Now - _WaitTime;
               if (Us.TotalMilliseconds >= 1000)
               {
                  _WaitTime = DateTime.Now;
                  _Dots++;
                  // Dots run from 1 to 10 and wrap back to 1.
                  if (_Dots > 10)
                  {
                     _Dots = 1;
                  }
                  _MainForm.ShowMessage(_WaitMessage + " " + new string('.', _Dots));
               }
            }
         }
      }

      /// <summary>
      /// verify VCOM driver is installed
      /// </summary>
      private static CInstalled DriverIsInstalled()
      {
         // Used only in check mode; as a side effect it fills Idle's description, port and version
         // slots so the result screens can show them.
         CInstalled result = new CInstalled();

         String stroriginal = SearchInstalledVCOM();

         if (stroriginal != "")
         {
            String portname = "";
            _Transiction[(Int32)TState.StateIdle].StoreInfo[(Int32)TIdleInfo.VCOMDescription] = stroriginal;
            Int32 ind = stroriginal.IndexOf("(COM");
            if (ind >= 0)
            {
               Int32 ind2 = stroriginal.IndexOf(")", ind);
               if (ind2 > ind)
               {
                  portname = stroriginal.Substring(ind + 1, ind2 - ind - 1);
                  _Transiction[(Int32)TState.StateIdle].StoreInfo[(Int32)TIdleInfo.VCOMPort] = portname;
                  SerialPort comport = null;
                  try
                  {
                     comport = new SerialPort(portname);
                     comport.Open();
                     if (comport.IsOpen)
                     {
                        String strversion = "";
                        Int32 version = GetDriverVersion(comport, ref strversion);
                        if (version > 0) //0 if driver is busy or an error occurred
                        {
                           _Transiction[(Int32)TState.StateIdle].StoreInfo[(Int32)TIdleInfo.VCOMDriverVersionInt] = version.ToString();
                           _Transiction[(Int32)TState.StateIdle].StoreInfo[(Int32)TIdleInfo.VCOMDriverVersion] = strversion;
                        }
                        // Installation counts as proven once the port opens, even if the version
                        // query returned 0.
                        result.VCOMInstalled = true;
                     }
                  }
                  catch (Exception)
                  {
                  }
                  finally
                  {
                     if (comport != null)
                     {
                        if (comport.IsOpen)
                        {
                           comport.Close();
                        }
                     }
                  }
                  if (result.VCOMInstalled)
                  {
                     // Filter presence comes from sc query and is only checked when the port
                     // opened.
                     result.FilterInstalled = CheckFilterDriver();
                  }
                  if (result.VCOMInstalled && result.FilterInstalled)
                  {
                     // Opens the port by its device path \\.\COMn with share mode 0; the serial
                     // port was closed just before, so this exclusive open can succeed.
                     SafeFileHandle handleValue = CreateFile("\\\\.\\" + portname, FileAccess.ReadWrite, 0, IntPtr.Zero, FileMode.Open, FileAttributes.Normal, IntPtr.Zero);
                     if (!handleValue.IsInvalid)
                     {
                        Int32 len = 4;
                        IntPtr dataBuffer = Marshal.AllocHGlobal(len);
                        Int32 retLen = 0;
                        //filter driver query IOCTL
                        Int32 ioc = 1777668;
                        // The call must return exactly 4 bytes; any non-zero byte marks the filter
                        // as working, while a failed call, a short reply or all zeros leave
                        // FilterWorking false.
                        if (DeviceIoControl(handleValue, ioc, IntPtr.Zero, 0, dataBuffer, len, ref retLen, IntPtr.Zero) && retLen == len)
                        {
                           Byte[] bitmap = new Byte[len];
                           Marshal.Copy(dataBuffer, bitmap, 0, bitmap.Length);
                           for (Int32 i = 0; i < bitmap.Length; i++)
                           {
                              if (bitmap[i] != 0)
                              {
                                 result.FilterWorking = true;
                              }
                           }

                           if (G_Debug)
                           {
                              // Debug only: the four bytes are combined little-endian, byte 3
                              // highest, so bytes 04 03 02 01 give 0x01020304, shown in hex.
                              Int32 fltrel = bitmap[3] * 256;
                              fltrel += bitmap[2];
                              fltrel *= 256;
                              fltrel += bitmap[1];
                              fltrel *= 256;
                              fltrel += bitmap[0];
                              MessageBox.Show("Filter rel.: " + fltrel.ToString("X"), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                           }
                        }
                        // The buffer is freed and the handle closed whether or not the call
                        // succeeded, so the port is not left open.
                        Marshal.FreeHGlobal(dataBuffer);
                        handleValue.Close();
                     }
                  }
               }
            }

         }

         return result;
      }

      /// <summary>
      /// check if VCOM filter driver is installed
      /// </summary>
      private static bool CheckFilterDriver()
      {
         bool found = false;

         try
         {
            Process process = new Process();
            process.StartInfo.FileName = "sc.exe";
            // Runs sc query on the filter service name and captures the output instead of showing
            // a window.
            process.StartInfo.Arguments = "query " + FILTER_DRIVER;
            process.StartInfo.WindowStyle = _WindowStyle;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.CreateNoWindow = true; //true not to show the window
            String outputds = "";
            process.Start();
            while (!process.StandardOutput.EndOfStream)
            {
               String read = process.StandardOutput.ReadLine() + "\r\n";
               outputds += read;
            }
            process.WaitForExit(300000); //5 min
            if (outputds.Length > 0)
            {
               if (G_Debug)
               {
                  MessageBox.Show(outputds, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
               }
               String[] lines = outputds.Split(new[] { "\r\n" }, System.StringSplitOptions.RemoveEmptyEntries);
               if (lines != null && lines.Length > 0)
               {
                  // Looks for the TYPE line of sc output such as "TYPE : 1 KERNEL_DRIVER";
                  // upper-casing makes the match independent of letter case.
                  for (Int32 i = 0; i < lines.Length && !found; i++)
                  {
                     String ln = lines[i].ToUpper(System.Globalization.CultureInfo.InvariantCulture);
                     Regex regexds = new Regex("^.+:.+1.+KERNEL_DRIVER.+$");
                     Match mds = regexds.Match(ln);
                     if (mds.Success)
                     {
                        found = true;
                     }
                  }
               }
            }
         }
         catch (Exception)
         {

         }

         // Also false when sc could not be started, since every exception is swallowed.
         return found;
      }

      #region Designer generated code
      /// <summary>
      /// Required designer variable.
      /// </summary>
      private System.ComponentModel.IContainer components = null;

      private System.Windows.Forms.Panel pnlTop;
      private System.Windows.Forms.PictureBox pictureBox1;
      private System.Windows.Forms.Label label1;
      private System.Windows.Forms.Panel pnlBottom;
      /// <summary>
      /// button1 to button3 sit left to right and raise EvButton1 to EvButton3 through ButtonClick.
      /// </summary>
      private System.Windows.Forms.Button button3;
      private System.Windows.Forms.Button button2;
      private System.Windows.Forms.Button button1;
      /// <summary>
      /// Shows the state message and, during long work, the wait animation.
      /// </summary>
      private System.Windows.Forms.Label lblMessage;
      /// <summary>
      /// Footnote that the "(*)" mark in the installed and updated messages refers to; ManageState
      /// controls its visibility.
      /// </summary>
      private System.Windows.Forms.Label lblDriveSignature;

      /// <summary>
      /// Clean up any resources being used.
      /// </summary>
      /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
      protected override void Dispose(bool disposing)
      {
         // Only designer components are disposed here; the static status timer is disposed by the
         // exit and restart states.
         if (disposing && (components != null))
         {
            components.Dispose();
         }
         base.Dispose(disposing);
      }

      /// <summary>
      /// Required method for Designer support.
      /// </summary>
      private void InitializeComponent()
      {
         System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
         this.pnlTop = new System.Windows.Forms.Panel();
         this.label1 = new System.Windows.Forms.Label();
         this.pictureBox1 = new System.Windows.Forms.PictureBox();
         this.pnlBottom = new System.Windows.Forms.Panel();
         this.button3 = new System.Windows.Forms.Button();
         this.button2 = new System.Windows.Forms.Button();
         this.button1 = new System.Windows.Forms.Button();
         this.lblMessage = new System.Windows.Forms.Label();
         this.lblDriveSignature = new System.Windows.Forms.Label();
         this.pnlTop.SuspendLayout();
         ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
         this.pnlBottom.SuspendLayout();
         this.SuspendLayout();
         // 
         // pnlTop
         // 
         this.pnlTop.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                     | System.Windows.Forms.AnchorStyles.Right)));
         this.pnlTop.BackColor = System.Drawing.Color.Khaki;
         this.pnlTop.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
         this.pnlTop.Controls.Add(this.label1);
         this.pnlTop.Controls.Add(this.pictureBox1);
         this.pnlTop.Location = new System.Drawing.Point(0, 0);
         this.pnlTop.Name = "pnlTop";
         this.pnlTop.Size = new System.Drawing.Size(606, 96);
         this.pnlTop.TabIndex = 0;
         // 
         // label1
         // 
         this.label1.AutoSize = true;
         this.label1.Font = new System.Drawing.Font("Calibri", 26.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
         this.label1.Location = new System.Drawing.Point(156, 25);
         this.label1.Name = "label1";
         this.label1.Size = new System.Drawing.Size(368, 42);
         this.label1.TabIndex = 1;
         this.label1.Text = "IxviRenVCOM Setup";
         // 
         // pictureBox1
         // 
         this.pictureBox1.Image = global::EllaTro.Properties.Resources.logoAE;
         this.pictureBox1.Location = new System.Drawing.Point(0, 0);
         this.pictureBox1.Name = "pictureBox1";
         this.pictureBox1.Size = new System.Drawing.Size(90, 96);
         this.pictureBox1.TabIndex = 0;
         this.pictureBox1.TabStop = false;
         // 
         // pnlBottom
         // 
         this.pnlBottom.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                     | System.Windows.Forms.AnchorStyles.Right)));
         this.pnlBottom.BackColor = System.Drawing.Color.PaleGreen;
         this.pnlBottom.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
         this.pnlBottom.Controls.Add(this.button3);
         this.pnlBottom.Controls.Add(this.button2);
         this.pnlBottom.Controls.Add(this.button1);
         this.pnlBottom.Location = new System.Drawing.Point(0, 292);
         this.pnlBottom.Name = "pnlBottom";
         this.pnlBottom.Size = new System.Drawing.Size(606, 61);
         this.pnlBottom.TabIndex = 1;
         // 
         // button3
         // 
         this.button3.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
         this.button3.Location = new System.Drawing.Point(500, 12);
         this.button3.Name = "button3";
         this.button3.Size = new System.Drawing.Size(90, 35);
         this.button3.TabIndex = 2;
         this.button3.Text = "button3";
         this.button3.UseVisualStyleBackColor = true;
         this.button3.Click += new System.EventHandler(this.button3_Click);
         // 
         // button2
         // 
         this.button2.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
         this.button2.Location = new System.Drawing.Point(400, 12);
         this.button2.Name = "button2";
         this.button2.Size = new System.Drawing.Size(90, 35);
         this.button2.TabIndex = 1;
         this.button2.Text = "button2";
         this.button2.UseVisualStyleBackColor = true;
         this.button2.Click += new System.EventHandler(this.button2_Click);
         // 
         // button1
         // 
         this.button1.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
         this.button1.Location = new System.Drawing.Point(300, 12);
         this.button1.Name = "button1";
         this.button1.Size = new System.Drawing.Size(90, 35);
         this.button1.TabIndex = 0;
         this.button1.Text = "button1";
         this.button1.UseVisualStyleBackColor = true;
         this.button1.Click += new System.EventHandler(this.button1_Click);
         // 
         // lblMessage
         // 
         this.lblMessage.Font = new System.Drawing.Font("Calibri", 21.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
         this.lblMessage.Location = new System.Drawing.Point(14, 109);
         this.lblMessage.Name = "lblMessage";
         this.lblMessage.Size = new System.Drawing.Size(581, 151);
         this.lblMessage.TabIndex = 2;
         this.lblMessage.Text = "Test";
         this.lblMessage.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
         // 
         // lblDriveSignature
         // 
         this.lblDriveSignature.AutoSize = true;
         this.lblDriveSignature.Location = new System.Drawing.Point(17, 274);
         this.lblDriveSignature.Name = "lblDriveSignature";
         this.lblDriveSignature.Size = new System.Drawing.Size(329, 13);
         this.lblDriveSignature.TabIndex = 3;
         this.lblDriveSignature.Text = "(*) Disable driver signature enforcement to enablle all VCOM features";
         this.lblDriveSignature.Visible = false;
         // 
         // Form1
         // 
         this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
         this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
         this.ClientSize = new System.Drawing.Size(607, 352);
         this.Controls.Add(this.lblDriveSignature);
         this.Controls.Add(this.lblMessage);
         this.Controls.Add(this.pnlBottom);
         this.Controls.Add(this.pnlTop);
         this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
         this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
         this.Name = "Form1";
         this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
         this.Text = "Form1";
         this.Load += new System.EventHandler(this.Form1_Load);
         this.pnlTop.ResumeLayout(false);
         this.pnlTop.PerformLayout();
         ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
         this.pnlBottom.ResumeLayout(false);
         this.ResumeLayout(false);
         this.PerformLayout();

      }
      #endregion

      /// <summary>
      /// Win32 CreateFile returning a SafeFileHandle, which DriverIsInstalled uses to open the COM
      /// port by device path and closes after the query.
      /// </summary>
      [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
      private static extern SafeFileHandle CreateFile(
              string lpFileName,
              [MarshalAs(UnmanagedType.U4)] FileAccess dwDesiredAccess,
              [MarshalAs(UnmanagedType.U4)] FileShare dwShareMode,
              IntPtr lpSecurityAttributes,
              [MarshalAs(UnmanagedType.U4)] FileMode dwCreationDisposition,
              [MarshalAs(UnmanagedType.U4)] FileAttributes dwFlagsAndAttributes,
              IntPtr hTemplateFile);

      /// <summary>
      /// Win32 DeviceIoControl; DriverIsInstalled calls it synchronously, with no input buffer and
      /// a 4-byte output buffer.
      /// </summary>
      [DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
      public static extern bool DeviceIoControl(
            SafeFileHandle hDevice,
            int dwIoControlCode,
            IntPtr InBuffer,
            int nInBufferSize,
            IntPtr OutBuffer,
            int nOutBufferSize,
            ref int pBytesReturned,
            IntPtr lpOverlapped);
   }
}
