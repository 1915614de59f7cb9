using System;
using System.Drawing;
using System.Globalization;
using System.Resources;

namespace EllaTro.Properties
{
   /// <summary>
   /// strongly typed access to Properties/Resources.resx
   /// </summary>
   internal class Resources
   {
      /// <summary>
      /// resource manager of this class
      /// </summary>
      private static ResourceManager _ResourceManager;

      /// <summary>
      /// culture used to look up the resources
      /// </summary>
      internal static CultureInfo Culture { get; set; }

      /// <summary>
      /// get the cached resource manager
      /// </summary>
      internal static ResourceManager ResourceManager
      {
         get
         {
            if (_ResourceManager == null)
            {
               _ResourceManager = new ResourceManager("EllaTro.Properties.Resources", typeof(Resources).Assembly);
            }
            return _ResourceManager;
         }
      }

      /// <summary>
      /// logo shown at the top left of the setup window
      /// </summary>
      internal static Bitmap logoAE
      {
         get { return (Bitmap)ResourceManager.GetObject("logoAE", Culture); }
      }
   }
}
