/*
 * Finds the window to draw the desktop behind, detects other running instances through named
 * mutexes, and signals them to stop through a named event. It also reports whether another window
 * covers a whole monitor and writes a desktop setting back in order to restore it.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Reef.Engine;

public static class Wallpaper
{
    public const string StopEventName = @"Local\Valdaro.UltraAquarium.WallpaperStop";
    public const string MutexName = @"Local\Valdaro.UltraAquarium.Wallpaper";
    public const string SaverMutexName = @"Local\Valdaro.UltraAquarium.Saver";
    public const string PreviewMutexName = @"Local\Valdaro.UltraAquarium.Preview";

    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", CharSet = CharSet.Unicode)] private static extern bool SystemParametersInfoW(int action, int param, StringBuilder v, int winIni);
    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", CharSet = CharSet.Unicode)] private static extern bool SystemParametersInfoSet(int action, int param, string? v, int winIni);

    /// <summary>
    /// Each message waits at most 1000 ms. The callback keeps going after a match, so the WorkerW
    /// after the last top-level window holding SHELLDLL_DefView wins. Without one, a WorkerW child
    /// of Progman is used, and failing that Progman itself.
    /// </summary>
    public static nint FindHost()
    {
        var progman = Win32.FindWindowW("Progman", null);
        Win32.SendMessageTimeoutW(progman, 0x052C, 0xD, 1, 0, 1000, out _);
        Win32.SendMessageTimeoutW(progman, 0x052C, 0, 0, 0, 1000, out _);

        nint worker = 0;
        Win32.EnumWindows((top, _) =>
        {
            if (Win32.FindWindowExW(top, 0, "SHELLDLL_DefView", null) != 0)
                worker = Win32.FindWindowExW(0, top, "WorkerW", null);
            return true;
        }, 0);
        if (worker != 0) return worker;
        var legacy = Win32.FindWindowExW(progman, 0, "WorkerW", null);
        return legacy != 0 ? legacy : progman;
    }

    private static bool Exists(string name)
    {
        try
        {
            // A mutex that exists but may not be opened still counts as running, while any other
            // failure counts as not running.
            if (Mutex.TryOpenExisting(name, out var m)) { m.Dispose(); return true; }
        }
        catch (UnauthorizedAccessException) { return true; }
        catch { }
        return false;
    }

    public static bool IsRunning() => Exists(MutexName);
    public static bool SaverRunning() => Exists(SaverMutexName);
    public static bool PreviewRunning() => Exists(PreviewMutexName);
    public static void StopAll()
    {
        // Does nothing when no instance has created the event.
        if (EventWaitHandle.TryOpenExisting(StopEventName, out var e)) { e.Set(); e.Dispose(); }
    }

    /// <summary>
    /// Returns true when the foreground window is not self, not Progman, WorkerW or Shell_TrayWnd,
    /// and covers some monitor's whole bounds. For example, a window from 0,0 to 1920,1080 counts
    /// on a monitor with those same bounds.
    /// </summary>
    public static bool FullscreenAppActive(nint self)
    {
        var fg = Win32.GetForegroundWindow();
        if (fg == 0 || fg == self) return false;
        var cls = Win32.ClassName(fg);
        if (cls is "Progman" or "WorkerW" or "Shell_TrayWnd") return false;
        if (!Win32.GetWindowRect(fg, out var r)) return false;
        foreach (var m in Monitors.Enumerate(true))
            if (r.Left <= m.Bounds.Left && r.Top <= m.Bounds.Top && r.Right >= m.Bounds.Right && r.Bottom >= m.Bounds.Bottom)
                return true;
        return false;
    }

    public static void RestoreDesktop()
    {
        try
        {
            var path = new StringBuilder(1024);
            // Reads the current value into a 1024-character buffer, then passes it back through
            // the setter overload. Any exception is swallowed.
            SystemParametersInfoW(0x0073, path.Capacity, path, 0);
            SystemParametersInfoSet(20, 0, path.ToString(), 0);
        }
        catch
        {
        }
    }
}
