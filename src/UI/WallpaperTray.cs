using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Reef.Engine;

namespace Reef.UI;

/// <summary>
/// The tiny control surface for the live wallpaper. Lives in its own STA
/// thread running a WinForms message loop, fully separate from the render
/// loop. Offers screens, time of day, quality and frame rate; "All screens"
/// spans one continuous panorama instead of one reef per panel.
/// </summary>
public sealed class WallpaperTray : IDisposable
{
    /// <summary>
    /// The host is driven from the tray thread, so every call on it here runs off the render
    /// thread.
    /// </summary>
    private readonly Host _host;
    private readonly ReefSettings _s;
    private Thread _thread = null!;
    private ApplicationContext _ctx = null!;
    private NotifyIcon _icon = null!;
    private Control _marshal = null!;

    public WallpaperTray(Host host, ReefSettings s) { _host = host; _s = s; }

    /// <summary>
    /// Returns at once; the menu and icon are built on the new thread, so the fields are null until
    /// that thread gets that far.
    /// </summary>
    public void Start()
    {
        _thread = new Thread(() =>
        {
            try
            {
                Application.EnableVisualStyles();
                _ctx = new ApplicationContext();
                // A hidden control whose handle gives Dispose a way to post work onto this
                // thread's message loop.
                _marshal = new Control();
                _marshal.CreateControl();
                _ = _marshal.Handle; // force-create so Invoke works later

                // A WinForms exception must never tear up the process and
                // with it the live wallpaper.
                Application.ThreadException += (_, e) => Log.Write("tray UI: " + e.Exception);

                _icon = new NotifyIcon
                {
                    Text = "Ultra Aquarium — live wallpaper",
                    Icon = LoadIcon(),
                    Visible = true,
                    ContextMenuStrip = BuildMenu(),
                };
                // Right-click shows the menu by itself; a left click opens it
                // as well.
                _icon.DoubleClick += (_, _) => OpenSettings();
                // Left clicks only; other buttons keep the default behaviour, where right-click
                // already shows the menu.
                _icon.MouseUp += (_, e) =>
                {
                    if (e.Button != MouseButtons.Left) return;
                    try
                    {
                        // ShowContextMenu is not public; reach it by reflection.
                        typeof(NotifyIcon)
                            .GetMethod("ShowContextMenu", BindingFlags.Instance | BindingFlags.NonPublic)
                            ?.Invoke(_icon, null);
                    }
                    catch (Exception ex) { Log.Write("tray menu: " + ex.Message); }
                };

                // Dev: REEF_TRAYTEST=Path/To/Item;Other/Item — self-verification
                // of menu routing; clicks the real menu items one by one.
                var test = Environment.GetEnvironmentVariable("REEF_TRAYTEST");
                // The probe is armed before the loop starts because its timer only ticks once
                // Application.Run pumps messages.
                if (!string.IsNullOrEmpty(test)) SelfTest(test);

                Application.Run(_ctx);
                // Reached only after the loop exits, so the icon is hidden and freed on the thread
                // that created it.
                _icon.Visible = false;
                _icon.Dispose();
            }
            catch (Exception e) { Log.Write("tray: " + e); }
        })
        { IsBackground = true, Name = "Reef tray" };
        // WinForms and the tray icon need a single-threaded apartment; this must be set before
        // Start.
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
    }

    /// <summary>
    /// Falls back to the stock application icon when the path is missing or extraction fails.
    /// </summary>
    static Icon LoadIcon()
    {
        // Our own exe carries the fish icon — reuse it rather than shipping
        // another asset.
        try { return Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? SystemIcons.Application; }
        catch { return SystemIcons.Application; }
    }

