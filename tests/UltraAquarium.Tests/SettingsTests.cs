/*
 * Tests ReefSettings through its file: values saved and loaded back, broken JSON falling back to
 * defaults, out-of-range values clamped on load, and QualityLevel.Pick laying user overrides over
 * a quality row. The round-trip test writes the real settings path and restores or deletes it
 * afterwards. The Pick test saves and restores the shared QualityLevel.Current, because Pick
 * replaces it.
 */
using Reef.Engine;

namespace Reef.Tests;

public class SettingsTests
{
    [Fact]
    public void SavedValuesLoadBackFromTheFile()
    {
        // Holds any earlier content so the finally block can put it back; null means there was no
        // file and it gets deleted.
        string? before = File.Exists(ReefSettings.FilePath) ? File.ReadAllText(ReefSettings.FilePath) : null;
        try
        {
            new ReefSettings().Save(); // a second Save replaces the file
            var s = ReefSettings.Load();
            s.QualityLevel = 9; s.Volume = .25f; s.Time = TimeMode.AlwaysDusk; s.Screens.Add("DISPLAY2");
            s.Species["shark"] = false; s.Text.Message = "Hello reef"; s.Text.ClockCorner = ClockCorner.BottomLeft;
            s.MyFish.Add(new CustomFish { Name = "Blue", Count = 12 });
            s.Save();
            var back = ReefSettings.Load();
            // Comparing the whole JSON forces every field set above to survive the round trip,
            // including the nested Text values and the MyFish list.
            Assert.Equal(s.ToJson(), back.ToJson());
            Assert.False(back.SpeciesEnabled("shark"));
            // "clownfish" was never put in Species, so a species with no entry must count as
            // enabled.
            Assert.True(back.SpeciesEnabled("clownfish"));
        }
        finally
        {
            if (before == null) File.Delete(ReefSettings.FilePath); else File.WriteAllText(ReefSettings.FilePath, before);
        }
    }

    /// <summary>
    /// A truncated file and the literal null both give a default Volume of 0.5. A valid partial
    /// file keeps its 0.3. A MyFish list holding a null entry also gives 0.5, so that file is not
    /// used.
    /// </summary>
    [Theory]
    [InlineData("{ \"Volume\": 0.3, broken", .5f)]
    [InlineData("null", .5f)]
    [InlineData("{ \"Volume\": 0.3 }", .3f)]
    [InlineData("{ \"MyFish\": [ null ] }", .5f)]
    public void ABadFileGivesDefaults(string json, float volume)
    {
        string path = Path.Combine(TestSetup.Home, "hand-edited.json");
        File.WriteAllText(path, json);
        var s = ReefSettings.Load(path);
        Assert.Equal(volume, s.Volume);
        s.Volume = .5f;
        // With Volume forced back to 0.5, the rest must equal a fresh default, which proves
        // nothing else was taken from the file.
        Assert.Equal(new ReefSettings().ToJson(), s.ToJson());
    }

    [Fact]
    public void SanitizeBringsValuesBackIntoRange()
    {
        string path = Path.Combine(TestSetup.Home, "out-of-range.json");
        File.WriteAllText(path, """
            { "QualityLevel": 42, "RenderScale": 5, "Antialiasing": 3, "ShadowResolution": 777, "Time": 99,
              "FeedKey": 69, "Volume": -1, "Screens": null, "Text": { "Size": 10, "ClockCorner": 50 },
              "MyFish": [ { "Count": 0, "Snout": 7 } ] }
            """);
        var s = ReefSettings.Load(path);
        // Expected clamps: QualityLevel 42 becomes 10, RenderScale 5 becomes 1, Antialiasing 3
        // becomes 0, ShadowResolution 777 becomes -1, Time 99 becomes RealClock, FeedKey 69
        // becomes 0 and Volume -1 becomes 0.
        Assert.Equal((10, 1f, 0, -1, TimeMode.RealClock, 0, 0f), (s.QualityLevel, s.RenderScale, s.Antialiasing, s.ShadowResolution, s.Time, s.FeedKey, s.Volume));
        // Text.Size 10 becomes 3, ClockCorner 50 becomes TopRight, and the fish's Count 0 and
        // Snout 7 both become 1.
        Assert.Equal((3f, ClockCorner.TopRight, 1, 1f), (s.Text.Size, s.Text.ClockCorner, s.MyFish[0].Count, s.MyFish[0].Snout));
        // A null Screens in the file must load as an empty list, not null.
        Assert.Empty(s.Screens);
    }

    [Fact]
    public void PickLaysTheOverridesOverTheLevelAndBecomesCurrent()
    {
        var was = QualityLevel.Current;
        // Pick makes its result the process-wide QualityLevel.Current, so the earlier value is
        // restored even when an assertion fails.
        try { Pick(); } finally { QualityLevel.Current = was; }
    }

    private static void Pick()
    {
        var row = QualityLevel.For(9);
        // Passes null for the second argument and a 1920x1080 size. With no overrides set, every
        // picked figure must equal the level 9 row.
        var follow = QualityLevel.Pick(new ReefSettings { QualityLevel = 9 }, null!, 1920, 1080);
        Assert.Same(follow, QualityLevel.Current);
        Assert.Equal((row.Msaa, row.ShadowSize, row.ShadowFilter, row.GodRaySteps, row.Bloom), (follow.Msaa, follow.ShadowSize, follow.ShadowFilter, follow.GodRaySteps, follow.Bloom));

        // Each override here replaces the level 9 row's own value, and CoralDensity comes through
        // as CoralMul.
        var s = new ReefSettings { QualityLevel = 9, RenderScale = .5f, Antialiasing = 2, ShadowResolution = 512, ShadowFilter = 0,
            FishShadows = false, LightShafts = EffectQuality.Off, Bloom = EffectQuality.Off, CoralDensity = 1.5f };
        var q = QualityLevel.Pick(s, null!, 1920, 1080);
        Assert.Same(q, QualityLevel.Current);
        Assert.Equal((9, .5f, 2u, 512, 0, false, 0, false, 1.5f), (q.Level, q.RenderScale, q.Msaa, q.ShadowSize, q.ShadowFilter, q.FishShadows, q.GodRaySteps, q.Bloom, q.CoralMul));
        // Shadows switched off gives a shadow size of 0 whatever the level.
        Assert.Equal(0, QualityLevel.Pick(new ReefSettings { Shadows = false }, null!, 1, 1).ShadowSize);
        // Even at level 1, LightShafts On is expected to force 16 god-ray steps.
        Assert.Equal(16, QualityLevel.Pick(new ReefSettings { QualityLevel = 1, LightShafts = EffectQuality.On }, null!, 1, 1).GodRaySteps);
    }
}
