using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using Reef.Engine;

namespace Reef.Tests;

public class DesktopTests
{
    [Fact]
    public void LayoutPlacesScreensSideBySideAndSelectionFallsBackToAll()
    {
        var wall = Monitors.Parse("2560x1440, 1920X1080,");
        Assert.Equal([@"\\.\DISPLAY1 2560x1440@0,0 True", @"\\.\DISPLAY2 1920x1080@2560,0 False"],
            wall.Select(m => $"{m.Name} {m.Bounds} {m.Primary}"));
        Assert.Equal("4480x1440@0,0", Monitors.Union(wall).ToString());
        Assert.Equal(default, Monitors.Union([]));

        var ids = wall.Select((m, i) => m with { Id = "id" + i }).ToList();
        Assert.Equal([ids[1]], Monitors.Selected(ids, ["ID1"]));
        Assert.Equal(ids, Monitors.Selected(ids, []));
        Assert.Equal(ids, Monitors.Selected(ids, ["gone"]));
    }

    [Fact]
    public void ScreensaverIgnoresAKeyInItsFirstSecondAndClosesOnOneAfter()
    {
        var host = new Host(new Options { Mode = Mode.Full, SettingsObj = new ReefSettings { QualityLevel = 1, FishDensity = .2f, FeedKey = 'F' } });
        var started = Stopwatch.StartNew();
        var run = new Thread(() => { using (host) host.Run(); });
        run.Start();
        nint hwnd = 0;
        while (hwnd == 0 && started.Elapsed.TotalSeconds < 5) { Thread.Sleep(2); hwnd = Win32.FindWindowW("ValdaroUltraAquarium", "Ultra Aquarium"); }
        Assert.NotEqual(0, hwnd);
        Key(hwnd, Keys.Space);
        double sentAt = started.Elapsed.TotalSeconds; Console.WriteLine("sentAt " + sentAt);
        var running = typeof(Host).GetField("_running", BindingFlags.NonPublic | BindingFlags.Instance)!;
        Assert.True((bool)running.GetValue(host)!, $"closed by a key {sentAt:F2} s after start");

        while (started.Elapsed.TotalSeconds < 1.2) Thread.Sleep(20);
        long log0 = LogLength();
        Key(hwnd, Keys.F);
        Assert.True((bool)running.GetValue(host)!);
        Assert.Contains("fed the fish (key)", LogSince(log0));
        Key(hwnd, Keys.Space);
        Assert.True(run.Join(30000));
    }

    [Fact]
    public void WallpaperRebuildsOnAStructuralChangeAndRelaysOutOnATextChange()
    {
        var s = new ReefSettings { QualityLevel = 1, FishDensity = .2f, AdaptiveResolution = false };
        s.Save();
        string? trayTest = Environment.GetEnvironmentVariable("REEF_TRAYTEST");
        Environment.SetEnvironmentVariable("REEF_TRAYTEST", null);
        long log0 = LogLength();
        var host = new Host(new Options { Mode = Mode.Wallpaper, SettingsObj = s });
        var run = new Thread(() => { using (host) host.Run(); });
        var scene = typeof(Host).GetField("_aq", BindingFlags.NonPublic | BindingFlags.Instance)!;
        try
        {
            host.RequestRebuild();   // served by the loop's first frame, after the file's time is noted
            run.Start();
            WaitFor(log0, "rebuilt at quality", 1);
            var before = scene.GetValue(host);

            var change = s.Clone();
            change.FishDensity = .5f;
            change.Save();
            WaitFor(log0, "settings applied live", 1);
            var rebuilt = (World.Aquarium)scene.GetValue(host)!;
            Assert.NotSame(before, rebuilt);
            Assert.Equal(.5f, s.FishDensity);

            var view = rebuilt.Rig.Views[0];
            change.Text.Message = "hello reef";
            change.Save();
            WaitFor(log0, "settings applied live", 2);
            Assert.Same(rebuilt, scene.GetValue(host));
            Assert.NotSame(view, rebuilt.Rig.Views[0]);
            Assert.Equal("hello reef", s.Text.Message);
        }
        finally
        {
            host.Stop();
            run.Join(30000);
            Environment.SetEnvironmentVariable("REEF_TRAYTEST", trayTest);
        }
    }

    private static void Key(nint hwnd, Keys key) => Win32.SendMessageTimeoutW(hwnd, Win32.WM_KEYDOWN, (nint)key, 1, 0, 1000, out _);

    private static long LogLength() => File.Exists(Log.PathName) ? new FileInfo(Log.PathName).Length : 0;

    private static string LogSince(long offset)
    {
        using var f = new FileStream(Log.PathName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        f.Position = offset;
        return new StreamReader(f).ReadToEnd();
    }

    private static int Count(string text, string line) => text.Split('\n').Count(l => l.Contains(line));

    private static void WaitFor(long offset, string line, int count)
    {
        var sw = Stopwatch.StartNew();
        while (Count(LogSince(offset), line) < count)
        {
            Assert.True(sw.Elapsed.TotalSeconds < 30, $"no '{line}' (x{count}) in the log:\n" + LogSince(offset));
            Thread.Sleep(50);
        }
    }
}
