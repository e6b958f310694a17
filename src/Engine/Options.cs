using System.Globalization;

namespace Reef.Engine;

public enum Mode { Settings, Full, Preview, Window, Wallpaper, Snapshot }

/// <summary>
/// The command line: /s screensaver, /p &lt;hwnd&gt; its preview, /c or nothing the settings window,
/// /w the watch window, /wallpaper, /snapshot with its --flags. REEF_DEBUG and REEF_SECONDS
/// stand in for --debug and --seconds.
/// </summary>
public sealed class Options
{
    public Mode Mode = Mode.Settings;
    public nint PreviewHwnd;
    public bool Embedded;
    public ReefSettings? SettingsObj;
    public string? SettingsPath;
    public string? Layout;
    public int Width = 1920, Height = 1080;
    public int Seed = Environment.TickCount & 0x7FFFFFFF;
    public string? Event, Text, TextModes, OutPath, Quality;
    public float Warm = 3;
    public int Bench, Frames = 1, Fps = 30;
    public float? Hour, Scale;

    /// <summary>Comma-separated debug words (feed, stats, nofish, lod0…).</summary>
    public static string Debug = Environment.GetEnvironmentVariable("REEF_DEBUG") ?? "";
    public static bool Fullscreen;
    /// <summary>Stops the loop after this many seconds; 0 runs until told to stop.</summary>
    public static double RunSeconds = double.TryParse(Environment.GetEnvironmentVariable("REEF_SECONDS"),
        NumberStyles.Float, CultureInfo.InvariantCulture, out var s) ? s : 0;

    public static Options Parse(string[] args)
    {
        var o = new Options();
        for (int i = 0; i < args.Length; i++)
        {
            string a = args[i].ToLowerInvariant();
            // Windows passes the window handle as "/p 1234" or "/p:1234" (and "/c:1234").
            string sw = a.Split(':')[0];
            string Next() => i + 1 < args.Length ? args[++i] : "";
            float F(string v) => float.Parse(v, CultureInfo.InvariantCulture);
            switch (sw)
            {
                case "/s": o.Mode = Mode.Full; break;
                case "/c": o.Mode = Mode.Settings; break;
                case "/p":
                    o.Mode = Mode.Preview;
                    o.PreviewHwnd = (nint)long.Parse(a.Length > 3 ? a.Substring(3) : Next());
                    break;
                case "/w": o.Mode = Mode.Window; break;
                case "/wallpaper": o.Mode = Mode.Wallpaper; break;
                case "/snapshot": o.Mode = Mode.Snapshot; break;
                case "--fullscreen": Fullscreen = true; break;
                case "--layout": o.Layout = Next(); break;
                case "--settings": o.SettingsPath = Next(); break;
                case "--out": o.OutPath = Next(); break;
                case "--size":
                    var wh = Next().ToLowerInvariant().Split('x');
                    o.Width = int.Parse(wh[0]); o.Height = int.Parse(wh[1]);
                    break;
                case "--width": o.Width = int.Parse(Next()); break;
                case "--height": o.Height = int.Parse(Next()); break;
                case "--hour": o.Hour = F(Next()); break;
                case "--quality": o.Quality = Next(); break;
                case "--scale": o.Scale = F(Next()); break;
                case "--text": o.Text = Next(); break;
                case "--text-modes": o.TextModes = Next(); break;
                case "--event": o.Event = Next(); break;
                case "--frames": o.Frames = int.Parse(Next()); break;
                case "--fps": o.Fps = int.Parse(Next()); break;
                case "--warm": o.Warm = F(Next()); break;
                case "--bench": o.Bench = int.Parse(Next()); break;
                case "--seed": o.Seed = int.Parse(Next()); break;
                case "--debug": Debug = Next(); break;
                case "--seconds": RunSeconds = F(Next()); break;
            }
        }
        return o;
    }
}
