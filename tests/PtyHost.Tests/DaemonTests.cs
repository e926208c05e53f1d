/*
 * Starts bin/PtyHost as a daemon (--daemon DIR) or as a relay (--data DIR) in a fresh temp
 * directory. It checks the daemon through two things: the host.json state file (port, token, pid,
 * proto) and a loopback TCP hello of the form "hello, token, protocol". Relays are driven through
 * Host's stdin/stdout lines, while host.json tells the tests the daemon's port, token and pid.
 * Every test ends with Stop in a finally block, which kills any daemon that host.json names and
 * deletes the directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using Xunit;
using static Host;

// The background daemon (--daemon DIR) and the relays that windows run (--data DIR). Every test
// ends the daemons it started.
public class DaemonTests
{
    static string NewDir()
    {
        // The GUID's "N" format gives 32 hex digits, so tests running at the same time never find
        // each other's host.json.
        string d = Path.Combine(Path.GetTempPath(), "ptyhost-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }
    static JsonElement State(string dir)
    {
        string f = Path.Combine(dir, "host.json");
        // Polls up to 100 times at 100 ms, about 10 seconds, for the daemon to write host.json; if
        // it never appears, ReadAllText throws and the test fails.
        for (int i = 0; i < 100 && !File.Exists(f); i++) Thread.Sleep(100);
        return JsonDocument.Parse(File.ReadAllText(f)).RootElement;
    }
    static void WaitRemoved(string file)
    {
        // The same 10-second poll the other way round: the assert fails the test if the file is
        // still there.
        for (int i = 0; i < 100 && File.Exists(file); i++) Thread.Sleep(100);
        Assert.False(File.Exists(file));
    }
    // A daemon that a failed test left running.
    static void Stop(string dir)
    {
        string f = Path.Combine(dir, "host.json");
        // The file is read only if it exists, since State would otherwise spend its full 10
        // seconds waiting; any failure (no such process, bad JSON) is swallowed so that deleting
        // the directory still runs.
        try { if (File.Exists(f)) Process.GetProcessById(State(dir).GetProperty("pid").GetInt32()).Kill(); } catch { }
        try { Directory.Delete(dir, true); } catch { }
    }
    /// <summary>
    /// Sends one hello line and returns a reader on the same stream; the caller owns the TcpClient
    /// and closes it.
    /// </summary>
    static StreamReader Connect(int port, string hello, out TcpClient c)
    {
        c = new TcpClient();
        c.Connect(IPAddress.Loopback, port);
        var s = c.GetStream();
        // A 10-second read timeout makes a daemon that never answers fail the test instead of
        // hanging it.
        s.ReadTimeout = 10000;
        byte[] b = System.Text.Encoding.UTF8.GetBytes(hello + "\n");
        s.Write(b, 0, b.Length);
        return new StreamReader(s);
    }

    [Fact]
    public void TerminalsOutliveTheRelayUntilQuit()
    {
        string dir = NewDir();
        try
        {
            int shell;
            using (var first = new Host("--data", dir))
            {
                // The spawned line is "spawned, id, pid, gen", so field 2 is the shell's pid, used
                // later to check that the shell outlives the relay.
                shell = int.Parse(first.Spawn("1")[2]);
                // The quotes in h''i keep the echoed command line from containing "hi\r\n", so
                // only the command's output can match.
                first.Send("write", "1", B64("echo h''i\n"));
                first.WaitText("1", "hi\r\n");
                // The relay exits 0 on closed stdin, yet Alive(shell) below still holds, because
                // the daemon owns the shell.
                Assert.Equal(0, first.CloseAndWait());
            }
            var state = State(dir);
            Assert.True(state.GetProperty("port").GetInt32() > 0);
            Assert.NotEmpty(state.GetProperty("token").GetString());
            Assert.True(Alive(shell));

            using var second = new Host("--data", dir);
            second.Send("list", "l");
            var list = JsonDocument.Parse(second.Reply("l")).RootElement;
            Assert.Equal("service", list.GetProperty("mode").GetString());
            var s = list.GetProperty("sessions").GetProperty("1");
            // With the first relay gone, session 1 is neither exited nor owned by any window.
            Assert.False(s.GetProperty("exited").GetBoolean() || s.GetProperty("owned").GetBoolean());
            // "new" is not the session's generation, so the whole held output is replayed and "hi"
            // arrives again on this relay.
            second.Send("attach", "1", "new", "0");
            second.Expect("attached", "1");
            second.WaitText("1", "hi\r\n");

            // quit ends the terminals and the daemon; the relay, its link gone, exits 3.
            second.Send("quit");
            // Exit code 3 is what the relay gives once quit has taken its daemon link away.
            second.Proc.WaitForExit(15000);
            Assert.Equal(3, second.Proc.ExitCode);
            WaitGone(shell);
            WaitGone(state.GetProperty("pid").GetInt32());
            WaitRemoved(Path.Combine(dir, "host.json"));
        }
        finally { Stop(dir); }
    }

    [Fact]
    public void BusReachesTheOtherWindowsAndAttachDetachesTheOldOwner()
    {
        string dir = NewDir();
        try
        {
            using var a = new Host("--data", dir);
            a.Spawn("1");
            using var b = new Host("--data", dir);
            b.Send("bus", "from-b");
            a.Expect("bus", "from-b");
            b.Send("attach", "1", "x", "0");
            b.Expect("attached", "1");
            a.Expect("detached", "1");
            // b sent the bus line and a received it; b never gets its own line back.
            Assert.Empty(b.Lines("bus"));
            b.Send("quit");
            b.Proc.WaitForExit(15000);
        }
        finally { Stop(dir); }
    }

    [Fact]
    public void TheDaemonDropsAWrongTokenAndIdlesOut()
    {
        string dir = NewDir();
        try
        {
            using var d = new Host("--daemon", dir);
            var state = State(dir);
            int port = state.GetProperty("port").GetInt32();
            TcpClient c;
            // A wrong token gets no reply: the daemon closes the link, so ReadLine returns null.
            Assert.Null(Connect(port, "hello\tbad\t2", out c).ReadLine());
            c.Close();
            var ok = Connect(port, "hello\t" + state.GetProperty("token").GetString() + "\t2", out c);
            // With --daemon the daemon is the started process itself, so its reply carries Proc.Id
            // and protocol 2.
            Assert.Equal("hello\t" + d.Proc.Id + "\t2", ok.ReadLine());
            c.Close();
            // No window and no terminal: the daemon goes after its idle time.
            Assert.True(d.Proc.WaitForExit(40000));
            Assert.False(File.Exists(Path.Combine(dir, "host.json")));
        }
        finally { Stop(dir); }
    }

    [Fact]
    public void ADaemonOfAnotherProtocolIsToldToQuitAndReplaced()
    {
        string dir = NewDir();
        // Port 0 lets the OS pick a free port for a fake daemon of protocol 1, which host.json
        // below points the relay at.
        var old = new TcpListener(IPAddress.Loopback, 0);
        old.Start();
        string file = Path.Combine(dir, "host.json");
        File.WriteAllText(file, "{\"port\":" + ((IPEndPoint)old.LocalEndpoint).Port + ",\"token\":\"ab12\",\"pid\":1,\"proto\":\"1\"}");
        try
        {
            using var relay = new Host("--data", dir);
            using (var c = old.AcceptTcpClient())
            {
                var r = new StreamReader(c.GetStream());
                // The relay's hello carries the token from host.json and its own protocol, 2.
                Assert.Equal("hello\tab12\t2", r.ReadLine());
                var w = c.GetStream();
                // The fake answers with protocol 1, and the relay is expected to answer that with
                // quit.
                w.Write(System.Text.Encoding.UTF8.GetBytes("hello\t1\t1\n"));
                Assert.Equal("quit", r.ReadLine());
                // Deleting host.json, as a quitting daemon does, lets the relay start a daemon of
                // its own.
                File.Delete(file);
            }
            relay.Send("list", "l");
            Assert.Contains("\"mode\":\"service\"", relay.Reply("l"));
            // The new daemon rewrites host.json with its protocol, 2.
            Assert.Equal("2", State(dir).GetProperty("proto").GetString());
            relay.Send("quit");
            relay.Proc.WaitForExit(15000);
        }
        finally { old.Stop(); Stop(dir); }
    }
}
