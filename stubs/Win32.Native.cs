// Stand-in for the Windows API entry points that Win32 declares (user32, gdi32, kernel32, winmm,
// dwmapi), which aren't here. Windows are numbered handles keeping the rectangles they were given,
// and a WinForms control's handle (the settings preview panel) answers through that control. The
// desktop has one "Progman" window; the monitors come from REEF_SCREENS (--layout syntax, default
// one 1920x1080) at 60 Hz; the machine is on AC power. PeekMessageW delivers the scripted input of
// REEF_INPUT (key names or codes, "move" for a mouse move, comma or semicolon separated; each item
// a second after the one before, the first a second after the first window is created; a blank
// item waits) to the focused window, or else the first window created, on that window's thread.
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Reef.Engine;

public static partial class Win32
{
    /// <summary>
    /// Window state lives in tables under one lock; a class procedure runs only when
    /// DispatchMessageW, SendMessageTimeoutW, a resize or DestroyWindow calls it directly on the
    /// caller's thread, never through a queue as in Windows.
    /// </summary>
    private sealed class Window
    {
        public string Class = "", Title = "";
        public RECT Rect;   // relative to the parent
        public nint Parent;
        public int Thread;
    }

    private static readonly object s_gate = new();
    private static readonly Dictionary<nint, Window> s_windows = [];
    private static readonly Dictionary<string, WndProc> s_classes = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<nint, List<RECT>> s_regions = [];
    private static readonly List<MonitorInfo> s_screens = Monitors.Parse(Environment.GetEnvironmentVariable("REEF_SCREENS") ?? "1920x1080");
    private static readonly string[] s_input = (Environment.GetEnvironmentVariable("REEF_INPUT") ?? "").Split(',', ';');
    private static nint s_next = 0x10000, s_focus, s_foreground, s_first, s_cursor;
    private static long s_inputDue;
    private static int s_inputNext, s_cursorCount;
    private static POINT s_cursorPos;

    static Win32()
    {
        s_windows[NewHandle()] = new Window { Class = "Progman", Title = "Program Manager", Rect = Monitors.Union(s_screens) };
    }

    private static nint NewHandle() { lock (s_gate) return s_next += 4; }

    /// <summary>A window's rectangle on the screen; a control answers with its client area at 0,0.</summary>
    private static bool ScreenRect(nint h, out RECT r)
    {
        lock (s_gate)
        {
            if (s_windows.TryGetValue(h, out var w))
            {
                ScreenRect(w.Parent, out var p);
                r = new RECT { Left = p.Left + w.Rect.Left, Top = p.Top + w.Rect.Top, Right = p.Left + w.Rect.Right, Bottom = p.Top + w.Rect.Bottom };
                return true;
            }
        }
        r = default;
        if (h == 0 || Control.FromHandle(h) is not { IsDisposed: false } c) return false;
        r = new RECT { Right = c.ClientSize.Width, Bottom = c.ClientSize.Height };
        return true;
    }

    /// <summary>Calls the window's class procedure, or the default one.</summary>
    private static nint Send(nint h, uint msg, nint wParam, nint lParam)
    {
        WndProc? proc = null;
        lock (s_gate)
            if (s_windows.TryGetValue(h, out var w)) s_classes.TryGetValue(w.Class, out proc);
        return proc != null ? proc(h, msg, wParam, lParam) : DefWindowProcW(h, msg, wParam, lParam);
    }

    private static bool Place(nint h, int x, int y, int width, int height)
    {
        bool resized;
        lock (s_gate)
        {
            if (!s_windows.TryGetValue(h, out var win)) return false;
            resized = win.Rect.Width != width || win.Rect.Height != height;
            win.Rect = new RECT { Left = x, Top = y, Right = x + width, Bottom = y + height };
        }
        if (resized) Send(h, WM_SIZE, 0, (height << 16) | (width & 0xFFFF));
        return true;
    }

    // ---- kernel32, winmm, dwmapi

    public static nint GetModuleHandleW(string? name) => 0x400000;   // where an exe's image loads
    public static uint timeBeginPeriod(uint ms) => 0;
    public static uint timeEndPeriod(uint ms) => 0;
    public static int DwmEnableMMCSS(bool on) => 0;

