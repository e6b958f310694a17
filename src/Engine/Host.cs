/*
 * Runs the aquarium renderer in a Win32 window for several modes: a screensaver over the chosen
 * monitors with black cover windows on the rest, its preview as a child of a given handle, a live
 * wallpaper parented to the desktop host, a standalone watch window, and an offscreen snapshot or
 * benchmark that writes PNG files. Run settles single-instance ownership first, then calls
 * CreateWindow, InitGraphics and Loop in that order, because the graphics need the window handle
 * and client size, and the loop needs the swap chain, renderer and scene. Window messages come in
 * through one static procedure that maps each handle to its Host. Those messages mostly set flags
 * (_running, _resizePending, _displayChangedAt) that the loop acts on between frames. The public
 * controls, which the tray can reach because it receives this host, only set volatile flags or
 * bump an interlocked feed counter. Dispose tears everything down and, for the wallpaper, either
 * launches a fresh process or restores the desktop.
 */
using System.Diagnostics;
using System.Runtime;
using System.Runtime.InteropServices;
using Reef.Audio;
using Reef.Content;
using Reef.UI;
using Reef.World;
using Vortice.Direct3D11;
using Vortice.DXGI;
using static Reef.Engine.Win32;

namespace Reef.Engine;

/// <summary>
/// Owns the window, the swap chain and the message pump: the screensaver, its preview,
/// the live wallpaper, a standalone "watch" window, and snapshots.
/// </summary>
public sealed class Host : IDisposable
{
    /// <summary>
    /// Command-line options, fixed for the life of the host: mode, sizes, paths, seed and the
    /// snapshot parameters.
    /// </summary>
    private readonly Options _o;

    /// <summary>
    /// Main window handle, zero until CreateWindow succeeds; WindowProc and Dispose treat zero as
    /// no window.
    /// </summary>
    private nint _hwnd;
    /// <summary>The host whose window is being created on this thread.</summary>
    [ThreadStatic] private static Host? t_creating;

    /// <summary>
    /// One WndProc for every window (the main one and the black covers), kept alive
    /// here and routed by handle. An exception is logged instead of crashing the process.
    /// </summary>
    private static readonly WndProc s_proc = StaticWindowProc;
    /// <summary>
    /// Maps every window handle, the main one and each cover, to its host; entries are added at
    /// creation and removed in Dispose.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<nint, Host> s_hosts = new();
    private static readonly nint SettingsChangedMsg = 1066;
    /// <summary>
    /// Windows sends the first messages from inside CreateWindowExW, before the handle is known to
    /// this class. An unknown handle therefore falls back to t_creating, which is set only around
    /// the CreateWindowExW calls on this thread, and the mapping is cached for later messages. A
    /// handle with no host, or any exception, gets default processing.
    /// </summary>
    private static nint StaticWindowProc(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        // A failure in one message is logged, and the message then gets default processing instead
        // of unwinding into the native message loop.
        try
        {
            if (!s_hosts.TryGetValue(hwnd, out Host? host))
            {
                // the window is being created before its host is known
                host = t_creating;
                // Once registered here, later messages for this handle are found directly in the
                // dictionary.
                if (host != null) s_hosts[hwnd] = host;
            }
            if (host != null) return host.WindowProc(hwnd, msg, wParam, lParam);
        }
        catch (Exception e) { Log.Write("window message " + msg + ": " + e); }
        // Reached for handles with no host and after a logged exception.
        return DefWindowProcW(hwnd, msg, wParam, lParam);
    }
    /// <summary>
    /// Device, renderer, scene and swap chain are created in InitGraphics (RunSnapshot creates all
    /// but the swap chain) and are assumed present from then on; Rebuild replaces the renderer and
    /// the scene.
    /// </summary>
    private Gpu _g = null!;
    private Renderer _r = null!;
    private Aquarium _aq = null!;
    /// <summary>
    /// Settings object shared with the scene; live changes are copied into it rather than replacing
    /// it.
    /// </summary>
    private ReefSettings _s = null!;
    private IDXGISwapChain1 _swap = null!;
    /// <summary>
    /// View of back buffer 0; it must be released before ResizeBuffers and created again
    /// afterwards.
    /// </summary>
    private ID3D11RenderTargetView? _backRtv;
    /// <summary>
    /// Client size in pixels, never below 1 so the swap chain always gets a valid size.
    /// </summary>
    private int _cw, _ch;
    /// <summary>
    /// Cleared by window messages, by Stop and RestartWallpaper from any thread, or by the loop
    /// itself; the loop checks it after draining messages.
    /// </summary>
    private volatile bool _running = true;

    // ---- pacing ----
    private bool _dwmPacing;
    /// <summary>
    /// Refresh rate of the monitor showing the window, measured once in InitGraphics.
    /// </summary>
    private int _hz;
    /// <summary>
    /// Clock time in milliseconds just after the last Present; it is the base for the sleep
    /// deadline when the interval exceeds four vblanks.
    /// </summary>
    private double _lastPresentMs;
    private double _hzAccum;
    private int _hzSamples;
    /// <summary>
    /// Monitor boxes in client pixels, handed to Aquarium.Layout and Relayout.
    /// </summary>
    private List<MonitorInfo> _monitors = [];
    /// <summary>
    /// Construction time; Armed measures from here.
    /// </summary>
    private readonly long _start = Stopwatch.GetTimestamp();
    /// <summary>
    /// Cursor position that later screensaver mouse moves are compared against; _cursorInit records
    /// whether it has been taken.
    /// </summary>
    private POINT _cursor0;
    private bool _cursorInit;
    /// <summary>
    /// The screensaver owns its named mutex from creation; the wallpaper acquires its own with
    /// WaitOne. Dispose releases or disposes it.
    /// </summary>
    private System.Threading.Mutex? _mutex;
    /// <summary>
    /// Named manual-reset event shared by wallpaper processes; setting it asks the running copy to
    /// exit.
    /// </summary>
    private EventWaitHandle? _wallStop;
    /// <summary>
    /// Stays null while sound is off or failed to start; every use is null-conditional.
    /// </summary>
    private Ambience? _sound;

    /// <summary>
    /// Set by WM_SIZE, WM_DISPLAYCHANGE and FitPreview; the loop applies it once per frame, so a
    /// burst of size messages costs one resize.
    /// </summary>
    private bool _resizePending;
    /// <summary>
    /// Wallpaper only; recomputed at most every half second.
    /// </summary>
    private bool _paused;
    private int _evt; // rotates through the cycling events for the E key
    private bool _fullWatch;   // the watch window stretched over the chosen screens
    // the monitors being rendered to, and the rectangle they occupy
    private List<MonitorInfo> _chosen = [];
    private RECT _span;
    /// <summary>
    /// Monitors that are not chosen; only the screensaver puts covers on them.
    /// </summary>
    private List<MonitorInfo> _coverFor = [];
    private readonly List<nint> _covers = [];    // black windows over the other monitors

    // telemetry
    private double _statStart;
    /// <summary>
    /// Number of detailed late-frame log lines written so far; capped at five for the life of the
    /// loop.
    /// </summary>
    private int _lateDetail;
    /// <summary>
    /// Previous frame's timings, logged next to a late frame's own, because dt measures a gap that
    /// began during the previous frame.
    /// </summary>
    private int _pGc; private double _pSim, _pRender, _pPresent;
    /// <summary>
    /// Counters for the ten-second pacing summary in the log.
    /// </summary>
    private int _statFrames, _statLate;
    private double _statWorst;
    // Tray, and restarting ourselves when the display layout changes
    private volatile bool _trayPaused;
    private UI.WallpaperTray? _tray;
    /// <summary>
    /// Read by Dispose to launch a new wallpaper process instead of restoring the desktop.
    /// </summary>
    private volatile bool _restartWallpaper;
    /// <summary>
    /// Environment.TickCount64 when a layout change was first seen; zero means none is pending.
    /// </summary>
    private long _displayChangedAt;
    /// <summary>
    /// The layout signature is polled every two seconds; a null signature means no baseline has
    /// been taken yet.
    /// </summary>
    private double _lastLayoutCheck;
    private string? _layoutSig;
    /// <summary>
    /// Last-write time of the settings file as last seen by the wallpaper loop.
    /// </summary>
    private DateTime _settingsStamp;
    private double _lastSettingsCheck;
    /// <summary>
    /// One-shot: the next observed stamp change is consumed without reloading.
    /// </summary>
    private volatile bool _ignoreSettingsChange;
    /// <summary>
    /// Set from any thread by RequestRebuild and served between frames.
    /// </summary>
    private volatile bool _rebuildRequested;
    /// <summary>
    /// -1 forces a pause check on the first wallpaper frame; SetTrayPaused resets it so a tray
    /// change applies on the next frame.
    /// </summary>
    private double _lastPauseCheck = -1;
    /// <summary>
    /// Accumulators for the on-screen statistics window; _osStart of -1 means no window is open.
    /// </summary>
    private double _osWorst, _osSim, _osCpu;
    private int _osFrames;
    private double _osStart = -1;
    /// <summary>
    /// Pending feed requests, incremented by Feed from any thread and drained with
    /// Interlocked.Exchange by the loop.
    /// </summary>
    private int _feedRequests;

