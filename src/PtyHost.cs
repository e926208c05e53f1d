using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

// A line sink: the app's stdout, or one daemon client's socket. Each line is
// a set of tab-separated fields.
internal class Ui {
    /// <summary>
    /// Written from several threads at once: readers, the exit watcher and, in the daemon, any
    /// window's command thread.
    /// </summary>
    private readonly System.IO.Stream stream;
    private readonly object wlock = new object();
    public Ui(System.IO.Stream s) { stream = s; }
    public void Send(params string[] parts) { Raw(string.Join("\t", parts)); }
    public void Raw(string line)
    {
        byte[] b = Encoding.UTF8.GetBytes(line + "\n");
        lock (wlock)   // readers and the exit watcher write concurrently
        {
            // Write failures are swallowed: a window that has gone away must not take down the
            // session thread that was writing to it.
            try { stream.Write(b, 0, b.Length); stream.Flush(); } catch { }
        }
    }
}
internal static class PtyHost
{
    /// <summary>
    /// Sent in the handshake both ways. A daemon reporting any other value is told to quit and gets
    /// replaced.
    /// </summary>
    internal const string Proto = "2";

    static void Main(string[] args)
    {
        // --daemon is the persistent form: a host that lives on after every
        // window goes away.
        string daemonDir = Arg(args, "--daemon");
        if (daemonDir != null) { Service.Run(daemonDir); return; }
        // Opt out of DPI virtualisation: window coordinates are handled in
        // physical pixels.
        try { Native.SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch { Native.SetProcessDPIAware(); }
        local = new Ui(Console.OpenStandardOutput());
        var stdin = new System.IO.StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        // --data <dir>: relay this app's lines to the daemon that keeps its
        // state in dir, starting one if needed.
        string data = Arg(args, "--data");
        // With no --data, or when no daemon can be reached or started, this process hosts the
        // sessions itself in local mode.
        Service.Conn dataConn = data == null ? null : Service.Connect(data);
        if (dataConn != null) { Relay(stdin, dataConn); return; }
        string line;
        while ((line = stdin.ReadLine()) != null)
        {
            try { Handle(line.TrimEnd('\r'), local); }
            catch (Exception e) { local.Send("error", "-", B64(e.Message)); }
        }
        // stdin closed: the app is gone, and its terminals go with it.
        KillAll();
        Environment.Exit(0);
    }
    static string Arg(string[] args, string name)
    {
        // The bound is i + 1, so a flag given as the last argument, with no value after it, counts
        // as absent.
        for (int i = 0; i + 1 < args.Length; i++)
            if (args[i] == name) return args[i + 1];
        return null;
    }

    // Forward between our stdio and a daemon connection. The daemon's events
    // are the same lines Handle() would have written, so this is a pipe, not
    // a translation. If the daemon goes away the link dies with it.
    static void Relay(System.IO.StreamReader stdin, Service.Conn svc)
    {
        var t = new Thread(() =>
        {
            // Each daemon line goes out unchanged. Raw adds only the newline.
            try { string l; while ((l = svc.Reader.ReadLine()) != null) local.Raw(l); }
            catch { }
            // Exit code 3 tells the app the link was lost, as distinct from the clean exit 0 after
            // stdin closes.
            Environment.Exit(3);   // the daemon closed the link or died
        }) { IsBackground = true };
        t.Start();
        string line;
        while ((line = stdin.ReadLine()) != null)
        {
            line = line.TrimEnd('\r');
            try
            {
                // Window-manager requests and file lookups concern this
                // process's own desktop and are answered here; everything
                // else goes to the daemon that owns the sessions.
                string head = line.Split('\t')[0];
                // These five commands act on the desktop of the process that runs them. A daemon
                // may be running on behalf of another window, so they are answered locally.
                if (head == "init" || head == "wstate" || head == "wset" ||
                    head == "flash" || head == "findfile")
                    Handle(line, local);
                else
                    svc.Send(line);
            }
            catch (Exception e) { local.Send("error", "-", B64(e.Message)); }
        }
        Environment.Exit(0);
    }
    internal static void Handle(string line, Ui from)
    {
        string[] p = line.Split('\t');
        // Fields are indexed without a length check. A short line throws IndexOutOfRange, and the
        // caller turns that into an "error" reply.
        switch (p[0])
        {
            case "spawn":
                lock (Sessions)
                {
                    Session old;
                    // Same id re-spawned: the old session goes.
                    if (Sessions.TryGetValue(p[1], out old)) { Sessions.Remove(p[1]); old.Kill(); }
                }
                try
                {
                    // Fields: id, columns, rows, then three base64 strings. short.Parse rejects
                    // sizes above 32767.
                    var s = Session.Start(p[1], short.Parse(p[2]), short.Parse(p[3]), Unb64(p[4]), Unb64(p[5]), Unb64(p[6]));
                    s.Owner = from;   // new sessions belong to the spawner
                    // The session is registered before Run starts its readers, so Output and
                    // Exited find it under its id.
                    lock (Sessions) { Sessions[p[1]] = s; }
                    from.Send("spawned", p[1], s.Pid.ToString(), s.Gen);
                    s.Run();
                }
                catch (Exception e) { from.Send("error", p[1], B64(e.Message)); }
                break;

            case "attach":
                Session a;
                if (Get(p[1], out a))
                {
                    byte[] back;
                    long seq;
                    Ui prev;
                    // Hand over the ring, take ownership, and tell the previous
                    // window now — atomically, so no output between "snapshot"
                    // and "new owner" reaches anyone.
                    //
                    // Callers pass the last sequence they saw along with the
                    // generation it belonged to. Equal generations mean the
                    // client asks for only what it has not seen; anything else
                    // is a fresh terminal and replays everything held.
                    lock (a.Lock)
                    {
                        // A generation mismatch replays from 0, which hands over the whole ring
                        // regardless of the sequence sent.
                        back = a.Since(p[2] == a.Gen ? long.Parse(p[3]) : 0, out seq);
                        prev = a.Owner;
                        a.Owner = from;   // output from now on goes to this window
                        // Before the replay, so the old window learns of its
                        // loss before the new one paints.
                        if (prev != null && prev != from) prev.Send("detached", a.Id);
                        from.Send("attached", a.Id, a.Pid.ToString(), a.Gen, seq.ToString());
                        // Chunked, so no single line has to carry the whole
                        // history. Several "data" lines are still one stream
                        // to the client.
                        for (int o = 0; o < back.Length; o += 48 * 1024)
                            from.Send("data", a.Id, Convert.ToBase64String(back, o, Math.Min(48 * 1024, back.Length - o)));
                        // An exited session is retired once a window has been
                        // told, as Exited() does for an attached one.
                        if (a.ExitCode != null)
                        {
                            // The sessions lock is taken inside a.Lock. This is the same order
                            // Exited uses, so the two cannot deadlock.
                            lock (Sessions) { Sessions.Remove(a.Id); }
                            from.Send("exit", a.Id, a.ExitCode.Value.ToString());
                        }
                    }
                }
                else from.Send("noattach", p[1]);
                break;

            case "release":
                Session rel;
                // Only the current owner can release. A stale release from a window that has
                // already lost the session to another attach changes nothing.
                if (Get(p[1], out rel)) lock (rel.Lock) { if (rel.Owner == from) rel.Owner = null; }
                break;

            case "list":
            {
                // Everything a reconnecting window needs to put its tabs back:
                // which terminals exist, whether they have exited and whether
                // another window owns them. One pass under the sessions lock
                // so the ids and the owner flags describe the same instant.
                var j = new StringBuilder("{\"mode\":\"" + mode + "\",\"sessions\":{");
                lock (Sessions)
                {
                    bool first = true;
                    foreach (var kv in Sessions)
                    {
                        if (!first) j.Append(',');
                        first = false;
                        j.Append(Procs.Json(kv.Key)).Append(":{\"gen\":\"").Append(kv.Value.Gen)
                         .Append("\",\"pid\":").Append(kv.Value.Pid)
                         .Append(",\"exited\":").Append(kv.Value.ExitCode != null ? "true" : "false")
                         .Append(",\"owned\":").Append(kv.Value.Owner != null && kv.Value.Owner != from ? "true" : "false")
                         .Append('}');
                    }
                }
                Reply(from, p[1], j.Append("}}").ToString());
                break;
            }

            case "bus":   // distribute to every other connected window
                Service.Broadcast(from, line);
                break;

            case "quit":
                KillAll();
                // A daemon stops along with its sessions.
                if (mode == "service") Service.Quit();
                break;

            case "write":
                if (Get(p[1], out a)) a.Write(Convert.FromBase64String(p[2]));
                break;

            case "resize":
                if (Get(p[1], out a)) a.Resize(short.Parse(p[2]), short.Parse(p[3]));
                break;

            case "kill":
                lock (Sessions)
                {
                    Session k;
                    // An unknown id is ignored.
                    if (Sessions.TryGetValue(p[1], out k)) { Sessions.Remove(p[1]); k.Kill(); }
                }
                break;

            case "wstate":
                Reply(from, p[1], Win.State());
                break;

            case "wset":
                Win.Set(int.Parse(p[1]), int.Parse(p[2]), int.Parse(p[3]), int.Parse(p[4]));
                break;

            case "init":
                Reply(from, p[1], Win.Init(int.Parse(p[2]), p.Length > 3 && p[3] == "1"));
                break;

            case "flash":
                Win.Flash();
                break;

            case "procs":
            {
                // Snapshot the live shells under the lock, then query WMI on a
                // thread of its own: the query is slow and must hold up
                // neither the lock nor the commands queued behind this one.
                var shells = new Dictionary<string, int>();
                lock (Sessions)
                    foreach (var kv in Sessions)
                        if (kv.Value.ExitCode == null) shells[kv.Key] = kv.Value.Pid;

                new Thread(() => Reply(from, p[1], Procs.Describe(shells)))
                    { IsBackground = true }.Start();
                break;
            }

            case "findfile":   // Ctrl+click on a path: find its absolute form
            {
                // Fields: base64 path, two numbers, a "1" flag, base64 string. Parse failures
                // happen on the worker thread, where no error reply is sent.
                new Thread(() => Reply(from, p[1], Files.Find(Unb64(p[2]), long.Parse(p[3]), long.Parse(p[4]), p[5] == "1", Unb64(p[6]))))
                    { IsBackground = true }.Start();
                break;
            }
        }
    }
    static void Reply(Ui to, string req, string text)
    {
        // One full response object (base64, like every payload here), so a path
        // with tabs in it cannot displace a field.
        to.Send("reply", req, B64(text ?? ""));
    }
    static readonly Dictionary<string, Session> Sessions = new Dictionary<string, Session>();
    static Ui local;

    /// <summary>
    /// The lock is held only for the lookup. A caller acting on the session afterwards must cope
    /// with it having been removed in between.
    /// </summary>
    static bool Get(string id, out Session s) { lock (Sessions) return Sessions.TryGetValue(id, out s); }
    // How many terminals exist; a daemon with any left does not idle out.
    internal static int SessionCount() { lock (Sessions) return Sessions.Count; }

    /// <summary>
    /// Collects the sessions under the dictionary lock, kills outside it: a
    /// concurrent Exited() needs that same lock.
    /// </summary>
    static void KillAll()
    {
        List<Session> all;
        lock (Sessions) { all = new List<Session>(Sessions.Values); Sessions.Clear(); }
        foreach (Session s in all) s.Kill();
    }
    internal static void Orphan(Ui ui)
    {
        // Snapshot then clear per session: a window may hold many tabs and
        // all of them were living on its behalf.
        List<Session> mine;
        lock (Sessions) mine = new List<Session>(Sessions.Values);
        foreach (Session s in mine)
            lock (s.Lock) { if (s.Owner == ui) s.Owner = null; }
    }
    internal static void SetMode(string m) { mode = m; }
    // "service": host survives the window; "local": host is the app's child
    // and dies with it. Reported by "list" so a reconnecting window can tell
    // the two apart.
    static string mode = "local";

    /// <summary>
    /// The ring records unconditionally. With an owner the output is also
    /// sent there; without one it is simply held for whoever attaches.
    /// Holds the session lock so an "attach" from another window cannot take
    /// the owner between recording and sending.
    /// </summary>
    internal static void Output(Session s, byte[] buf, int n)
    {
        lock (s.Lock)
        {
            s.Record(buf, n);
            // The base64 line is sent while s.Lock is held, so an attach cannot interleave its
            // replay with live output.
            if (s.Owner != null) s.Owner.Send("data", s.Id, Convert.ToBase64String(buf, 0, n));
        }
    }

    /// <summary>
    /// Retire the session, but only if it is STILL registered under its id:
    /// a re-spawned id must not lose its successor's session.
    /// With no owner the exit is only recorded; a later attach learns of it
    /// from its snapshot.
    /// </summary>
    internal static void Exited(Session s, int code)
    {
        lock (s.Lock)
        {
            Session current;
            // This identity check stops a session that was killed and replaced under the same id
            // from removing its successor.
            lock (Sessions)
                if (!Sessions.TryGetValue(s.Id, out current) || current != s) return;
            s.ExitCode = code;
            // ExitCode is already set, so "list" reports exited and the next attach sends "exit"
            // and removes it.
            if (s.Owner == null) return;   // no one attached: a later attach learns from its snapshot
            // Checked again: a spawn may have registered a successor under this id since.
            lock (Sessions) { if (!Sessions.TryGetValue(s.Id, out current) || current != s) return; Sessions.Remove(s.Id); }
            s.Owner.Send("exit", s.Id, code.ToString());
        }
    }

    static string B64(string s) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(s)); }
    static string Unb64(string s) { return Encoding.UTF8.GetString(Convert.FromBase64String(s)); }
}