    /// <summary>Waits for the next 60 Hz composition.</summary>
    public static int DwmFlush()
    {
        double period = 1000.0 / 60, now = Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency;
        PreciseSleep(period - now % period);
        return 0;
    }

    public static bool GetSystemPowerStatus(out SYSTEM_POWER_STATUS s)
    {
        s = new SYSTEM_POWER_STATUS { ACLineStatus = 1, BatteryFlag = 128, BatteryLifePercent = 255, BatteryLifeTime = -1, BatteryFullLifeTime = -1 };
        return true;
    }

    // ---- windows and classes

    public static ushort RegisterClassExW(ref WNDCLASSEX wc)
    {
        lock (s_gate)
        {
            if (s_classes.ContainsKey(wc.lpszClassName)) return 0;   // already registered
            s_classes[wc.lpszClassName] = Marshal.GetDelegateForFunctionPointer<WndProc>(wc.lpfnWndProc);
            return (ushort)(0xC000 + s_classes.Count);
        }
    }

    /// <summary>
    /// No WM_NCCREATE or WM_CREATE is sent, unlike Windows, and the style and extended style are
    /// ignored.
    /// </summary>
    public static nint CreateWindowExW(int exStyle, string className, string title, int style, int x, int y, int w, int h,
        nint parent, nint menu, nint instance, nint param)
    {
        lock (s_gate)
        {
            if (!s_classes.ContainsKey(className)) return 0;
            nint hwnd = NewHandle();
            s_windows[hwnd] = new Window { Class = className, Title = title, Parent = parent, Thread = Environment.CurrentManagedThreadId,
                                           Rect = new RECT { Left = x, Top = y, Right = x + w, Bottom = y + h } };
            if (s_first == 0) { s_first = hwnd; s_inputDue = Stopwatch.GetTimestamp() + Stopwatch.Frequency; }
            return hwnd;
        }
    }

    public static bool DestroyWindow(nint h)
    {
        lock (s_gate) if (!s_windows.ContainsKey(h)) return false;
        // Only WM_DESTROY is sent, and child windows stay in the table, whereas Windows also
        // destroys the children and sends WM_NCDESTROY.
        Send(h, WM_DESTROY, 0, 0);
        lock (s_gate) s_windows.Remove(h);
        return true;
    }

    /// <summary>
    /// Every message gets 0, so WM_CLOSE, for one, does not destroy the window as it does in
    /// Windows.
    /// </summary>
    public static nint DefWindowProcW(nint hwnd, uint msg, nint wParam, nint lParam) => 0;
    public static bool IsWindow(nint h) => ScreenRect(h, out _);
    public static bool GetWindowRect(nint h, out RECT r) => ScreenRect(h, out r);

    public static bool GetClientRect(nint h, out RECT r)
    {
        bool ok = ScreenRect(h, out var s);
        r = new RECT { Right = s.Width, Bottom = s.Height };
        return ok;
    }

    /// <summary>Windows here have no frame, so the client rectangle is the window's.</summary>
    public static bool AdjustWindowRectEx(ref RECT r, int style, bool menu, int exStyle) => true;

    public static bool MoveWindow(nint h, int x, int y, int width, int height, bool repaint) => Place(h, x, y, width, height);
    /// <summary>
    /// The flags and the insert-after handle are ignored: the window always moves and resizes, even
    /// with SWP_NOMOVE or SWP_NOSIZE.
    /// </summary>
    public static bool SetWindowPos(nint h, nint after, int x, int y, int width, int height, uint flags) => Place(h, x, y, width, height);

    public static bool ScreenToClient(nint h, ref POINT p)
    {
        if (!ScreenRect(h, out var r)) return false;
        p.X -= r.Left; p.Y -= r.Top;
        return true;
    }

    public static int GetClassNameW(nint h, StringBuilder name, int max)
    {
        lock (s_gate)
        {
            if (!s_windows.TryGetValue(h, out var w)) return 0;
            name.Append(w.Class.Length < max ? w.Class : w.Class.Substring(0, max - 1));
            return name.Length;
        }
    }

    public static nint FindWindowW(string? className, string? title) => FindWindowExW(0, 0, className, title);