    /// <summary>
    /// A settings object passed in through the options takes precedence over loading from the path;
    /// no window or GPU work happens until Run.
    /// </summary>
    public Host(Options o)
    {
        _o = o;
        _s = o.SettingsObj ?? ReefSettings.Load(o.SettingsPath);
    }

    /// <summary>
    /// Blocks until the loop ends or startup declines to run.
    /// </summary>
    public void Run()
    {
        Log.Write($"start mode={_o.Mode} args layout={_o.Layout}");
        // Snapshots need no window and take their own path.
        if (_o.Mode == Mode.Snapshot) { RunSnapshot(); return; }

        if (_o.Mode == Mode.Full)
        {
            // The mutex is created owned; when it already exists, first is false and this process
            // leaves without showing anything.
            _mutex = new System.Threading.Mutex(true, Wallpaper.SaverMutexName, out bool first);
            if (!first) return; // another instance is already on the screen
        }
        // A preview without a parent handle has nothing to draw into.
        if (_o.Mode == Mode.Preview && _o.PreviewHwnd == 0) return;

        if (_o.Mode == Mode.Wallpaper)
        {
            // Not owned at creation; it is acquired below after the running copy lets go.
            _mutex = new System.Threading.Mutex(false, Wallpaper.MutexName);
            _wallStop = new EventWaitHandle(false, EventResetMode.ManualReset, Wallpaper.StopEventName);
            // A second launch asks the first to stop, then takes over once it has.
            bool acquired = false;
            var sw = Stopwatch.StartNew();
            // Up to 15 s of rounds: each one signals the stop event and waits up to 500 ms for the
            // mutex, which gives about 30 attempts.
            while (!acquired && sw.Elapsed.TotalSeconds < 15)
            {
                // Signalled again on every round; the running copy polls this event once per
                // frame.
                _wallStop.Set();
                try { acquired = _mutex.WaitOne(500); }
                catch (AbandonedMutexException) { acquired = true; }   // the previous copy died holding it
            }
            if (!acquired)
            {
                Log.Write("another live wallpaper did not stop in time; not starting a second copy");
                _mutex.Dispose();
                _mutex = null;
                return;
            }
            // Cleared after acquiring, because this copy's own loop polls the same event and would
            // otherwise stop at once.
            _wallStop.Reset();
        }

        // Window first, since graphics need its handle and client size; the loop needs both.
        CreateWindow();
        InitGraphics();
        if (_o.Mode is Mode.Full or Mode.Window or Mode.Wallpaper)
        {
            // SustainedLowLatency makes the runtime avoid blocking full collections where it can
            // while the animation runs.
            GCSettings.LatencyMode = GCLatencyMode.SustainedLowLatency;
            RequestSmoothScheduling();
        }
        if (_o.Mode == Mode.Wallpaper)
        {
            // Baseline stamp, so only later edits of the settings file trigger a reload.
            _settingsStamp = SettingsStamp();
            _tray = new UI.WallpaperTray(this, _s);
            _tray.Start();
        }
        // Returns when _running is cleared or the loop returns early.
        Loop();
    }

    // ------------------------------------------------------------------ window

    // Full screen over the chosen monitors with black covers on the rest (the screensaver),
    // a child of the desktop window behind the icons (the live wallpaper), a child of the
    // preview pane, or a standalone window for watching.
    private void CreateWindow()
    {
        // Registered once here; the main window and every cover share this class, and so share
        // s_proc and the cursor choice.
        const string className = "ValdaroUltraAquarium";
        const int Popup = unchecked((int)(0x80000000u | 0x10000000u));   // WS_POPUP | WS_VISIBLE
        nint hInstance = GetModuleHandleW(null);
        var wc = new WNDCLASSEX
        {
            cbSize = (uint)Marshal.SizeOf<WNDCLASSEX>(),
            style = 3,                                                    // CS_VREDRAW | CS_HREDRAW
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(s_proc),
            hInstance = hInstance,
            hCursor = _o.Mode != Mode.Full ? LoadCursorW(0, 32512) : 0,   // arrow; none for the screensaver
            lpszClassName = className,
            hIcon = LoadImageW(hInstance, 32512, 1, 0, 0, 0x40),          // the app's icon, default size
        };
        // The class must be registered before any CreateWindowExW call below names it.
        RegisterClassExW(ref wc);

        int exStyle = 0;
        nint parent = 0;
        string title = "Ultra Aquarium";
        int x, y, w, h, style;
        switch (_o.Mode)
        {
            case Mode.Full:
            {
                // All monitors, then the subset picked in the settings; their union is the canvas.
                var all = Monitors.Enumerate(true);
                _chosen = Monitors.Selected(all, _s.Screens);
                _span = Monitors.Union(_chosen);
                _coverFor = all.Where(m => !_chosen.Contains(m)).ToList();
                // An empty selection or a degenerate union falls back to the whole virtual screen.
                if (_chosen.Count == 0 || _span.Width <= 0)
                {
                    // nothing chosen: the whole virtual screen
                    _span = new RECT
                    {
                        Left = GetSystemMetrics(SM_XVIRTUALSCREEN),
                        Top = GetSystemMetrics(SM_YVIRTUALSCREEN),
                        Right = GetSystemMetrics(SM_XVIRTUALSCREEN) + GetSystemMetrics(SM_CXVIRTUALSCREEN),
                        Bottom = GetSystemMetrics(SM_YVIRTUALSCREEN) + GetSystemMetrics(SM_CYVIRTUALSCREEN),
                    };
                    // The whole virtual screen is covered, so no black covers are needed.
                    _coverFor.Clear();
                }
                x = _span.Left; y = _span.Top; w = _span.Width; h = _span.Height;
                style = Popup;
                exStyle = 0x88;   // WS_EX_TOPMOST | WS_EX_TOOLWINDOW
                break;
            }
            case Mode.Preview:
            {
                // The preview fills its parent's client area, at least 1x1.
                Win32.GetClientRect(_o.PreviewHwnd, out var prc);
                x = 0; y = 0;
                w = Math.Max(1, prc.Width); h = Math.Max(1, prc.Height);
                style = 0x52000000;   // WS_CHILD | WS_VISIBLE | WS_CLIPCHILDREN
                parent = _o.PreviewHwnd;
                break;
            }
            case Mode.Wallpaper:
            {
                // When no desktop host window is found, parent stays zero and the wallpaper
                // becomes a popup instead of a child.
                parent = Wallpaper.FindHost();
                var all = Monitors.Enumerate(true);
                _chosen = Monitors.Selected(all, _s.Screens);
                Log.Write("screens: " + string.Join(" | ", all.Select(m =>
                    $"{m.Name} '{m.Label}' {m.Bounds}{(_chosen.Contains(m) ? " [reef]" : "")} id={m.Id}")));
                _span = Monitors.Union(_chosen);
                var p = new POINT { X = _span.Left, Y = _span.Top };
                w = _span.Width; h = _span.Height;
                // A child's coordinates are relative to its parent's client area, so the span
                // origin is translated; with the parent's client origin at virtual (-1920, 0) and
                // the span at x 0, the child is placed at x 1920.
                if (parent != 0) ScreenToClient(parent, ref p);
                x = p.X; y = p.Y;
                style = parent == 0 ? Popup      // popup: over the desktop, below everything
                                    : 0x50000000; // WS_CHILD | WS_VISIBLE
                exStyle = parent != 0 ? 0 : 0x08000080;   // WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW
                title = "Ultra Aquarium Wallpaper";
                break;
            }
            default:
            {
                // The watch window fills the chosen monitors only when full screen is asked for
                // and no simulated wall layout is given.
                if (Options.Fullscreen && _o.Layout == null)
                {
                    _chosen = Monitors.Selected(Monitors.Enumerate(true), _s.Screens);
                    _span = Monitors.Union(_chosen);
                    // With nothing usable chosen it falls back to the resizable window.
                    _fullWatch = _chosen.Count > 0 && _span.Width > 0;
                }
                if (_fullWatch)
                {
                    Log.Write("watch full screen on " + string.Join(", ", _chosen.Select(m => $"{m.Name} {m.Bounds}")));
                    x = _span.Left; y = _span.Top; w = _span.Width; h = _span.Height;
                    style = Popup;
                    title = "Ultra Aquarium (Esc closes)";
                }
                else
                {
                    // A resizable window, sized to fit the screen (or the simulated wall).
                    var (cw, ch) = WindowClientSize();
                    // WindowClientSize gives the client size; AdjustWindowRectEx grows it to the
                    // outer size with caption and borders, which is then centred on the primary
                    // screen and kept at or after 0.
                    var rc = new RECT { Right = cw, Bottom = ch };
                    style = 0x10CF0000;   // WS_OVERLAPPEDWINDOW | WS_VISIBLE
                    AdjustWindowRectEx(ref rc, style, false, 0);
                    w = rc.Width; h = rc.Height;
                    x = Math.Max(0, (GetSystemMetrics(SM_CXSCREEN) - w) / 2);
                    y = Math.Max(0, (GetSystemMetrics(SM_CYSCREEN) - h) / 2);
                    title = _o.Layout == null ? "Ultra Aquarium (Esc closes)"
                        : $"Ultra Aquarium — simulated wall {_o.Layout} (Esc closes)";
                }
                break;
            }
        }

        // Set only around CreateWindowExW so StaticWindowProc can route creation messages; cleared
        // straight after so later windows on this thread cannot pick up this host by mistake.
        t_creating = this;
        _hwnd = CreateWindowExW(exStyle, className, title, style, x, y, w, h, parent, 0, hInstance, 0);
        t_creating = null;
        // Registered before the failure check, so the mapping exists for every message that
        // follows creation.
        if (_hwnd != 0) s_hosts[_hwnd] = this;
        // A zero handle ends startup with the Win32 error code.
        if (_hwnd == 0) throw new InvalidOperationException("CreateWindow failed " + Marshal.GetLastWin32Error());

        if (_o.Mode == Mode.Wallpaper && parent != 0)
            SetWindowPos(_hwnd, HWND_BOTTOM, x, y, w, h, 0x10);   // SWP_NOACTIVATE
        // Both of these span the union of the chosen monitors, which may contain gaps.
        if (_o.Mode == Mode.Wallpaper || _fullWatch) ClipToChosen();
        // Takes the focus so Esc reaches this window.
        if (_fullWatch) { SetForegroundWindow(_hwnd); SetFocus(_hwnd); }
        if (_o.Mode == Mode.Full)
        {
            // Each unchosen monitor gets a black top-most popup of the same class; WindowProc
            // recognises these through _covers.
            foreach (var m in _coverFor)
            {
                t_creating = this;
                nint cover = CreateWindowExW(0x88, className, "", Popup,
                    m.Bounds.Left, m.Bounds.Top, m.Bounds.Width, m.Bounds.Height, 0, 0, hInstance, 0);
                t_creating = null;
                // A cover that fails to create is skipped, and that monitor stays uncovered.
                if (cover != 0)
                {
                    s_hosts[cover] = this;
                    _covers.Add(cover);
                }
            }
            // Only when monitors were chosen; the virtual-screen fallback has no gaps.
            if (_chosen.Count > 0) ClipToChosen();
            Log.Write($"screensaver canvas {_span.Width}x{_span.Height} on {_chosen.Count} screen(s), {_covers.Count} blacked out");
            SetForegroundWindow(_hwnd);
            SetFocus(_hwnd);
            // ShowCursor keeps a display counter; decrementing until it is negative hides the
            // cursor whatever the counter was. Dispose raises it back.
            while (ShowCursor(false) >= 0) { }
        }
    }

