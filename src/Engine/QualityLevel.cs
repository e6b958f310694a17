namespace Reef.Engine;

/// <summary>
/// What one quality level (1-10) draws: 1-7 stay light (no MSAA, light water), 8-10 add MSAA,
/// large shadow maps, detailed water and denser reef detail. Pick lays the settings' own choices
/// over the level's row.
/// </summary>
public sealed class QualityLevel
{
    public static readonly string[] Names =
        { "", "Lightest", "Very Low", "Low", "Light", "Medium", "Balanced", "Enhanced", "High", "Ultra", "Ultra Max" };

    public int Level = 7;
    public string Name => Names[Level];
    public float RenderScale = 1f;
    public float Sharpen = .2f;
    public uint Msaa = 1;
    public int ShadowSize, ShadowFilter;
    public float ShadowSoftness = .5f, ShadowStrength = .7f;
    public bool FishShadows = true, PlantShadows = true;
    public int GodRaySteps;
    public bool Bloom;
    /// <summary>The cheaper water-surface shading.</summary>
    public bool FastSurfaces = true;
    public int CausticSize = 512;
    /// <summary>Mesh columns of each fish level of detail, nearest first.</summary>
    public int[] FishCols = { 56, 28, 14 };
    public int DecorCols = 48, DecorShadowCols = 20;
    public int RockSubdiv = 3;
    public float TerrainStep = .35f;
    /// <summary>Multiplies the corals grown on each rock.</summary>
    public float CoralMul = 1f;

    /// <summary>The quality the scene is being built at; set by Pick.</summary>
    public static QualityLevel Current = new();

    /// <summary>The level's own row, before any setting is applied.</summary>
    public static QualityLevel For(int level)
    {
        level = Math.Clamp(level, 1, 10);
        int band = level <= 3 ? 0 : level <= 7 ? 1 : 2;
        return new QualityLevel
        {
            Level = level,
            Msaa = level switch { 8 => 2u, 9 => 4u, 10 => 8u, _ => 1u },
            ShadowSize = new[] { 0, 0, 0, 512, 1024, 1024, 1024, 1024, 2048, 4096, 4096 }[level],
            ShadowFilter = new[] { 0, 0, 0, 0, 1, 1, 2, 2, 2, 2, 2 }[level],
            GodRaySteps = new[] { 0, 0, 0, 0, 12, 16, 24, 32, 48, 64, 96 }[level],
            Bloom = level >= 2,
            FastSurfaces = level <= 7,
            CausticSize = 256 << band,
            FishCols = new[] { new[] { 40, 20, 10 }, new[] { 56, 28, 14 }, new[] { 96, 48, 20 } }[band],
            DecorCols = new[] { 32, 48, 80 }[band],
            DecorShadowCols = new[] { 16, 20, 28 }[band],
            RockSubdiv = band + 2,
            TerrainStep = new[] { .5f, .35f, .2f }[band],
        };
    }

    /// <summary>The level's row with the settings' overrides; it becomes Current.</summary>
    public static QualityLevel Pick(ReefSettings s, Gpu gpu, int w, int h)
    {
        var q = For(s.QualityLevel);
        q.RenderScale = s.RenderScale;
        if (q.RenderScale < 1f) q.Sharpen = .35f;
        if (s.Antialiasing > 0) q.Msaa = (uint)s.Antialiasing;
        if (s.ShadowResolution >= 0) q.ShadowSize = s.ShadowResolution;
        if (!s.Shadows) q.ShadowSize = 0;
        if (s.ShadowFilter >= 0) q.ShadowFilter = s.ShadowFilter;
        q.ShadowSoftness = s.ShadowSoftness;
        q.ShadowStrength = s.ShadowStrength;
        q.FishShadows = s.FishShadows;
        q.PlantShadows = s.PlantShadows;
        if (s.LightShafts == EffectQuality.Off) q.GodRaySteps = 0;
        else if (s.LightShafts == EffectQuality.On) q.GodRaySteps = Math.Max(q.GodRaySteps, 16);
        if (s.Bloom != EffectQuality.Follow) q.Bloom = s.Bloom == EffectQuality.On;
        q.CoralMul = s.CoralDensity;
        return Current = q;
    }
}
