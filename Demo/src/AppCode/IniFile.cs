namespace Demo.AppCode
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// An ini file: [section] headers, key=value lines and comment lines. Changes are written to the file at once,
    /// keeping its comments and other lines.
    /// </summary>
    public class IniFile
    {
        public string TheFile { get; private set; }
        private string commentDelimiter;
        private List<string> lines;
        private List<inidata> entries = new List<inidata>();

        public IniFile(string file, string commentDelimiter)
        {
            TheFile = file;
            this.commentDelimiter = commentDelimiter;
            // A missing file starts empty, and the first SetValue creates it.
            lines = File.Exists(file) ? File.ReadAllLines(file).ToList() : new List<string>();
            // Keys that come before any [section] header belong to the section "".
            string section = "";
            foreach (string line in lines)
            {
                if (SectionOf(line) != null)
                    section = SectionOf(line);
                else if (KeyOf(line) != null)
                    entries.Add(new inidata { Section = section, Key = KeyOf(line), Value = line.Substring(line.IndexOf('=') + 1).Trim() });
            }
        }

        //The section a [section] line starts, else null
        private static string SectionOf(string line)
        {
            line = line.Trim();
            // A header like "[ admin ]" gives the section "admin".
            return line.StartsWith("[") && line.EndsWith("]") ? line.Substring(1, line.Length - 2).Trim() : null;
        }

        //The key of a key=value line, else null
        private string KeyOf(string line)
        {
            line = line.Trim();
            // '=' must not be the first character and the line must not start with the comment
            // delimiter. For example, "  port = 5900 " gives the key "port" and the value "5900".
            return line.IndexOf('=') > 0 && !line.StartsWith(commentDelimiter) ? line.Substring(0, line.IndexOf('=')).Trim() : null;
        }

        private inidata Find(string section, string key)
        {
            // Section and key match ignoring case. When a key appears twice, the first one wins,
            // just as in FindLine, so entries and lines stay in step.
            return entries.FirstOrDefault(e => e.Section.Equals(section, StringComparison.OrdinalIgnoreCase) && e.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
        }

        public string GetValue(string section, string key, string defaultValue)
        {
            inidata entry = Find(section, key);
            return entry == null ? defaultValue : entry.Value;
        }

        public int GetInteger(string section, string key, int defaultValue, int minValue, int maxValue)
        {
            int value;
            // A missing or non-integer value returns defaultValue unclamped. A parsed value is
            // clamped, so 0 with min 1 becomes 1.
            if (!int.TryParse(GetValue(section, key, null), out value))
                return defaultValue;
            return Math.Max(minValue, Math.Min(maxValue, value));
        }

        //Line index of the key in the section (-1 if missing), and the index after the section's last entry (-1 if no section)
        private int FindLine(string section, string key, out int sectionEnd)
        {
            string current = null;
            sectionEnd = -1;
            // sectionEnd ends up after the section's last key line, or after its header when it
            // has no keys, so a new key lands next to its siblings. If the section header appears
            // twice, this tracks the last occurrence.
            for (int i = 0; i < lines.Count; i++)
            {
                if (SectionOf(lines[i]) != null)
                {
                    current = SectionOf(lines[i]);
                    if (current.Equals(section, StringComparison.OrdinalIgnoreCase))
                        sectionEnd = i + 1;
                }
                else if (current != null && current.Equals(section, StringComparison.OrdinalIgnoreCase) && KeyOf(lines[i]) != null)
                {
                    sectionEnd = i + 1;
                    if (KeyOf(lines[i]).Equals(key, StringComparison.OrdinalIgnoreCase))
                        return i;
                }
            }
            return -1;
        }

        //Sets the key's value (null removes the key), returns the number of keys changed
        public int SetValue(string section, string key, string value)
        {
            if (value == null)
                return DeleteKey(section, key);
            int sectionEnd;
            int index = FindLine(section, key, out sectionEnd);
            inidata entry = Find(section, key);
            // The stored value is trimmed, so only the trimmed value is compared. When nothing
            // changes, the file is not rewritten and 0 is returned.
            if (entry != null && entry.Value == value.Trim())
                return 0;
            if (index >= 0)
                lines[index] = key + "=" + value;
            else if (sectionEnd >= 0)
                lines.Insert(sectionEnd, key + "=" + value);
            else
                lines.AddRange(new[] { "[" + section + "]", key + "=" + value });
            if (entry == null)
                entries.Add(new inidata { Section = section, Key = key, Value = value.Trim() });
            else
                entry.Value = value.Trim();
            Save();
            return 1;
        }

        //Writes the lines to a new file that then replaces the old one, so a stop in between leaves the old file whole
        private void Save()
        {
            File.WriteAllLines(TheFile + ".new", lines);
            File.Move(TheFile + ".new", TheFile, true);
        }

        //Removes the key, returns the number of keys removed
        public int DeleteKey(string section, string key)
        {
            int sectionEnd;
            int index = FindLine(section, key, out sectionEnd);
            if (index < 0)
                return 0;
            lines.RemoveAt(index);
            // Find returns the first matching entry, which is the same key line FindLine removed,
            // because entries are built in file order.
            entries.Remove(Find(section, key));
            Save();
            return 1;
        }
    }
}