    private ContextMenuStrip BuildMenu()
    {
        var menu = new ContextMenuStrip { ShowCheckMargin = true, ShowImageMargin = false };

        var head = new ToolStripMenuItem("Ultra Aquarium — Technology 83") { Enabled = false };
        head.Font = new Font(head.Font, FontStyle.Bold);
        menu.Items.Add(head);
        menu.Items.Add(new ToolStripSeparator());

        var pause = new ToolStripMenuItem("Pause");
        pause.Click += Safe(() => { pause.Checked = !pause.Checked; _host.SetTrayPaused(pause.Checked); });
        menu.Items.Add(pause);

        var feed = new ToolStripMenuItem("Feed the fish");
        feed.Click += Safe(() => _host.Feed());
        menu.Items.Add(feed);

        // The double ampersand renders as a single literal ampersand instead of marking an access
        // key.
        var stats = new ToolStripMenuItem("Show FPS && GPU stats") { Checked = _s.ShowStats };
        stats.Click += Safe(() => { stats.Checked = !stats.Checked; _s.ShowStats = stats.Checked; SaveQuietly(); _host.SetShowStats(stats.Checked); });
        menu.Items.Add(stats);

        // Quality
        var quality = new ToolStripMenuItem("Quality");
        // Quality levels run 1 to 10 and index QualityLevel.Names directly, so that table must
        // hold an entry for each.
        for (var level = 1; level <= 10; level++)
        {
            // Per-iteration capture: each closure must read its own level.
            int level0 = level;
            var it = new ToolStripMenuItem($"{level0}  ·  {QualityLevel.Names[level0]}") { Checked = _s.QualityLevel == level0 };
            it.Click += Safe(() =>
            {
                // Choosing the current level is a no-op, which avoids a needless save and rebuild.
                if (_s.QualityLevel == level0) return;
                _s.QualityLevel = level0;
                foreach (var o in quality.DropDownItems.OfType<ToolStripMenuItem>()) o.Checked = o == it;
                SaveQuietly();
                _host.RequestRebuild();
            });
            quality.DropDownItems.Add(it);
        }
        menu.Items.Add(quality);

        // Screens: per monitor, plus an "All" that spans the whole virtual
        // desktop as one continuous panorama.
        var screens = new ToolStripMenuItem("Screens");
        var all = Monitors.Enumerate(true);
        // Case-insensitive so ids that differ only in case count as the same screen.
        var on = new HashSet<string>(Monitors.Selected(all, _s.Screens).Select(x => x.Id), StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < all.Count; i++)
        {
            var mon = all[i];
            // Menu numbering is 1-based: the first monitor reads as screen 1.
            var it = new ToolStripMenuItem(Monitors.Describe(mon, i + 1)) { Checked = on.Contains(mon.Id) };
            it.Click += Safe(() =>
            {
                // Keep at least one screen chosen.
                if (it.Checked && on.Count == 1) return;
                // on is shared by every item's handler, so it tracks the live selection across
                // clicks.
                if (it.Checked) on.Remove(mon.Id); else on.Add(mon.Id);
                it.Checked = !it.Checked;
                // Every screen chosen means spanning them all.
                _s.Screens = all.All(x => on.Contains(x.Id))
                    ? new List<string>()
                    : all.Where(x => on.Contains(x.Id)).Select(x => x.Id).ToList();
                SaveQuietly();
                _host.RestartWallpaper();
            });
            screens.DropDownItems.Add(it);
        }
        var allSpan = new ToolStripMenuItem("All screens");
        allSpan.Click += Safe(() =>
        {
            // An empty list means span all screens, so a second click neither saves nor restarts.
            if (_s.Screens.Count == 0) return; // already spanning
            _s.Screens = new List<string>();
            // Spanning chooses every screen, so the shared selection and the checks follow.
            foreach (var x in all) on.Add(x.Id);
            foreach (var o in screens.DropDownItems.OfType<ToolStripMenuItem>()) o.Checked = o != allSpan;
            SaveQuietly();
            _host.RestartWallpaper();
        });
        screens.DropDownItems.Add(new ToolStripSeparator());
        screens.DropDownItems.Add(allSpan);
        menu.Items.Add(screens);

        // Time of day
        var time = new ToolStripMenuItem("Time of day");
        (TimeMode, string)[] modes =
        {
            (TimeMode.RealClock, "Follow my clock"),
            (TimeMode.AlwaysDay, "Day"),
            (TimeMode.AlwaysDusk, "Dusk"),
            (TimeMode.AlwaysNight, "Night"),
            (TimeMode.FastCycle, "Fast day/night cycle"),
        };
        foreach (var (mode, label) in modes)
        {
            var it = new ToolStripMenuItem(label) { Checked = _s.Time == mode };
            it.Click += Safe(() =>
            {
                _s.Time = mode;
                // Time and frame-rate changes are only saved, not pushed to the host, unlike
                // quality and screens.
                foreach (ToolStripMenuItem o in time.DropDownItems) o.Checked = o == it;
                SaveQuietly();
            });
            time.DropDownItems.Add(it);
        }
        menu.Items.Add(time);

        // Frame rate — 0 means "match the monitor".
        var fps = new ToolStripMenuItem("Frame rate");
        // The floor of 30 keeps the list valid when the refresh-rate query reports something low
        // or zero.
        var maxHz = Math.Max(30, Win32.FastestRefreshRate());
        foreach (var v in new[] { 30, 60, 0 })
        {
            // Skips rates the display cannot exceed; the 0 entry, always below maxHz, is always
            // kept. On a 60 Hz screen this leaves "30 fps" and "Match display (60 Hz)".
            if (v >= maxHz) continue; // no point offering what we never hit
            var it = new ToolStripMenuItem(v == 0 ? $"Match display ({maxHz} Hz)" : $"{v} fps")
            {
                Checked = _s.WallpaperFps == v || (v == 0 && _s.WallpaperFps >= maxHz),
            };
            it.Click += Safe(() =>
            {
                _s.WallpaperFps = v;
                foreach (ToolStripMenuItem o in fps.DropDownItems) o.Checked = o == it;
                SaveQuietly();
            });
            fps.DropDownItems.Add(it);
        }
        menu.Items.Add(fps);

        var startup = new ToolStripMenuItem("Start with Windows") { Checked = _s.WallpaperStartWithWindows };
        startup.Click += Safe(() =>
        {
            startup.Checked = !startup.Checked;
            _s.WallpaperStartWithWindows = startup.Checked;
            SaveQuietly();
            // The checkbox and saved setting stay changed even if updating autostart fails; the
            // failure is logged.
            try { Autostart.Set(startup.Checked); } catch (Exception e) { Log.Write("tray autostart: " + e.Message); }
        });
        menu.Items.Add(startup);

        menu.Items.Add(new ToolStripSeparator());

        var settings = new ToolStripMenuItem("Settings…");
        settings.Font = new Font(settings.Font, FontStyle.Bold);
        settings.Click += Safe(OpenSettings);
        menu.Items.Add(settings);

        var off = new ToolStripMenuItem("Turn off live wallpaper");
        off.Click += Safe(() => _host.Stop());
        menu.Items.Add(off);

        return menu;
    }

