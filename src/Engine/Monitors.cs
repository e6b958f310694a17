using System.Runtime.InteropServices;

namespace Reef.Engine;

/// <summary>
/// One monitor: its GDI device name, its rectangle on the desktop, whether it is the primary,
/// and the stable id and readable label the settings remember it by.
/// </summary>
public sealed record MonitorInfo(string Name, RECT Bounds, bool Primary, string Id = "", string Label = "");

public static class Monitors
{
    /// <summary>
    /// Every monitor in the order Windows lists them. With stableIds the display configuration
    /// gives each its device path as Id and its EDID name as Label; otherwise, or where it has no
    /// answer, both come from the device name.
    /// </summary>
    public static List<MonitorInfo> Enumerate(bool stableIds)
    {
        var list = new List<MonitorInfo>();
        Win32.EnumDisplayMonitors(0, 0, (nint mon, nint _, ref RECT _, nint _) =>
        {
            var mi = new Win32.MONITORINFOEX { cbSize = (uint)Marshal.SizeOf<Win32.MONITORINFOEX>() };
            if (Win32.GetMonitorInfoW(mon, ref mi)) list.Add(new MonitorInfo(mi.szDevice, mi.rcMonitor, (mi.dwFlags & 1) != 0));
            return true;
        }, 0);
        var ids = stableIds ? DisplayIds.Query() : new();
        return list.Select(m =>
        {
            string shortName = m.Name.TrimStart('\\', '.');
            return ids.TryGetValue(m.Name, out var d)
                ? m with { Id = d.Path, Label = d.Name.Length > 0 ? d.Name : shortName }
                : m with { Id = m.Name, Label = shortName };
        }).ToList();
    }

    /// <summary>The monitors whose ids are listed; all of them when the list is empty or names none that exist.</summary>
    public static List<MonitorInfo> Selected(List<MonitorInfo> all, IEnumerable<string> ids)
    {
        var chosen = all.Where(m => ids.Contains(m.Id, StringComparer.OrdinalIgnoreCase)).ToList();
        return chosen.Count > 0 ? chosen : all;
    }

    /// <summary>The smallest rectangle holding every monitor; empty for none.</summary>
    public static RECT Union(IEnumerable<MonitorInfo> monitors)
    {
        RECT? u = null;
        foreach (var b in monitors.Select(m => m.Bounds))
            u = u is { } r
                ? new RECT { Left = Math.Min(r.Left, b.Left), Top = Math.Min(r.Top, b.Top), Right = Math.Max(r.Right, b.Right), Bottom = Math.Max(r.Bottom, b.Bottom) }
                : b;
        return u ?? default;
    }

    /// <summary>"2560x1440,1920x1080": monitors side by side from x = 0, tops aligned, the first primary.</summary>
    public static List<MonitorInfo> Parse(string layout)
    {
        var list = new List<MonitorInfo>();
        int x = 0;
        foreach (string part in layout.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] wh = part.Trim().ToLowerInvariant().Split('x');
            int w = int.Parse(wh[0]), h = int.Parse(wh[1]);
            list.Add(new MonitorInfo($@"\\.\DISPLAY{list.Count + 1}", new RECT { Left = x, Right = x + w, Bottom = h }, list.Count == 0));
            x += w;
        }
        return list;
    }

    /// <summary>How screen number n reads in the screen lists: "Screen 1 · DELL U2723QE · 2560×1440 (main)".</summary>
    public static string Describe(MonitorInfo mon, int n) =>
        $"Screen {n} · {mon.Label} · {mon.Bounds.Width}×{mon.Bounds.Height}{(mon.Primary ? " (main)" : "")}";

    /// <summary>The monitors' names and rectangles in one string, which changes whenever the layout does.</summary>
    public static string Signature() => string.Join(" | ", Enumerate(false).Select(m => $"{m.Name} {m.Bounds}"));
}