    /// <summary>
    /// Cuts the window down to the chosen screens when they don't fill the whole
    /// rectangle they span.
    /// </summary>
    private void ClipToChosen()
    {
        // all screens: no need to clip
        if (_chosen.Sum(m => (long)m.Bounds.Width * m.Bounds.Height) >= (long)_span.Width * _span.Height) return;
        // Compares the summed chosen area, computed in long to avoid overflow on large walls, with
        // the span area, and returns early when they are equal. Otherwise the region starts empty
        // and each monitor is ORed in, shifted into window coordinates by subtracting the span
        // origin. With a span left of -1920, a monitor from 0 to 2560 becomes 1920 to 4480.
        nint combined = CreateRectRgn(0, 0, 0, 0);
        foreach (var m in _chosen)
        {
            nint part = CreateRectRgn(m.Bounds.Left - _span.Left, m.Bounds.Top - _span.Top,
                                      m.Bounds.Right - _span.Left, m.Bounds.Bottom - _span.Top);
            // CombineRgn writes into combined, so part can be deleted straight away.
            CombineRgn(combined, combined, part, RGN_OR);
            DeleteObject(part);
        }
        // on success the window owns the region
        if (SetWindowRgn(_hwnd, combined, true) == 0) DeleteObject(combined);
        // The log names the screens the region was built from.
        Log.Write("wallpaper clipped to " + string.Join(", ", _chosen.Select(m => m.Name)));
    }

    /// <summary>
    /// Without a layout, the requested size is capped at 90% of the primary screen's width and 80%
    /// of its height: 1920x1080 asked for on a 1920x1080 screen gives 1728x864.
    /// </summary>
    private (int w, int h) WindowClientSize()
    {
        int sw = GetSystemMetrics(SM_CXSCREEN), sh = GetSystemMetrics(SM_CYSCREEN);
        if (_o.Layout == null)
            return (Math.Min(_o.Width, sw * 9 / 10), Math.Min(_o.Height, sh * 8 / 10));
        // a simulated wall keeps its aspect ratio and fits on this screen
        var u = Monitors.Union(Monitors.Parse(_o.Layout));
        // One factor keeps the wall's aspect ratio: a 5120x1440 wall on 1920x1080 gets k =
        // min(1804.8/5120, 864/1440) ≈ 0.3525, so the window is about 1804x507.
        float k = MathF.Min(sw * 0.94f / u.Width, sh * 0.8f / u.Height);
        return ((int)(u.Width * k), (int)(u.Height * k));
    }

    /// <summary>Monitor boxes inside the chosen client area, in virtual-screen pixels.</summary>
    private List<MonitorInfo> ClientMonitors(int cw, int ch)
    {
        // Real screens are enumerated again rather than reusing _chosen, and are shifted by the
        // span origin (or by the virtual-screen origin when there is no span) so the boxes land in
        // window-client pixels.
        if (_o.Mode is Mode.Full or Mode.Wallpaper || _fullWatch)
        {
            var chosen = Monitors.Selected(Monitors.Enumerate(true), _s.Screens);
            // The wallpaper spans only the chosen screens, so anchor there.
            int vx = GetSystemMetrics(SM_XVIRTUALSCREEN), vy = GetSystemMetrics(SM_YVIRTUALSCREEN);
            if (_span.Width > 0) { vx = _span.Left; vy = _span.Top; }
            return chosen.Select(m => m with
            {
                Bounds = new RECT { Left = m.Bounds.Left - vx, Top = m.Bounds.Top - vy,
                                    Right = m.Bounds.Right - vx, Bottom = m.Bounds.Bottom - vy },
            }).ToList();
        }
        // A simulated wall is scaled into the client area on each axis separately and rounded;
        // with a union 5120 wide in a 1804-wide client, a monitor edge at 2560 maps to about 902.
        if (_o.Layout != null)
        {
            var real = Monitors.Parse(_o.Layout);
            var u = Monitors.Union(real);
            float kx = (float)cw / u.Width, ky = (float)ch / u.Height;
            return real.Select(m => m with
            {
                Bounds = new RECT
                {
                    Left = (int)MathF.Round((m.Bounds.Left - u.Left) * kx),
                    Top = (int)MathF.Round((m.Bounds.Top - u.Top) * ky),
                    Right = (int)MathF.Round((m.Bounds.Right - u.Left) * kx),
                    Bottom = (int)MathF.Round((m.Bounds.Bottom - u.Top) * ky),
                },
            }).ToList();
        }
        // Otherwise one monitor box fills the whole client area.
        return [new MonitorInfo("VIEW", new RECT { Right = cw, Bottom = ch }, true)];
    }

    // ------------------------------------------------------------------ graphics

