using System.Text.Json;
using System.Text.Json.Serialization;

namespace Reef;

public enum TimeMode { RealClock, AlwaysDay, AlwaysDusk, AlwaysNight, FastCycle }
public enum EventFrequency { Off, Rare, Sometimes, Frequent }
/// <summary>An effect switch; Follow leaves it to the quality level.</summary>
public enum EffectQuality { Follow, Off, On }
public enum Projection { Flat, Curved }
public enum TextPlacement { SpanAll, EveryMonitor, Left, Center, Right }
public enum ClockStyle { Modern, Bold, Glass, Floating, Minimal }
public enum ClockCorner { TopRight, TopLeft, BottomRight, BottomLeft, TopCenter, Center }
public enum ClockDateFormat { Long, Short, Numeric }

/// <summary>
/// Everything the settings window offers, saved as settings.json in the per-user folder. Values
/// missing from the file keep the defaults below.
/// </summary>
public sealed class ReefSettings
{
    // Graphics
    public int QualityLevel { get; set; } = 7;
    public float RenderScale { get; set; } = 1f;
    public bool AdaptiveResolution { get; set; } = true;
    /// <summary>0 follows quality, 1 is off, 2/4/8 the MSAA samples.</summary>
    public int Antialiasing { get; set; }
    public bool Shadows { get; set; } = true;
    /// <summary>-1 follows quality, 0 is off, otherwise the shadow map size.</summary>
    public int ShadowResolution { get; set; } = -1;
    /// <summary>-1 follows quality, 0 hard, 1 smooth, 2 soft.</summary>
    public int ShadowFilter { get; set; } = -1;
    public float ShadowSoftness { get; set; } = .5f;
    public float ShadowStrength { get; set; } = .7f;
    public bool FishShadows { get; set; } = true;
    public bool PlantShadows { get; set; } = true;
    public EffectQuality LightShafts { get; set; }
    public EffectQuality Bloom { get; set; }
    /// <summary>Frame-rate caps; 0 matches the display.</summary>
    public int FpsCap { get; set; }
    public int WallpaperFps { get; set; } = 30;
    /// <summary>0 the fastest card, 1 the one driving the screen.</summary>
    public int GpuChoice { get; set; } = 1;
    public bool ShowStats { get; set; }

    // Home
    /// <summary>Monitor ids the reef runs on; empty spans them all.</summary>
    public List<string> Screens { get; set; } = new();
    public bool WallpaperStartWithWindows { get; set; }
    public bool WallpaperPauseOnBattery { get; set; } = true;
    public bool CameraDrift { get; set; }
    public float CameraDriftAmount { get; set; } = .4f;

    // Scene
    public TimeMode Time { get; set; }
    public float Brightness { get; set; } = 1f;
    public float GodRays { get; set; } = 1f;
    public float Caustics { get; set; } = 1f;
    public bool SurfaceVisible { get; set; } = true;
    public bool Bubbles { get; set; } = true;
    public bool MarineSnow { get; set; } = true;
    public float CoralDensity { get; set; } = 1f;
    /// <summary>0 builds a new reef every time.</summary>
    public int ReefSeed { get; set; }
    public float FishDensity { get; set; } = 1f;
    public float SwimSpeed { get; set; } = 1f;
    /// <summary>Virtual-key code of the feed key; 0 for none.</summary>
    public int FeedKey { get; set; } = 'F';
    /// <summary>Built-in species switched on or off; missing ids are on.</summary>
    public Dictionary<string, bool> Species { get; set; } = new();
    public List<CustomFish> MyFish { get; set; } = new();

    public TextSettings Text { get; set; } = new();

    // Time & Events
    public EventFrequency Events { get; set; } = EventFrequency.Sometimes;
    public bool EventTurtle { get; set; } = true;
    public bool EventManta { get; set; } = true;
    public bool EventShark { get; set; } = true;
    public bool EventWhale { get; set; } = true;
    public bool EventBaitBall { get; set; } = true;

    // Sound
    public bool Sound { get; set; }
    public bool SoundInScreensaver { get; set; }
    public float Volume { get; set; } = .5f;

    // Display
    public int BezelPixels { get; set; }
    public Projection Projection { get; set; }
    public float CurveDegrees { get; set; } = 30f;
    public float FieldOfView { get; set; } = 1f;

