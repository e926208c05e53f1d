using System;
using System.Collections.Generic;
using System.Management;
using System.Text;

/// <summary>
/// Lists what runs under each shell so the UI can decide whether a close
/// would kill something running.
/// </summary>
internal static class Procs
{
    /// <summary>
    /// One snapshot, then children-per-parent in memory, rather than asking
    /// WMI once per session.
    ///
    /// Only running sessions are passed in — an exited shell contributes
    /// nothing to "would close kill running processes".
    /// </summary>
    public static string Describe(Dictionary<string, int> shells)
    {
        var children = new Dictionary<int, List<int>>();
        var cmd = new Dictionary<int, string>();
        try
        {
            using (var s = new ManagementObjectSearcher("SELECT ProcessId, ParentProcessId, Name, CommandLine FROM Win32_Process"))
            using (ManagementObjectCollection all = s.Get())
                foreach (ManagementObject m in all)
                {
                    // A missing or null ProcessId converts to 0.
                    int pid = Convert.ToInt32(m["ProcessId"]), ppid = Convert.ToInt32(m["ParentProcessId"]);
                    cmd[pid] = (m["CommandLine"] as string) ?? (m["Name"] as string) ?? "";
                    List<int> kids;
                    if (!children.TryGetValue(ppid, out kids)) { kids = new List<int>(); children[ppid] = kids; }
                    // That self-edge would otherwise make PID 0 its own child.
                    if (pid != ppid) kids.Add(pid);   // PID 0 lists itself as its own parent
                    m.Dispose();
                }
        }
        catch { return "{}"; }
        var b = new StringBuilder("{");
        bool firstSession = true;
        foreach (KeyValuePair<string, int> sh in shells)
        {
            var found = new List<string>();
            var seen = new HashSet<int>();
            var stack = new Stack<int>();
            stack.Push(sh.Value);
            // At most about 64 descendants per shell; a kids list in progress can push it a little
            // past the limit. The seen set guards against parent cycles from reused PIDs.
            while (stack.Count > 0 && found.Count < 64)
            {
                List<int> kids;
                if (!children.TryGetValue(stack.Pop(), out kids)) continue;
                foreach (int k in kids)
                    if (seen.Add(k)) { found.Add(cmd[k]); stack.Push(k); }
            }
            if (!firstSession) b.Append(',');
            firstSession = false;
            // Keyed by session id, listing the descendants' command lines.
            b.Append(Json(sh.Key)).Append(":[");
            for (int i = 0; i < found.Count; i++) { if (i > 0) b.Append(','); b.Append(Json(found[i])); }
            b.Append(']');
        }
        return b.Append('}').ToString();
    }
    internal static string Json(string s)
    {
        // Only the two characters that can break the string, plus controls.
        var b = new StringBuilder("\"");
        foreach (char c in s)
        {
            if (c == '"' || c == '\\') b.Append('\\').Append(c);
            else if (c < 32) b.Append("\\u").Append(((int)c).ToString("x4"));
            else b.Append(c);
        }
        return b.Append('"').ToString();
    }
}
