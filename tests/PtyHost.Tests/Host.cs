/*
 * Runs bin/PtyHost with the given arguments and speaks its line protocol. Send writes tab-joined
 * fields to stdin, while a background thread splits each stdout line on tabs into a shared list
 * and pulses anyone waiting on it. Expect scans that list from a cursor and blocks on the list's
 * monitor until a line matches or 15 seconds pass. Lines, Data and Text read the whole list, or
 * the part after a Mark, without moving the cursor. Payloads in both directions are base64 of
 * UTF-8 text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

// bin/PtyHost as the app runs it: lines in on stdin, tab-separated lines out on stdout.
sealed class Host : IDisposable
{
    /// <summary>
    /// Found once per test run, by walking up from the test output directory to the folder holding
    /// src/PtyHost.csproj.
    /// </summary>
    public static readonly string Root = FindRoot();
    public readonly Process Proc;
    /// <summary>
    /// Serves as both the store of received lines and the lock and monitor shared by the reader
    /// thread and Expect.
    /// </summary>
    readonly List<string[]> lines = new List<string[]>();
    /// <summary>
    /// Index of the first line that Expect has not yet consumed; only Expect moves it.
    /// </summary>
    int cursor;

    public Host(params string[] args)
    {
        var psi = new ProcessStartInfo(Path.Combine(Root, "bin", "PtyHost"))
            { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        foreach (string a in args) psi.ArgumentList.Add(a);
        Proc = Process.Start(psi);
        // A background thread, so it never keeps the test process alive; it ends when stdout
        // closes and ReadLine returns null.
        new Thread(() =>
        {
            string l;
            while ((l = Proc.StandardOutput.ReadLine()) != null)
                lock (lines) { lines.Add(l.Split('\t')); Monitor.PulseAll(lines); }
        }) { IsBackground = true }.Start();
    }

    public void Send(params string[] fields)
    {
        Proc.StandardInput.Write(string.Join("\t", fields) + "\n");
        // Without the flush, a command could sit in the stdin buffer and never reach the host.
        Proc.StandardInput.Flush();
    }

    // The next line from the cursor on whose first fields are these; the cursor moves past it.
    public string[] Expect(params string[] head)
    {
        // One deadline for the whole call, not for each wait.
        var until = DateTime.UtcNow.AddSeconds(15);
        lock (lines)
            while (true)
            {
                for (int i = cursor; i < lines.Count; i++)
                    if (head.Select((h, k) => k < lines[i].Length && lines[i][k] == h).All(x => x))
                    {
                        // Lines before the cursor are never matched again, so two Expect calls
                        // with the same head return successive lines.
                        cursor = i + 1;
                        return lines[i];
                    }
                var left = until - DateTime.UtcNow;
                if (left <= TimeSpan.Zero) throw new TimeoutException("no line " + string.Join(" ", head));
                // Wait releases the lock so that the reader thread can add lines; each PulseAll
                // wakes this thread to rescan from the cursor.
                Monitor.Wait(lines, left);
            }
    }
    /// <summary>
    /// A reply line is "reply, request id, base64 payload".
    /// </summary>
    public string Reply(string req) { return Unb64(Expect("reply", req)[2]); }

    // Index of the next line to come, and every line of a kind from an index on.
    public int Mark { get { lock (lines) return lines.Count; } }
    public List<string[]> Lines(string kind, int from = 0)
    {
        lock (lines) return lines.Skip(from).Where(l => l[0] == kind).ToList();
    }
    public byte[] Data(string id, int from = 0)
    {
        // Concatenates the decoded payloads of all data lines for id, in arrival order.
        return Lines("data", from).Where(l => l[1] == id).SelectMany(l => Convert.FromBase64String(l[2])).ToArray();
    }
    public string Text(string id, int from = 0) { return Encoding.UTF8.GetString(Data(id, from)); }
    public void WaitText(string id, string text, int from = 0)
    {
        // Polls about 15 seconds (150 × 100 ms), decoding every data line again on each try.
        for (int i = 0; i < 150 && !Text(id, from).Contains(text); i++) Thread.Sleep(100);
        if (!Text(id, from).Contains(text)) throw new TimeoutException("no output " + text + " in " + Text(id, from));
    }

    // spawn a shell; returns the spawned line's pid and gen.
    public string[] Spawn(string id, string cmd = "/bin/sh", string cwd = "/tmp")
    {
        // The fields are id, 80 columns, 24 rows, then base64 command, cwd and environment; PS1
        // makes the prompt "$ ", which tests wait for.
        Send("spawn", id, "80", "24", B64(cmd), B64(cwd), B64("PS1=$ "));
        return Expect("spawned", id);
    }

    public int CloseAndWait()
    {
        // Closing stdin is the host's signal to end.
        Proc.StandardInput.Close();
        if (!Proc.WaitForExit(15000)) throw new TimeoutException("host did not exit");
        return Proc.ExitCode;
    }
    public void Dispose()
    {
        // Closing stdin ends a local host's shells with it; a relay's are the daemon's to end.
        try { Proc.StandardInput.Close(); if (!Proc.WaitForExit(5000)) Proc.Kill(); } catch { }
    }

    public static bool Alive(int pid)
    {
        // The field after ") " in /proc/pid/stat is the state, so a zombie ("Z") counts as gone; a
        // missing entry throws an IOException, which also means gone.
        try { return !File.ReadAllText("/proc/" + pid + "/stat").Split(") ")[1].StartsWith("Z"); }
        catch (IOException) { return false; }
    }
    public static void WaitGone(int pid)
    {
        for (int i = 0; i < 100 && Alive(pid); i++) Thread.Sleep(100);
        if (Alive(pid)) throw new TimeoutException("process " + pid + " still runs");
    }
    public static string B64(string s) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(s)); }
    public static string Unb64(string s) { return Encoding.UTF8.GetString(Convert.FromBase64String(s)); }
    static string FindRoot()
    {
        string d = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(d, "src", "PtyHost.csproj"))) d = Path.GetDirectoryName(d);
        return d;
    }
}