    private void InitGraphics()
    {
        // Pick the card before anything else asks for one.
        string? adapterName = Environment.GetEnvironmentVariable("REEF_ADAPTER");
        // "display" or the settings' GPU choice 1 selects the adapter driving this window's
        // monitor; an empty device name leaves the preference null.
        if (adapterName == "display" ||   // explicit: use the one driving this window
            (_o.Mode != Mode.Snapshot && _s.GpuChoice == 1))
        {
            string output = MonitorDeviceOfWindow(_hwnd);
            Gpu.PreferAdapter = output.Length > 0 ? Gpu.AdapterFor(output) : null;
        }
        else if (!string.IsNullOrEmpty(adapterName)) Gpu.PreferAdapter = adapterName;
        _g = new Gpu();
        Log.Write($"gpu {_g.AdapterName} vram {_g.VideoMemory/(1024*1024)} MB; displays: {Gpu.Topology()}");
        if (_o.Mode is Mode.Full or Mode.Wallpaper)
            Online.CheckIn(_o.Mode == Mode.Full ? "screensaver" : "wallpaper",
                _s, _g.AdapterName, false);

        // Client size at least 1x1; the monitor boxes are derived from it.
        Win32.GetClientRect(_hwnd, out var rc);
        _cw = Math.Max(1, rc.Width); _ch = Math.Max(1, rc.Height);
        _monitors = ClientMonitors(_cw, _ch);

        // Pick the presentation path: DwmFlush pacing only when asked for, vsync otherwise.
        _dwmPacing = Environment.GetEnvironmentVariable("REEF_DWMPACE") == "1";
        // The refresh of the monitor showing the window, else the primary's.
        _hz = RefreshRateOfWindow(_hwnd);
        // The primary monitor's rate is the fallback when the window's monitor reports none.
        if (_hz <= 0) _hz = RefreshRate();
        Log.Write($"display refresh {_hz} Hz");
        Log.Write($"client {_cw}x{_ch}; monitors: {string.Join(" | ", _monitors.Select(m => m.Bounds.ToString()))}");

        // Two flip-discard BGRA buffers at the client size, with no multisampling on the back
        // buffer itself.
        var scDesc = new SwapChainDescription1
        {
            Width = (uint)_cw, Height = (uint)_ch,
            Format = Format.B8G8R8A8_UNorm,
            BufferCount = 2,
            BufferUsage = Usage.RenderTargetOutput,
            SampleDescription = new(1, 0),
            Scaling = Scaling.Stretch,
            SwapEffect = SwapEffect.FlipDiscard,
            AlphaMode = AlphaMode.Ignore,
        };
        _swap = _g.Factory.CreateSwapChainForHwnd(_g.Device, _hwnd, scDesc,
            new SwapChainFullscreenDescription { Windowed = true });
        // IgnoreAll stops DXGI from watching this window's messages, so keys such as Alt+Enter do
        // not switch modes.
        _g.Factory.MakeWindowAssociation(_hwnd, WindowAssociationFlags.IgnoreAll);

        // The back-buffer view must exist before the first Render call.
        CreateBackbuffer();
        _r = new Renderer(_g);
        // The small preview pane draws at the lightest quality.
        if (_o.Mode == Mode.Preview && !_o.Embedded) _s.QualityLevel = 1;
        // The tier depends on the client size, and its render scale feeds Layout below.
        _r.Quality = QualityLevel.Pick(_s, _g, _cw, _ch);
        Log.Write($"quality {_r.Quality.Name} scale {_r.Quality.RenderScale} msaa {_r.Quality.Msaa}");
        _r.CreateShaders();

        _aq = new Aquarium(_s, _o.Seed);
        // Layout before LoadContent, because the content is built for the laid-out scene; Resize
        // comes last, at the client size.
        _aq.Layout(_monitors, _cw, _ch, _r.Quality.RenderScale);
        _r.LoadContent(_aq);
        _r.Resize(_cw, _ch);

        // Runs the simulation ahead, 2 s for the preview and 4 s otherwise, so the first frame
        // shows a settled scene.
        _aq.Warmup(_o.Mode == Mode.Preview ? 2f : 4f);

        // Events only reach the sound through this handler, subscribed even with the sound off
        // so it can be turned on live. Rebuild subscribes again because a new Aquarium brings a
        // new Events object.
        _aq.Events.Started += id => _sound?.OnEvent(id);
        // Sound needs the setting on, is never used in the preview, and in the screensaver also
        // needs SoundInScreensaver.
        if (_s.Sound && (_o.Mode != Mode.Full || _s.SoundInScreensaver) && _o.Mode != Mode.Preview)
        {
            try
            {
                // A failure is logged and the host runs silent.
                _sound = new Ambience(_s.Volume);
                _sound.Start();
            }
            catch (Exception e) { Log.Write("sound: " + e.Message); }
        }
    }

    /// <summary>
    /// Releases the old view first, then creates a new one for buffer 0; the local texture
    /// reference is released when the method returns.
    /// </summary>
    private void CreateBackbuffer()
    {
        _backRtv?.Dispose();
        using var buf = _swap.GetBuffer<ID3D11Texture2D>(0);
        _backRtv = _g.Device.CreateRenderTargetView(buf);
    }

    /// <summary>
    /// The flag is cleared first, and an unchanged size returns early, so repeated WM_SIZE messages
    /// are cheap. Render targets are unbound and the view is released before ResizeBuffers, because
    /// DXGI refuses to resize while the back buffer is still referenced. Monitors, scene layout and
    /// renderer then follow the new size.
    /// </summary>
    private void ApplyResize()
    {
        _resizePending = false;
        Win32.GetClientRect(_hwnd, out var rc);
        int w = Math.Max(1, rc.Width), h = Math.Max(1, rc.Height);
        if (w == _cw && h == _ch) return;
        _cw = w; _ch = h;
        _g.Ctx.OMSetRenderTargets([], null);
        _backRtv?.Dispose(); _backRtv = null;
        _swap.ResizeBuffers(2, (uint)w, (uint)h, Format.B8G8R8A8_UNorm, SwapChainFlags.None);
        CreateBackbuffer();
        _monitors = ClientMonitors(w, h);
        _aq.Relayout(_monitors, w, h, _r.Quality.RenderScale);
        _r.Resize(w, h);
    }

    // ------------------------------------------------------------------ the loop

