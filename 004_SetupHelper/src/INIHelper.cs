using System;
using System.Collections.Generic;
using System.IO;

namespace SetupHelper
{
    // Reads and writes INI files: [Section] lines followed by Key=Value lines, names matched ignoring case
    public class INIHelper
    {
        // Returns "" when the file, the section or the key is missing
        public static string GetProfileString(string section, string key, string iniFile)
        {
            string value = Find(section, key, iniFile);
            return value ?? "";
        }

        // The page INI files hold one section per setup page: the key is looked up in all of them
        public static string GetPageParameter(string key, string iniFile)
        {
            string value = Find(null, key, iniFile);
            return value ?? "";
        }

        // Replaces the key's value, adding the key and its section when they are missing
        public static void WriteProfileString(string section, string key, string value, string iniFile)
        {
            List<string> lines = File.Exists(iniFile) ? new List<string>(File.ReadAllLines(iniFile)) : new List<string>();
            int insertAt = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("["))
                {
                    if (insertAt >= 0)
                        break;
                    if (String.Compare(line.Trim('[', ']'), section, true) == 0)
                        insertAt = i + 1;
                }
                else if (insertAt >= 0 && line != "")
                {
                    int idx = line.IndexOf('=');
                    if (idx > 0 && String.Compare(line.Substring(0, idx).Trim(), key, true) == 0)
                    {
                        lines[i] = key + "=" + value;
                        File.WriteAllLines(iniFile, lines);
                        return;
                    }
                    insertAt = i + 1;
                }
            }

            if (insertAt < 0)
            {
                lines.Add("[" + section + "]");
                insertAt = lines.Count;
            }
            lines.Insert(insertAt, key + "=" + value);
            File.WriteAllLines(iniFile, lines);
        }

        // A null section looks in every section
        private static string Find(string section, string key, string iniFile)
        {
            if (!File.Exists(iniFile))
                return null;

            bool inSection = false;
            foreach (string raw in File.ReadAllLines(iniFile))
            {
                string line = raw.Trim();
                if (line.StartsWith("["))
                    inSection = section == null || String.Compare(line.Trim('[', ']'), section, true) == 0;
                else if (inSection)
                {
                    int idx = line.IndexOf('=');
                    if (idx > 0 && String.Compare(line.Substring(0, idx).Trim(), key, true) == 0)
                        return line.Substring(idx + 1).Trim();
                }
            }
            return null;
        }
    }
}
