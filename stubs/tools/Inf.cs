// Stand-in host (see README.md): what devcon reads of a driver INF.
using System;
using System.Collections.Generic;
using System.IO;

namespace WinTools
{
   /// <summary>
   /// the driver of an INF for one hardware id
   /// </summary>
   class Inf
   {
      /// <summary>
      /// device description from [Strings], null when the INF has no driver for the id
      /// </summary>
      public String Description;

      /// <summary>
      /// hardware id as the INF writes it
      /// </summary>
      public String HardwareId;

      /// <summary>
      /// driver version from DriverVer in [Version]
      /// </summary>
      public String Version = "";

      /// <summary>
      /// read the INF: its DriverVer and the model line of the hardware id
      /// </summary>
      public Inf(String file, String hwid)
      {
         Dictionary<String, List<String[]>> sections = new Dictionary<String, List<String[]>>(StringComparer.OrdinalIgnoreCase);
         List<String[]> section = null;
         foreach (String raw in File.ReadAllLines(file))
         {
            String line = raw.Split(';')[0].Trim();
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
               section = new List<String[]>();
               sections[line.Substring(1, line.Length - 2)] = section;
            }
            else if (line.Contains("=") && section != null)
            {
               Int32 eq = line.IndexOf('=');
               section.Add(new[] { line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim() });
            }
         }
         String name = null;
         foreach (List<String[]> entries in sections.Values)
         {
            foreach (String[] entry in entries)
            {
               String[] values = entry[1].Split(',');
               for (Int32 i = 1; i < values.Length && name == null; i++)
               {
                  if (SameId(values[i].Trim(), hwid))
                  {
                     name = entry[0];
                     HardwareId = values[i].Trim();
                  }
               }
            }
         }
         Description = name == null ? null : Expand(name, sections);
         foreach (String[] entry in Lookup(sections, "Version"))
         {
            if (entry[0].Equals("DriverVer", StringComparison.OrdinalIgnoreCase))
            {
               String[] dateAndVersion = entry[1].Split(',');
               Version = dateAndVersion[dateAndVersion.Length - 1].Trim();
            }
         }
      }

      /// <summary>
      /// true when two hardware ids are the same (the backslash may have been lost on the command line)
      /// </summary>
      public static bool SameId(String a, String b)
      {
         return String.Equals(a.Replace("\\", ""), b.Replace("\\", ""), StringComparison.OrdinalIgnoreCase);
      }

      /// <summary>
      /// a %token% replaced by its value in [Strings], without quotes
      /// </summary>
      private static String Expand(String text, Dictionary<String, List<String[]>> sections)
      {
         if (text.Length > 2 && text.StartsWith("%") && text.EndsWith("%"))
         {
            String token = text.Substring(1, text.Length - 2);
            foreach (String[] entry in Lookup(sections, "Strings"))
            {
               if (entry[0].Equals(token, StringComparison.OrdinalIgnoreCase))
               {
                  return entry[1].Trim('"');
               }
            }
         }
         return text.Trim('"');
      }

      /// <summary>
      /// entries of a section, none when it is missing
      /// </summary>
      private static List<String[]> Lookup(Dictionary<String, List<String[]>> sections, String name)
      {
         List<String[]> entries;
         return sections.TryGetValue(name, out entries) ? entries : new List<String[]>();
      }
   }
}