    /// <summary>The next child of parent (0: the top-level windows) after the given one that matches.</summary>
    public static nint FindWindowExW(nint parent, nint after, string? className, string? title)
    {
        lock (s_gate)
        {
            bool past = after == 0;
            foreach (var kv in s_windows)
            {
                if (!past) { past = kv.Key == after; continue; }
                var w = kv.Value;
                if (w.Parent == parent && (className == null || string.Equals(w.Class, className, StringComparison.OrdinalIgnoreCase))
                    && (title == null || w.Title == title)) return kv.Key;
            }
            return 0;
        }
    }

    public static bool EnumWindows(EnumWindowsProc proc, nint lParam)
    {
        nint[] top;
        lock (s_gate) top = s_windows.Where(kv => kv.Value.Parent == 0).Select(kv => kv.Key).ToArray();
        foreach (nint h in top)
            if (!proc(h, lParam)) break;
        return true;
    }

    public static nint GetForegroundWindow() { lock (s_gate) return s_windows.ContainsKey(s_foreground) ? s_foreground : 0; }

    public static bool SetForegroundWindow(nint h)
    {
        lock (s_gate)
        {
            if (!s_windows.ContainsKey(h)) return false;
            s_foreground = h;
            return true;
        }
    }

    public static nint SetFocus(nint h)
    {
        // Any handle is accepted, even one that is not a window, and no focus messages are sent;
        // PeekMessageW then falls back to the first window.
        lock (s_gate) { nint was = s_focus; s_focus = h; return was; }
    }

    // ---- messages

    /// <summary>
    /// Returns the next scripted input item once it is due, when its window belongs to this thread.
    /// </summary>
    public static bool PeekMessageW(out MSG msg, nint hwnd, uint min, uint max, uint remove)
    {
        // The hwnd filter and the message range are ignored, and only the scripted input comes
        // out.
        msg = default;
        lock (s_gate)
        {
            nint to = s_windows.ContainsKey(s_focus) ? s_focus : s_first;
            if (s_inputNext >= s_input.Length || !s_windows.TryGetValue(to, out var w) || w.Thread != Environment.CurrentManagedThreadId
                || Stopwatch.GetTimestamp() < s_inputDue) return false;
            string item = s_input[s_inputNext].Trim();
            if ((remove & PM_REMOVE) != 0) { s_inputNext++; s_inputDue = Stopwatch.GetTimestamp() + Stopwatch.Frequency; }
            msg = new MSG { Hwnd = to, Time = (uint)Environment.TickCount, Pt = s_cursorPos };
            if (item.Equals("move", StringComparison.OrdinalIgnoreCase))
            {
                s_cursorPos.X += 100;
                ScreenRect(to, out var r);
                msg.Message = WM_MOUSEMOVE;
                msg.Pt = s_cursorPos;
                msg.LParam = ((s_cursorPos.Y - r.Top) << 16) | ((s_cursorPos.X - r.Left) & 0xFFFF);
            }
            else if (item.Length > 0 && Enum.TryParse(item.Equals("Esc", StringComparison.OrdinalIgnoreCase) ? "Escape" : item, true, out Keys key))
            {
                msg.Message = WM_KEYDOWN;
                msg.WParam = (nint)key;
                msg.LParam = 1;   // one press, not a repeat
            }
            else return false;
            return true;
        }
    }

    /// <summary>
    /// No WM_CHAR is produced, whereas Windows turns character keys into WM_CHAR.
    /// </summary>
    public static bool TranslateMessage(ref MSG msg) => false;
    public static nint DispatchMessageW(ref MSG msg) => Send(msg.Hwnd, msg.Message, msg.WParam, msg.LParam);

    /// <summary>
    /// The timeout and flags are ignored, and the procedure runs on the calling thread, not on the
    /// window's thread.
    /// </summary>
    public static nint SendMessageTimeoutW(nint h, uint msg, nint wParam, nint lParam, uint flags, uint timeout, out nint result)
    {
        result = 0;
        if (!IsWindow(h)) return 0;
        result = Send(h, msg, wParam, lParam);
        return 1;
    }

    // ---- cursor

    public static nint LoadCursorW(nint instance, nint name) => NewHandle();
    public static nint LoadImageW(nint instance, nint name, uint type, int cx, int cy, uint flags) => NewHandle();
    public static bool GetCursorPos(out POINT p) { lock (s_gate) p = s_cursorPos; return true; }
    public static nint SetCursor(nint cursor) => Interlocked.Exchange(ref s_cursor, cursor);
    public static int ShowCursor(bool show) => show ? Interlocked.Increment(ref s_cursorCount) : Interlocked.Decrement(ref s_cursorCount);

