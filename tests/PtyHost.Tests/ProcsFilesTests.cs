/*
 * Runs a local host (no arguments) and checks two requests. procs is checked with three shells:
 * one running sleep 30, one idle, and one released and then exited; the test polls until the reply
 * shows the sleep under busy and no entry for done. findfile is checked against a temp directory
 * holding a file and a subdirectory. The file is looked up by name, size, mtime and directory
 * flag, under a base64 newline-separated list of roots.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using Xunit;
using static Host;

// What runs in each shell (procs), and finding a dropped file (findfile).
public class ProcsFilesTests
{
    [Fact]
    public void ProcsListsWhatRunsUnderEachLiveShell()
    {
        using var h = new Host();
        h.Spawn("busy");
        h.Spawn("idle");
        h.Spawn("done");
        h.Send("write", "busy", B64("sleep 30\n"));
        h.Send("release", "done");
        h.Send("write", "done", B64("exit\n"));
        // Stays default until the first reply, which the loop always produces.
        JsonElement r = default;
        for (int i = 0; i < 50; i++)
        {
            Thread.Sleep(100);
            h.Send("procs", "p" + i);
            r = JsonDocument.Parse(h.Reply("p" + i)).RootElement;
            // The reply's keys are session ids; the exited shell should drop out, and that can
            // take a few polls.
            if (r.GetProperty("busy").ToString().Contains("sleep 30") && !r.TryGetProperty("done", out _)) break;
        }
        Assert.Contains("sleep 30", r.GetProperty("busy").ToString());
        Assert.DoesNotContain("sleep", r.GetProperty("idle").ToString());
        Assert.False(r.TryGetProperty("done", out _));
    }

    [Fact]
    public void FindfileChecksSizeAndMtimeAndFindsDirectoriesByName()
    {
        string dir = Path.Combine(Path.GetTempPath(), "findfile-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        string file = Path.Combine(dir, "drop.txt");
        File.WriteAllText(file, "12345");
        // The file's mtime in Unix milliseconds, the unit findfile is given.
        long mtime = new DateTimeOffset(File.GetLastWriteTimeUtc(file)).ToUnixTimeMilliseconds();
        try
        {
            using var h = new Host();
            string Find(string name, long size, long ms, string isDir)
            {
                // Fields: request id, base64 name, size, mtime, directory flag, and base64 roots;
                // the first root does not exist and must be passed over.
                h.Send("findfile", "f", B64(name), size.ToString(), ms.ToString(), isDir, B64("/nonexistent\n" + dir));
                return h.Reply("f");
            }
            // Per these asserts, an mtime 1.5 s later still matches, a wrong size or one 5 s
            // earlier gives "", and 0 skips the mtime check.
            Assert.Equal(file, Find("drop.txt", 5, mtime + 1500, "0"));
            Assert.Equal("", Find("drop.txt", 6, mtime, "0"));
            Assert.Equal("", Find("drop.txt", 5, mtime - 5000, "0"));
            Assert.Equal(file, Find("drop.txt", 5, 0, "0"));
            // A directory is found by name alone, with size and mtime given as 0.
            Assert.Equal(Path.Combine(dir, "sub"), Find("sub", 0, 0, "1"));
            // A list round trip after the findfile calls shows the host still answers.
            h.Send("list", "l");
            h.Reply("l");
        }
        finally { Directory.Delete(dir, true); }
    }
}