    private void Loop()
    {
        // now holds the previous frame's start time in seconds on this clock.
        var clock = Stopwatch.StartNew();
        double now = clock.Elapsed.TotalSeconds;
        // slowSince is -1 while frames are not slow; lastDrop is the time of the last render-scale
        // drop.
        double slowSince = -1, lastDrop = 0;
        // Starts at 60 fps, before any frame has been measured.
        double smoothedDt = 1.0 / 60;

        // 1 ms sleep granularity for the life of the loop.
        timeBeginPeriod(1);
        try
        {
        while (_running)
        {
            // Drains every queued message without blocking, then draws one frame.
            while (PeekMessageW(out var msg, 0, 0, 0, PM_REMOVE))
            {
                if (msg.Message == WM_QUIT)
                {
                    Log.Write("stopping: WM_QUIT");
                    // The break leaves only the message loop; the check after it leaves the frame
                    // loop.
                    _running = false; break;
                }
                TranslateMessage(ref msg); DispatchMessageW(ref msg);
            }
            if (!_running) break;

            // The preview ends when its parent window is gone.
            if (_o.Mode == Mode.Preview && !IsWindow(_o.PreviewHwnd)) return;

            // The preview follows its parent's size; the resize it flags is applied on the very
            // next statement.
            if (_o.Mode == Mode.Preview) FitPreview();
            if (_resizePending) ApplyResize();

            double frameStart = clock.Elapsed.TotalSeconds;
            // Clamped to 0–0.1 s, so a stall advances the simulation by at most 100 ms.
            float dt = (float)Math.Clamp(frameStart - now, 0, 0.1);
            now = frameStart;

            // A fixed run time, when one is set, ends the loop.
            if (Options.RunSeconds > 0 && frameStart > Options.RunSeconds) { _running = false; return; }

            if (_o.Mode == Mode.Wallpaper)
            {
                // Another copy started, or the wallpaper was turned off: it asked us to go.
                if (_wallStop!.WaitOne(0)) { Log.Write("stopping: asked to stop (another copy started, or turned off)"); _running = false; return; }
                // The settings file changed: apply it live, unless the change came from us.
                if (frameStart - _lastSettingsCheck > 0.5)
                {
                    // The settings file is checked at most every half second.
                    _lastSettingsCheck = frameStart;
                    var stamp = SettingsStamp();
                    if (stamp != _settingsStamp)
                    {
                        _settingsStamp = stamp;
                        // A change written by the settings window itself is consumed once without
                        // reloading; a reload that calls for a relaunch ends the loop.
                        if (_ignoreSettingsChange) _ignoreSettingsChange = false;
                        else if (!ApplySettingsLive()) return;
                    }
                }
                // Served here between frames, so the renderer is never replaced during a frame.
                if (_rebuildRequested)
                {
                    _rebuildRequested = false;
                    Rebuild();
                }

                // A monitor's layout changed: let the displays settle, then start again
                // on the new desktop.
                if (frameStart - _lastLayoutCheck > 2)
                {
                    // A changed signature records its time; the restart waits two more seconds for
                    // the displays to settle. WM_DISPLAYCHANGE sets the same time directly.
                    _lastLayoutCheck = frameStart;
                    string sig = Monitors.Signature();
                    // The first poll only takes a baseline.
                    if (_layoutSig == null) _layoutSig = sig;
                    else if (sig != _layoutSig && _displayChangedAt == 0)
                    { _layoutSig = sig; _displayChangedAt = Environment.TickCount64; }
                }
                // RestartWallpaper marks the restart and clears _running; Dispose then launches
                // the new process.
                if (_displayChangedAt != 0 && Environment.TickCount64 - _displayChangedAt > 2000)
                { Log.Write("display layout changed - reloading wallpaper"); RestartWallpaper(); return; }

                if (frameStart - _lastPauseCheck > 0.5)
                {
                    _lastPauseCheck = frameStart;
                    // Paused by the tray, by running on battery when that setting is on, or while
                    // a full-screen application is active.
                    _paused = _trayPaused
                        || (_s.WallpaperPauseOnBattery && OnBattery())
                        || Wallpaper.FullscreenAppActive(_hwnd);
                }
                // Paused frames sleep 250 ms and move now forward, so the first frame after
                // resuming does not see the pause as dt.
                if (_paused) { Thread.Sleep(250); now = clock.Elapsed.TotalSeconds; continue; }
            }

            // The cap becomes a vblank interval, round(hz / cap) clamped to 1–12: a 60 fps cap on
            // 144 Hz gives round(2.4) = 2, which is 72 fps; a cap of 0 means every vblank.
            int fpsCap = _o.Mode == Mode.Wallpaper ? _s.WallpaperFps : _s.FpsCap;
            uint interval = 1;
            int hz = _hz > 0 ? _hz : RefreshRate();
            if (fpsCap > 0 && hz > 0)
                interval = (uint)Math.Clamp((int)Math.Round((double)hz / fpsCap), 1, 12);
            // The frame time the pacing aims for; 1/60 s when no refresh rate is known.
            double targetDt = hz > 0 ? interval / (double)hz : 1.0 / 60;

            // Timer jitter near the target frame time snaps to it, so the motion stays even.
            float simDt = dt;
            // Within 30% of the target the step snaps to it: at 60 Hz with interval 1, any dt
            // between about 11.7 and 21.7 ms simulates exactly 16.7 ms.
            if (Math.Abs(simDt - targetDt) < targetDt * 0.3) simDt = (float)targetDt;

            double updStart = clock.Elapsed.TotalMilliseconds;
            // The gen-0 collection count before the update, so collections during this frame can
            // be reported.
            int g0 = GC.CollectionCount(0);
            // At most four feeds are served per frame; the exchange resets the counter to zero, so
            // requests beyond four in one frame are dropped.
            for (int f = Math.Min(4, Interlocked.Exchange(ref _feedRequests, 0)); f > 0; f--) _aq.Feed();
            _aq.Update(simDt);
            double updMs = clock.Elapsed.TotalMilliseconds - updStart;

            // Update, Render and Present timings are taken as consecutive differences from
            // updStart.
            _r.Render(_aq, _backRtv!);
            double renderMs = clock.Elapsed.TotalMilliseconds - updStart - updMs;

            // Present: either at once and then wait out the composition cycles with
            // DwmFlush, or with a sync interval of vblanks.
            if (_dwmPacing)
            {
                // DWM pacing presents at once, then waits out interval composition cycles. A
                // failing DwmFlush is replaced by a sleep of about one refresh, never longer than
                // 33 ms.
                _swap.Present(0, PresentFlags.None);
                for (uint k = 0; k < interval; k++)
                    if (DwmFlush() < 0) Thread.Sleep(1000 / Math.Max(30, hz));
            }
            else if (interval <= 4)
                _swap.Present(interval, PresentFlags.None);
            else
            {
                // Present waits for at most 4 vblanks: sleep to just before the slot,
                // then present into the next vblank.
                double deadline = _lastPresentMs + (interval - 1) * (1000.0 / hz) - 1.5;
                // For longer intervals it sleeps until 1.5 ms before the slot and then presents on
                // the next vblank: interval 6 at 144 Hz puts the deadline 5 × 6.94 − 1.5 ≈ 33.2 ms
                // after the last present.
                Win32.PreciseSleep(deadline - clock.Elapsed.TotalMilliseconds);
                _swap.Present(1, PresentFlags.None);
            }
            // Taken after Present returns, so the next deadline counts from the real presentation.
            _lastPresentMs = clock.Elapsed.TotalMilliseconds;
            double presentMs = clock.Elapsed.TotalMilliseconds - updStart - updMs - renderMs;
            // A frame is late when dt exceeds 1.5 times the target; only the first five get
            // detailed lines.
            if (dt > targetDt * 1.5 && _lateDetail < 5)
            {
                _lateDetail++;
                Log.Write($"late frame {dt*1000:F0} ms; previous: sim {_pSim:F1} render {_pRender:F1} present {_pPresent:F1} gc {_pGc}; this: sim {updMs:F1} render {renderMs:F1} present {presentMs:F1}");
            }
            _pSim = updMs; _pRender = renderMs; _pPresent = presentMs;
            // Number of gen-0 collections during this frame's update, render and present.
            _pGc = GC.CollectionCount(0) - g0;
            UpdateOnScreenStats(frameStart, dt, updMs, renderMs, presentMs, hz, interval);
            _statFrames++; if (dt > targetDt * 1.5) _statLate++; if (dt > _statWorst) _statWorst = dt;
            // Every ten seconds a summary is logged and the window starts again.
            if (frameStart - _statStart > 10)
            {
                Log.Write($"pacing: {_statFrames} frames in {frameStart - _statStart:F1}s, target {1.0 / targetDt:F0} fps ({(_dwmPacing ? "dwm" : "vsync")}/{interval} @ {hz} Hz), late {_statLate}, worst {_statWorst * 1000:F1} ms");
                _statStart = frameStart; _statFrames = 0; _statLate = 0; _statWorst = 0;
            }

            // Exponential average giving each frame 3% weight, so it follows sustained load rather
            // than single spikes.
            smoothedDt = smoothedDt * 0.97 + dt * 0.03;
            // The screensaver, the watch window and the wallpaper; never the small preview.
            if ((_o.Mode is Mode.Full or Mode.Window or Mode.Wallpaper) && _s.AdaptiveResolution && frameStart > 5)
            {
                // Only sustained load lowers the render scale, a step at a time and at
                // least 4 s apart.
                bool slow = smoothedDt > targetDt * 1.2;
                // slowSince marks when the average first went above 1.2 times the target; any good
                // frame clears it.
                if (slow) { if (slowSince < 0) slowSince = frameStart; }
                else slowSince = -1;
                // A drop needs more than 2 s of continuous slowness, more than 4 s since the last
                // drop, and a scale still above the 0.4 floor; 0.405 leaves room for float
                // rounding. From 1.0 that is at most twelve 0.05 steps.
                if (slowSince > 0 && frameStart - slowSince > 2 && frameStart - lastDrop > 4
                    && _r.Quality.RenderScale > 0.405f)
                {
                    _r.Quality.RenderScale = MathF.Max(0.4f, _r.Quality.RenderScale - 0.05f);
                    // Sharpening is raised to at least 0.35 to offset the lower resolution.
                    _r.Quality.Sharpen = MathF.Max(_r.Quality.Sharpen, 0.35f);
                    // The scene and renderer are laid out again at the unchanged client size with
                    // the new scale.
                    _aq.Relayout(_monitors, _cw, _ch, _r.Quality.RenderScale);
                    _r.Resize(_cw, _ch);
                    Log.Write($"frame time {smoothedDt * 1000:F1} ms -> render scale {_r.Quality.RenderScale:F2}");
                    lastDrop = frameStart;
                    slowSince = -1;
                    // Reset to the target, so the next drop needs fresh evidence of load.
                    smoothedDt = targetDt;
                }
            }
        }
        }
        finally { timeEndPeriod(1); }
    }

    /// <summary>
    /// Sizes that are 1 pixel or less are ignored; MoveWindow does not repaint, and the resize
    /// itself happens through _resizePending in the same frame.
    /// </summary>
    private void FitPreview()
    {
        Win32.GetClientRect(_o.PreviewHwnd, out var rc);
        if (rc.Width > 1 && rc.Height > 1 && (rc.Width != _cw || rc.Height != _ch))
        {
            Win32.MoveWindow(_hwnd, 0, 0, rc.Width, rc.Height, false);
            _resizePending = true;
        }
    }

    /// <summary>
    /// Input in the first second after construction does not end the screensaver.
    /// </summary>
    private bool Armed() => Stopwatch.GetElapsedTime(_start).TotalSeconds > 1;

    // ------------------------------------------------------------------ window procedure

