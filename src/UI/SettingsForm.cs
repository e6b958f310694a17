/*
 * Builds the settings window: a left column of page buttons, a content area that is rebuilt from
 * scratch by a page builder each time a page is picked, a live preview above it, and a bottom bar
 * with Save, Close, full-screen watch and reset. Every control writes into one working settings
 * object, `_s`. PreviewChanged restarts the preview from it unless `_loading` is set while
 * controls are being built or the paused card covers the preview. Commit sanitizes and saves `_s`
 * and stores a JSON snapshot, which the close handler compares with the current state to decide
 * whether to ask about unsaved changes. DPI messages are swallowed in WndProc and answered by
 * closing with the working settings and current page kept in static fields, which the next
 * instance's constructor and Load handler pick up.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using Reef.Audio;
using Reef.Content;
using Reef.Engine;

namespace Reef.UI;

/// <summary>
/// The Ultra Aquarium settings window: every available setting, grouped into pages, with a live
/// preview running at the top. Changes apply to the preview immediately; they're written to disk
/// when you press Save.
/// </summary>
public sealed class SettingsForm : Form
{
    public const string WindowTitle = "Ultra Aquarium — Settings";

    /// <summary>
    /// The single working copy that every page's controls edit. Closures on every page capture it,
    /// so a reset copies values into it (CopyInto) rather than replacing it. A carried copy can
    /// take its place only in the constructor, before any page exists.
    /// </summary>
    private readonly ReefSettings _s;
    private readonly Panel _content = new() { Dock = DockStyle.Fill, BackColor = Theme.Panel };
    private readonly Panel _previewPanel = new() { BackColor = Color.Black };
    private readonly List<NavButton> _nav = new();
    /// <summary>
    /// Maps each nav page name to its builder. Pages are not cached: ShowPage disposes the old page
    /// and calls the builder again, so every visit re-reads values from `_s`.
    /// </summary>
    private readonly Dictionary<string, Func<Page>> _pages = new();
    private PreviewHost? _preview;
    /// <summary>
    /// Starts true so that value assignments made while the constructor and the first page are
    /// built cannot reach the preview, which doesn't exist until Load. ShowPage sets it again
    /// during every page build and restores the previous value afterwards.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Name of the page on screen. It is used by reset to rebuild the same page, by OnlineChanged
    /// to repaint only Home, and by ReopenIfScreenChanged to carry the page across a rebuild.
    /// </summary>
    private string? _current;

    // DPI changes (window moved to another monitor) rebuild the Direct3D swap chains and crash the
    // process, so we answer the change ourselves with a clean rebuild at the new DPI.
    private bool _updating;
    /// <summary>
    /// True between WM_ENTERSIZEMOVE and WM_EXITSIZEMOVE. While it is set, the DPI messages fired
    /// during a drag queue no reopen, and the end of the drag triggers a single check instead.
    /// </summary>
    private bool _moving;
    /// <summary>
    /// Set just before a DPI-driven Close, so the unsaved-changes prompt in FormClosing stays
    /// silent for that close.
    /// </summary>
    public static bool Reopen;
    /// <summary>
    /// Working settings handed from a closing instance to the next one. The constructor adopts them
    /// in place of the disk copy and clears the field, so they are used once.
    /// </summary>
    private static ReefSettings? _carry;
    private static string? _carryPage;
    /// <summary>
    /// Device name of the screen whose DPI the layout was scaled for. ReopenIfScreenChanged
    /// compares it with the screen the window now sits on.
    /// </summary>
    private string _builtFor = "";
    /// <summary>
    /// Native DPI helpers. GetDpiForMonitor returns an HRESULT, where 0 means success; MonitorDpi
    /// only trusts its output in that case.
    /// </summary>
    [DllImport("shcore.dll")] private static extern int GetDpiForMonitor(nint monitor, int type, out uint dpiX, out uint dpiY);
    [DllImport("user32.dll")] private static extern nint MonitorFromPoint(Point pt, uint flags);
    [DllImport("user32.dll")] private static extern uint GetDpiForSystem();
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    private Panel? _previewHolder;
    private Process? _watch;        // the full-screen preview this window launched, if any
    private Label? _status;
    private Toggle _previewToggle = null!;
    /// <summary>
    /// JSON of the settings as last saved, built through Snapshot. Comparing it with a fresh
    /// Snapshot of `_s` tells whether there are unsaved edits.
    /// </summary>
    private string _savedJson = "";
    private System.Windows.Forms.Timer? _statusTimer;
    /// <summary>
    /// Non-null exactly while the "preview paused" card covers the preview. PreviewChanged checks
    /// it so that edits don't restart a preview the user has paused.
    /// </summary>
    private Panel? _pausedCard;
    private System.Action? _qualityChanged;   // graphics page re-checks whether its controls apply

    /// <summary>
    /// Builds the whole window in one pass. It picks the screen and scale, loads the settings (or
    /// adopts the carried ones), builds the nav, the bottom bar and the preview area, scales every
    /// top-level control, and hooks the Shown, Load and FormClosing handlers that finish setup and
    /// teardown.
    /// </summary>
    public SettingsForm()
    {
        // Pick the screen the cursor is on and put the whole window there; every size below is
        // relative to it, so the window never gets bigger than that monitor.
        var screen = Screen.FromPoint(Cursor.Position);
        // Setting REEF_UISCREEN to "primary" overrides the cursor rule and opens the window on the
        // primary screen.
        if (Environment.GetEnvironmentVariable("REEF_UISCREEN") == "primary" && Screen.PrimaryScreen is { } primary) screen = primary;
        var area = screen.WorkingArea;
        // Caps the window at 92% of the working area. Example: a 1920×1040 working area gives maxW
        // 1766 and maxH 956.
        int maxW = (int)(area.Width * 0.92f), maxH = (int)(area.Height * 0.92f);

        // Every dimension is authored in 96-dpi pixels (via Theme.Px/Theme.Font) and the form scales
        // that whole layout by the monitor's ratio. Text is corrected by the ratio between the live
        // Windows DPI and this monitor's DPI.
        float scale = UiScaleFor(screen);
        // Never let the scaled clamped window become wider than the screen it is being opened on.
        float fit = Math.Min(maxW / 1100f, maxH / 720f);
        // The layout is designed for at least 1100×720 before scaling, so the scale is capped at
        // what still fits. Example: maxW 1766 and maxH 956 give fit = min(1.605, 1.328) = 1.328,
        // so a 150% monitor is laid out at 1.328 instead of 1.5. The 0.7 floor keeps very small
        // screens from shrinking the layout further.
        if (scale > fit) scale = Math.Max(0.7f, fit);
        Theme.Scale = scale;                // monitor size
        Theme.FontCompensation = 1f;        // set below from the live-DPI ratio (sharp text)
        try
        {
            uint systemDpi = GetDpiForSystem();
            // Example: a system DPI of 96 and a monitor at 144 give FontCompensation 0.667. The 48
            // minimum rejects zero or nonsense readings, and any failure in the native calls
            // leaves the value at 1.
            float monitorDpi = MonitorDpi(screen);
            if (systemDpi >= 48 && monitorDpi >= 48)
                Theme.FontCompensation = systemDpi / monitorDpi;
        }
        catch { }
        _builtFor = screen.DeviceName;

        // The snapshot is taken from the disk copy before a carried working copy replaces `_s`.
        // Edits that were unsaved before a DPI rebuild therefore still count as unsaved when this
        // window closes.
        _s = ReefSettings.Load();
        _savedJson = Snapshot(_s);
        if (_carry != null) { _s = _carry; _carry = null; }    // kept through a DPI rebuild
        Text = WindowTitle; BackColor = Theme.Bg; ForeColor = Theme.Text; Font = Theme.Body;
        // Explicitly NON-scaling: we lay every size out ourselves for the monitor this window is on,
        // so WinForms must not apply another ratio on top.
        AutoScaleMode = AutoScaleMode.None;
        // Example at scale 1.328 with maxW 1766 and maxH 956: 1320×900 scales past both caps, so
        // the window opens at 1766×956 and is centred in the working area on the next lines.
        var size = new Size(Math.Min(Theme.Px(1320), maxW), Math.Min(Theme.Px(900), maxH));
        MinimumSize = new Size(Math.Min(Theme.Px(1100), maxW), Math.Min(Theme.Px(720), maxH));
        StartPosition = FormStartPosition.Manual;
        Bounds = new Rectangle(area.Left + (area.Width - size.Width) / 2, area.Top + (area.Height - size.Height) / 2, size.Width, size.Height);
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        // ── navigation ────────────────────────────────────────────────────────
        var nav = new Panel { Dock = DockStyle.Left, Width = 210, BackColor = Theme.Bg, Padding = new Padding(0, 12, 0, 0) };
        var brand = new Label { Text = "Ultra Aquarium", Font = Theme.F(13, FontStyle.Bold), ForeColor = Theme.Text, Location = new Point(18, 18), AutoSize = true };
        var maker = new Label { Text = "by Valdaro", Font = Theme.Small, ForeColor = Theme.Accent, Location = new Point(20, 46), AutoSize = true };
        // Show the real logo instead of a drawn approximation.
        try
        {
            string logo = Path.Combine(AppContext.BaseDirectory, "Assets", "logo.png");
            if (File.Exists(logo))
            {
                var pic = new PictureBox { Location = new Point(16, 14), Size = new Size(46, 46), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Theme.Bg };
                // The image is copied into a new Bitmap and the original is disposed, so the PNG
                // file is not kept locked for the window's lifetime, as it would be by
                // Image.FromFile.
                using (var img = Image.FromFile(logo)) pic.Image = new Bitmap(img);
                nav.Controls.Add(pic);
                // With the logo present, the name and byline labels move right to sit beside it.
                brand.Location = new Point(70, 14); maker.Location = new Point(72, 40);
            }
        }
        catch { }
        // Any failure while loading the logo is ignored, and the labels keep their text-only
        // positions.
        nav.Controls.Add(brand); nav.Controls.Add(maker);

        // Registration order is the nav order. The names are the keys ShowPage expects; note that
        // the "About" entry is built by BuildInstall.
        AddPage(nav, "Home", "🏠", BuildHome);
        AddPage(nav, "Graphics", "⚡", BuildGraphics);
        AddPage(nav, "Scene", "🪸", BuildScene);
        AddPage(nav, "My Fish", "🎨", BuildMyFish);
        AddPage(nav, "Text & Clock", "✍️", BuildText);
        AddPage(nav, "Time & Events", "🌙", BuildTime);
        AddPage(nav, "Sound", "🔊", BuildSound);
        AddPage(nav, "Display", "🖥️", BuildDisplay);
        AddPage(nav, "About", "⚙️", BuildInstall);
        // Stacks the nav buttons from y = 84, under the brand block, with a 2 px gap between them.
        int y = 84;
        foreach (var b in _nav) { b.Location = new Point(0, y); b.Width = nav.Width; y += b.Height + 2; }

        // ── bottom bar with the buttons ───────────────────────────────────────
        var bar = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Theme.Bg };
        var save = new FlatBtn("Save && apply", true) { Width = 150 };
        var cancel = new FlatBtn("Close", false) { Width = 100 };
        var test = new FlatBtn("▶  Watch full screen", false) { Width = 190 };
        var reset = new FlatBtn("Reset to defaults", false) { Width = 150 };
        // Save keeps the window open; Close is the separate way out.
        save.Click += (_, _) => { Commit(); FlashStatus(Wallpaper.IsRunning() ? "✓ Saved — applied to the live wallpaper" : "✓ Saved"); };
        cancel.Click += (_, _) => Close();
        // The toggle under the preview turns it off and remembers that.
        _previewToggle = new Toggle("Live preview") { Width = 200, Checked = _s.SettingsPreview, BackColor = Theme.Bg };
        // Persists only the preview flag, on a freshly loaded disk copy. This makes the choice
        // stick without also saving the other edits in `_s`. Turning it on removes the paused card
        // before starting, so that PreviewChanged isn't blocked afterwards.
        _previewToggle.Changed += on =>
        {
            _s.SettingsPreview = on;
            try { var persisted = ReefSettings.Load(); persisted.SettingsPreview = on; persisted.Save(); } catch { }
            if (on) { HidePreviewCard(); _preview?.Start(_s); }
            else { _preview?.Stop(); ShowPreviewPaused("The live preview is off.", "Turn preview on"); }
        };
        var previewStrip = new Panel { Dock = DockStyle.Bottom, Height = 30, BackColor = Theme.Bg };
        previewStrip.Controls.Add(_previewToggle);
        // Keeps the toggle right-aligned and vertically centred in its strip whenever the strip
        // resizes.
        previewStrip.Resize += (_, _) => _previewToggle.Location = new Point(previewStrip.Width - _previewToggle.Width - Theme.Px(4), Math.Max(0, (previewStrip.Height - _previewToggle.Height) / 2));
        _status = new Label { AutoSize = true, ForeColor = Theme.Accent, Font = Theme.Body, BackColor = Theme.Bg };
        bar.Controls.Add(_status);

        // Closing with unsaved changes shouldn't silently lose them. Reopen (DPI rebuild) keeps the
        // working copy, so it never asks.
        FormClosing += (_, e) =>
        {
            // The working copy is compared with the last saved state through the same Snapshot, so
            // the preview flag alone never counts as a change.
            if (Reopen || Snapshot(_s) == _savedJson) return;
            var choice = MessageBox.Show(this, "Save your changes before closing?", "Ultra Aquarium",
                                         MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            // Cancel keeps the window open. Yes saves first, and No closes and drops the edits.
            if (choice == DialogResult.Cancel) { e.Cancel = true; return; }
            if (choice == DialogResult.Yes) Commit();
        };
        test.Click += (_, _) => WatchFullScreen();
        reset.Click += (_, _) =>
        {
            // The new defaults keep the current MyFish list, so a reset doesn't delete the user's
            // fish designs. Values are copied into the existing `_s` because page closures hold
            // that instance. The page is then rebuilt so its controls show the defaults, and the
            // preview restarts.
            if (MessageBox.Show(this, "Reset every setting to its default?", "Ultra Aquarium", MessageBoxButtons.YesNo) == DialogResult.Yes)
            { CopyInto(new ReefSettings { MyFish = _s.MyFish }, _s); ShowPage(_current ?? "Scene"); PreviewChanged(); }
        };
        bar.Controls.AddRange(new Control[] { save, cancel, test, reset });
        // Button positions depend on the bar width and on each button's own size, so any of these
        // events re-runs the layout.
        bar.Resize += (_, _) => PositionBarButtons();
        save.SizeChanged += (_, _) => PositionBarButtons();
        test.SizeChanged += (_, _) => PositionBarButtons();
        reset.SizeChanged += (_, _) => PositionBarButtons();
        cancel.SizeChanged += (_, _) => PositionBarButtons();
        Shown += (_, _) => PositionBarButtons();
        Resize += (_, _) => PositionBarButtons();

        // ── content + preview ─────────────────────────────────────────────────
        var right = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Panel };
        // The 270 px height is only a starting value. OnResize sets the real height from the
        // window height.
        _previewHolder = new Panel { Dock = DockStyle.Top, Height = 270, BackColor = Theme.Bg, Padding = new Padding(16, 16, 16, 8) };
        _previewPanel.Dock = DockStyle.Fill;
        _previewHolder.Controls.Add(_previewPanel);
        _previewHolder.Controls.Add(previewStrip);
        // Docking is resolved from the last-added control backwards. Adding the Fill panel first
        // lets the Top holder, and on the form the Left nav and Bottom bar, claim their strips
        // before the fill takes what remains.
        right.Controls.Add(_content); right.Controls.Add(_previewHolder);
        Controls.Add(right);
        Controls.Add(nav); Controls.Add(bar);
        // AutoScaleMode is None, so this explicit Scale is the only place the monitor ratio is
        // applied to the static layout. Pages built later are scaled in ShowPage, and the paused
        // card in ShowPreviewPaused.
        if (scale != 1f)
            foreach (Control c in Controls) c.Scale(new SizeF(scale, scale));

        // ── lifecycle ─────────────────────────────────────────────────────────
        Shown += (_, _) =>
        {
            // Widen the nav to fit its text at the current DPI.
            int navWidth = Math.Max(brand.Right, maker.Right) + Theme.Px(14);
            if (nav.Width < navWidth) nav.Width = navWidth;
            maker.Top = Math.Max(maker.Top, brand.Bottom + Theme.Px(1));   // keep the maker line below the brand
            foreach (var b in _nav) b.Width = nav.Width;
            // Re-running OnResize sizes the preview holder for the final client height.
            OnResize(EventArgs.Empty);
            // Dark title bar.
            try { int dark = 1; DwmSetWindowAttribute(Handle, 20, ref dark, 4); } catch { }
            // Starts the screensaver check on a background task, so showing the window is not
            // delayed by it.
            RefreshInstalledScreensaver();
        };
        Load += (_, _) =>
        {
            // Opens the page that was carried across a DPI rebuild, or Home. The carried name is
            // cleared so a later window starts at Home.
            ShowPage(_carryPage ?? "Home"); _carryPage = null;
            _loading = false;             // controls changed from here on may restart the preview
            // Subscribed here and removed in the FormClosing handler below, so the static event no
            // longer calls into a closed window.
            Online.Changed += OnlineChanged;
            Online.CheckIn("settings", _s, null, true);
            _preview = new PreviewHost(_previewPanel);
            // The first matching reason wins: live wallpaper, then screensaver, then another
            // preview.
            string? why = Wallpaper.IsRunning() ? "The live wallpaper is running"
                        : Wallpaper.SaverRunning() ? "The screensaver is running"
                        : Wallpaper.PreviewRunning() ? "Another settings window is showing the reef" : null;
            // An explicit preview-off setting is checked before the running-instance reasons, so
            // the card then offers to turn the preview on rather than to show it anyway.
            if (!_s.SettingsPreview) { ShowPreviewPaused("The live preview is off.", "Turn preview on"); return; }
            if (why != null) { ShowPreviewPaused(why + ", so the preview is paused to keep everything smooth.", "Show preview anyway"); return; }
            _preview.Start(_s);
        };
        FormClosing += (_, e) =>
        {
            // This handler was added after the unsaved-changes prompt, so it sees that prompt's
            // Cancel. A cancelled close leaves the preview running.
            if (e.Cancel) return;
            Online.Changed -= OnlineChanged;
            _preview?.Dispose();
        };

        // Lays out the bottom bar: Save right-aligned with a 20 px margin, Close to its left,
        // Watch at a fixed 230 px from the left edge, Reset after Watch, and the status text after
        // Reset. Every row is vertically centred.
        void PositionBarButtons()
        {
            int pad = Theme.Px(20), gap = Theme.Px(10);
            // The toggle's parent is previewStrip. Re-centring it here covers size changes the
            // strip's own Resize handler doesn't see.
            int cy = Math.Max(0, (_previewToggle.Parent!.Height - _previewToggle.Height) / 2);
            _previewToggle.Location = new Point(_previewToggle.Parent.Width - _previewToggle.Width - Theme.Px(4), cy);
            int cy2 = Math.Max(0, (bar.Height - save.Height) / 2);
            save.Location    = new Point(bar.Width - save.Width - pad, cy2);
            cancel.Location  = new Point(save.Left - cancel.Width - gap, cy2);
            test.Location    = new Point(Theme.Px(230), cy2);
            reset.Location   = new Point(test.Right + gap, cy2);
            _status!.Location = new Point(reset.Right + Theme.Px(16), Math.Max(0, (bar.Height - _status.Height) / 2));
        }
    }

    /// <summary>Windows' per-monitor DPI (96 = 100%, 120 = 125%, 144 = 150%).</summary>
    private static float MonitorDpi(Screen screen)
    {
        // Asks for the effective DPI of the monitor under the screen's centre point, with
        // nearest-monitor fallback. Any failure or a reading below 48 returns 96, which means
        // scale 1.
        try
        {
            var b = screen.Bounds;
            if (GetDpiForMonitor(MonitorFromPoint(new Point(b.Left + b.Width / 2, b.Top + b.Height / 2), 2 /*MONITOR_DEFAULTTONEAREST*/),
                                 0 /*MDT_EFFECTIVE_DPI*/, out uint dx, out _) == 0 && dx >= 48)
                return dx;
        }
        catch { }
        return 96f;
    }

    /// <summary>
    /// Example: a monitor at 120 DPI gives 1.25, and at 144 DPI gives 1.5. The clamp to at least 1
    /// means screens below 96 DPI never shrink the layout.
    /// </summary>
    private static float UiScaleFor(Screen screen)
    {
        // REEF_UISCALE lets layouts be tested without touching the machine's DPI setting.
        if (float.TryParse(Environment.GetEnvironmentVariable("REEF_UISCALE"),
                           NumberStyles.Float, CultureInfo.InvariantCulture, out float forced)
            && forced is >= 0.5f and <= 4f) return forced;
        return Math.Clamp(MonitorDpi(screen) / 96f, 1f, 4f);
    }

    /// <summary>DPI change or screen switch: keep the settings, close, and come back up sized for where we are now.</summary>
    private void ReopenIfScreenChanged()
    {
        // Nothing happens while the window stays on the screen it was built for, or while it is
        // minimized.
        var s = Screen.FromControl(this);
        if (s.DeviceName == _builtFor || WindowState == FormWindowState.Minimized) return;
        // A new screen with the same scale (within 0.01) needs no rebuild, so only the remembered
        // device name is updated.
        if (Math.Abs(UiScaleFor(s) - Theme.Scale) < 0.01f) { _builtFor = s.DeviceName; return; }
        // From here the window closes with Reopen set, which skips the save prompt. The next
        // constructor takes `_carry` and the Load handler takes `_carryPage`.
        _carry = _s;                    // your settings survive
        _carryPage = _current;          // and so does the page you were on
        Reopen = true;
        Close();
    }

    /// <summary>
    /// We own monitor moves: Windows must not BE ABLE to rebuild the surfaces under the Direct3D
    /// swap chains, so both DPI messages are taken here and never passed to the default handler.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        // Both DPI messages get a zero result and never reach base.WndProc, so Windows does not
        // apply its own DPI resize to the window.
        if (m.Msg is 0x2E0 /*WM_DPICHANGED*/ or 0x2E4 /*WM_DPICHANGED_BEFOREPARENT*/)
        {
            m.Result = IntPtr.Zero;
            // Reopening from inside the messages crashed Direct3D again; by the time the size
            // message is delivered the window is on its new monitor, so reopen then.
            if (m.Msg == 0x2E0 && !_moving) BeginInvoke(new System.Action(ReopenIfScreenChanged));
            return;
        }
        // Moving the window past a monitor edge fires DPI changes in groups. Hold the drag and
        // reopen once at the end.
        if (m.Msg == 0x0231 /*WM_ENTERSIZEMOVE*/) _moving = true;
        base.WndProc(ref m);
        if (m.Msg == 0x0232 /*WM_EXITSIZEMOVE*/)
        {
            _moving = false;
            // One check per drag: if the drag ended on a monitor with a different scale, the
            // window reopens there.
            BeginInvoke(new System.Action(ReopenIfScreenChanged));
        }
    }

    /// <summary>Repaint the Home page when the developer's note arrives, so it never shows up empty.</summary>
    private void OnlineChanged()
    {
        try
        {
            // BeginInvoke moves the repaint onto the window's thread. It only rebuilds Home if
            // Home is still showing and no update download is running, because a rebuild would
            // dispose the download's status label.
            if (IsHandleCreated && !IsDisposed)
                BeginInvoke(new System.Action(() => { if (_current == "Home" && !_updating) ShowPage("Home"); }));
        }
        catch { }
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Resizes can arrive from the constructor's Bounds assignment before `_previewHolder`
        // exists, or while minimized with zero height.
        if (_previewHolder == null || ClientSize.Height <= 0) return;
        // Give the running show as much height as fits, without eating the settings: it grows to
        // 30% of the window height and stops between 150 and 270 px.
        int previewHeight = Math.Clamp((int)(ClientSize.Height * 0.30f), Theme.Px(150), Theme.Px(270));
        // Skips the assignment when the height is unchanged, to avoid a needless docking relayout
        // of the right panel.
        if (_previewHolder.Height == previewHeight) return;
        _previewHolder.Height = previewHeight;
    }

    /// <summary>Show a short message in the bottom bar for four seconds.</summary>
    private void FlashStatus(string text)
    {
        // Each call disposes the previous timer, so an older message's timer cannot blank a newer
        // message early. The Tick clears the text and stops the timer; the timer object is
        // disposed by the next call.
        _status!.Text = text;
        _statusTimer?.Dispose();
        _statusTimer = new System.Windows.Forms.Timer { Interval = 4000 };
        _statusTimer.Tick += (_, _) => { _status.Text = ""; _statusTimer?.Stop(); };
        _statusTimer.Start();
    }

    /// <summary>
    /// Brings an installed screensaver up to this build when the file Windows points at differs.
    /// </summary>
    private static void RefreshInstalledScreensaver()
    {
        // Background — this runs on every settings open, and the reinstall is several seconds of
        // process spawns. The settings window opening should never wait for that.
        _ = System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                // Only refreshes an existing install; nothing is installed for a user who never
                // chose the screensaver.
                if (!Installer.IsInstalled()) return;
                // Nothing to do when Windows already runs this build's screensaver file.
                if (string.Equals(Installer.CurrentScreensaver(), Installer.ScrPath, StringComparison.OrdinalIgnoreCase)
                    && File.Exists(Installer.ScrPath)) return;
                // Any exception from the check or the install is written to the log instead of
                // being shown, since this runs unattended off the UI thread.
                Installer.Install(true);
                Log.Write("screensaver now runs from " + Installer.ScrPath);
            }
            catch (Exception ex) { Log.Write("could not refresh the screensaver: " + ex.Message); }
        });
    }

    private void WatchFullScreen()
    {
        // A second click while the full-screen process is still alive does nothing.
        if (_watch is { HasExited: false }) return;     // already on a screen
        // Saves first, so the full-screen process, which starts separately, reads the current
        // choices from disk.
        Commit();
        try
        {
            _preview?.Stop();
            ShowPreviewPaused("Watching full screen on the screens picked on the Home page. Press Esc there to come back.", "Show preview");
            // Starts this same executable with "/w --fullscreen". Process.Start can return null,
            // and then the paused card stays up.
            _watch = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "/w --fullscreen") { UseShellExecute = false });
            if (_watch == null) return;
            // Exited only fires when EnableRaisingEvents is on. The handler runs off the UI
            // thread, so it marshals back with BeginInvoke and skips the work if the window is
            // already gone.
            _watch.EnableRaisingEvents = true;
            _watch.Exited += (_, __) =>
            {
                try
                {
                    if (IsHandleCreated && !IsDisposed)
                        BeginInvoke(new System.Action(() =>
                        {
                            // Restores the preview according to the toggle, then brings this
                            // window back to the front.
                            if (_s.SettingsPreview) { HidePreviewCard(); _preview?.Start(_s); }
                            else ShowPreviewPaused("The live preview is off.", "Turn preview on");
                            Activate();
                        }));
                }
                catch { }
            };
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Ultra Aquarium"); }
    }

    // ═══ updates ══════════════════════════════════════════════════════════════

    /// <summary>The developer's note and the offered update, with a button that downloads and installs it.</summary>
    private void OnlineSection(Page page)
    {
        // Nothing is added to Home when there is neither a note nor an update. Otherwise a note
        // section, an update section, or both are appended.
        var o = Online.Current;
        bool hasUpdate = Online.UpdateAvailable;
        // A message shows even with no update to offer.
        if (o.Note.Trim().Length == 0 && !hasUpdate) return;
        if (o.Note.Trim().Length > 0)
        {
            page.Section("From Valdaro");
            page.LinkNote(o.Note.Trim());
        }
        if (!hasUpdate) return;

        page.Section("Version " + o.LatestVersion + " is ready");
        // Release notes, when present, go before the line stating the installed version.
        page.Note((o.ReleaseNotes.Trim().Length > 0 ? o.ReleaseNotes.Trim() + "\n" : "") +
                  "You have version " + Online.Version + ". Updating takes about a minute and keeps all your settings and fish.");
        var go = page.Row(null, new FlatBtn("Update now", true) { Width = 220 });
        var status = page.NoteLabel("");
        go.Click += async (_, _) =>
        {
            // The _updating guard stops double clicks. It also stops OnlineChanged from rebuilding
            // the page mid-download, which would dispose the status label, and a progress report
            // that arrives after a failure from hiding the error.
            if (_updating) return;
            // Sets `_updating`, disables the button and greys the status. The catch block below
            // reverses the first two, so a failed update can be retried.
            _updating = true; go.Enabled = false; status.ForeColor = Theme.Sub;
            try
            {
                // Saves the edits before downloading, so the update does not discard them.
                Commit();
                // Progress<double> posts reports to the UI thread. Reports that arrive after a
                // failure has cleared `_updating` are dropped, so they cannot overwrite the error
                // text.
                string zip = await Online.DownloadUpdate(new Progress<double>(v => { if (_updating) status.Text = $"Downloading… {v * 100:0}%"; }));
                status.Text = "Installing and restarting…";
                // Notes whether the wallpaper was running before stopping it, and passes that to
                // the updater.
                bool wasRunning = Wallpaper.IsRunning();
                if (wasRunning) Wallpaper.StopAll();
                _preview?.Stop();
                Online.ApplyUpdateAndRestart(zip, wasRunning, true);
                // Marks the current state as saved, even if the Commit above failed, so the Close
                // below doesn't stop on the unsaved-changes prompt.
                _savedJson = Snapshot(_s);
                Close();
            }
            catch (Exception ex)
            {
                Log.Write("update failed: " + ex);
                status.Text = "The update didn't work: " + ex.Message;
                status.ForeColor = Theme.Warn;
                go.Enabled = true; _updating = false;
            }
        };
    }

    /// <summary>Register a left-nav page and the builder for its content.</summary>
    private void AddPage(Panel nav, string name, string glyph, Func<Page> build)
    {
        // ShowPage highlights a nav button by comparing its Text with the page name, so the same
        // name is used for the button and as the dictionary key. Adding a name twice replaces the
        // earlier builder but leaves both buttons.
        var b = new NavButton(name, glyph);
        b.Click += (_, _) => ShowPage(name);
        nav.Controls.Add(b); _nav.Add(b); _pages[name] = build;
    }

    private void ShowPage(string name)
    {
        // The name must be one that AddPage registered; an unknown name throws when the builder is
        // looked up below.
        _current = name;
        foreach (var b in _nav) { b.Selected = b.Text == name; b.Invalidate(); }
        // The earlier value is restored after the build, so a call made during startup (while
        // `_loading` is still true) does not switch it off early.
        bool wasLoading = _loading; _loading = true;          // building controls fires their events
        _content.SuspendLayout();
        // The controls are copied to a list first, because disposing a child removes it from the
        // collection being enumerated.
        foreach (var c in _content.Controls.Cast<Control>().ToList()) c.Dispose();
        _content.Controls.Clear();
        // Tell the page the real width BEFORE it builds, so rows are wide enough for this window's font.
        Page.NextWidth = (int)(_content.ClientSize.Width / Theme.Scale);
        var page = _pages[name]();
        if (Theme.Scale != 1f) page.Scale(new SizeF(Theme.Scale, Theme.Scale));   // monitor proportions only
        _content.Controls.Add(page);
        _content.ResumeLayout();
        _loading = wasLoading;
    }

    // ═══ settings model ═══════════════════════════════════════════════════════

    /// <summary>Settings as they'd be saved, with the preview toggle pinned to its ON default — a
    /// window closing mid-preview mustn't flip the show off forever.</summary>
    private static string Snapshot(ReefSettings s)
    {
        // Works on a clone so the working copy keeps its real preview flag. Pinning the flag means
        // toggling the preview never counts as an unsaved change.
        var c = s.Clone(); c.SettingsPreview = true;
        return c.ToJson();
    }

    private void HidePreviewCard()
    {
        // Safe to call with no card shown. Clearing the field lets PreviewChanged restart the
        // preview again.
        if (_pausedCard == null) return;
        _previewPanel.Controls.Remove(_pausedCard);
        _pausedCard.Dispose();
        _pausedCard = null;
    }

    /// <summary>Cover the preview area with a card saying why it isn't running, and a button to start it.</summary>
    private void ShowPreviewPaused(string why, string button = "Show preview anyway")
    {
        // Replaces any card already shown, so there is never more than one.
        HidePreviewCard();
        _pausedCard = new Panel { Dock = DockStyle.Fill, BackColor = Theme.PanelHi };
        var text = new Label { UseMnemonic = false, Text = why + "\nYour changes still apply when you press Save & apply.", ForeColor = Theme.Sub,
                               Font = Theme.Body, AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Dock = DockStyle.Fill };
        var btn = new FlatBtn(button, false) { Width = 200, Anchor = AnchorStyles.Bottom };
        btn.Click += (_, _) =>
        {
            // While the full-screen view runs, the button does nothing, so the preview stays
            // paused.
            if (_watch is { HasExited: false }) return;
            // If the toggle is off, the button just turns it on; the toggle's own handler then
            // saves the flag and starts the preview.
            if (!_previewToggle.Checked) { _previewToggle.Checked = true; return; }
            HidePreviewCard();
            _preview?.Start(_s);
        };
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 50, BackColor = Theme.PanelHi };
        bottom.Controls.Add(btn);
        bottom.Resize += (_, _) => btn.Location = new Point((bottom.Width - btn.Width) / 2, Math.Max(0, (bottom.Height - btn.Height) / 2));
        _pausedCard.Controls.Add(text);
        _pausedCard.Controls.Add(bottom);
        // Only the button strip is scaled by the monitor ratio; the docked label fills whatever is
        // left.
        if (Theme.Scale != 1f) bottom.Scale(new SizeF(Theme.Scale, Theme.Scale));
        _previewPanel.Controls.Add(_pausedCard);
    }

    /// <summary>Restart the preview with the current settings, unless a page is being built or the preview is paused.</summary>
    private void PreviewChanged()
    {
        // A null `_preview` (before Load) is also a no-op.
        if (!_loading && _pausedCard == null) _preview?.Restart(_s);
    }

    /// <summary>Write the settings to disk for the screensaver / wallpaper to pick up.</summary>
    private void Commit()
    {
        // Sanitizing before saving means both the file and the snapshot hold the corrected values.
        _s.Sanitize();
        try
        {
            _s.Save();
            _savedJson = Snapshot(_s);
            // Autostart follows the saved flag only after a successful save. On failure
            // `_savedJson` stays as it was, so closing still asks to save.
            Autostart.Set(_s.WallpaperStartWithWindows);
        }
        catch (Exception ex) { MessageBox.Show(this, "Couldn't save settings: " + ex.Message, "Ultra Aquarium"); }
    }

    private static void CopyInto(ReefSettings from, ReefSettings to)
    {
        // Copies every public writable property by reflection. The copy is shallow: reference
        // values such as the MyFish list end up shared between the two objects.
        foreach (var p in typeof(ReefSettings).GetProperties().Where(p => p.CanWrite))
            p.SetValue(to, p.GetValue(from));
    }

    private void RunSelf(string args)
    {
        // Starts another instance of this executable with the given arguments and does not wait
        // for it. Start failures are shown in a message box.
        try { Process.Start(new ProcessStartInfo(Environment.ProcessPath!, args) { UseShellExecute = false }); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Ultra Aquarium"); }
    }

    /// <summary>
    /// The Quality slider, with a line under it that sums up what the chosen level turns on.
    /// </summary>
    private void QualitySlider(Page page)
    {
        // Declared before the slider because the slider's callback uses it. It is still null while
        // the slider takes its initial value.
        Label? info = null;
        S(page, "Quality", 1f, 10f, _s.QualityLevel, v =>
        {
            // The slider is continuous but quality is an integer: 6.6 is stored as 7. The graphics
            // page's shadow controls are then re-checked through `_qualityChanged`.
            _s.QualityLevel = (int)MathF.Round(v);
            if (info != null) info.Text = QualityInfo(_s.QualityLevel);
            _qualityChanged?.Invoke();
        }, v => QualityLevel.Names[Math.Clamp((int)MathF.Round(v), 1, 10)], 1f);
        info = page.NoteLabel(QualityInfo(_s.QualityLevel));
    }

    private static string QualityInfo(int level)
    {
        // Turns a level's settings row into one summary line. Example: a row with ShadowSize 1024,
        // ShadowFilter 2, no god-ray steps, Msaa 1, Bloom on and FastSurfaces on gives "…  no
        // MSAA, 1024px soft shadows, no light shafts, glow, light water surface."
        var levelRow = QualityLevel.For(level);
        string shadows = levelRow.ShadowSize <= 0 ? "no shadows" : $"{levelRow.ShadowSize}px {(levelRow.ShadowFilter >= 2 ? "soft" : levelRow.ShadowFilter == 1 ? "smooth" : "hard")} shadows";
        string shafts = levelRow.GodRaySteps <= 0 ? "no light shafts" : $"light shafts ({levelRow.GodRaySteps} steps)";
        string aa = levelRow.Msaa <= 1 ? "no MSAA" : $"{levelRow.Msaa}× MSAA";
        string bloom = levelRow.Bloom ? "glow" : "no glow";
        string water = levelRow.FastSurfaces ? "light water surface" : "detailed water surface";
        // The GPU wording depends only on the level number: 1–3, 4–7, and 8 and up.
        string gpu = level <= 3 ? "Very light on the GPU — ideal for laptops and big multi-screen walls."
                   : level <= 7 ? "Light to moderate: more effects without heavy cost."
                   : "Demanding: for strong graphics cards.";
        return $"{gpu}  {aa}, {shadows}, {shafts}, {bloom}, {water}.";
    }

    /// <summary>
    /// Adds a labelled slider row. Value is set before ValueChanged is subscribed, so building the
    /// row never calls `set`. With `live` false, an edit changes the setting without restarting the
    /// preview.
    /// </summary>
    private Slider S(Page p, string label, float min, float max, float value, Action<float> set,
                     Func<float, string>? fmt = null, float step = 0f, bool live = true)
    {
        var row = p.Row<Slider>(label, new Slider { Min = min, Max = max, Step = step, Format = WithNumber(fmt ?? (v => v.ToString("0.00"))) });
        row.Value = value;
        row.ValueChanged += v => { set(v); if (live) PreviewChanged(); };
        return row;
    }

    /// <summary>
    /// Put the number in the value readout unless the label already has one, so readouts like
    /// "58%" don't turn into "58% · 58%".
    /// </summary>
    private static Func<float, string> WithNumber(Func<float, string> f) => v =>
    {
        // Example: "Sparse" at 0.4 becomes "Sparse · 0.4", while "58%" is left alone. The default
        // "0.00" format always contains digits, so it never gets a second number.
        string label = f(v);
        return label.Any(char.IsDigit) ? label : $"{label} · {v:0.##}";
    };

    private Toggle T(Page p, string text, bool value, Action<bool> set, bool live = true)
    {
        // Same order as S: Checked is set before Changed is subscribed, so the initial value never
        // triggers `set` or the preview.
        var row = p.Row<Toggle>(null, new Toggle(text));
        row.Checked = value;
        row.Changed += v => { set(v); if (live) PreviewChanged(); };
        return row;
    }

    private ComboBox C<E>(Page p, string label, E value, Action<E> set, Func<E, string>? name = null) where E : struct, Enum
    {
        // Item positions match Enum.GetValues order, so SelectedIndex maps straight back to a
        // value. A value missing from the enum gives index -1, which means no selection. This
        // helper always restarts the preview on a change.
        var row = p.Row<ComboBox>(label, new ComboBox());
        var vals = Enum.GetValues<E>();
        foreach (var v in vals) row.Items.Add(name?.Invoke(v) ?? Pretty(v.ToString()));
        row.SelectedIndex = Array.IndexOf(vals, value);
        row.SelectedIndexChanged += (_, _) => { set(vals[row.SelectedIndex]); PreviewChanged(); };
        return row;
    }

    /// <summary>
    /// Puts a space before each capital after the first: "AlwaysDusk" becomes "Always Dusk".
    /// </summary>
    private static string Pretty(string s) => string.Concat(s.Select((c, i) => i > 0 && char.IsUpper(c) ? " " + c : c.ToString()));

    /// <summary>Percentage readout, e.g. "80%".</summary>
    private static string Pct(float v) => $"{v * 100f:0}%";

    /// <summary>
    /// The frame rates the settings offer: match the display, or even divisions of its refresh
    /// rate (half, third…) to save power.
    /// </summary>
    private static List<(int fps, string label)> FrameRateChoices(bool forWallpaper)
    {
        // Each target is snapped to the display rate divided by a whole number, and duplicates are
        // dropped. Example at 144 Hz: 144 is skipped (above 140); 120 gives 144, already listed;
        // 90 gives 72; 75 and 60 repeat 72; 45 gives 48; 30 gives 29; 20 gives 21; 15 gives 14. At
        // 60 Hz the list is Match, 30, 20 and 15.
        int hz = Win32.FastestRefreshRate();
        var list = new List<(int, string)> { (0, $"Match display — up to {hz} fps") };
        // Seeded with the display rate, so no divided entry repeats "Match display".
        var seen = new HashSet<int> { hz };
        foreach (int target in new[] { 144, 120, 90, 75, 60, 45, 30, 20, 15 })
        {
            if (target > hz - 4) continue;
            int div = Math.Max(1, (int)Math.Round(hz / (double)target));
            int fps = (int)Math.Round(hz / (double)div);
            if (!seen.Add(fps)) continue;
            string note = fps <= 30 ? " — saves the most power" : fps <= 60 ? " — light on the GPU" : "";
            list.Add((fps, $"{fps} fps{note}"));
        }
        return list;
    }

    /// <summary>Add a frame-rate dropdown to a page.</summary>
    private ComboBox FrameRateCombo(Page p, string label, int current, bool forWallpaper, Action<int> set)
    {
        var choices = FrameRateChoices(forWallpaper);
        var cb = p.Row<ComboBox>(label, new ComboBox());
        foreach (var c in choices) cb.Items.Add(c.label);
        // Effective turns a stored cap into the rate actually produced. 0, or anything at or above
        // the display rate, means the display rate; otherwise the rate is divided by the rounded
        // ratio. Example at 144 Hz: a stored 60 has a ratio of 2.4, rounded to 2, so it becomes 72
        // and selects the "72 fps" entry. The Max(1) guards against a zero refresh reading.
        int hz = Math.Max(1, Win32.FastestRefreshRate());
        int Effective(int fps) => fps > 0 && fps < hz
            ? (int)Math.Round(hz / Math.Max(1, Math.Round(hz / (double)fps)))
            : hz;
        int Index()
        {
            int want = Effective(current);
            for (int i = 0; i < choices.Count; i++)
                if (Effective(choices[i].fps) == want) return i;
            // A stored rate matching no entry falls back to "Match display".
            return 0;
        }
        cb.SelectedIndex = Index();
        // Frame-rate changes are stored without restarting the preview.
        cb.SelectedIndexChanged += (_, _) => set(choices[cb.SelectedIndex].fps);
        return cb;
    }

    // ═══ pages ════════════════════════════════════════════════════════════════

    private Page BuildGraphics()
    {
        var page = new Page();
        page.Header("Graphics",
            "Picture quality, resolution, effects and frame rate in one place. Quality never changes resolution or how many fish and corals live in the reef.");

        page.Section("Picture quality");
        QualitySlider(page);
        page.Note("Levels 1–7 stay light: they add soft shadows, light shafts and glow while keeping the GPU relaxed. "
            + "Only High, Ultra and Ultra Max (8–10) add the expensive extras: multi-sample anti-aliasing, large shadow maps, detailed water and dense reef detail.");

        page.Section("Resolution");
        // These controls are kept in fields so that RefreshShadowControls, which also runs from
        // the quality slider, can reach them.
        resolution = page.Row<ComboBox>("Render resolution", new ComboBox());
        scales = new[] { 1.0f, .9f, .8f, .7f, .6f, .5f, .4f };
        resolution.Items.AddRange(new object[] { "100% — full resolution (recommended)", "90%", "80%", "70%", "60%", "50%", "40% — fastest" });
        // A saved scale that none of the presets matches (within 0.005) is added as an extra
        // entry. Example: 0.75 becomes "75% — custom" at index 7, and `scales` grows to match, so
        // index lookups still line up.
        int scaleIndex = Array.FindIndex(scales, s => Math.Abs(s - _s.RenderScale) < .005f);
        if (scaleIndex < 0)
        {
            scales = scales.Append(_s.RenderScale).ToArray();      // keep a custom/legacy value visible
            resolution.Items.Add($"{_s.RenderScale * 100f:0}% — custom");
            scaleIndex = scales.Length - 1;
        }
        resolution.SelectedIndex = scaleIndex;
        resolution.SelectedIndexChanged += (_, _) => { _s.RenderScale = scales[resolution.SelectedIndex]; PreviewChanged(); };
        T(page, "Lower resolution automatically when frames fall behind", _s.AdaptiveResolution, v => _s.AdaptiveResolution = v);
        page.Note("Text and clocks always draw at full screen resolution. Automatic lowering starts from the resolution above and can drop to 40% to keep up with your frame-rate target.");

        aa = page.Row<ComboBox>("Anti-aliasing", new ComboBox());
        aaVals = new[] { 0, 1, 2, 4, 8 };
        aa.Items.AddRange(new object[] { "Follow quality", "Off", "2× MSAA", "4× MSAA", "8× MSAA — heaviest" });
        // Stored values are 0 for "follow quality", 1 for off, and the MSAA sample counts. A value
        // not in the list shows as "Follow quality".
        aa.SelectedIndex = Math.Max(0, Array.IndexOf(aaVals, _s.Antialiasing));
        aa.SelectedIndexChanged += (_, _) => { _s.Antialiasing = aaVals[aa.SelectedIndex]; PreviewChanged(); };

        page.Section("Shadows");
        shRes = page.Row<ComboBox>("Shadow detail", new ComboBox());
        // -1 means follow quality, 0 means off, and the rest are shadow-map sizes. The selection
        // is set before the change handler is attached further down, once every control the
        // refresh touches exists.
        shVals = new[] { -1, 0, 512, 1024, 2048, 4096 };
        shRes.Items.AddRange(new object[] { "Follow quality", "Off — fastest", "Low (512)", "Medium (1024)", "High (2048)", "Very high (4096) — heaviest" });
        shRes.SelectedIndex = Math.Max(0, Array.IndexOf(shVals, _s.ShadowResolution));
        shFilter = page.Row<ComboBox>("Shadow edges", new ComboBox());
        shFilter.Items.AddRange(new object[] { "Follow quality", "Hard — fastest", "Smooth (4 samples)", "Soft (8 samples)" });
        // ShadowFilter is stored as -1 to 2 and shifted by one into list positions, so -1 ("follow
        // quality") is the first item.
        shFilter.SelectedIndex = Math.Clamp(_s.ShadowFilter + 1, 0, 3);
        shFilter.SelectedIndexChanged += (_, _) => { _s.ShadowFilter = shFilter.SelectedIndex - 1; PreviewChanged(); };
        soft = S(page, "Edge softness", 0f, 1f, _s.ShadowSoftness, v => _s.ShadowSoftness = v,
                 v => v < .25f ? $"Crisp {v * 100:0}%" : v < .7f ? $"Natural {v * 100:0}%" : $"Very soft {v * 100:0}%");
        strength = S(page, "Shadow darkness", 0f, 1f, _s.ShadowStrength, v => _s.ShadowStrength = v, Pct);
        fishSh = T(page, "Fish cast shadows", _s.FishShadows, v => _s.FishShadows = v);
        plantSh = T(page, "Corals and plants cast shadows", _s.PlantShadows, v => _s.PlantShadows = v);
        shState = page.NoteLabel("");
        // Attached last because RefreshShadowControls reads all the shadow controls and the status
        // label created above.
        shRes.SelectedIndexChanged += (_, _) => { _s.ShadowResolution = shVals[shRes.SelectedIndex]; RefreshShadowControls(); PreviewChanged(); };
        _qualityChanged += RefreshShadowControls;
        RefreshShadowControls();
        page.Note("Rocks always cast shadows when shadows are on. Fish shadows cost the most because fish move every frame; coral shadows are cached and cheap after the first frame.");

        page.Section("Effects");
        // Local helper giving the text for each EffectQuality value; anything other than Off and
        // On reads "Follow quality".
        string EffectName(EffectQuality q) => q switch { EffectQuality.Off => "Off — faster", EffectQuality.On => "On — more GPU work", _ => "Follow quality" };
        C(page, "Light shafts", _s.LightShafts, v => _s.LightShafts = v, EffectName);
        C(page, "Bloom / glow", _s.Bloom, v => _s.Bloom = v, EffectName);

        page.Section("Frame rate");
        FrameRateCombo(page, "Screensaver / window", _s.FpsCap, false, v => _s.FpsCap = v);
        FrameRateCombo(page, "Live wallpaper", _s.WallpaperFps, true, v => _s.WallpaperFps = v);
        page.Note("Match display targets the refresh rate of the screen running the reef. A lower limit saves power.");

        page.Section("Graphics card and stats");
        gpu = page.Row<ComboBox>("Render on", new ComboBox());
        gpu.Items.AddRange(new object[] { "Fastest graphics card", "Graphics chip connected to the screen (recommended)" });
        gpu.SelectedIndex = Math.Clamp(_s.GpuChoice, 0, 1);
        // The GPU choice is stored without restarting the preview.
        gpu.SelectedIndexChanged += (_, _) => { _s.GpuChoice = gpu.SelectedIndex; };
        page.Note("Rendering on the chip wired to your screens avoids copying every frame between graphics chips, which was the most efficient choice in testing. " + Gpu.Topology());
        T(page, "Show FPS and GPU stats on screen", _s.ShowStats, v => _s.ShowStats = v, false);
        page.Note("Shows frame rate, frame times, GPU time, resolution and effect settings in the top-left corner. You can also toggle it from the fish icon by the clock, or press S in the full-screen view.");

        return page;
    }

    private ComboBox resolution = null!, aa = null!, shFilter = null!, shRes = null!, gpu = null!;
    private float[] scales = null!;
    private int[] aaVals = null!, shVals = null!;
    private Slider soft = null!;
    private Slider strength = null!;
    private Toggle fishSh = null!, plantSh = null!;
    private Label shState = null!;

    private void RefreshShadowControls()
    {
        var level = QualityLevel.For(_s.QualityLevel);
        // Shadows are on when an explicit size is chosen (above 0), or when "follow quality" (-1)
        // is chosen and the level has shadows. Examples: 0 is always off; -1 at a level with no
        // shadows is off and names the level; -1 at a level with 1024 reports a 1024 px map; 2048
        // reports 2048 px.
        bool on = _s.ShadowResolution != 0 && (_s.ShadowResolution > 0 || level.ShadowSize > 0);
        // The dependent controls stay visible but are disabled, so their values are kept for when
        // shadows come back on.
        shFilter.Enabled = soft.Enabled = strength.Enabled = fishSh.Enabled = plantSh.Enabled = on;
        shState.Text = !on
            ? (_s.ShadowResolution == 0 ? "Shadows are switched off. The options above take effect when you pick a shadow detail."
                                       : $"This quality level ({level.Name}) has no shadows. Pick a shadow detail above to add them anyway.")
            : $"Shadows are on ({(_s.ShadowResolution > 0 ? _s.ShadowResolution : level.ShadowSize)} px map).";
        shState.ForeColor = on ? Theme.Accent : Theme.Sub;
    }

    private Page BuildHome()
    {
        var page = new Page();
        page.Header("Home");
        // The update and news block goes first, above the screen picker.
        OnlineSection(page);

        page.Section("Screens");
        var screens = Monitors.Enumerate(true);
        var all = Monitors.Union(screens);
        // The picker's height follows the wall's aspect ratio. Example: a 1920×1080 wall gives 292
        // + 24, capped at 260; a 5760×1080 wall gives 97 + 24 = 121, raised to the 130 minimum.
        // Max(1) guards against a zero width.
        int stripH = Math.Clamp((int)(520 * all.Height / (float)Math.Max(1, all.Width)) + 24, 130, 260);
        page.Row<ScreenPicker>(null, new ScreenPicker(screens, _s.Screens), stripH).Changed += pick => _s.Screens = pick;
        page.Note("Click a screen to turn the reef on or off there (screensaver and live wallpaper). Screens that are off keep your normal desktop, or go black during the screensaver.");

        page.Section("Screensaver");
        bool installed = Installer.IsInstalled();
        saverState = page.NoteLabel("");
        UpdateSaverState(installed);
        // Installing commits first, so the installed screensaver reads the current settings. The
        // status line is re-read from the installer afterwards, so it reflects the real state even
        // after a failure.
        PlainToggle(page, "Use Ultra Aquarium as my screensaver", installed, v =>
        {
            try
            {
                if (v) { Commit(); Installer.Install(true); }
                else Installer.Uninstall();
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Ultra Aquarium"); }
            UpdateSaverState(Installer.IsInstalled());
        });
        var wait = page.Row<ComboBox>("Start after", new ComboBox());
        int[] mins = { 1, 2, 3, 5, 10, 15, 20, 30, 45, 60 };
        foreach (int m in mins) wait.Items.Add(m == 1 ? "1 minute" : $"{m} minutes");
        int cur = Installer.TimeoutMinutes;
        // Picks the first option at or above the current timeout. Example: 4 minutes selects "5
        // minutes"; a value above 60 matches nothing and selects the last option.
        wait.SelectedIndex = Array.FindIndex(mins, m => m >= cur) is var i and >= 0 ? i : mins.Length - 1;
        wait.SelectedIndexChanged += (_, _) =>
        {
            // The timeout goes straight to the installer when picked; it doesn't wait for Save.
            Installer.TimeoutMinutes = mins[wait.SelectedIndex];
            UpdateSaverState(Installer.IsInstalled());
        };

        page.Section("Live wallpaper");
        page.Note("The reef runs behind your desktop icons and pauses by itself while a full-screen app or game is in front. While it runs there's a fish icon by the clock with quick controls.");
        PlainToggle(page, "Live wallpaper on", Wallpaper.IsRunning(), v =>
        {
            // Saves first, then starts the wallpaper as a separate process of this executable.
            if (v) { Commit(); RunSelf("/wallpaper"); return; }
            Wallpaper.StopAll();
        });
        T(page, "Start the live wallpaper with Windows", _s.WallpaperStartWithWindows, v => _s.WallpaperStartWithWindows = v, false);
        T(page, "Pause while on battery", _s.WallpaperPauseOnBattery, v => _s.WallpaperPauseOnBattery = v, false);

        page.Section("Camera");
        Slider? drift = null;
        // `drift` is assigned right after this row. The toggle's callback only runs on a later
        // user change, by which time the slider exists.
        T(page, "Gentle camera movement", _s.CameraDrift, v => { _s.CameraDrift = v; drift!.Enabled = v; }, true);
        drift = S(page, "Movement amount", 0.1f, 1f, _s.CameraDriftAmount, v => _s.CameraDriftAmount = v,
                  v => v < .35f ? $"Barely there {v * 100:0}%" : v < .7f ? $"Subtle {v * 100:0}%" : $"Noticeable {v * 100:0}%");
        drift.Enabled = _s.CameraDrift;
        page.Note("A very slow, slight sway of the view, like a diver hovering in front of the glass. Off by default.");

        page.Note("Press Save to keep your changes. A running live wallpaper picks them up by itself.");
        return page;
    }

    /// <summary>A toggle row that doesn't restart the preview.</summary>
    private static Toggle PlainToggle(Page p, string text, bool value, Action<bool> act)
    {
        // Unlike T, a change here never restarts the preview. These rows act on the system
        // (install, start, stop) rather than on the reef.
        var row = p.Row(null, new Toggle(text)); row.Checked = value;
        row.Changed += v => { act(v); };
        return row;
    }

    private Label saverState = null!;

    private void UpdateSaverState(bool installed)
    {
        // The message reads the timeout back from the installer, so it matches what was actually
        // stored.
        saverState.Text = installed
            ? $"✓ Ultra Aquarium is your screensaver. It starts after {Installer.TimeoutMinutes} min of inactivity."
            : "Ultra Aquarium isn't your screensaver right now.";
        saverState.ForeColor = installed ? Theme.Accent : Theme.Sub;
    }

    private Page BuildScene()
    {
        var page = new Page();
        page.Header("Scene", "How the reef looks and what lives in it. The preview above updates as you change things.");

        page.Section("Look");
        // Writes the same `_s.Time` as the Lighting choice on Time & Events, so either page shows
        // the other's change when it is rebuilt.
        C(page, "Time of day", _s.Time, v => _s.Time = v, v => v switch
        {
            TimeMode.RealClock => "Follow my clock",
            TimeMode.AlwaysDay => "Always sunny day",
            TimeMode.AlwaysDusk => "Always golden dusk",
            TimeMode.AlwaysNight => "Always moonlit night",
            _ => "Fast day/night cycle (8 min)",
        });
        S(page, "Brightness", .5f, 1.6f, _s.Brightness, v => _s.Brightness = v, Pct);
        S(page, "Light rays", 0f, 2f, _s.GodRays, v => _s.GodRays = v, Pct);
        S(page, "Caustics", 0f, 2f, _s.Caustics, v => _s.Caustics = v, Pct);
        T(page, "Show the water surface", _s.SurfaceVisible, v => _s.SurfaceVisible = v);
        T(page, "Bubbles", _s.Bubbles, v => _s.Bubbles = v);
        T(page, "Drifting particles (marine snow)", _s.MarineSnow, v => _s.MarineSnow = v);

        page.Section("Reef");
        S(page, "Coral & plant amount", .3f, 2f, _s.CoralDensity, v => _s.CoralDensity = v,
          v => v < .6f ? "Sparse" : v < .9f ? "Open" : v < 1.25f ? "Lush" : v < 1.6f ? "Dense" : "Overgrown");
        var seed = page.Row<ComboBox>("Layout", new ComboBox());
        seed.Items.AddRange(new object[] { "New reef every time", "Keep this reef" });
        seed.SelectedIndex = _s.ReefSeed != 0 ? 1 : 0;
        // A seed of 0 means a new reef on every start. "Keep this reef" stores the current tick
        // count masked to its low 23 bits.
        seed.SelectedIndexChanged += (_, _) => { _s.ReefSeed = seed.SelectedIndex != 0 ? Environment.TickCount & 0x7fffff : 0; PreviewChanged(); };

        page.Section("Fish");
        S(page, "Fish population", .2f, 3f, _s.FishDensity, v => _s.FishDensity = v,
          v => v < .5f ? "Sparse" : v < .9f ? "Relaxed" : v < 1.4f ? "Busy" : v < 2.2f ? "Teeming" : "Massive");
        S(page, "Swim speed", .4f, 1.8f, _s.SwimSpeed, v => _s.SwimSpeed = v, Pct);
        var feed = page.Row<ComboBox>("Feed the fish key", new ComboBox());
        var feedKeys = new List<(int v, string label)> { (0, "None") };
        for (char c = 'A'; c <= 'Z'; c++)
        {
            // E, N, S and T are left out. S is the full-screen stats key mentioned on the Graphics
            // page.
            if (c is 'E' or 'N' or 'S' or 'T') continue;
            feedKeys.Add((c, c.ToString()));
        }
        // Keys are stored as key codes. Letters use their character code, which equals the Keys
        // value for A–Z; space is 32; F1–F12 are offsets from Keys.F1.
        feedKeys.Add((' ', "Space bar"));
        for (int f = 1; f <= 12; f++) feedKeys.Add(((int)Keys.F1 + f - 1, "F" + f));
        foreach (var k in feedKeys) feed.Items.Add(k.label);
        // A saved key that isn't in the list shows as "None".
        feed.SelectedIndex = Math.Max(0, feedKeys.FindIndex(k => k.v == _s.FeedKey));
        feed.SelectedIndexChanged += (_, _) => _s.FeedKey = feedKeys[feed.SelectedIndex].v;
        page.Note("Press this key while the screensaver or the full-screen view is showing and a pinch of food drops in from above the water. About a tenth of the fish swim over to eat; every extra pinch brings more. The key feeds the fish without closing the screensaver. For the live wallpaper, use Feed the fish in the fish icon's menu by the clock.");
        page.Note("Species — every fish is a real 3D body that bends, banks and catches the light. Your own designs live on the My Fish page.");
        // One toggle per built-in species, keyed by its Id. The Id is copied into a local so each
        // callback writes its own entry.
        foreach (var def in SpeciesDef.BuiltIn())
        {
            var id = def.Id;
            T(page, def.Name, _s.SpeciesEnabled(id), v => _s.Species[id] = v);
        }
        page.Note("Tip: schooling fish (chromis, silversides, anthias) look best across wide multi-monitor walls.");

        return page;
    }

    // ───── My Fish: the little fish builder ──────────────────────────────────

    /// <summary>List entry for a design: on/off dot, name, count and whether it schools.</summary>
    private static string FishLabel(CustomFish f) =>
        $"{(f.Enabled ? "●" : "○")}  {f.Name}   ×{f.Count}{(f.Schooling ? "  (school)" : "")}";

    /// <summary>Editor for user designs. (My Fish page)</summary>
    private Page BuildMyFish()
    {
        var page = new Page();
        page.Header("My Fish", "Design your own fish, then press \"Put my fish in the tank\". They're built into real 3D bodies and swim alongside everything else.");

        // The fish picture is redrawn through a short timer, so a dragged slider doesn't render
        // every step. The timer goes with the page.
        var redraw = new System.Windows.Forms.Timer { Interval = 120 };
        CustomFish? redrawFish = null;
        page.Disposed += (_, _) => redraw.Dispose();

        Label? pending = null;
        var list = page.Row<ListBox>("Your fish", new ListBox { BorderStyle = BorderStyle.None, BackColor = Theme.PanelHi, ForeColor = Theme.Text, Font = Theme.Body }, 96);
        var buttons = page.Row(null, new FlowLayoutPanel { BackColor = Theme.Panel }, 40);
        var add = new FlatBtn("+ New fish") { Width = 130 };
        var dup = new FlatBtn("Duplicate") { Width = 130 };
        var del = new FlatBtn("Delete") { Width = 110 };
        var surprise = new FlatBtn("🎲 Surprise me") { Width = 170 };
        var presets = new ComboBox { Width = 230, DropDownStyle = ComboBoxStyle.DropDownList,
                                     FlatStyle = FlatStyle.Flat, BackColor = Theme.PanelHi, ForeColor = Theme.Text, Font = Theme.Body };
        presets.Items.Add("Start from a preset…");
        foreach (var (name, _) in FishDesigner.Presets()) presets.Items.Add(name);
        presets.SelectedIndex = 0;
        buttons.Controls.AddRange(new Control[] { add, dup, del, surprise, presets });

        // "Put it in the water" sits beside the fish list it acts on. The hint reminds the user
        // their edits only reach the preview when they press it.
        var puts = page.Row(null, new FlowLayoutPanel { BackColor = Theme.Panel }, 40);
        var put = new FlatBtn("🐟  Put my fish in the tank", true) { Width = 240 };
        pending = new Label { AutoSize = true, ForeColor = Theme.Sub, Font = Theme.Small,
                              Padding = new Padding(8, 10, 0, 0), Text = "The preview above shows the tank as it is now." };
        put.Click += (_, _) =>
        {
            // Clear the flag for a moment so PreviewChanged() really restarts the preview.
            bool wasLoading = _loading; _loading = false;
            PreviewChanged();
            _loading = wasLoading;
            pending.Text = "✓ In the tank — the preview above is rebuilding with your fish. Press Save to keep them.";
            pending.ForeColor = Theme.Accent;
        };
        puts.Controls.Add(put); puts.Controls.Add(pending);

        var preview = page.Row<PictureBox>(null, new PictureBox { BackColor = Color.FromArgb(10, 40, 60), SizeMode = PictureBoxSizeMode.Zoom }, height: 190);
        // Where the editor's rows begin. BuildEditor moves the page's layout cursor back here
        // before adding a new set of rows.
        int editorTop = page.Y;

        // Every edit restarts the 120 ms timer, so a slider drag renders once about 120 ms after
        // the last step, not once per step.
        redraw.Tick += (_, _) => { redraw.Stop(); if (redrawFish != null) ShowFish(redrawFish); };
        // The bounds check covers the moments when the list and `_s.MyFish` briefly disagree
        // during RebuildList.
        list.SelectedIndexChanged += (_, _) => { if (list.SelectedIndex >= 0 && list.SelectedIndex < _s.MyFish.Count) BuildEditor(_s.MyFish[list.SelectedIndex]); };
        // New designs are numbered from the list length: with two fish, the new one is "My Fish
        // 3". The tick count becomes its seed.
        add.Click += (_, _) => { _s.MyFish.Add(new CustomFish { Name = $"My Fish {_s.MyFish.Count + 1}", Seed = Environment.TickCount }); RebuildList(_s.MyFish.Count - 1); MarkPending(); };
        // The JSON round trip makes a deep copy, so editing the duplicate never changes the
        // original.
        dup.Click += (_, _) => { if (list.SelectedIndex >= 0) { var c = System.Text.Json.JsonSerializer.Deserialize<CustomFish>(System.Text.Json.JsonSerializer.Serialize(_s.MyFish[list.SelectedIndex]))!; c.Name += " copy"; _s.MyFish.Add(c); RebuildList(_s.MyFish.Count - 1); MarkPending(); } };
        // Selects the entry before the deleted one. Deleting the first entry gives -1, which
        // RebuildList clamps to 0; deleting the last design empties the editor.
        del.Click += (_, _) => { if (list.SelectedIndex >= 0) { int i = list.SelectedIndex; _s.MyFish.RemoveAt(i); RebuildList(i - 1); MarkPending(); } };
        surprise.Click += (_, _) => { _s.MyFish.Add(RandomFish()); RebuildList(_s.MyFish.Count - 1); MarkPending(); };
        presets.SelectedIndexChanged += (_, _) =>
        {
            if (presets.SelectedIndex <= 0) return;
            var (name, fish) = FishDesigner.Presets()[presets.SelectedIndex - 1];
            fish.Name = name;
            _s.MyFish.Add(fish); RebuildList(_s.MyFish.Count - 1);
            // Setting the prompt back fires this handler again, which returns at the `<= 0` check.
            presets.SelectedIndex = 0;       // back to the prompt so the same preset can be picked again
            MarkPending();
        };
        // Items.Clear resets the selection to -1, so setting SelectedIndex in RebuildList always
        // raises SelectedIndexChanged. That event builds the editor for the selected design.
        RebuildList(0);
        return page;

        void MarkPending()
        {
            if (pending == null) return;
            pending.Text = "You have changes that aren't in the tank yet.";
            pending.ForeColor = Theme.Warn;
        }

        void RebuildList(int select)
        {
            list.Items.Clear();
            foreach (var f in _s.MyFish) list.Items.Add(FishLabel(f));
            // Selects a clamped index when designs exist; with none, it clears the editor and the
            // picture.
            if (_s.MyFish.Count > 0) { list.SelectedIndex = Math.Clamp(select, 0, _s.MyFish.Count - 1); return; }
            BuildEditor(null);
        }

        void ShowFish(CustomFish f)
        {
            try
            {
                // Renders with SkiaSharp, encodes to PNG at quality 90, and loads that into a
                // System.Drawing image. The MemoryStream is left open because Image.FromStream
                // needs its stream for the image's lifetime. The old image is disposed only after
                // the new one is in place, and a failed render keeps the old picture.
                using var bitmap = FishDesigner.Render(f);
                using var image = SkiaSharp.SKImage.FromBitmap(bitmap);
                using var data = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 90);
                var old = preview.Image;
                preview.Image = Image.FromStream(new MemoryStream(data.ToArray()));
                old?.Dispose();
            }
            catch { }
        }

        void BuildEditor(CustomFish? f)
        {
            page.SuspendLayout();
            // Only controls tagged "ed" are removed, so the list, buttons and picture above
            // editorTop survive every rebuild.
            foreach (var c in page.Controls.Cast<Control>().Where(k => k.Tag as string == "ed").ToList())
            {
                page.Controls.Remove(c);
                c.Dispose();
            }
            page.Y = editorTop;
            if (f == null) { preview.Image = null; page.ResumeLayout(); return; }
            CustomFish fish = f;

            void Changed()
            {
                // Remembers the design for the debounced redraw and restarts the timer. The list
                // label is rewritten only when its text changed, then the tank is marked out of
                // date.
                redrawFish = fish;
                redraw.Stop(); redraw.Start();
                int i = list.SelectedIndex;
                if (i >= 0)
                {
                    string label = FishLabel(fish);
                    if (!Equals(list.Items[i], label)) list.Items[i] = label;
                }
                MarkPending();
            }

            int first = page.Controls.Count;
            page.Section("Identity");
            var name = page.Row<TextBox>("Name", new TextBox { Text = fish.Name });
            name.TextChanged += (_, _) => { fish.Name = name.Text; Changed(); };
            T(page, "Include in the reef", fish.Enabled, v => { fish.Enabled = v; Changed(); }, false);
            // The count comes from the slider through an int cast, which truncates; the step of 1
            // keeps values whole.
            S(page, "How many", 1f, 200f, fish.Count, v => { fish.Count = (int)v; Changed(); }, v => $"{v:0}", 1f, false);
            T(page, "Swim as a school", fish.Schooling, v => { fish.Schooling = v; Changed(); }, false);
            T(page, "Glow at night", fish.GlowAtNight, v => { fish.GlowAtNight = v; Changed(); }, false);

            page.Section("Body");
            // Length is shown in centimetres: 0.3 reads "30 cm".
            S(page, "Length", .04f, 1.2f, fish.Length, v => { fish.Length = v; Changed(); }, v => $"{v * 100f:0} cm", .01f, false);
            S(page, "Body depth", .15f, 1.1f, fish.BodyDepth, v => { fish.BodyDepth = v; Changed(); }, Pct, 0f, false);
            S(page, "Thickness", .15f, .6f, fish.Girth, v => { fish.Girth = v; Changed(); }, Pct, 0f, false);
            S(page, "Snout", 0f, 1f, fish.Snout, v => { fish.Snout = v; Changed(); }, Pct, 0f, false);
            var tail = page.Row<ComboBox>("Tail", new ComboBox());
            tail.Items.AddRange(new object[] { "Rounded", "Forked", "Crescent", "Square", "Lyre (streamers)" });
            tail.SelectedIndex = Math.Clamp(fish.TailShape, 0, 4);
            tail.SelectedIndexChanged += (_, _) => { fish.TailShape = tail.SelectedIndex; Changed(); };
            S(page, "Tail size", 0f, 1f, fish.TailSize, v => { fish.TailSize = v; Changed(); }, Pct, 0f, false);
            S(page, "Dorsal fin height", 0f, 1f, fish.DorsalHeight, v => { fish.DorsalHeight = v; Changed(); }, Pct, 0f, false);
            S(page, "Dorsal fin length", 0f, 1f, fish.DorsalLength, v => { fish.DorsalLength = v; Changed(); }, Pct, 0f, false);
            S(page, "Anal fin", 0f, 1f, fish.AnalSize, v => { fish.AnalSize = v; Changed(); }, Pct, 0f, false);
            S(page, "Side fins", 0f, 1f, fish.PectoralSize, v => { fish.PectoralSize = v; Changed(); }, Pct, 0f, false);

            page.Section("Colours & pattern");
            page.Row(null, new ColorSwatch("Body colour", fish.BaseColor), 0).Changed += h => { fish.BaseColor = h; Changed(); };
            page.Row(null, new ColorSwatch("Belly colour", fish.BellyColor), 0).Changed += h => { fish.BellyColor = h; Changed(); };
            page.Row(null, new ColorSwatch("Fin colour", fish.FinColor), 0).Changed += h => { fish.FinColor = h; Changed(); };
            page.Row(null, new ColorSwatch("Pattern colour", fish.PatternColor), 0).Changed += h => { fish.PatternColor = h; Changed(); };
            page.Row(null, new ColorSwatch("Accent colour", fish.SecondColor), 0).Changed += h => { fish.SecondColor = h; Changed(); };
            var pat = page.Row<ComboBox>("Pattern", new ComboBox());
            pat.Items.AddRange(new object[] { "None", "Vertical bands", "Stripes", "Spots", "Dark back", "Maze", "Shimmering scales", "Saddles", "Two-tone" });
            pat.SelectedIndex = Math.Clamp(fish.Pattern, 0, 8);
            pat.SelectedIndexChanged += (_, _) => { fish.Pattern = pat.SelectedIndex; Changed(); };
            S(page, "Pattern count", 1f, 16f, fish.PatternCount, v => { fish.PatternCount = (int)v; Changed(); }, v => $"{v:0}", 1f, false);
            S(page, "Pattern size", 0f, 1f, fish.PatternScale, v => { fish.PatternScale = v; Changed(); }, Pct, 0f, false);
            S(page, "Iridescence", 0f, 1f, fish.Iridescence, v => { fish.Iridescence = v; Changed(); }, Pct, 0f, false);

            // Every control added since `first` is tagged, so the next BuildEditor can find and
            // remove exactly this set.
            foreach (var c in page.Controls.Cast<Control>().Skip(first)) c.Tag = "ed";
            page.ResumeLayout();
            ShowFish(fish);
        }
    }

    /// <summary>A surprise design for "Surprise me". (My Fish page)</summary>
    private static CustomFish RandomFish()
    {
        // Picks each value at random within a range. The colour helper draws every channel from
        // 40–255 as two hex digits, so no colour is near black. About one design in three schools
        // and one in four glows at night.
        var r = new Random();
        string Col() => $"#{r.Next(40, 256):X2}{r.Next(40, 256):X2}{r.Next(40, 256):X2}";
        return new CustomFish {
            Name = new[] { "Coral Dart", "Reef Jewel", "Sun Chaser", "Blue Ember", "Tide Runner", "Night Glint", "Lagoon Spark" }[r.Next(7)],
            Seed = r.Next(),
            Count = r.Next(3, 20),
            Schooling = r.Next(3) == 0,
            Length = .08f + (float)r.NextDouble() * .30f,
            BodyDepth = .25f + (float)r.NextDouble() * .60f,
            Girth = .25f + (float)r.NextDouble() * .30f,
            Snout = (float)r.NextDouble(),
            TailShape = r.Next(5), TailSize = (float)r.NextDouble(),
            DorsalHeight = (float)r.NextDouble(), DorsalLength = (float)r.NextDouble(),
            AnalSize = (float)r.NextDouble(), PectoralSize = (float)r.NextDouble(),
            BaseColor = Col(), BellyColor = "#E8EEF2", FinColor = Col(), PatternColor = Col(), SecondColor = Col(),
            Pattern = r.Next(9), PatternCount = r.Next(1, 8), PatternScale = (float)r.NextDouble(),
            Iridescence = (float)r.NextDouble() * .7f,
            GlowAtNight = r.Next(4) == 0,
        };
    }

    /// <summary>Owner-drawn font list: each entry shows its name and a sample written in that font.</summary>
    private static void FontPreview(ComboBox cb)
    {
        cb.Tag = "custom";                      // keep the dark flat look instead of the WinForms default
        cb.DrawMode = DrawMode.OwnerDrawFixed;
        cb.ItemHeight = Theme.Px(30);
        cb.MaxDropDownItems = 14;
        cb.DropDownWidth = Math.Max(cb.Width, Theme.Px(520));
        // Fonts that fail to construct are cached as null, so a bad name is tried once and then
        // drawn without a sample.
        var cache = new Dictionary<string, System.Drawing.Font?>();  // one preview font per entry, not per paint
        System.Drawing.Font? Sample(string name)
        {
            if (cache.TryGetValue(name, out var f)) return f;
            try { f = new System.Drawing.Font(name, 18.666666f * Theme.Scale, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel); }
            catch { f = null; }
            return cache[name] = f;
        }
        cb.DrawItem += (_, e) =>
        {
            if (e.Index < 0) return;
            string name = cb.Items[e.Index]?.ToString() ?? "";
            bool hot = (e.State & System.Windows.Forms.DrawItemState.Selected) != 0;
            bool editFace = (e.State & System.Windows.Forms.DrawItemState.ComboBoxEdit) != 0;   // closed box face, no chevron
            using (var bg = new System.Drawing.SolidBrush(hot && !editFace ? Theme.Accent : Theme.PanelHi)) e.Graphics.FillRectangle(bg, e.Bounds);
            var fg = hot && !editFace ? Theme.Bg : Theme.Text;
            // The divider entry is drawn as a horizontal line, with no name or sample.
            if (name.StartsWith("─"))            // the dropdown's divider between shortcuts and all fonts
            {
                using var pen = new System.Drawing.Pen(Theme.Sub);
                int m = e.Bounds.Top + e.Bounds.Height / 2;
                e.Graphics.DrawLine(pen, e.Bounds.Left + Theme.Px(6), m, e.Bounds.Right - Theme.Px(6), m);
                return;
            }
            // Splits the row into a name column and a sample column. In the closed box the name
            // gets 45% of the width; in the open list it is also capped at 230 px. Example: a 520
            // px wide list row at scale 1 gives min(230, 234) = 230.
            int split = editFace ? e.Bounds.Width * 45 / 100 : Math.Min(Theme.Px(230), e.Bounds.Width * 45 / 100);
            var nameRect = new Rectangle(e.Bounds.Left + Theme.Px(6), e.Bounds.Top, split - Theme.Px(10), e.Bounds.Height);
            System.Windows.Forms.TextRenderer.DrawText(e.Graphics, name, cb.Font, nameRect, fg,
                System.Windows.Forms.TextFormatFlags.VerticalCenter | System.Windows.Forms.TextFormatFlags.NoPrefix | System.Windows.Forms.TextFormatFlags.EndEllipsis);
            // Removes a " (default)" suffix before looking up the font, so such an entry previews
            // the real family.
            var sampleFont = Sample(name.Replace(" (default)", ""));
            if (sampleFont != null)
            {
                var sampleRect = new Rectangle(e.Bounds.Left + split, e.Bounds.Top, e.Bounds.Width - split - 4, e.Bounds.Height);
                System.Windows.Forms.TextRenderer.DrawText(e.Graphics, "Ultra Aquarium 12:45", sampleFont, sampleRect,
                    hot && !editFace ? fg : Theme.Accent,
                    System.Windows.Forms.TextFormatFlags.VerticalCenter | System.Windows.Forms.TextFormatFlags.SingleLine | System.Windows.Forms.TextFormatFlags.NoPrefix | System.Windows.Forms.TextFormatFlags.EndEllipsis);
            }
        };
        // The cached sample fonts live as long as the combo box and are disposed with it.
        cb.Disposed += (_, _) => { foreach (var f in cache.Values) f?.Dispose(); cache.Clear(); };
    }

    private Page BuildText()
    {
        var page = new Page();
        // `t` is the nested text settings object inside `_s`; every control on this page edits it
        // directly.
        var t = _s.Text;
        page.Header("Text & Clock", "Put your own words into the reef. Turn on as many styles as you like; each line takes a turn.");

        page.Section("Your message");
        var msg = page.Row<TextBox>("Message", new TextBox { Multiline = true, Text = t.Message, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true }, 70);
        msg.TextChanged += (_, _) => { t.Message = msg.Text; PreviewChanged(); };
        T(page, "Show each line separately, one after another", t.RotateLines, v => t.RotateLines = v);
        var font = page.Row<ComboBox>("Font", new ComboBox());
        // Family picker: the common faces floated to the top in display order, then every installed font.
        using var installed = new System.Drawing.Text.InstalledFontCollection();
        var fonts = installed.Families.Select(f => f.Name).ToList();
        var pinned = new[] { "Segoe UI Semibold", "Segoe UI Light", "Georgia", "Bahnschrift", "Segoe Script", "Impact", "Trebuchet MS", "Consolas" };
        // Inserting the reversed pinned list at position 0 leaves the pinned names at the top in
        // their listed order. Each pinned name is added whether or not it is installed.
        foreach (var name in pinned.Reverse()) { fonts.Remove(name); fonts.Insert(0, name); }
        // Set up before the items are added, so every entry is owner-drawn with its sample.
        FontPreview(font);
        font.Items.AddRange(fonts.Cast<object>().ToArray());
        // A saved family that isn't in the list falls back to the first pinned name.
        font.SelectedItem = fonts.Contains(t.FontFamily) ? t.FontFamily : fonts[0];
        font.SelectedIndexChanged += (_, _) => { t.FontFamily = (string)font.SelectedItem!; PreviewChanged(); };
        S(page, "Size", .3f, 3f, t.Size, v => t.Size = v, Pct);
        page.Row(null, new ColorSwatch("Text colour", t.Color), 0).Changed += h => { t.Color = h; PreviewChanged(); };

        page.Section("Styles");
        T(page, "Floating in the water (3D letters, caught by the light)", t.Floating, v => t.Floating = v);
        T(page, "Etched into the glass", t.Glass, v => t.Glass = v);
        T(page, "A school of fish spells it out", t.FishSchool, v => t.FishSchool = v);
        T(page, "Written in bubbles", t.Bubbles, v => t.Bubbles = v);
        T(page, "Drawn in the sand", t.Sand, v => t.Sand = v);
        T(page, "Marquee gliding across all screens", t.Marquee, v => t.Marquee = v);

        page.Section("Placement & timing");
        C(page, "Where", t.Placement, v => t.Placement = v, v => v switch
        {
            TextPlacement.SpanAll => "Centred across all screens", TextPlacement.EveryMonitor => "On every screen",
            TextPlacement.Left => "Left screen", TextPlacement.Center => "Centre screen", _ => "Right screen",
        });
        S(page, "Height on screen", .05f, .95f, t.VerticalPosition, v => t.VerticalPosition = v,
          v => v < .35f ? "High" : v < .65f ? "Middle" : "Low");
        // Steps of 0.25 min; below a minute the readout switches to seconds. Example: 0.5 reads
        // "30 s" and 2.5 reads "2.5 min".
        S(page, "Show every", .25f, 30f, t.CycleMinutes, v => t.CycleMinutes = v,
          v => v < 1 ? $"{v * 60:0} s" : $"{v:0.#} min", .25f);   // snaps to sane wall-clock values

        page.Section("Clock");
        T(page, "Show the time", t.Clock, v => t.Clock = v);
        T(page, "Show the date", t.Date, v => t.Date = v);
        // Everything below updates the preview live, so a setup can be tried without saving each attempt first.
        T(page, "24-hour time", t.Clock24h, v => t.Clock24h = v);
        T(page, "Show seconds", t.ClockSeconds, v => t.ClockSeconds = v);
        C(page, "Clock style", t.ClockStyle, v => t.ClockStyle = v, v => v switch
        {
            ClockStyle.Modern => "Modern — light digits, soft shadow",
            ClockStyle.Bold => "Bold", ClockStyle.Glass => "Frosted card",
            ClockStyle.Floating => "Neon glow", _ => "Minimal",
        });
        var clockFont = page.Row<ComboBox>("Clock font", new ComboBox());
        FontPreview(clockFont);
        // The calmer digit faces first, then everything installed.
        var allFonts = installed.Families.Select(f => f.Name).ToList();
        // A pin is listed if it is installed as written, or if its family is installed once "
        // Light" or " Semibold" is removed. Example: "Bahnschrift Light" appears when
        // "Bahnschrift" is installed.
        foreach (var pin in new[] { "Segoe UI Light", "Segoe UI", "Segoe UI Semibold", "Bahnschrift", "Bahnschrift Light", "Consolas", "Georgia", "Segoe UI Variable Display" })
            if (allFonts.Contains(pin.Replace(" Light", "").Replace(" Semibold", "")) || allFonts.Contains(pin)) clockFont.Items.Add(pin);
        clockFont.Items.Add("──────────");
        foreach (var f in allFonts) clockFont.Items.Add(f);
        clockFont.SelectedItem = clockFont.Items.Contains(t.ClockFont) ? t.ClockFont : "Segoe UI Light";
        clockFont.SelectedIndexChanged += (_, _) =>
        {
            // Picking the divider leaves the stored clock font unchanged.
            if (clockFont.SelectedItem is string fn && !fn.StartsWith("─")) { t.ClockFont = fn; PreviewChanged(); }
        };
        page.Row(null, new ColorSwatch("Clock colour", t.ClockColor), 0).Changed += h => { t.ClockColor = h; PreviewChanged(); };
        S(page, "Clock size", .4f, 2.5f, t.ClockSize, v => t.ClockSize = v, Pct, .05f);
        S(page, "Clock opacity", .2f, 1f, t.ClockOpacity, v => t.ClockOpacity = v, Pct, .05f);
        C(page, "Clock position", t.ClockCorner, v => t.ClockCorner = v, v => v switch
        {
            ClockCorner.TopRight => "Top right", ClockCorner.TopLeft => "Top left",
            ClockCorner.BottomRight => "Bottom right", ClockCorner.BottomLeft => "Bottom left",
            ClockCorner.TopCenter => "Top centre", _ => "Middle of the screen",
        });
        C(page, "Date format", t.ClockDateFormat, v => t.ClockDateFormat = v, v => v switch
        {
            ClockDateFormat.Short => "Thu, Oct 1", ClockDateFormat.Numeric => "2026-10-01", _ => "Thursday, October 1",
        });
        C(page, "Clock screen", t.ClockPlacement, v => t.ClockPlacement = v, v => v switch
        {
            TextPlacement.SpanAll => "Across all screens", TextPlacement.EveryMonitor => "Every screen",
            TextPlacement.Left => "Left screen", TextPlacement.Center => "Centre screen", _ => "Right screen",
        });
        return page;
    }

    private Page BuildTime()
    {
        var page = new Page();
        page.Header("Time & Events", "Day, dusk and night follow your real clock unless you choose otherwise. At night the corals fluoresce and plankton glow.");

        page.Section("Time of day");
        // Writes the same `_s.Time` as the Time of day choice on the Scene page.
        C(page, "Lighting", _s.Time, v => _s.Time = v, v => v switch
        {
            TimeMode.RealClock => "Follow my clock",
            TimeMode.AlwaysDay => "Always sunny day",
            TimeMode.AlwaysDusk => "Always golden dusk",
            TimeMode.AlwaysNight => "Always moonlit night",
            _ => "Fast day/night cycle (8 min)",
        });

        page.Section("Special visitors");
        C(page, "How often", _s.Events, v => _s.Events = v, v => v switch
        {
            EventFrequency.Off => "Never", EventFrequency.Rare => "Rarely (every 5–10 min)",
            EventFrequency.Frequent => "Often (every 1–2 min)", _ => "Sometimes (every 3–5 min)",
        });
        // Visitor toggles are stored without restarting the preview.
        T(page, "Sea turtle glides past", _s.EventTurtle, v => _s.EventTurtle = v, false);
        T(page, "Manta ray fly-by", _s.EventManta, v => _s.EventManta = v, false);
        T(page, "Reef shark patrol (schools scatter)", _s.EventShark, v => _s.EventShark = v, false);
        T(page, "Humpback whale in the distance", _s.EventWhale, v => _s.EventWhale = v, false);
        T(page, "Bait ball (a swirling silver school)", _s.EventBaitBall, v => _s.EventBaitBall = v, false);
        page.Note("Visitors cross every screen end to end, so on a multi-monitor wall they travel the whole panorama.");
        return page;
    }

    private Page BuildSound()
    {
        var page = new Page();
        page.Header("Sound", "Gentle underwater ambience generated live: surge, bubbles and the odd whale song.");
        T(page, "Play ambient sound", _s.Sound, v => _s.Sound = v, false);
        T(page, "Also play while the screensaver is running", _s.SoundInScreensaver, v => _s.SoundInScreensaver = v, false);
        S(page, "Volume", 0f, 1f, _s.Volume, v => _s.Volume = v, Pct, 0f, false);
        var listen = new FlatBtn("▶  Listen for 6 seconds", false); listen.Width = 220;
        page.Row(null, listen);
        listen.Click += async (_, _) =>
        {
            // The button stays disabled for the whole clip, so clicks cannot stack up overlapping
            // players.
            listen.Enabled = false;
            try
            {
                // Plays a throwaway ambience at the current volume for six seconds. It asks for
                // the whale event straight away so the clip includes it, then disposes the player
                // when the delay ends. Any failure is shown as a message box.
                using (var sound = new Ambience(_s.Volume))
                {
                    sound.Start();
                    sound.OnEvent("whale");
                    await Task.Delay(6000);
                }
            }
            catch (Exception ex) { MessageBox.Show(this, "Sound isn't available: " + ex.Message, "Ultra Aquarium"); }
            listen.Enabled = true;
        };
        return page;
    }

    private Page BuildDisplay()
    {
        var page = new Page();
        page.Header("Display", "Advanced picture and multi-monitor settings. One continuous reef spans every screen you pick on the Home page.");

        var screens = Monitors.Enumerate(true);
        var all = Monitors.Union(screens);
        // Example for two 1920×1080 screens side by side: "Detected 2 screens: 1920×1080  |
        // 1920×1080   (wall 3840×1080)".
        page.Note($"Detected {screens.Count} screen{(screens.Count == 1 ? "" : "s")}: " +
                  string.Join("  |  ", screens.Select(m => $"{m.Bounds.Width}×{m.Bounds.Height}")) +
                  $"   (wall {all.Width}×{all.Height})", Theme.Accent);

        page.Section("Multi-monitor");
        S(page, "Bezel compensation", 0f, 200f, _s.BezelPixels, v => _s.BezelPixels = (int)v,
          v => v <= 0 ? "Off" : $"{v:0} px", 2f);
        page.Note("Bezel compensation hides the part of the reef that would sit behind your monitor frames, so fish crossing screens line up perfectly.");
        // The label is chosen by comparing the enum value with 0: that value reads as the flat
        // wall, and any other as curved.
        C(page, "Monitor layout", _s.Projection, v => _s.Projection = v,
          v => v == 0 ? "Flat wall (side by side)" : "Curved (side monitors angled in)");
        S(page, "Side monitor angle", 0f, 60f, _s.CurveDegrees, v => _s.CurveDegrees = v, v => $"{v:0}°", 1);
        S(page, "Field of view", .7f, 1.4f, _s.FieldOfView, v => _s.FieldOfView = v,
          v => v < .9f ? "Close-up" : v < 1.15f ? "Normal" : "Wide");

        page.Section("Try other setups");
        var sim = page.Row<ComboBox>("Simulate a wall", new ComboBox());
        // Each entry pairs a label with a comma-separated list of WIDTHxHEIGHT screens, passed
        // after "--layout".
        var layouts = new[]
        {
            ("Triple 1440p  (7680×1440)", "2560x1440,2560x1440,2560x1440"),
            ("Triple 4K  (11520×2160)", "3840x2160,3840x2160,3840x2160"),
            ("Super-ultrawide 49\"  (5120×1440)", "5120x1440"),
            ("Mixed: 1080p + 4K + portrait", "1920x1080,3840x2160,1080x1920"),
            ("Dual 1080p", "1920x1080,1920x1080"),
        };
        foreach (var l in layouts) sim.Items.Add(l.Item1);
        sim.SelectedIndex = 0;
        var open = new FlatBtn("▶  Open simulated wall in a window");
        open.Width = 280;
        // Saves first so the simulated window starts with the current settings, then starts it as
        // a separate process.
        page.Row(null, open).Click += (_, _) => { Commit(); RunSelf("/w --layout " + layouts[sim.SelectedIndex].Item2); };
        page.Note("Choose screens and start the wallpaper on Home. Quality, frame rate and graphics-card controls are on Graphics.");

        return page;
    }

    private Page BuildInstall()
    {
        var page = new Page();
        page.Header("About", "Version, screensaver install details and diagnostics.");

        page.Section("Version and updates");
        // Say the truth: is this the current build, or does an update exist and how do you get it.
        page.Note(Online.UpdateAvailable
            ? $"Ultra Aquarium {Online.Version}. Version {Online.Current.LatestVersion} is ready on the Home page."
            : $"Ultra Aquarium {Online.Version} by Valdaro. The app checks aquarium.valdaro.com for new versions and notes from the developer.");
        // The sharing choice is stored without restarting the preview.
        T(page, "Share anonymous usage to help improve the reef", _s.ShareUsage, v => _s.ShareUsage = v, false);
        page.Note("On: sends a random install number, your Windows version, graphics card, screen sizes, and which features and settings you use. Never your name, email, files or anything you type. Off: the update check still tells the site which version is asking, and nothing else.");

        page.Section("Screensaver");
        bool installed = false;
        // Reads the screensaver path Windows has stored for the current user and checks it
        // case-insensitively for this app's file name. This is a separate check from
        // Installer.IsInstalled on Home, and any registry failure counts as not installed.
        try { using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop"); installed = (k?.GetValue("SCRNSAVE.EXE")?.ToString() ?? "").Contains("UltraAquarium", StringComparison.OrdinalIgnoreCase); } catch { }
        page.Note(installed ? "✓ Ultra Aquarium is your current screensaver." : "Ultra Aquarium isn't your screensaver yet.", installed ? Theme.Accent : Theme.Warn);
        var set = new FlatBtn(installed ? "Reinstall / update screensaver" : "Set as my screensaver", true); set.Width = 260;
        // Rebuilds the About page after installing, so the status line above is read again.
        page.Row(null, set).Click += (_, _) => { Commit(); try { Installer.Install(false); ShowPage("About"); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "Ultra Aquarium"); } };
        var open = new FlatBtn("Open Windows screen saver settings"); open.Width = 300;
        // Opens the screen saver tab of the Windows display control panel through the shell.
        page.Row(null, open).Click += (_, _) => { try { Process.Start(new ProcessStartInfo("control.exe", "desk.cpl,,@screensaver") { UseShellExecute = true }); } catch { } };
        var rem = new FlatBtn("Remove screensaver"); rem.Width = 200;
        page.Row(null, rem).Click += (_, _) => { Installer.Uninstall(); ShowPage("About"); };

        page.Section("About");
        // The version is shown with three parts: major, minor and build.
        page.Note("Ultra Aquarium " + typeof(SettingsForm).Assembly.GetName().Version?.ToString(3) + " — Created by Valdaro.");
        page.Note("Real-time Direct3D 11 renderer: 3D fish built from photographic art, volumetric light, caustics, HDR bloom and filmic colour.");
        var log = new FlatBtn("Open diagnostics log"); log.Width = 200;
        // Opens the log file with whatever app the shell associates with it; failures are ignored.
        page.Row(null, log).Click += (_, _) => { try { Process.Start(new ProcessStartInfo(Log.PathName) { UseShellExecute = true }); } catch { } };
        return page;
    }
}
