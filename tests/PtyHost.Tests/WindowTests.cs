using System;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using Xunit;

// The app's window, driven from outside: a real X window of another process (xlogo), on the
// display that xvfb-run gives. One class, so that these never run at once (one named mutex).
public class WindowTests
{
    static Process Run(string file, string args)
    {
        return Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true, UseShellExecute = false });
    }
    static JsonElement State(Host h, string req)
    {
        h.Send("wstate", req);
        return JsonDocument.Parse(h.Reply(req)).RootElement;
    }

    [Fact]
    public void InitTakesTheWindowThatWstateWsetAndFlashDrive()
    {
        using var logo = Run("xlogo", "-geometry 200x100+10+20");
        try
        {
            using var h = new Host();
            h.Send("init", "1", logo.Id.ToString());
            Assert.Equal("ok", h.Reply("1"));
            var s = State(h, "2");
            Assert.Equal(new[] { 10, 20, 200, 100 }, new[] { "x", "y", "w", "h" }.Select(k => s.GetProperty(k).GetInt32()));
            Assert.True(s.GetProperty("mw").GetInt32() > 0 && s.GetProperty("mh").GetInt32() > 0);

            h.Send("wset", "50", "60", "300", "200");
            s = State(h, "3");
            Assert.Equal(new[] { 50, 60, 300, 200 }, new[] { "x", "y", "w", "h" }.Select(k => s.GetProperty(k).GetInt32()));

            h.Send("flash");
            State(h, "4");
            var xprop = Run("xprop", "-name xlogo WM_HINTS");
            Assert.Contains("urgency", xprop.StandardOutput.ReadToEnd());

            // A second instance for the same app is turned away; an extra window is not.
            using var second = new Host();
            second.Send("init", "5", logo.Id.ToString());
            Assert.Equal("busy", second.Reply("5"));
            using var extra = new Host();
            extra.Send("init", "6", logo.Id.ToString(), "1");
            Assert.Equal("ok", extra.Reply("6"));
        }
        finally { logo.Kill(); logo.WaitForExit(); }
    }

    [Fact]
    public void InitForAProcessWithNoWindowAnswersNowindow()
    {
        using var h = new Host();
        h.Send("init", "1", Environment.ProcessId.ToString());
        Assert.Equal("nowindow", h.Reply("1"));
    }
}