    // ---- gdi32: regions, brushes, display devices

    public static nint CreateRectRgn(int left, int top, int right, int bottom)
    {
        nint h = NewHandle();
        lock (s_gate) s_regions[h] = [new RECT { Left = left, Top = top, Right = right, Bottom = bottom }];
        return h;
    }

    /// <summary>The union of two regions (RGN_OR, the only mode used); 1 empty, 2 one rectangle, 3 more.</summary>
    public static int CombineRgn(nint dest, nint a, nint b, int mode)
    {
        lock (s_gate)
        {
            if (!s_regions.TryGetValue(a, out var ra) || !s_regions.TryGetValue(b, out var rb) || !s_regions.ContainsKey(dest)) return 0;
            var u = ra.Concat(rb).Where(r => r.Width > 0 && r.Height > 0).ToList();
            s_regions[dest] = u;
            // The result counts rectangles, not shapes: two identical rectangles give 3, where
            // Windows reports 2, and an empty union gives 1.
            return Math.Min(3, u.Count + 1);
        }
    }

    public static bool DeleteObject(nint h) { lock (s_gate) return s_regions.Remove(h); }

    /// <summary>On success the window owns the region.</summary>
    public static int SetWindowRgn(nint h, nint rgn, bool redraw)
    {
        lock (s_gate)
        {
            if (!s_windows.ContainsKey(h) || !s_regions.Remove(rgn)) return 0;
            return 1;
        }
    }

    public static nint GetStockObject(int i) => 0x8000 + i;
    /// <summary>Windows here have no pixels to fill.</summary>
    public static int FillRect(nint hdc, ref RECT r, nint brush) => 1;

    public static nint CreateDCW(string driver, string? device, string? output, nint mode) =>
        device == null || s_screens.Any(m => m.Name == device) ? NewHandle() : 0;
    public static bool DeleteDC(nint dc) => true;
    public static int GetDeviceCaps(nint dc, int index) => index == VREFRESH ? 60 : 0;

    // ---- monitors

    public static int GetSystemMetrics(int index)
    {
        RECT p = s_screens[0].Bounds, v = Monitors.Union(s_screens);
        return index switch
        {
            SM_CXSCREEN => p.Width, SM_CYSCREEN => p.Height,
            SM_XVIRTUALSCREEN => v.Left, SM_YVIRTUALSCREEN => v.Top, SM_CXVIRTUALSCREEN => v.Width, SM_CYVIRTUALSCREEN => v.Height,
            _ => 0,
        };
    }

    public static bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc proc, nint data)
    {
        for (int i = 0; i < s_screens.Count; i++)
        {
            var r = s_screens[i].Bounds;
            if (!proc(i + 1, 0, ref r, data)) break;
        }
        return true;
    }

    public static bool GetMonitorInfoW(nint monitor, ref MONITORINFOEX mi)
    {
        if (monitor < 1 || monitor > s_screens.Count) return false;
        var m = s_screens[(int)monitor - 1];
        // The work area equals the monitor bounds, whereas Windows leaves out the taskbar.
        mi.rcMonitor = mi.rcWork = m.Bounds;
        mi.dwFlags = m.Primary ? 1u : 0;
        mi.szDevice = m.Name;
        return true;
    }

    /// <summary>The monitor showing most of the window; the primary when none shows any of it.</summary>
    public static nint MonitorFromWindow(nint h, uint flags)
    {
        // The flags are ignored, so MONITOR_DEFAULTTONULL still gets a monitor when none overlaps.
        if (!ScreenRect(h, out var r)) return 0;
        long Overlap(RECT b) => (long)Math.Max(0, Math.Min(r.Right, b.Right) - Math.Max(r.Left, b.Left))
                              * Math.Max(0, Math.Min(r.Bottom, b.Bottom) - Math.Max(r.Top, b.Top));
        int best = 0;
        for (int i = 1; i < s_screens.Count; i++)
            if (Overlap(s_screens[i].Bounds) > Overlap(s_screens[best].Bounds)) best = i;
        return best + 1;
    }
}
