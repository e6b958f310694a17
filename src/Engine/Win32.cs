using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Reef.Engine;

/// <summary>A rectangle in pixels, right and bottom exclusive.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct RECT
{
    public int Left, Top, Right, Bottom;
    public readonly int Width => Right - Left;
    public readonly int Height => Bottom - Top;
    public override readonly string ToString() => $"{Width}x{Height}@{Left},{Top}";
}

[StructLayout(LayoutKind.Sequential)]
public struct POINT { public int X, Y; }

public delegate nint WndProc(nint hwnd, uint msg, nint wParam, nint lParam);

/// <summary>
/// The Windows API the program uses: constants, structs and small helpers here; the entry points
/// themselves are declared in the native half of this class.
/// </summary>
public static partial class Win32
{
    public const uint WM_DESTROY = 0x0002, WM_SIZE = 0x0005, WM_CLOSE = 0x0010,
        WM_QUIT = 0x0012, WM_ERASEBKGND = 0x0014, WM_ACTIVATEAPP = 0x001C, WM_SETCURSOR = 0x0020,
        WM_DISPLAYCHANGE = 0x007E, WM_KEYDOWN = 0x0100, WM_SYSKEYDOWN = 0x0104, WM_SYSCOMMAND = 0x0112,
        WM_MOUSEMOVE = 0x0200, WM_LBUTTONDOWN = 0x0201, WM_RBUTTONDOWN = 0x0204, WM_MBUTTONDOWN = 0x0207,
        WM_MOUSEWHEEL = 0x020A;
    public const int SM_CXSCREEN = 0, SM_CYSCREEN = 1, SM_XVIRTUALSCREEN = 76, SM_YVIRTUALSCREEN = 77,
        SM_CXVIRTUALSCREEN = 78, SM_CYVIRTUALSCREEN = 79;
    public const uint PM_REMOVE = 1;
    public const int SC_SCREENSAVE = 0xF140;
    public const nint HWND_BOTTOM = 1;
    public const int RGN_OR = 2;
    public const int BLACK_BRUSH = 4;
    private const int VREFRESH = 116;
    private const uint MONITOR_DEFAULTTONEAREST = 2;

    [StructLayout(LayoutKind.Sequential)]
    public struct MSG
    {
        public nint Hwnd;
        public uint Message;
        public nint WParam, LParam;
        public uint Time;
        public POINT Pt;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WNDCLASSEX
    {
        public uint cbSize, style;
        public nint lpfnWndProc;
        public int cbClsExtra, cbWndExtra;
        public nint hInstance, hIcon, hCursor, hbrBackground;
        public string? lpszMenuName;
        public string lpszClassName;
        public nint hIconSm;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MONITORINFOEX
    {
        public uint cbSize;
        public RECT rcMonitor, rcWork;
        public uint dwFlags;   // 1: the primary monitor
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szDevice;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SYSTEM_POWER_STATUS
    {
        public byte ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
        public int BatteryLifeTime, BatteryFullLifeTime;
    }

    public delegate bool EnumWindowsProc(nint hwnd, nint lParam);
    public delegate bool MonitorEnumProc(nint monitor, nint hdc, ref RECT rect, nint data);

    /// <summary>
    /// Sleeps to within a fraction of a millisecond: whole-millisecond sleeps while more than two
    /// remain, then a spin.
    /// </summary>
    public static void PreciseSleep(double ms)
    {
        long end = Stopwatch.GetTimestamp() + (long)(ms * Stopwatch.Frequency / 1000);
        for (long left; (left = end - Stopwatch.GetTimestamp()) > 0;)
        {
            double leftMs = left * 1000.0 / Stopwatch.Frequency;
            if (leftMs > 2) Thread.Sleep((int)(leftMs - 1));
            else Thread.SpinWait(50);
        }
    }

    public static string ClassName(nint hwnd)
    {
        var sb = new StringBuilder(256);
        return GetClassNameW(hwnd, sb, sb.Capacity) > 0 ? sb.ToString() : "";
    }

    /// <summary>The refresh rate of a display device, or the primary display's for null; 0 when unknown.</summary>
    private static int DeviceRefresh(string? device)
    {
        nint dc = CreateDCW("DISPLAY", device, null, 0);
        if (dc == 0) return 0;
        try { return GetDeviceCaps(dc, VREFRESH); }
        finally { DeleteDC(dc); }
    }

    public static int RefreshRate() => DeviceRefresh(null);

    /// <summary>The highest refresh rate among the monitors.</summary>
    public static int FastestRefreshRate() =>
        Monitors.Enumerate(false).Select(m => DeviceRefresh(m.Name)).DefaultIfEmpty(RefreshRate()).Max();

    public static int RefreshRateOfWindow(nint hwnd)
    {
        string device = MonitorDeviceOfWindow(hwnd);
        return device.Length > 0 ? DeviceRefresh(device) : 0;
    }

    /// <summary>The device name ("\\.\DISPLAY1") of the monitor showing most of the window, or "".</summary>
    public static string MonitorDeviceOfWindow(nint hwnd)
    {
        var mi = new MONITORINFOEX { cbSize = (uint)Marshal.SizeOf<MONITORINFOEX>() };
        nint mon = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
        return mon != 0 && GetMonitorInfoW(mon, ref mi) ? mi.szDevice ?? "" : "";
    }

    public static bool OnBattery() => GetSystemPowerStatus(out var p) && p.ACLineStatus == 0;

    /// <summary>Raises the render thread's priority and asks the compositor for multimedia scheduling.</summary>
    public static void RequestSmoothScheduling()
    {
        Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
        DwmEnableMMCSS(true);
    }
}
