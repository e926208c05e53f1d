using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.IO;
using System.Reflection;

/// <summary>
/// A background daemon owning sessions, with windows connecting over
/// loopback. A terminal's children keep running when its window goes away,
/// and a reconnecting window gets the terminal back.
/// </summary>
internal static class Service
{
    /// <summary>
    /// Counted in seconds by the idle thread's 1-second loop. Any connected window or any session
    /// resets it to zero.
    /// </summary>
    const int IdleSeconds = 20;   // seconds with no window and no session before exiting
    static readonly List<Ui> windows = new List<Ui>();
    static string stateFile;
    static Mutex instance;

    /// <summary>
    /// Pass a line on to every OTHER connected window.
    /// </summary>
    public static void Broadcast(Ui from, string line)
    {
        List<Ui> all;
        lock (windows) all = new List<Ui>(windows);
        // The list is copied before sending, so a slow socket write never holds the windows lock
        // against Serve adding or removing windows.
        foreach (Ui w in all) if (w != from) w.Raw(line);
    }

    /// <summary>One connection to the daemon: requests go out through Send,
    /// events come back on Reader.</summary>
    public class Conn
    {
        public TcpClient Client;
        public NetworkStream Stream;
        public StreamReader Reader;
        public void Send(string line)
        {
            byte[] b = Encoding.UTF8.GetBytes(line + "\n");
            lock (wlock) Stream.Write(b, 0, b.Length);
        }
        private readonly object wlock = new object();
    }

    /// <summary>Finds the running daemon, starting one if there is none or the
    /// one that exists is an incompatible protocol.</summary>
    public static Conn Connect(string dir)
    {
        try
        {
            Conn c = TryConnect(dir);
            if (c != null) return c;
            if (!Start(dir)) return null;
            // Poll for the daemon, up to five seconds.
            for (int i = 0; i < 50; i++)
            {
                Thread.Sleep(100);
                c = TryConnect(dir);
                if (c != null) return c;
            }
        }
        catch { }
        return null;
    }
    static Conn TryConnect(string dir)
    {
        string raw;
        try { raw = File.ReadAllText(Path.Combine(dir, "host.json")); }
        catch { return null; }
        Match port = Regex.Match(raw, "\"port\":(\\d+)");
        // The token must be lowercase hex, matching how Run writes it. Any other form reads as no
        // daemon.
        Match token = Regex.Match(raw, "\"token\":\"([0-9a-f]+)\"");
        if (!port.Success || !token.Success) return null;
        var client = new TcpClient();
        try
        {
            client.Connect(IPAddress.Loopback, int.Parse(port.Groups[1].Value));
            client.NoDelay = true;
            var c = new Conn { Client = client, Stream = client.GetStream() };
            c.Reader = new StreamReader(c.Stream, new UTF8Encoding(false));
            // A wedged daemon must not wedge this process with it, so the
            // handshake is bounded.
            c.Stream.ReadTimeout = 3000;
            c.Send("hello\t" + token.Groups[1].Value + "\t" + PtyHost.Proto);
            string hello = c.Reader.ReadLine() ?? "";
            string[] f = hello.Split('\t');
            // A non-hello reply, or an empty line from a closed or timed-out socket, means no
            // usable daemon.
            if (f[0] != "hello") { client.Close(); return null; }
            // A daemon speaking another protocol is asked to exit so that a
            // current one can take its place.
            if (f.Length < 3 || f[2] != PtyHost.Proto)
            {
                c.Send("quit");
                // Returning null after this makes Connect call Start. The old daemon's mutex and
                // state file need time to clear first.
                Thread.Sleep(1500);   // let it delete its state file
                client.Close();
                return null;
            }
            // Events may be minutes apart; only the handshake is bounded.
            c.Stream.ReadTimeout = Timeout.Infinite;
            return c;
        }
        catch { client.Close(); return null; }
    }
    static bool Start(string dir)
    {
        // The daemon runs from a copy of this exe under the state directory.
        string self = Assembly.GetExecutingAssembly().Location;
        string exe = self;
        try
        {
            string hostDir = Path.Combine(dir, "host");
            Directory.CreateDirectory(hostDir);
            string copy = Path.Combine(hostDir, "terminals-p2.exe");
            // Copy when missing, wrong length, or a different timestamp — a
            // same-length rebuild must not be mistaken for the one already
            // there. Carry the source timestamp across so the next check
            // compares equal.
            FileInfo src = new FileInfo(self), dst = new FileInfo(copy);
            // A same-length rebuild still gets copied because its timestamp differs.
            if (!dst.Exists || dst.Length != src.Length || dst.LastWriteTimeUtc != src.LastWriteTimeUtc)
            {
                File.Copy(self, copy, true);
                File.SetLastWriteTimeUtc(copy, src.LastWriteTimeUtc);
            }
            exe = copy;
        }
        catch
        {
            string copy = Path.Combine(Path.Combine(dir, "host"), "terminals-p2.exe");
            // If the copy failed but an older copy exists, exe still names that copy and the
            // daemon runs from it.
            if (!File.Exists(copy)) exe = self;
        }
        string cmd = "\"" + exe + "\" --daemon \"" + dir.TrimEnd('\\') + "\"";
        var si = new Native.STARTUPINFO();
        si.cb = Marshal.SizeOf(typeof(Native.STARTUPINFO));
        Native.PROCESS_INFORMATION pi;
        // Detached, without a console of its own.
        uint flags = Native.DETACHED_PROCESS | Native.CREATE_BREAKAWAY_FROM_JOB;
        // Breakaway is allowed to fail; plain is the fallback.
        bool ok = Native.CreateProcessPlain(null, new StringBuilder(cmd), IntPtr.Zero, IntPtr.Zero,
            false, flags, IntPtr.Zero, Path.GetDirectoryName(exe), ref si, out pi)
            || Native.CreateProcessPlain(null, new StringBuilder(cmd), IntPtr.Zero, IntPtr.Zero,
            false, Native.DETACHED_PROCESS, IntPtr.Zero, Path.GetDirectoryName(exe), ref si, out pi);
        if (!ok) return false;
        // Both handles are closed at once. The daemon is never waited on, and it announces itself
        // through host.json.
        Native.CloseHandle(pi.hThread);
        Native.CloseHandle(pi.hProcess);
        return true;
    }