    // Settings window and About
    public bool SettingsPreview { get; set; } = true;
    public bool ShareUsage { get; set; }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    /// <summary>The per-user data folder (REEF_HOME overrides it), created on demand.</summary>
    public static string Folder
    {
        get
        {
            string dir = Environment.GetEnvironmentVariable("REEF_HOME") is { Length: > 0 } home ? home
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "UltraAquarium");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static string FilePath => Path.Combine(Folder, "settings.json");

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    public static ReefSettings Load(string? path = null)
    {
        try
        {
            var s = JsonSerializer.Deserialize<ReefSettings>(File.ReadAllText(path ?? FilePath), Json) ?? new();
            s.Sanitize();
            return s;
        }
        catch { return new(); }
    }

    /// <summary>Written through a temporary file, so a watcher never reads half a file.</summary>
    public void Save()
    {
        string tmp = FilePath + "." + Environment.ProcessId + ".tmp";
        File.WriteAllText(tmp, ToJson());
        File.Move(tmp, FilePath, true);
    }

    public ReefSettings Clone() => JsonSerializer.Deserialize<ReefSettings>(ToJson(), Json)!;

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public bool SpeciesEnabled(string id) => !Species.TryGetValue(id, out bool on) || on;

    /// <summary>Brings every value back into the range its control offers.</summary>
    public void Sanitize()
    {
        Screens ??= new(); Species ??= new(); MyFish ??= new(); Text ??= new();
        QualityLevel = Math.Clamp(QualityLevel, 1, 10);
        RenderScale = Math.Clamp(RenderScale, .4f, 1f);
        if (Antialiasing is not (0 or 1 or 2 or 4 or 8)) Antialiasing = 0;
        if (ShadowResolution is not (-1 or 0 or 512 or 1024 or 2048 or 4096)) ShadowResolution = -1;
        ShadowFilter = Math.Clamp(ShadowFilter, -1, 2);
        ShadowSoftness = Math.Clamp(ShadowSoftness, 0f, 1f);
        ShadowStrength = Math.Clamp(ShadowStrength, 0f, 1f);
        LightShafts = Known(LightShafts); Bloom = Known(Bloom);
        FpsCap = Math.Max(0, FpsCap); WallpaperFps = Math.Max(0, WallpaperFps);
        GpuChoice = Math.Clamp(GpuChoice, 0, 1);
        CameraDriftAmount = Math.Clamp(CameraDriftAmount, .1f, 1f);
        Time = Known(Time);
        Brightness = Math.Clamp(Brightness, .5f, 1.6f);
        GodRays = Math.Clamp(GodRays, 0f, 2f);
        Caustics = Math.Clamp(Caustics, 0f, 2f);
        CoralDensity = Math.Clamp(CoralDensity, .3f, 2f);
        ReefSeed = Math.Clamp(ReefSeed, 0, 0x7fffff);
        FishDensity = Math.Clamp(FishDensity, .2f, 3f);
        SwimSpeed = Math.Clamp(SwimSpeed, .4f, 1.8f);
        if (FeedKey is not (0 or ' ' or (>= 'A' and <= 'Z' and not ('E' or 'N' or 'S' or 'T')) or (>= (int)Keys.F1 and <= (int)Keys.F12))) FeedKey = 0;
        foreach (var f in MyFish)
        {
            f.Count = Math.Clamp(f.Count, 1, 200); f.Length = Math.Clamp(f.Length, .04f, 1.2f);
            f.BodyDepth = Math.Clamp(f.BodyDepth, .15f, 1.1f); f.Girth = Math.Clamp(f.Girth, .15f, .6f);
            f.TailShape = Math.Clamp(f.TailShape, 0, 4); f.Pattern = Math.Clamp(f.Pattern, 0, 8);
            f.PatternCount = Math.Clamp(f.PatternCount, 1, 16);
            f.Snout = Unit(f.Snout); f.TailSize = Unit(f.TailSize); f.DorsalHeight = Unit(f.DorsalHeight);
            f.DorsalLength = Unit(f.DorsalLength); f.AnalSize = Unit(f.AnalSize); f.PectoralSize = Unit(f.PectoralSize);
            f.PatternScale = Unit(f.PatternScale); f.Iridescence = Unit(f.Iridescence);
        }
        var t = Text;
        t.Size = Math.Clamp(t.Size, .3f, 3f);
        t.Placement = Known(t.Placement);
        t.VerticalPosition = Math.Clamp(t.VerticalPosition, .05f, .95f);
        t.CycleMinutes = Math.Clamp(t.CycleMinutes, .25f, 30f);
        t.ClockStyle = Known(t.ClockStyle);
        t.ClockSize = Math.Clamp(t.ClockSize, .4f, 2.5f);
        t.ClockOpacity = Math.Clamp(t.ClockOpacity, .2f, 1f);
        t.ClockCorner = Known(t.ClockCorner);
        t.ClockDateFormat = Known(t.ClockDateFormat);
        t.ClockPlacement = Known(t.ClockPlacement);
        Events = Known(Events);
        Volume = Math.Clamp(Volume, 0f, 1f);
        BezelPixels = Math.Clamp(BezelPixels, 0, 200);
        Projection = Known(Projection);
        CurveDegrees = Math.Clamp(CurveDegrees, 0f, 60f);
        FieldOfView = Math.Clamp(FieldOfView, .7f, 1.4f);
    }

    private static float Unit(float v) => Math.Clamp(v, 0f, 1f);

    /// <summary>A value the enum doesn't name falls back to its first member.</summary>
    private static E Known<E>(E v) where E : struct, Enum => Enum.IsDefined(typeof(E), v) ? v : default;
}

/// <summary>The Text &amp; Clock page: your message, its styles and the clock.</summary>
public sealed class TextSettings
{
    public string Message { get; set; } = "";
    public bool RotateLines { get; set; } = true;
    public string FontFamily { get; set; } = "Segoe UI Semibold";
    public float Size { get; set; } = 1f;
    public string Color { get; set; } = "#FFFFFF";
    public bool Floating { get; set; } = true;
    public bool Glass { get; set; }
    public bool FishSchool { get; set; }
    public bool Bubbles { get; set; }
    public bool Sand { get; set; }
    public bool Marquee { get; set; }
    public TextPlacement Placement { get; set; }
    /// <summary>0 is the top of the screen, 1 the bottom.</summary>
    public float VerticalPosition { get; set; } = .3f;
    public float CycleMinutes { get; set; } = 2f;

    public bool Clock { get; set; }
    public bool Date { get; set; }
    public bool Clock24h { get; set; }
    public bool ClockSeconds { get; set; }
    public ClockStyle ClockStyle { get; set; }
    public string ClockFont { get; set; } = "Segoe UI Light";
    public string ClockColor { get; set; } = "#FFFFFF";
    public float ClockSize { get; set; } = 1f;
    public float ClockOpacity { get; set; } = .85f;
    public ClockCorner ClockCorner { get; set; }
    public ClockDateFormat ClockDateFormat { get; set; }
    public TextPlacement ClockPlacement { get; set; } = TextPlacement.Right;
}
