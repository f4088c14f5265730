// Stand-in for WMI (System.Management) on machines without Windows. It knows two classes:
// Win32_Process (Name as on Windows, the process name with .exe; CommandLine; ProcessId), read from /proc,
// and Win32_ComputerSystem (Name; UserName, the logged-on user). Queries: "select * from <class> where ..."
// with <property> = '<value>', <property> like '<pattern with %>', NOT, and.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementBaseObject
    {
        readonly Dictionary<string, object> properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        /// <summary>
        /// An unknown property throws KeyNotFoundException here, where WMI throws
        /// ManagementException; only the properties set in Instances exist.
        /// </summary>
        public object this[string propertyName] => properties[propertyName];
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(Dictionary<string, object> properties) : base(properties) { }
    }

    /// <summary>
    /// Unlike the WMI class, this one has no Count and is not IDisposable.
    /// </summary>
    public class ManagementObjectCollection : IEnumerable
    {
        readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(IEnumerable<ManagementObject> objects)
        {
            this.objects = objects.ToList();
        }

        public IEnumerator GetEnumerator() => objects.GetEnumerator();

        internal static IEnumerable<ManagementObject> Instances(string className)
        {
            if (className.Equals("Win32_ComputerSystem", StringComparison.OrdinalIgnoreCase))
            {
                // UserName is always filled here, even with no one logged on, where WMI gives
                // null.
                yield return new ManagementObject(new Dictionary<string, object> { ["Name"] = Environment.MachineName, ["UserName"] = Environment.MachineName + "\\" + Environment.UserName });
                yield break;
            }
            if (!className.Equals("Win32_Process", StringComparison.OrdinalIgnoreCase))
                throw new ManagementException("Invalid class " + className);
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                uint pid;
                if (!uint.TryParse(Path.GetFileName(dir), out pid))
                    continue;
                Dictionary<string, object> process;
                try
                {
                    process = new Dictionary<string, object>
                    {
                        ["Name"] = File.ReadAllText(Path.Combine(dir, "comm")).TrimEnd('\n') + ".exe",
                        ["CommandLine"] = File.ReadAllText(Path.Combine(dir, "cmdline")).Replace('\0', ' ').Trim(),
                        ["ProcessId"] = pid
                    };
                }
                catch (IOException)
                {
                    continue;   // the process ended meanwhile
                }
                yield return new ManagementObject(process);
            }
        }
    }

    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ManagementClass
    {
        readonly string path;

        public ManagementClass(string path)
        {
            this.path = path;
        }

        public ManagementObjectCollection GetInstances() => new ManagementObjectCollection(ManagementObjectCollection.Instances(path));
    }

    public class ManagementObjectSearcher : IDisposable
    {
        /// <summary>
        /// Select lists, or, &lt;&gt; and unquoted numbers throw ManagementException here, though
        /// WQL accepts them.
        /// </summary>
        static readonly Regex Select = new Regex(@"^\s*select\s+\*\s+from\s+(\w+)(?:\s+where\s+(.*))?$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        static readonly Regex Condition = new Regex(@"\G(?:^\s*|\s+and\s+)(not\s+)?(\w+)\s*(=|like)\s*'((?:\\.|[^\\'])*)'", RegexOptions.IgnoreCase);

        readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            Match select = Select.Match(query);
            if (!select.Success)
                throw new ManagementException("Invalid query " + query);
            var conditions = new List<Func<ManagementObject, bool>>();
            int end = 0;
            for (Match m = Condition.Match(select.Groups[2].Value); m.Success; m = m.NextMatch())
            {
                bool not = m.Groups[1].Success;
                string property = m.Groups[2].Value;
                string value = Regex.Replace(m.Groups[4].Value, @"\\(.)", "$1");
                // Only % and _ are wildcards here, while WQL like also takes [ ] character sets.
                string pattern = m.Groups[3].Value == "=" ? Regex.Escape(value) : Regex.Escape(value).Replace("%", ".*").Replace("_", ".");
                var regex = new Regex("^" + pattern + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                conditions.Add(o => regex.IsMatch(Convert.ToString(o[property])) != not);
                end = m.Index + m.Length;
            }
            if (end != select.Groups[2].Value.TrimEnd().Length)
                throw new ManagementException("Invalid query " + query);
            return new ManagementObjectCollection(ManagementObjectCollection.Instances(select.Groups[1].Value).Where(o => conditions.All(c => c(o))));
        }

        public void Dispose() { }
    }
}