    private nint WindowProc(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        // Black windows over the other monitors in the screensaver.
        if (hwnd != _hwnd && _hwnd != 0 && _covers.Contains(hwnd))
        {
            // A cover paints itself black in WM_ERASEBKGND; returning 1 tells Windows the
            // background is done.
            if (msg == Win32.WM_ERASEBKGND)
            {
                Win32.GetClientRect(hwnd, out var r);
                Win32.FillRect(wParam, ref r, Win32.GetStockObject(Win32.BLACK_BRUSH));
                return 1;
            }
            // Size and destroy messages for a cover skip the shared handling below, so destroying
            // a cover does not stop the loop; other messages, such as a key press on a cover, fall
            // through to it.
            if (msg == Win32.WM_SIZE || msg == Win32.WM_DESTROY)
                return Win32.DefWindowProcW(hwnd, msg, wParam, lParam);
        }

        switch (msg)
        {
            // The low four bits of the command are masked off before the comparison, as
            // WM_SYSCOMMAND requires.
            case Win32.WM_SYSCOMMAND:
                // no screensaving while this is running
                if (((int)wParam & 0xFFF0) == Win32.SC_SCREENSAVE) return 0;
                break;
            // A display change ends the screensaver, schedules a wallpaper restart through the
            // same path as the layout poll, and resizes any other window.
            case Win32.WM_DISPLAYCHANGE:
                if (_o.Mode == Mode.Full) _running = false;
                else if (_o.Mode == Mode.Wallpaper) _displayChangedAt = Environment.TickCount64;
                else _resizePending = true;
                break;
            // Returning 0 keeps WM_CLOSE from destroying the window here; the loop stops and
            // Dispose destroys it.
            case WM_DESTROY: case WM_CLOSE:
                if (_running) Log.Write($"stopping: window {(msg == WM_DESTROY ? "destroyed" : "closed")}");
                _running = false; return 0;
            case WM_SIZE: _resizePending = true; break;
            case WM_ERASEBKGND: return 1; // we paint everything
        }

        if (_o.Mode == Mode.Full)
        {
            switch (msg)
            {
                // Keeps the cursor hidden over the screensaver windows.
                case WM_SETCURSOR:
                    Win32.SetCursor(0);
                    return 1;
                case WM_KEYDOWN: case WM_SYSKEYDOWN: case WM_LBUTTONDOWN: case WM_RBUTTONDOWN:
                case WM_MBUTTONDOWN: case WM_MOUSEWHEEL:
                    // The feed key feeds instead of closing.
                    if (msg == WM_KEYDOWN && _s.FeedKey != 0 && (int)wParam == _s.FeedKey)
                    {
                        // Bit 30 of lParam is the previous key state, set on auto-repeat, so
                        // holding the key down feeds only once.
                        if ((lParam & (1L << 30)) == 0) { Feed(); Log.Write("fed the fish (key)"); }
                        return 0;
                    }
                    if (Armed()) _running = false;
                    return 0;
                case WM_ACTIVATEAPP:
                    // another app took over
                    if (wParam == 0 && Armed()) _running = false;
                    break;
                // The first move, and any move before Armed, resets the reference; afterwards a
                // move of more than 30 px on either axis ends the screensaver.
                case WM_MOUSEMOVE:
                    Win32.GetCursorPos(out var p);
                    if (!_cursorInit || !Armed()) { _cursor0 = p; _cursorInit = true; }
                    else if (Math.Abs(p.X - _cursor0.X) > 30 || Math.Abs(p.Y - _cursor0.Y) > 30)
                        _running = false;
                    return 0;
            }
        }
        else if (_o.Mode == Mode.Window && msg == WM_KEYDOWN)
        {
            // The switch handles Esc and E; the checks after it still run for every key, E
            // included.
            int key = (int)wParam;
            switch (key)
            {
                case 27: _running = false; return 0;                        // Esc closes
                case 69: // E: trigger an event so you can see one right away
                    string[] cycle = ["turtle", "manta", "shark", "whale", "baitball"];
                    // The index rises on each press and wraps over the five names, so presses go
                    // turtle, manta, shark, whale, baitball, then start again.
                    _aq.Events.Trigger(cycle[_evt++ % cycle.Length], _aq.Time, _aq.School);
                    break;
            }
            // When the feed key is S, feeding wins and the statistics do not toggle.
            if (key == _s.FeedKey && key != 0) { if ((lParam & (1L << 30)) == 0) Feed(); }
            else if (key == 83) _s.ShowStats = !_s.ShowStats;      // S: statistics
            if (key == 84) _aq.Text.ShowNow(_aq.School); // T: show the tank's text now
            // N cycles night, day, dusk, night; any other time mode goes to night.
            if (key == 78) _s.Time = _s.Time == TimeMode.AlwaysNight ? TimeMode.AlwaysDay
                : _s.Time == TimeMode.AlwaysDay ? TimeMode.AlwaysDusk : TimeMode.AlwaysNight; // N: cycle day, sunset, night
        }
        // Everything, including handled keys that did not return, also gets default processing.
        return DefWindowProcW(hwnd, msg, wParam, lParam);
    }

    // ------------------------------------------------------------------ snapshot mode

