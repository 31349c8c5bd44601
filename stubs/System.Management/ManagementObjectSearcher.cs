// Stand-in for the few System.Management (WMI) members that the Process classes call. WMI is a
// Windows service, and Mono's System.Management throws NotImplementedException from Get(). This
// answers the one query the program asks, "Select * From Win32_Process Where ParentProcessID=N",
// from this machine's process table in /proc. On Windows the framework's System.Management is used.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            Match parent = Regex.Match(query, @"^Select \* From Win32_Process Where ParentProcessID=(\d+)$", RegexOptions.IgnoreCase);
            if (!parent.Success) throw new NotSupportedException("This stand-in does not answer: " + query);
            List<ManagementObject> children = new List<ManagementObject>();
            foreach (string folder in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(folder), out pid)) continue;
                try
                {
                    // "pid (name) state ppid ...": the name may hold spaces, so count from its end.
                    string stat = File.ReadAllText(Path.Combine(folder, "stat"));
                    if (stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1] == parent.Groups[1].Value)
                    {
                        children.Add(new ManagementObject(pid));
                    }
                }
                catch (IOException)
                {
                    // The process ended meanwhile.
                }
            }
            return new ManagementObjectCollection(children);
        }

        public void Dispose()
        {
            // Holds nothing to release: each Get reads /proc afresh.
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> found)
        {
            objects = found;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        public void Dispose()
        {
            objects.Clear();
        }
    }

    public class ManagementObject
    {
        private readonly int processId;

        internal ManagementObject(int pid)
        {
            processId = pid;
        }

        public object this[string propertyName]
        {
            get
            {
                if (propertyName != "ProcessID") throw new NotSupportedException("This stand-in has no property " + propertyName);
                return processId;
            }
        }
    }
}
