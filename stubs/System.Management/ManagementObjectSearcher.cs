// Stand-in for the WMI classes of System.Management that the setup calls (see README.md).
// It answers "SELECT * FROM Win32_PnPEntity" from the device table of the stand-in host:
// the file devices.txt in the folder named by WINHOST, one device a line, its caption last.
using System;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
   /// <summary>
   /// runs a WMI query against the stand-in host
   /// </summary>
   public class ManagementObjectSearcher : System.ComponentModel.Component
   {
      /// <summary>
      /// WMI class named by the query
      /// </summary>
      private String _Class;

      /// <summary>
      /// constructor: scope (e.g. root\CIMV2) and a "SELECT * FROM class" query
      /// </summary>
      public ManagementObjectSearcher(String scope, String query)
      {
         String[] words = query.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
         if (words.Length != 4 || !words[0].Equals("SELECT", StringComparison.OrdinalIgnoreCase)
            || !words[2].Equals("FROM", StringComparison.OrdinalIgnoreCase))
         {
            throw new ManagementException("Invalid query");
         }
         _Class = words[3];
      }

      /// <summary>
      /// one object per device of the host's device table
      /// </summary>
      public List<ManagementObject> Get()
      {
         if (!_Class.Equals("Win32_PnPEntity", StringComparison.OrdinalIgnoreCase))
         {
            throw new ManagementException("Invalid class");
         }
         List<ManagementObject> result = new List<ManagementObject>();
         String table = Path.Combine(Environment.GetEnvironmentVariable("WINHOST") ?? "", "devices.txt");
         if (File.Exists(table))
         {
            foreach (String line in File.ReadAllLines(table))
            {
               String[] fields = line.Split('\t');
               result.Add(new ManagementObject(fields[fields.Length - 1]));
            }
         }
         return result;
      }
   }

   /// <summary>
   /// one WMI object: a device of the host
   /// </summary>
   public class ManagementObject : System.ComponentModel.Component
   {
      /// <summary>
      /// device caption
      /// </summary>
      private String _Caption;

      /// <summary>
      /// constructor
      /// </summary>
      public ManagementObject(String caption)
      {
         _Caption = caption;
      }

      /// <summary>
      /// property value, null for an unknown property
      /// </summary>
      public Object this[String property]
      {
         get { return property == "Caption" ? _Caption : null; }
      }
   }

   /// <summary>
   /// WMI error
   /// </summary>
   public class ManagementException : Exception
   {
      /// <summary>
      /// constructor
      /// </summary>
      public ManagementException(String message) : base(message)
      {
      }
   }
}