    private void RunSnapshot()
    {
        // "display" is ignored here, since there is no window to follow.
        string? adapterName = Environment.GetEnvironmentVariable("REEF_ADAPTER");
        if (!string.IsNullOrEmpty(adapterName) && adapterName != "display")
            Gpu.PreferAdapter = adapterName;
        _g = new Gpu();
        int w = _o.Width, h = _o.Height;
        // One monitor by default; a layout string (e.g. "1440x2560,2560x1440")
        // renders a multi-monitor wall.
        _monitors = _o.Layout == null
            ? [new MonitorInfo("SNAP", new RECT { Right = w, Bottom = h }, true)]
            : Monitors.Parse(_o.Layout);
        // A layout is moved so its union's top-left becomes the origin and the canvas takes the
        // union's size: a union from x -1440 to 2560 gives a 4000-wide canvas with every box
        // shifted right by 1440.
        if (_o.Layout != null)
        {
            var u = Monitors.Union(_monitors);
            w = u.Width; h = u.Height;
            _monitors = _monitors.Select(m => m with
            {
                Bounds = new RECT { Left = m.Bounds.Left - u.Left, Top = m.Bounds.Top - u.Top,
                                    Right = m.Bounds.Right - u.Left, Bottom = m.Bounds.Bottom - u.Top }
            }).ToList();
        }
        // Hours before 5 or after 21 give night, after 17.5 dusk, otherwise day: 19 is dusk, 12 is
        // day, 22 is night.
        if (_o.Hour != null)
            _s.Time = _o.Hour.Value < 5f || _o.Hour.Value > 21f
                ? TimeMode.AlwaysNight : _o.Hour.Value > 17.5f ? TimeMode.AlwaysDusk : TimeMode.AlwaysDay;
        if (_o.Quality != null)
        {
            var lq = _o.Quality.ToLowerInvariant();
            // The names map to levels 1, 4, 7 and 10; anything else is parsed as a number, and
            // otherwise the level stays as it was.
            _s.QualityLevel = lq switch { "low" => 1, "medium" => 4, "high" => 7, "ultra" => 10, _ => int.TryParse(_o.Quality, out int q) ? q : _s.QualityLevel };
        }
        if (_o.Text != null)
        {
            _s.Text.Message = _o.Text;
            // Modes are matched as substrings of one lower-cased string, "floating" by default:
            // "glass,clock" turns on only the glass and clock modes.
            string tm = (_o.TextModes ?? "floating").ToLowerInvariant();
            _s.Text.Floating = tm.Contains("float"); _s.Text.Glass = tm.Contains("glass");
            _s.Text.FishSchool = tm.Contains("fish"); _s.Text.Bubbles = tm.Contains("bubble");
            _s.Text.Sand = tm.Contains("sand"); _s.Text.Marquee = tm.Contains("marquee");
            _s.Text.Clock = tm.Contains("clock"); _s.Text.Date = tm.Contains("date");
        }
        var sw = Stopwatch.StartNew();
        _r = new Renderer(_g);
        _r.Quality = QualityLevel.Pick(_s, _g, w, h);
        // An explicit scale overrides the one the quality tier chose.
        if (_o.Scale != null) _r.Quality.RenderScale = _o.Scale.Value;
        _r.CreateShaders();
        Log.Write($"snapshot gpu {_g.AdapterName}; shaders {sw.ElapsedMilliseconds} ms");

        _aq = new Aquarium(_s, _o.Seed);
        _aq.Layout(_monitors, w, h, _r.Quality.RenderScale);
        _r.LoadContent(_aq);
        Log.Write($"content {sw.ElapsedMilliseconds} ms");
        _r.Resize(w, h);
        // The scene warms for a second before the event starts.
        if (_o.Event != null)
        {
            _aq.Warmup(1f);
            _aq.Events.Trigger(_o.Event, _aq.Time, _aq.School);
        }
        if (_o.Text != null) _aq.Text.ShowNow(_aq.School);
        // The debug feed drops food twice after a short warm-up.
        if (Options.Debug.Contains("feed"))
        {
            _aq.Warmup(1f);
            _aq.Feed();
            _aq.Feed();
        }
        // The main warm-up, for the time the options ask.
        _aq.Warmup(_o.Warm);
        // an event is shown well under way, not at its very start
        if (_o.Event != null && _aq.Events.Active.Count > 0)
        {
            // Steps in 1/15 s until the first active visitor is 45% through, or until no event is
            // active.
            var visitor = _aq.Events.Active[0];
            while (visitor.T < 0.45f && _aq.Events.Active.Count > 0) _aq.Update(1f / 15f);
        }

        // The staging texture matches the target's size and format and is the one the CPU can
        // read.
        var target = RenderTarget.Create(_g, w, h, Format.B8G8R8A8_UNorm, 1, true, false, 1);
        var stagingDesc = new Texture2DDescription(Format.B8G8R8A8_UNorm, (uint)w, (uint)h, 1, 1,
            BindFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read, 1, 0, ResourceOptionFlags.None);
        var staging = _g.Device.CreateTexture2D(stagingDesc);
        // Without an output path the image goes to reef.png in the temporary folder.
        string outPath = _o.OutPath ?? Path.Combine(Path.GetTempPath(), "reef.png");
        string bench = "";

        // Reading the frame back waits until the GPU has finished it.
        void WaitForGpu()
        {
            // Mapping for read blocks until the copy, and with it all earlier GPU work, has
            // finished.
            _g.Ctx.CopyResource(staging, target.Texture);
            _g.Ctx.Map(staging, 0, MapMode.Read, MapFlags.None);
            _g.Ctx.Unmap(staging, 0);
        }

        // Ten unmeasured frames come first, then the requested count is timed with a flush after
        // each and a wait at the end: 500 frames in 2000 ms gives bench_ms=4.00 and fps=250.0.
        if (_o.Bench > 0)
        {
            for (int i = 0; i < 10; i++)
            {
                _aq.Update(1f / 60);
                _r.Render(_aq, target.Rtv);
            }
            WaitForGpu();
            var timer = Stopwatch.StartNew();
            for (int i = 0; i < _o.Bench; i++)
            {
                _aq.Update(1f / 60);
                _r.Render(_aq, target.Rtv);
                _g.Ctx.Flush();
            }
            WaitForGpu();
            double ms = timer.Elapsed.TotalMilliseconds / _o.Bench;
            bench = $"bench_ms={ms:F2} fps={1000 / ms:F1} frames={_o.Bench}\n";

            // per-pass times, averaged over five profiled frames, in the order they first appear
            var passes = new Dictionary<string, double>();
            var order = new List<string>();
            // Five profiled frames are parsed as name=value lines, and each value is divided by
            // five. A pass missing from some frames therefore averages lower, and the output keeps
            // first-seen order.
            for (int i = 0; i < 5; i++)
            {
                _r.Profiler.Active = true;
                _aq.Update(1f / 60);
                _r.Render(_aq, target.Rtv);
                foreach (string line in _r.Profiler.Report().Split('\n', StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] kv = line.Split('=');
                    if (kv.Length == 2 && double.TryParse(kv[1], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out double v))
                    {
                        if (!passes.ContainsKey(kv[0])) { passes[kv[0]] = 0; order.Add(kv[0]); }
                        passes[kv[0]] += v / 5;
                    }
                }
                _r.Profiler.Active = false;
            }
            foreach (string name in order) bench += $"{name}={passes[name]:F2}\n";
            Log.Write($"bench {w}x{h}: {ms:F2} ms/frame ({1000 / ms:F1} fps)");
        }
        if (Options.Debug.Contains("stats"))
        {
            // Fixed sample timings feed the overlay here, so it can be seen in a snapshot without
            // a live loop.
            _s.ShowStats = true; _cw = w; _ch = h; _hz = 144;
            for (int f = 0; f < 30; f++)
            {
                _aq.Update(1f / 60);
                _r.Render(_aq, target.Rtv);
                // the last frame lands a second later, so the overlay refreshes
                UpdateOnScreenStats(f / 60.0 + (f == 29 ? 1 : 0), 1f / 60, 0.4, 1.1, 2.0, 144, 1);
            }
            _aq.Update(1e-4f);
        }
        // The first frame is rendered as warmed; each later one advances by 1/Fps.
        for (int f = 0; f < _o.Frames; f++)
        {
            if (f > 0) _aq.Update(1f / _o.Fps);
            _r.Render(_aq, target.Rtv);
            _g.Ctx.CopyResource(staging, target.Texture);
            var map = _g.Ctx.Map(staging, 0, MapMode.Read, MapFlags.None);
            var pixels = new byte[w * h * 4];
            for (int row = 0; row < h; row++)
                Marshal.Copy(map.DataPointer + (nint)(row * (long)map.RowPitch), pixels, row * w * 4, w * 4);
            _g.Ctx.Unmap(staging, 0);
            // The alpha channel is forced opaque in every pixel before saving.
            for (int i = 3; i < pixels.Length; i += 4) pixels[i] = 255;
            // With more than one frame, files get a three-digit suffix such as reef_000.png in the
            // output's folder.
            string file = _o.Frames > 1
                ? Path.Combine(Path.GetDirectoryName(outPath)!, Path.GetFileNameWithoutExtension(outPath) + $"_{f:D3}.png")
                : outPath;
            new RawImage(pixels, w, h).SavePng(file);
        }
        Log.Write($"snapshot done {sw.ElapsedMilliseconds} ms: {_r.Stats}");
        // A sidecar text file next to the image holds the benchmark figures, GPU, quality,
        // renderer stats, total time and the scene's hour.
        File.WriteAllText(outPath + ".txt", bench
            + $"gpu={_g.AdapterName}\nquality={_r.Quality.Name} scale={_r.Quality.RenderScale} msaa={_r.Quality.Msaa}\n{_r.Stats}\ntotal_ms={sw.ElapsedMilliseconds}\nhour={_aq.Hour}\n");
        staging.Dispose();
        target.Dispose();
    }

    // ------------------------------------------------------------------ live setting changes

    /// <summary>Ask the wallpaper loop to rebuild the scene before its next frame.</summary>
    public void RequestRebuild() => _rebuildRequested = true;

    /// <summary>
    /// Comparing JSON text compares settings by value, nested collections included.
    /// </summary>
    private static string Json(object o) => System.Text.Json.JsonSerializer.Serialize(o);

    // Settings that change what is built, not just how it is shown: any change needs a rebuild.
    private static string StructureKey(ReefSettings x) => Json(new object[]
    {
        x.QualityLevel, x.FishDensity, x.Species, x.MyFish, x.ReefSeed, x.RenderScale, x.AdaptiveResolution,
        x.Shadows, x.LightShafts, x.Bloom, x.CoralDensity, x.ShadowResolution, x.ShadowFilter, x.ShadowSoftness,
        x.ShadowStrength, x.FishShadows, x.PlantShadows, x.Antialiasing, x.BezelPixels, x.Projection.ToString(),
        x.CurveDegrees, x.FieldOfView, x.Bubbles, x.MarineSnow,
    });

    /// <summary>
    /// Reads the settings file again and applies it without restarting. Returns false
    /// when the wallpaper has to relaunch instead (other screens or another GPU).
    /// </summary>
    private bool ApplySettingsLive()
    {
        // A settings file that fails to load leaves the current settings and keeps running.
        ReefSettings n;
        try { n = ReefSettings.Load(_o.SettingsPath); }
        catch (Exception e) { Log.Write("settings reload: " + e.Message); return true; }

        // Changing the screens or the GPU choice needs a new window and device, so the wallpaper
        // relaunches instead.
        bool screens = Json(n.Screens) != Json(_s.Screens) || n.GpuChoice != _s.GpuChoice;
        bool structure = StructureKey(n) != StructureKey(_s);
        bool text = Json(n.Text) != Json(_s.Text);
        bool sound = n.Sound != _s.Sound || Math.Abs(n.Volume - _s.Volume) > 0.001f;

        // copied into the object the scene already holds
        foreach (var p in typeof(ReefSettings).GetProperties())
            if (p.CanWrite && p.CanRead) p.SetValue(_s, p.GetValue(n));

        // Every readable and writable property has already been copied into the shared settings.
        // After a relaunch nothing else runs; otherwise a structural change rebuilds, which also
        // picks up text, text alone only relays out, and sound restarts on its own.
        if (screens && _o.Mode == Mode.Wallpaper)
        {
            Log.Write("settings: screens changed - relaunching wallpaper");
            RestartWallpaper();
            return false;
        }
        if (structure)
        {
            Log.Write("settings: rebuilding the scene");
            Rebuild();
        }
        else if (text) _aq.Relayout(_monitors, _cw, _ch, _r.Quality.RenderScale);
        if (sound) RestartSound();
        Log.Write("settings applied live");
        return true;
    }