    public static void Run(string dir)
    {
        dir = dir.TrimEnd('\\');
        // One daemon per state directory.
        bool first;
        string tag;
        using (var h = SHA1.Create())
            tag = BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(dir.ToLowerInvariant()))).Replace("-", "").Substring(0, 16);
        // The static field holds the mutex for the life of the process, so it is never finalized and
        // released. A second daemon for the same directory returns here silently.
        instance = new Mutex(true, "Local\\ObveVex.Terminals." + tag, out first);
        if (!first) return;

        // Passing a null handler with false makes this process handle Ctrl+C again, instead of
        // ignoring it.
        Native.SetConsoleCtrlHandler(IntPtr.Zero, false);
        PtyHost.SetMode("service");
        // A replacement daemon may start while an older copy is still
        // running. Delete the other copies once they are free; a file still
        // locked is retried for a while.
        string self = Assembly.GetExecutingAssembly().Location;
        new Thread(() =>
        {
            for (int i = 0; i < 15; i++)
            {
                bool stale = false;
                try
                {
                    foreach (string f in Directory.GetFiles(Path.Combine(dir, "host"), "terminals-p*.exe"))
                    {
                        if (string.Equals(f, self, StringComparison.OrdinalIgnoreCase)) continue;
                        try { File.Delete(f); } catch { stale = true; }
                    }
                }
                catch { }
                // It stops once a pass deletes every other copy, or after 15 passes about a second
                // apart.
                if (!stale) return;
                Thread.Sleep(1000);
            }
        }) { IsBackground = true }.Start();
        // Port 0 lets the OS pick a free port. The chosen port is published only through
        // host.json.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // A per-instance secret for the loopback handshake: without it any
        // local process could attach to this user's shells.
        byte[] tok = new byte[24];
        using (var rnd = new RNGCryptoServiceProvider())
            rnd.GetBytes(tok);
        string token = BitConverter.ToString(tok).Replace("-", "").ToLowerInvariant();
        int me = Process.GetCurrentProcess().Id;
        // Written through a temp-and-move, so a reader never sees a
        // half-written file. File.Move refuses to replace an existing target,
        // so clear it first.
        stateFile = Path.Combine(dir, "host.json");
        string tmp = stateFile + ".tmp";
        File.WriteAllText(tmp, "{\"port\":" + ((IPEndPoint)listener.LocalEndpoint).Port
            + ",\"token\":\"" + token + "\",\"pid\":" + me + ",\"proto\":\"" + PtyHost.Proto + "\"}");
        // A reader can briefly find no file between the delete and the move. TryConnect treats
        // that as no daemon.
        if (File.Exists(stateFile)) File.Delete(stateFile);
        File.Move(tmp, stateFile);

        // Idle wait: exit once no window has been connected for a while AND
        // no sessions remain. A running session holds the daemon alive: a
        // shell nobody renders is still work someone may come back for.
        new Thread(() =>
        {
            int idle = 0;
            while (true)
            {
                Thread.Sleep(1000);
                bool empty;
                lock (windows) empty = windows.Count == 0;
                // Idle time counts only consecutive seconds with no window and no session. Any
                // activity restarts it from zero.
                idle = empty && PtyHost.SessionCount() == 0 ? idle + 1 : 0;
                if (idle >= IdleSeconds) Quit();
            }
        }) { IsBackground = true }.Start();

        while (true)
        {
            TcpClient c;
            // An accept failure is retried at once; the loop never ends except through Quit's
            // process exit.
            try { c = listener.AcceptTcpClient(); }
            catch { continue; }
            new Thread(() => Serve(c, token)) { IsBackground = true }.Start();
        }
    }
    static void Serve(TcpClient c, string token)
    {
        Ui ui = null;
        try
        {
            c.NoDelay = true;
            var stream = c.GetStream();
            var r = new StreamReader(stream, new UTF8Encoding(false));
            // A client has five seconds to send its hello before it is dropped.
            stream.ReadTimeout = 5000;
            string hello = r.ReadLine() ?? "";
            string[] f = hello.Split('\t');
            // The client's protocol field is required to be present but is not compared.
            // Mismatches are left for the client to detect from this daemon's reply.
            if (f.Length < 3 || f[0] != "hello" || !Same(f[1], token)) { c.Close(); return; }
            stream.ReadTimeout = Timeout.Infinite;
            ui = new Ui(stream);
            lock (windows) windows.Add(ui);
            ui.Send("hello", Process.GetCurrentProcess().Id.ToString(), PtyHost.Proto);
            string line;
            while ((line = r.ReadLine()) != null)
            {
                try { PtyHost.Handle(line.TrimEnd('\r'), ui); }
                catch (Exception e) { ui.Send("error", "-", Convert.ToBase64String(Encoding.UTF8.GetBytes(e.Message))); }
            }
        }
        catch { }
        if (ui != null)
        {
            // Cleanup runs however the connection ended, so the window's sessions become unowned
            // rather than stuck on a dead socket.
            lock (windows) windows.Remove(ui);
            PtyHost.Orphan(ui);
        }
        try { c.Close(); } catch { }
    }
    // Constant-time: the token is compared inside a loopback handshake, and
    // a local process driving a timing oracle could in principle walk it.
    static bool Same(string a, string b)
    {
        if (a.Length != b.Length) return false;
        int diff = 0;
        // Every character is examined regardless of where a mismatch occurs. Only the length check
        // exits early.
        for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
        return diff == 0;
    }

    /// <summary>Stops the daemon: removes the state file if it still names
    /// this process, then exits.</summary>
    public static void Quit()
    {
        try
        {
            // The trailing comma stops pid 12 from matching a file that names pid 123. A newer
            // daemon's file is left alone.
            if (File.Exists(stateFile) && File.ReadAllText(stateFile).Contains("\"pid\":" + Process.GetCurrentProcess().Id + ","))
                File.Delete(stateFile);
        }
        catch { }
        Thread.Sleep(1500);   // let the client's last write finish first
        Environment.Exit(0);
    }
}
