/*
 * Each test runs its own local host and checks one command on one or more shells: spawn, write,
 * exit, resize, kill, list, attach replay, the replay size limit, error replies, and closing
 * stdin. Output is read back from the base64 data lines that Host decodes.
 */
using System.Linq;
using System.Text.Json;
using System.Threading;
using Xunit;
using static Host;

// Terminal sessions in local mode: bin/PtyHost with commands on stdin.
public class SessionTests
{
    [Fact]
    public void SpawnedShellRunsWhatIsWrittenAndReportsItsExitCode()
    {
        using var h = new Host();
        h.Spawn("1");
        // The arithmetic keeps the typed command line from containing "42\r\n".
        h.Send("write", "1", B64("echo $((6*7))\n"));
        h.WaitText("1", "42\r\n");
        h.Send("write", "1", B64("exit 3\n"));
        // The exit line is "exit, id, code".
        Assert.Equal("3", h.Expect("exit", "1")[2]);
    }

    [Fact]
    public void ResizeChangesTheTerminalSize()
    {
        using var h = new Host();
        h.Spawn("1");
        h.Send("resize", "1", "100", "30");
        h.Send("write", "1", B64("stty size\n"));
        // stty size prints rows, then columns.
        h.WaitText("1", "30 100");
    }

    [Fact]
    public void KillEndsTheProcessAndTheSession()
    {
        using var h = new Host();
        int pid = int.Parse(h.Spawn("1")[2]);
        h.Send("kill", "1");
        WaitGone(pid);
        h.Send("list", "r");
        // Once killed, the session is gone from the list entirely.
        Assert.Equal("{\"mode\":\"local\",\"sessions\":{}}", h.Reply("r"));
    }

    [Fact]
    public void ListReportsEachSession()
    {
        using var h = new Host();
        string[] a = h.Spawn("a"), b = h.Spawn("b");
        // Released, b is still listed and not exited.
        h.Send("release", "b");
        h.Send("list", "r");
        var s = JsonDocument.Parse(h.Reply("r")).RootElement.GetProperty("sessions");
        Assert.Equal(a[3], s.GetProperty("a").GetProperty("gen").GetString());
        Assert.Equal(int.Parse(b[2]), s.GetProperty("b").GetProperty("pid").GetInt32());
        Assert.False(s.GetProperty("b").GetProperty("exited").GetBoolean());
    }

    [Fact]
    public void AttachReplaysWhatIsNewerForItsGenerationAndEverythingForAnother()
    {
        using var h = new Host();
        string gen = h.Spawn("1")[3];
        h.Send("write", "1", B64("echo o''ne\n"));
        // Waiting for the prompt too makes seen cover all of the first command's output.
        h.WaitText("1", "one\r\n$ ");
        long seen = h.Data("1").Length;
        // Released, the output is only held for whoever attaches.
        h.Send("release", "1");
        h.Send("write", "1", B64("echo t''wo\n"));
        Thread.Sleep(500);
        // Nothing is delivered while the session is released, so the byte count stays at seen.
        Assert.Equal(seen, h.Data("1").Length);

        int mark = h.Mark;
        h.Send("attach", "1", gen, seen.ToString());
        // With the same generation, the replay starts at the offset given; field 4 of attached is
        // that start.
        Assert.Equal(seen.ToString(), h.Expect("attached", "1")[4]);
        h.WaitText("1", "two\r\n", mark);
        Assert.DoesNotContain("one", h.Text("1", mark));

        mark = h.Mark;
        h.Send("attach", "1", "other", seen.ToString());
        // Another generation replays from offset 0, so both outputs arrive.
        Assert.Equal("0", h.Expect("attached", "1")[4]);
        h.WaitText("1", "one\r\n", mark);
        Assert.Contains("two", h.Text("1", mark));
    }

    [Fact]
    public void AttachToAnExitedSessionSendsExitAndRetiresIt()
    {
        using var h = new Host();
        h.Spawn("1");
        h.Send("release", "1");
        h.Send("write", "1", B64("exit 4\n"));
        // Polls up to 50 times for the list to show the shell exited.
        for (int i = 0; i < 50; i++)
        {
            h.Send("list", "r" + i);
            if (h.Reply("r" + i).Contains("\"exited\":true")) break;
            Thread.Sleep(100);
        }
        h.Send("attach", "1", "x", "0");
        h.Expect("attached", "1");
        // Attaching to an exited session delivers its exit code; the next attach answers noattach,
        // since the session is retired.
        Assert.Equal("4", h.Expect("exit", "1")[2]);
        h.Send("attach", "1", "x", "0");
        h.Expect("noattach", "1");
    }

    [Fact]
    public void AFullReplayHoldsTheLastTwoMebibytes()
    {
        using var h = new Host();
        h.Spawn("1");
        // Writes 3,000,000 "a" bytes; $((1+1)) keeps the echoed command from matching "2DONE".
        h.Send("write", "1", B64("head -c 3000000 /dev/zero | tr '\\0' a; echo $((1+1))DONE\n"));
        h.WaitText("1", "2DONE\r\n$ ");
        long total = h.Data("1").Length;
        int mark = h.Mark;
        h.Send("attach", "1", "other", "0");
        // The replay holds 2,097,152 bytes (2 MiB), so it starts at total minus that: for example,
        // if total is 3,000,020, it starts at 902,868.
        Assert.Equal((total - 2097152).ToString(), h.Expect("attached", "1")[4]);
        Thread.Sleep(500);
        byte[] back = h.Data("1", mark);
        Assert.Equal(2097152, back.Length);
        // Take(total) keeps only the first delivery, since Data from 0 also holds the replayed
        // lines; its last 2 MiB must equal the replay.
        Assert.Equal(h.Data("1").Take((int)total).Skip((int)total - 2097152), back);
    }

    [Fact]
    public void BadRequestsAnswerError()
    {
        using var h = new Host();
        h.Send("spawn", "1", "80", "24", B64("no-such-program-here"), B64("/tmp"), B64(""));
        // An error line's payload is base64 text; for a missing program it contains "(2)".
        Assert.Contains("(2)", Unb64(h.Expect("error", "1")[2]));
        h.Send("attach", "9", "x", "0");
        h.Expect("noattach", "9");
        // A list with no request id is answered with an error carrying id "-".
        h.Send("list");
        h.Expect("error", "-");
    }

    [Fact]
    public void ClosingStdinEndsEveryShellAndTheHost()
    {
        using var h = new Host();
        int a = int.Parse(h.Spawn("a")[2]), b = int.Parse(h.Spawn("b")[2]);
        // The host exits 0, and both shells end with it.
        Assert.Equal(0, h.CloseAndWait());
        WaitGone(a);
        WaitGone(b);
    }
}
