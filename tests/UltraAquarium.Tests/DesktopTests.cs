/*
 * Runs the reef's Host in screensaver, window, preview and wallpaper modes, each on a background
 * thread, and also checks monitor layout and the wallpaper tray menu. The tests find the host's
 * window by class and title, send it WM_KEYDOWN messages, and follow progress in the shared log
 * from offsets taken with TestSetup. Private Host fields are read by reflection to see whether the
 * host is running, which scene it holds and what its sound received. Each test stops the host and
 * joins its thread in a finally block, so a failed assertion leaves no loop running.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using Reef.Engine;

namespace Reef.Tests;

/// <summary>
/// The reef's window modes run by Host on a thread, as Program.Main runs them. Keys go in through the
/// Win32 stand-in's message path; the running flag and the scene are read by reflection (no public view).
/// </summary>
public class DesktopTests
{
    /// <summary>
    /// Looked up once. If Host renames these private fields, GetField returns null and the first
    /// GetValue call throws.
    /// </summary>
    private static readonly FieldInfo Running = typeof(Host).GetField("_running", BindingFlags.NonPublic | BindingFlags.Instance)!;
    private static readonly FieldInfo Scene = typeof(Host).GetField("_aq", BindingFlags.NonPublic | BindingFlags.Instance)!;

    [Fact]
    public void LayoutPlacesScreensSideBySideAndSelectionFallsBackToAll()
    {
        // The list mixes x and X and ends with a comma. The empty entry is dropped, the first
        // screen is primary, and each later screen is placed to the right of the one before.
        var wall = Monitors.Parse("2560x1440, 1920X1080,");
        Assert.Equal([@"\\.\DISPLAY1 2560x1440@0,0 True", @"\\.\DISPLAY2 1920x1080@2560,0 False"],
            wall.Select(m => $"{m.Name} {m.Bounds} {m.Primary}"));
        // The union is 2560 + 1920 = 4480 wide and as high as the taller screen (1440); an empty
        // list gives default.
        Assert.Equal("4480x1440@0,0", Monitors.Union(wall).ToString());
        Assert.Equal(default, Monitors.Union([]));

        var ids = wall.Select((m, i) => m with { Id = "id" + i }).ToList();
        // Matching ignores case ("ID1" picks id1). An empty selection, or one that matches no
        // screen, falls back to all screens.
        Assert.Equal([ids[1]], Monitors.Selected(ids, ["ID1"]));
        Assert.Equal(ids, Monitors.Selected(ids, []));
        Assert.Equal(ids, Monitors.Selected(ids, ["gone"]));
    }

    [Fact]
    public void ScreensaverIgnoresAKeyInItsFirstSecondFeedsOnTheFeedKeyAndClosesOnAnotherKey()
    {
        var host = new Host(new Options { Mode = Mode.Full, SettingsObj = Light() });
        var started = Stopwatch.StartNew();
        var run = Start(host);
        // Whatever the assertions do, the finally stops the host and waits for its thread.
        try
        {
            nint hwnd = Window("Ultra Aquarium");
            // A Space key pressed right after start must not close the screensaver.
            Key(hwnd, Keys.Space);
            Assert.True((bool)Running.GetValue(host)!, $"closed by a key {started.Elapsed.TotalSeconds:F2} s after start");

            while (started.Elapsed.TotalSeconds < 1.2) Thread.Sleep(20);
            // Only log text written after this offset is searched.
            long log0 = TestSetup.LogLength();
            Key(hwnd, Keys.F);
            Assert.True((bool)Running.GetValue(host)!);
            Assert.Contains("fed the fish (key)", TestSetup.LogSince(log0));
            Key(hwnd, Keys.Space);
            // Space now closes the screensaver, so Run returns and the thread ends within 30 s.
            Assert.True(run.Join(30000));
        }
        finally { host.Stop(); run.Join(30000); }
    }

    [Fact]
    public void WatchWindowKeysCycleTheTimeToggleStatsAndEscCloses()
    {
        var s = Light();
        var host = new Host(new Options { Mode = Mode.Window, SettingsObj = s });
        var run = Start(host);
        try
        {
            nint hwnd = Window("Ultra Aquarium (Esc closes)");
            Assert.True(SpinWait.SpinUntil(() => Scene.GetValue(host) != null, 30000));   // the window is the host's by then
            var times = new List<TimeMode>();
            // Reading s.Time right after each key works because SendMessageTimeoutW returns once
            // the window has handled the message, or after 1 s.
            for (int i = 0; i < 3; i++) { Key(hwnd, Keys.N); times.Add(s.Time); }
            // Three presses of N give night, then day, then dusk, starting from the time mode
            // Light() leaves.
            Assert.Equal([TimeMode.AlwaysNight, TimeMode.AlwaysDay, TimeMode.AlwaysDusk], times);
            Key(hwnd, Keys.S);
            Assert.True(s.ShowStats);
            Key(hwnd, Keys.Escape);
            Assert.True(run.Join(30000));
        }
        finally { host.Stop(); run.Join(30000); }
    }

    [Fact]
    public void PreviewDrawsAtItsPanelsSizeUntilThePanelIsGone()
    {
        // Saved first because a host built from /p arguments gets no settings object in its
        // Options.
        Light().Save();
        using var form = new Form();
        var panel = new Panel { Width = 320, Height = 200 };
        form.Controls.Add(panel);
        form.Show();
        long log0 = TestSetup.LogLength();
        // /p with the panel's handle starts the preview, which draws into that panel.
        var host = new Host(Options.Parse(["/p", panel.Handle.ToString()]));
        var run = Start(host);
        try
        {
            // The log must report a client size of 320x200, which shows the host took the panel's
            // size.
            WaitFor(log0, "client 320x200", 1);
            // Destroying the panel is the only signal to stop; Run must then return on its own.
            panel.Dispose();
            Assert.True(run.Join(30000));
        }
        finally { host.Stop(); run.Join(30000); }
    }

    [Fact]
    public void WallpaperRebuildsOnAStructuralChangeAndRelaysOutOnATextChange()
    {
        var s = Light();
        s.Save();
        long log0 = TestSetup.LogLength();
        var host = new Host(new Options { Mode = Mode.Wallpaper, SettingsObj = s });
        host.RequestRebuild();   // served by the loop's first frame, after the file's time is noted
        var run = Start(host);
        try
        {
            WaitFor(log0, "rebuilt at quality", 1);
            var before = Scene.GetValue(host);

            // A clone written to the settings file reaches the host only through the file, as a
            // change from outside would.
            var change = s.Clone();
            change.FishDensity = .5f;
            change.Save();
            WaitFor(log0, "settings applied live", 1);
            // A density change rebuilds the scene as a new Aquarium, and the host's own settings
            // object is updated in place.
            var rebuilt = (World.Aquarium)Scene.GetValue(host)!;
            Assert.NotSame(before, rebuilt);
            Assert.Equal(.5f, s.FishDensity);

            var view = rebuilt.Rig.Views[0];
            change.Text.Message = "hello reef";
            change.Save();
            // The count is 2 because the first "settings applied live" line is still in the log
            // after log0.
            WaitFor(log0, "settings applied live", 2);
            Assert.Same(rebuilt, Scene.GetValue(host));
            // A text change keeps the scene but replaces its first view, so the layout is redone
            // without a rebuild.
            Assert.NotSame(view, rebuilt.Rig.Views[0]);
            Assert.Equal("hello reef", s.Text.Message);
        }
        finally { host.Stop(); run.Join(30000); }
    }

    [Fact]
    public void SoundTurnedOnLiveHearsTheNextVisitor()
    {
        var s = Light();
        s.Save();
        long log0 = TestSetup.LogLength();
        var host = new Host(new Options { Mode = Mode.Wallpaper, SettingsObj = s });
        var run = Start(host);
        try
        {
            var stamp = typeof(Host).GetField("_settingsStamp", BindingFlags.NonPublic | BindingFlags.Instance)!;
            Assert.True(SpinWait.SpinUntil(() => (DateTime)stamp.GetValue(host)! != default, 30000));   // the file's time is noted
            var change = s.Clone();
            change.Sound = true;
            change.Save();
            WaitFor(log0, "settings applied live", 1);
            // the scene's visitor event, as Events.Trigger raises it
            var events = ((World.Aquarium)Scene.GetValue(host)!).Events;
            ((Action<string>?)typeof(World.Events).GetField("Started", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(events))?.Invoke("whale");
            var sound = typeof(Host).GetField("_sound", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(host)!;
            // _calls is non-empty only if the whale event reached the sound that the live change
            // turned on.
            var calls = (System.Collections.IList)sound.GetType().GetField("_calls", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(sound)!;
            Assert.NotEmpty(calls);
        }
        finally { host.Stop(); run.Join(30000); }
    }

    [Fact]
    public void TrayItemsActAndTheTraysOwnSaveIsNotReplayed()
    {
        Light().Save();
        long log0 = TestSetup.LogLength();
        Environment.SetEnvironmentVariable("REEF_TRAYTEST", "Time of day/Night;Turn off");   // one click every 3 s
        var host = new Host(Options.Parse(["/wallpaper"]));
        var run = Start(host);
        try
        {
            // The tray's own Turn off click ends Run, so the join is the wait.
            Assert.True(run.Join(30000));
            // The Night choice was saved to the settings file by the tray itself.
            Assert.Equal(TimeMode.AlwaysNight, ReefSettings.Load().Time);
            // That save came from the host's own tray, so it must not be applied as a change from
            // outside.
            Assert.DoesNotContain("settings applied live", TestSetup.LogSince(log0));
        }
        finally { Environment.SetEnvironmentVariable("REEF_TRAYTEST", null); host.Stop(); run.Join(30000); }
    }

    [Fact]
    public void TrayScreenItemsTakeTheirChecksSoAScreenCanBeDroppedAndAddedAgain()
    {
        // a second monitor on the stand-in desktop
        var desk = (List<MonitorInfo>)typeof(Win32).GetField("s_screens", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        // Parse yields two screens, and its second is added as the extra monitor.
        desk.Add(Monitors.Parse("1920x1080,1920x1080")[1]);
        var s = Light();
        Exception? failed = null;
        // on a thread of its own, as the tray's menu lives
        var tray = new Thread(() =>
        {
            // Assertion failures inside the thread are caught into failed, so the test thread can
            // report them after Join.
            try
            {
                // The host is built but never run; only its tray is needed, to build the menu by
                // reflection.
                var t = new UI.WallpaperTray(new Host(new Options { Mode = Mode.Wallpaper, SettingsObj = s }), s);
                using var menu = (ContextMenuStrip)typeof(UI.WallpaperTray).GetMethod("BuildMenu", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(t, null)!;
                var items = menu.Items.OfType<ToolStripMenuItem>().First(i => i.Text == "Screens").DropDownItems;
                // With Screens empty every screen is shown. Clicking the second item turns it off,
                // which leaves only DISPLAY1 selected and the item unchecked.
                items[1].PerformClick();
                Assert.Equal([@"\\.\DISPLAY1"], s.Screens);
                Assert.False(((ToolStripMenuItem)items[1]).Checked);
                items[1].PerformClick();
                // Turning it back on selects every screen again, which is stored as an empty list
                // rather than as both names.
                Assert.Empty(s.Screens);
            }
            catch (Exception e) { failed = e; }
        });
        // Windows Forms menus need a single-threaded apartment.
        tray.SetApartmentState(ApartmentState.STA);
        // The screen list is static and shared with other tests, so the added screen is removed
        // even when the test fails.
        try
        {
            tray.Start();
            Assert.True(tray.Join(30000));
            Assert.Null(failed);
        }
        finally { desk.RemoveAt(1); }
    }

    /// <summary>
    /// Low quality, few fish and a fixed resolution keep the host light; 'F' is the feed key the
    /// screensaver test presses.
    /// </summary>
    private static ReefSettings Light() => new() { QualityLevel = 1, FishDensity = .2f, AdaptiveResolution = false, FeedKey = 'F' };

    private static Thread Start(Host host)
    {
        // A background thread cannot keep the test process alive if the host hangs, and using
        // disposes the host when Run returns.
        var t = new Thread(() => { using (host) host.Run(); }) { IsBackground = true };
        t.Start();
        return t;
    }

    private static nint Window(string title)
    {
        var sw = Stopwatch.StartNew();
        nint h = 0;
        // Polls every 2 ms, for up to 10 s, for a window of the reef's class with exactly this
        // title.
        while (h == 0 && sw.Elapsed.TotalSeconds < 10) { Thread.Sleep(2); h = Win32.FindWindowW("ValdaroUltraAquarium", title); }
        Assert.NotEqual(0, h);
        return h;
    }

    /// <summary>
    /// Waits up to 1 s for the window to handle the key; lParam 1 is a repeat count of one.
    /// </summary>
    private static void Key(nint hwnd, Keys key) => Win32.SendMessageTimeoutW(hwnd, Win32.WM_KEYDOWN, (nint)key, 1, 0, 1000, out _);

    private static void WaitFor(long offset, string line, int count)
    {
        var sw = Stopwatch.StartNew();
        // Counts the log lines since the offset that contain the text, so a test can wait for the
        // nth occurrence.
        while (TestSetup.LogSince(offset).Split('\n').Count(l => l.Contains(line)) < count)
        {
            // Fails after 30 s and prints the log written so far.
            Assert.True(sw.Elapsed.TotalSeconds < 30, $"no '{line}' (x{count}) in the log:\n" + TestSetup.LogSince(offset));
            Thread.Sleep(50);
        }
    }
}
