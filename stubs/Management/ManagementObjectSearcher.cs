// Stand-in for System.Management (WMI) on Linux: only the members IspiNextToolsUpdater calls. It answers the one
// query the updater makes, "Select * From Win32_Process Where ParentProcessID=N", from /proc.
using System;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private readonly string _queryString;

        public ManagementObjectSearcher(string queryString)
        {
            _queryString = queryString;
        }

        public ManagementObjectCollection Get()
        {
            string parentProcessId = _queryString.Substring(_queryString.LastIndexOf('=') + 1).Trim();
            ManagementObjectCollection processes = new ManagementObjectCollection();
            foreach (string directory in Directory.GetDirectories("/proc"))
            {
                int processId;
                string content;
                if (!int.TryParse(Path.GetFileName(directory), out processId))
                {
                    continue;
                }
                try
                {
                    content = File.ReadAllText(Path.Combine(directory, "stat"));
                }
                catch (IOException)
                {
                    continue; // the process has ended meanwhile
                }
                // stat: pid (comm) state ppid ...; comm may hold blanks and parentheses
                if (content.Substring(content.LastIndexOf(')') + 2).Split(' ')[1] == parentProcessId)
                {
                    processes.Add(new ManagementObject(processId));
                }
            }
            return processes;
        }
    }

    public class ManagementObjectCollection : List<ManagementObject>
    {
    }

    public class ManagementObject
    {
        private readonly int _processId;

        internal ManagementObject(int processId)
        {
            _processId = processId;
        }

        public object this[string propertyName]
        {
            get { return propertyName == "ProcessID" ? (object)_processId : null; }
        }
    }
}