    /// <summary>Dev-only menu routing probe; see caller.</summary>
    private void SelfTest(string script)
    {
        // Cleared first so any child process, such as the settings copy, does not rerun the probe.
        Environment.SetEnvironmentVariable("REEF_TRAYTEST", null);
        var steps = new Queue<string>(script.Split(';', StringSplitOptions.RemoveEmptyEntries));
        // Three seconds between steps gives each click and any restart it causes time to settle.
        var t = new System.Windows.Forms.Timer { Interval = 3000 };
        t.Tick += (_, _) =>
        {
            if (steps.Count == 0) { t.Stop(); return; }
            var path = steps.Dequeue();
            ToolStripItemCollection items = _icon.ContextMenuStrip!.Items;
            ToolStripMenuItem? found = null;
            foreach (var part in path.Split('/'))
            {
                found = items.OfType<ToolStripMenuItem>()
                    .FirstOrDefault(i => i.Text.Replace("  ·  ", " ")
                        .StartsWith(part, StringComparison.OrdinalIgnoreCase));
                if (found == null) break;
                items = found.DropDownItems;
            }
            Log.Write($"tray test: {path}" + (found == null ? " (not found)" : ""));
            found?.PerformClick();
        };
        t.Start();
    }

    /// <summary>
    /// Wraps a handler so an exception is logged rather than reaching the message loop.
    /// </summary>
    static EventHandler Safe(Action a) => (_, _) =>
    {
        // Menu handlers run on the tray thread; never let one throw.
        try { a(); } catch (Exception e) { Log.Write("tray action: " + e); }
    };

    /// <summary>Quiet save: the host is told to ignore the settings change
    /// this save causes.</summary>
    private void SaveQuietly()
    {
        // The ignore flag is set before saving so the change the save raises is swallowed; the
        // reverse order could race with it.
        try { _host.IgnoreNextSettingsChange(); _s.Save(); }
        catch (Exception e) { Log.Write("tray save: " + e.Message); }
    }

    static void OpenSettings()
    {
        // A fresh copy of ourselves in settings mode.
        try
        {
            // Started with no arguments; the new process starts in settings mode this way.
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false })?.Dispose();
        }
        catch (Exception e) { Log.Write("tray settings: " + e.Message); }
    }

    public void Dispose()
    {
        try
        {
            // The icon and context belong to the tray thread, so shutdown is posted there instead
            // of touched directly.
            if (_marshal != null && _marshal.IsHandleCreated)
                _marshal.BeginInvoke(new Action(() => { try { _icon.Visible = false; } catch { } _ctx?.ExitThread(); }));
        }
        catch (Exception e) { Log.Write("tray dispose: " + e.Message); }
        // Waits at most two seconds; being a background thread, it cannot keep the process alive
        // anyway.
        _thread?.Join(2000);
    }
}
