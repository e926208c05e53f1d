// Stand-in for the System.Management members that Procs calls, off Windows: a
// "SELECT ... FROM Win32_Process" query answered from /proc at each Get(), with ProcessId,
// ParentProcessId, Name and CommandLine. WMI itself is not rebuilt.
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher(string query) { }
        public ManagementObjectCollection Get()
        {
            var all = new List<ManagementObject>();
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                try
                {
                    uint pid;
                    if (!uint.TryParse(Path.GetFileName(dir), out pid)) continue;
                    // The parent is the second field after the command name, which ends at the last ')'.
                    string stat = File.ReadAllText(Path.Combine(dir, "stat"));
                    string[] f = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                    string cmd = File.ReadAllText(Path.Combine(dir, "cmdline")).TrimEnd('\0').Replace('\0', ' ');
                    var m = new ManagementObject();
                    m.Values["ProcessId"] = pid;
                    m.Values["ParentProcessId"] = uint.Parse(f[1]);
                    m.Values["Name"] = File.ReadAllText(Path.Combine(dir, "comm")).TrimEnd('\n');
                    m.Values["CommandLine"] = cmd.Length == 0 ? null : cmd;
                    all.Add(m);
                }
                catch (IOException) { }   // the process ended while it was read
                catch (UnauthorizedAccessException) { }
            }
            return new ManagementObjectCollection(all);
        }
        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> items;
        internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
        public void Dispose() { }
    }

    public class ManagementObject : IDisposable
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        public object this[string name] { get { object v; return Values.TryGetValue(name, out v) ? v : null; } }
        public void Dispose() { }
    }
}