    /// <summary>
    /// Any existing sound is always disposed, then started again only under the same conditions
    /// InitGraphics uses.
    /// </summary>
    private void RestartSound()
    {
        _sound?.Dispose(); _sound = null;
        if (!_s.Sound || _o.Mode == Mode.Preview || (_o.Mode == Mode.Full && !_s.SoundInScreensaver)) return;
        try { _sound = new Ambience(_s.Volume); _sound.Start(); }
        catch (Exception e) { Log.Write("sound: " + e.Message); }
    }

    /// <summary>
    /// Rebuilds the device-dependent state (content GPU objects + the quality tier) and
    /// the scene from the same seed, at the current size — without closing the window,
    /// killing the wallpaper, or disturbing the tray.
    /// </summary>
    private void Rebuild()
    {
        // Render targets are unbound before the old renderer is disposed. Everything is then
        // created again in the same order as InitGraphics, at the current size and monitors and
        // with the same seed, while the swap chain and back buffer stay. The event handler is
        // subscribed again on the new scene's events.
        var sw = Stopwatch.StartNew();
        _g.Ctx.OMSetRenderTargets([], null);
        _r?.Dispose(); // releases every mesh/shader/texture the renderer owns
        _r = new Renderer(_g);
        _r.Quality = QualityLevel.Pick(_s, _g, _cw, _ch);
        _r.CreateShaders();
        _aq = new Aquarium(_s, _o.Seed);
        _aq.Layout(_monitors, _cw, _ch, _r.Quality.RenderScale);
        _r.LoadContent(_aq);
        _r.Resize(_cw, _ch);
        _aq.Warmup(2); // a settled scene, not a slideshow of the opening poses
        _aq.Events.Started += id => _sound?.OnEvent(id);
        Log.Write($"rebuilt at quality {_r.Quality.Name} in {sw.ElapsedMilliseconds} ms");
    }

    // ------------------------------------------------------------------ on-screen stats

    private void UpdateOnScreenStats(double now, float dt, double sim, double render, double present, int hz, uint interval)
    {
        // Disabled or in the preview: the lines are cleared once and the measuring window is
        // closed.
        if (!_s.ShowStats || _o.Mode == Mode.Preview)
        {
            if (_aq.Text.StatsLines.Length > 0) _aq.Text.StatsLines = [];
            _osStart = -1;
            return;
        }
        // The first call after enabling opens a new window.
        if (_osStart < 0) { _osStart = now; _osFrames = 0; _osWorst = 0; _osSim = 0; _osCpu = 0; }
        _osFrames++;
        _osWorst = Math.Max(_osWorst, dt);
        _osSim += sim; _osCpu += render;
        double elapsed = now - _osStart;
        // Once lines exist, they refresh at most every half second; the very first call publishes
        // at once.
        if (elapsed < 0.5 && _aq.Text.StatsLines.Length > 0) return;

        // Frames over elapsed time: 45 frames in 0.75 s shows 60 FPS.
        double fps = _osFrames / Math.Max(elapsed, 0.001);
        double gpu = _r.FrameTimer?.Ms ?? 0;
        var q = _r.Quality;
        // With an interval above 1 this shows the paced rate instead: 144 Hz at interval 2 reads
        // "72 fps target".
        string refresh = interval <= 1 ? $"{hz} Hz" : $"{hz / (double)interval:0} fps target";
        int canvasW = (int)(_cw * q.RenderScale), canvasH = (int)(_ch * q.RenderScale);
        string canvas = $"{canvasW}x{canvasH} ({q.RenderScale * 100:0}%)  quality {q.Level}  MSAA {q.Msaa}x";
        if (_monitors != null && _monitors.Count > 1)
        {
            // Pixels actually drawn scale with the square of the render scale: two 2560x1440
            // screens at 0.8 give 7.37 × 0.64 ≈ 4.7 MP.
            double mp = _monitors.Sum(m => (double)m.Bounds.Width * m.Bounds.Height)
                         * q.RenderScale * q.RenderScale / 1e6;
            canvas = $"{_monitors.Count} screens, {mp:0.0} MP drawn  (canvas {canvasW}x{canvasH}, {q.RenderScale * 100:0}%)  quality {q.Level}  MSAA {q.Msaa}x";
        }
        _aq.Text.StatsLines = [
            $"{fps,5:0} FPS   {1000.0 / Math.Max(fps, 0.01),5:0.0} ms   worst {_osWorst * 1000,5:0.0} ms   ({refresh})",
            $"GPU {(gpu > 0 ? gpu.ToString("0.0").PadLeft(5) : "  ...")} ms   CPU sim {_osSim / _osFrames,4:0.0} ms   draw {_osCpu / _osFrames,4:0.0} ms",
            _g.AdapterName ?? "",
            canvas,
            $"shadows {(q.ShadowSize > 0 ? q.ShadowSize + "px" : "off")}  rays {(q.GodRaySteps > 0 ? q.GodRaySteps + " steps" : "off")}  bloom {(q.Bloom ? "on" : "off")}",
            $"{_aq.School.Fish.Count} fish   {_r.DrawnInstances} reef pieces drawn" ];
        // fresh window: measurement runs from here
        _osStart = now; _osFrames = 0; _osWorst = 0; _osSim = 0; _osCpu = 0;
    }

    // ------------------------------------------------------------------ public controls

    public void SetShowStats(bool on) => _s.ShowStats = on;
    /// <summary>Queue a feed for the loop; at most four are served in one frame.</summary>
    public void Feed() => Interlocked.Increment(ref _feedRequests);
    /// <summary>
    /// Resetting the check time applies the change on the next wallpaper frame instead of up to
    /// half a second later.
    /// </summary>
    public void SetTrayPaused(bool paused)
    {
        _trayPaused = paused;
        _lastPauseCheck = -1;
    }
    /// <summary>Stop and start again on a fresh desktop window (when the display layout changed).</summary>
    public void RestartWallpaper()
    {
        // The loop ends, and Dispose launches the replacement process.
        _restartWallpaper = true;
        _running = false;
    }
    /// <summary>The settings window wrote a change itself; the watcher must not replay it.</summary>
    public void IgnoreNextSettingsChange() => _ignoreSettingsChange = true;

    /// <summary>
    /// Reads the last-write time of ReefSettings.FilePath; any exception gives default(DateTime).
    /// </summary>
    private static DateTime SettingsStamp()
    {
        try { return File.GetLastWriteTimeUtc(ReefSettings.FilePath); } catch { return default; }
    }

    public void Stop() => _running = false;

    /// <summary>
    /// Sound, renderer, view and swap chain go before the device they were created on. Each handle
    /// is removed from the map before DestroyWindow, so its destruction messages get default
    /// processing.
    /// </summary>
    public void Dispose()
    {
        _sound?.Dispose();
        _r?.Dispose();
        _backRtv?.Dispose();
        _swap?.Dispose();
        _g?.Dispose();
        if (_hwnd != 0)
        {
            s_hosts.TryRemove(_hwnd, out _);
            DestroyWindow(_hwnd);
            foreach (var cov in _covers.ToArray()) { s_hosts.TryRemove(cov, out _); DestroyWindow(cov); }
            _covers.Clear();
        }
        // Raises the cursor counter until it is non-negative again, undoing the hiding done at
        // creation.
        if (_o.Mode == Mode.Full) { do { } while (ShowCursor(true) < 0); }
        if (_o.Mode == Mode.Wallpaper)
        {
            // The release may throw when the mutex is not owned, and that is ignored; the event is
            // disposed with it.
            try { _mutex?.ReleaseMutex(); } catch { }
            _wallStop?.Dispose();
        }
        _mutex?.Dispose();
        if (_o.Mode == Mode.Wallpaper)
        {
            _tray?.Dispose();
            // A restart launches the same executable with /wallpaper after the mutex is released,
            // so the new copy can take it; without a restart, a wallpaper that had a window
            // restores the desktop.
            if (_restartWallpaper)
            {
                // A display change: start a fresh wallpaper process.
                try
                {
                    // Started directly, without the shell; a failure to start is only logged.
                    Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "/wallpaper") { UseShellExecute = false });
                }
                catch (Exception e) { Log.Write("wallpaper restart: " + e.Message); }
            }
            else if (_hwnd != 0) Wallpaper.RestoreDesktop();
        }
    }
}
