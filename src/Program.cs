using System;
using System.Windows.Forms;

namespace EllaTro
{
   /// <summary>
   /// application entry point
   /// </summary>
   static class Program
   {
      /// <summary>
      /// runs the setup window with the command line options (-d, -ci, -cu, -nf)
      /// </summary>
      [STAThread]
      static void Main(string[] args)
      {
         Application.EnableVisualStyles();
         Application.SetCompatibleTextRenderingDefault(false);
         Application.Run(new Form1(args));
      }
   }
}
