/*
 * Builds an Aquarium the way the helpers below describe and steps it with fixed time steps. It
 * then checks fish counts, feeding, visiting creatures, overlay placement, lighting and
 * multi-monitor views. Only narrows the built-in species and Tank lays the tank out over a screen
 * string with seed 7, so counts and paths repeat between runs. Several tests change the
 * ReefSettings object after the tank is built and expect the next Update to follow it, so the
 * aquarium reads those settings as it runs.
 */
using System.Numerics;
using Reef.Content;
using Reef.Engine;
using Reef.World;

namespace Reef.Tests;

public class SimulationTests
{
    /// <summary>Settings with only the given built-in species switched on, in daylight whatever the clock says.</summary>
    static ReefSettings Only(params string[] ids)
    {
        var s = new ReefSettings { Time = TimeMode.AlwaysDay };
        // Every built-in id gets an explicit entry, so a species not named is switched off rather
        // than left at its default.
        foreach (var d in SpeciesDef.BuiltIn()) s.Species[d.Id] = ids.Contains(d.Id);
        return s;
    }

    /// <summary>The tank as Host builds it, on one 1920x1080 screen unless a layout is given.</summary>
    static Aquarium Tank(ReefSettings s, string layout = "1920x1080")
    {
        // The fixed seed 7 keeps the random choices, and so every count asserted below, the same
        // on each run.
        var aq = new Aquarium(s, 7);
        var mons = Monitors.Parse(layout);
        var u = Monitors.Union(mons);
        // Union bounds all the monitors, and its width and height become the canvas the views are
        // laid over.
        aq.Layout(mons, u.Width, u.Height, 1f);
        return aq;
    }

    /// <summary>
    /// aq.Species lists only the species in this tank and each fish keeps an index into it, so fish
    /// are counted by display name.
    /// </summary>
    static int CountOf(Aquarium aq, string name) => aq.School.Fish.Count(f => aq.Species[f.Species].Name == name);

    [Fact]
    public void CustomDesignsJoinTheSchool()
    {
        var s = Only("clownfish");
        s.MyFish.Add(new CustomFish { Name = "Pair", Count = 2, Schooling = true });
        s.MyFish.Add(new CustomFish { Name = "Loner", Count = 3 });
        s.MyFish.Add(new CustomFish { Name = "Hidden", Enabled = false });
        var aq = Tank(s);
        // Only Clownfish stays among the built-ins and the disabled design is left out. The
        // built-ins come first, then the custom designs in list order.
        Assert.Equal(new[] { "Clownfish", "Pair", "Loner" }, aq.Species.Select(d => d.Name));
        Assert.Equal((2, 3), (CountOf(aq, "Pair"), CountOf(aq, "Loner")));
        // the schooling pair swims as one group
        Assert.Single(aq.School.Groups, g => aq.Species[g.Species].Name == "Pair");
        aq.Warmup(1f);
        // 50 is a loose bound: after a second of simulation, no fish may be NaN or far outside the
        // tank.
        Assert.All(aq.School.Fish, f => Assert.True(f.Pos.Length() < 50f));   // finite, in the tank
    }

    [Fact]
    public void FishCountFollowsSpeciesSwitchesAndDensity()
    {
        var full = Tank(new ReefSettings());
        // The collection initializer adds to the default Species dictionary rather than replacing
        // it, so only silverside is switched off.
        var half = Tank(new ReefSettings { FishDensity = 0.5f, Species = { ["silverside"] = false } });
        Assert.DoesNotContain(half.Species, d => d.Id == "silverside");
        // Half density roughly halves each species: if the full tank had 40 chromis, 19 to 21 are
        // accepted.
        Assert.InRange(CountOf(half, "Blue-green Chromis"), CountOf(full, "Blue-green Chromis") / 2 - 1, CountOf(full, "Blue-green Chromis") / 2 + 1);
        // however sparse, every species keeps a fish and the anemone hosts a pair
        var sparse = Tank(new ReefSettings { FishDensity = 0.01f });
        Assert.All(sparse.Species, d => Assert.True(CountOf(sparse, d.Name) >= 1, d.Name));
        // Even at 1% density, each species keeps at least one fish and Clownfish still comes as
        // exactly two.
        Assert.Equal(2, CountOf(sparse, "Clownfish"));
    }

    [Fact]
    public void FeedingSendsATenthOfTheFishToTheFoodAndTheyEatIt()
    {
        var aq = Tank(Only("chromis", "tang_yellow", "wrasse"));
        aq.Warmup(1f);
        aq.Feed();
        var food = aq.Particles.Food;
        // For this three-species tank and seed, one Feed drops 14 food particles.
        Assert.Equal(14, food.Count);
        // Food starts above the water surface and dry.
        Assert.All(food, p => Assert.True(p.Pos.Y > aq.Reef.SurfaceY && !p.Wet));
        // At most 90 steps (3 s), and the loop stops as soon as every piece is wet.
        for (int i = 0; i < 90 && !food.All(p => p.Wet); i++) aq.Update(1f / 30);
        Assert.All(food, p => Assert.True(p.Wet));
        int n = aq.School.Fish.Count;
        // The hungry count is max(3, round(n × 0.1)): 60 fish give 6, and 20 fish give 2, which is
        // lifted to 3.
        Assert.Equal(Math.Max(3, (int)MathF.Round(n * 0.1f)), aq.School.Fish.Count(f => f.Hungry));
        // sinking to the floor takes about a minute: food gone in 20 s was eaten
        for (int i = 0; i < 600 && food.Count > 0; i++) aq.Update(1f / 30);
        Assert.Empty(food);
        Assert.Contains(aq.School.Fish, f => f.Chew > 0);
        aq.Update(1f / 30);
        // One more step after the food is gone is expected to clear Hungry on every fish.
        Assert.DoesNotContain(aq.School.Fish, f => f.Hungry);
    }

    [Fact]
    public void AVisitorCrossesTheTankOnItsPath()
    {
        var aq = Tank(Only("tang_yellow"));
        string? started = null;
        aq.Events.Started += id => started = id;
        // Trigger starts the visitor at once and raises Started with its id, which the handler
        // above stores.
        aq.Events.Trigger("shark", aq.Time, aq.School);
        var v = Assert.Single(aq.Events.Active);
        Assert.Equal(("shark", "shark"), (v.Id, started));
        var first = v.Body.Pos;
        Assert.True(MathF.Abs(first.X) > aq.Rig.HalfWidthAt(first.Z), "enters from beyond the screen's edge");
        Vector3 last = first;
        bool threat = false, inView = false;
        // At most 120 s at 15 steps a second. The loop ends early when the visitor leaves, and
        // v.Body keeps its last position.
        for (int i = 0; i < 120 * 15 && aq.Events.Active.Count > 0; i++)
        {
            aq.Update(1f / 15);
            if (aq.Events.Active.Count == 0) break;
            last = v.Body.Pos;
            // While present, the shark is expected to be listed as a threat at exactly its own
            // position.
            threat |= aq.School.Threats.Any(t => t.Pos == last);
            // "In view" means within the middle half of the visible width at the shark's depth.
            inView |= MathF.Abs(last.X) < aq.Rig.HalfWidthAt(last.Z) * 0.5f;
            // Each step, the shark stays between the reef floor under it and the surface.
            Assert.InRange(last.Y, aq.Reef.Floor(last.X, last.Z), aq.Reef.SurfaceY);
        }
        Assert.Empty(aq.Events.Active);
        Assert.Empty(aq.School.Threats);
        Assert.True(threat && inView, "the shark scares the fish as it swims through the view");
        Assert.True(MathF.Sign(last.X) == -MathF.Sign(first.X) && MathF.Abs(last.X) > aq.Rig.HalfWidthAt(last.Z), "leaves on the other side");
    }

    [Fact]
    public void BaitBallSwirlsTheSilversides()
    {
        var aq = Tank(Only("silverside"));
        aq.Events.Trigger("baitball", aq.Time, aq.School);
        Assert.Equal("silverside", aq.School.SwirlSpecies);
        var c = aq.School.SwirlCentre;
        // Spread is the mean horizontal (X and Z) distance of all fish from the swirl centre.
        float Spread() => aq.School.Fish.Average(f => new Vector2(f.Pos.X - c.X, f.Pos.Z - c.Z).Length());
        float before = Spread();
        aq.Warmup(15f);
        // After 15 s the spread must be both smaller than at the start and under twice the swirl
        // radius.
        Assert.True(Spread() < Math.Min(before, 2 * aq.School.SwirlRadius), $"{before} -> {Spread()}");
    }

    [Theory]
    [InlineData(true, "whale")]
    [InlineData(false, null)]
    public void VisitorsArriveByThemselves(bool whale, string? expected)
    {
        var s = Only("clownfish");
        s.Events = EventFrequency.Frequent;
        // Every other visitor is switched off, so the whale flag alone decides whether anything
        // comes.
        s.EventTurtle = s.EventManta = s.EventShark = s.EventBaitBall = false;
        s.EventWhale = whale;
        var aq = Tank(s);
        var seen = new List<string>();
        aq.Events.Started += seen.Add;
        // the first visitor comes 45 to 105 seconds in
        for (int i = 0; i < 110 * 10; i++) aq.Update(0.1f);
        Assert.Equal(expected == null ? Array.Empty<string>() : new[] { expected }, seen);
    }

    [Fact]
    public void GlassTextAndClockSpanAllScreensByDefaultAndCentreScreenIsTheMiddleOne()
    {
        var s = Only("clownfish");
        s.Text.Message = "Reef"; s.Text.Glass = true; s.Text.Clock = true;
        s.Text.ClockPlacement = TextPlacement.SpanAll; s.Text.ClockCorner = ClockCorner.TopCenter;
        var aq = Tank(s, "1920x1080,1920x1080");
        (float, float) Centres()
        {
            aq.Update(1f / 30);
            // Finds the overlay whose key starts with the given prefix and takes the rounded
            // horizontal centre of its rectangle.
            float X(string key) { var r = aq.Text.Overlays.Single(o => o.Key.StartsWith(key)).Rect; return MathF.Round(r.X + r.Width / 2); }
            return (X("txt|"), X("clock|"));
        }
        // Two 1920-wide screens make a 3840-wide canvas, so spanning both centres at 1920.
        Assert.Equal((1920f, 1920f), Centres());
        s.Text.Placement = s.Text.ClockPlacement = TextPlacement.Center;
        // With two screens, Center is expected on the second, whose centre is 1920 + 960 = 2880.
        Assert.Equal((2880f, 2880f), Centres());
    }

    [Fact]
    public void LinesTakeTurnsWithOnlyGlassTextOn()
    {
        var s = Only("clownfish");
        // A CycleMinutes of 0.25 is a 15 s cycle, and Floating off leaves only the glass text.
        s.Text.Message = "first\nsecond"; s.Text.Floating = false; s.Text.Glass = true; s.Text.CycleMinutes = .25f;
        var aq = Tank(s);
        // the first show starts 6 s in and lasts 22 s
        aq.Warmup(30f);
        // 30 s passes the end of the first show at 28 s, so the second line's overlay is expected.
        Assert.Contains(aq.Text.Overlays, o => o.Key.StartsWith("txt|second|"));
    }

    [Theory]
    [InlineData(TimeMode.AlwaysNight, 3f, 1f)]
    [InlineData(TimeMode.AlwaysDay, 12f, 0f)]
    [InlineData(TimeMode.AlwaysDusk, 19f, 0.25f)]
    public void LightFollowsTheTimeMode(TimeMode mode, float hour, float night)
    {
        var s = Only("chromis");
        s.Time = mode;
        var aq = Tank(s);
        aq.Update(1f / 30);
        Assert.Equal(hour, aq.Hour);
        // The light and the school must agree on night: 1 at night, 0 by day and 0.25 at dusk
        // (hour 19), to three decimals.
        Assert.Equal(night, aq.Light.Night, 3);
        Assert.Equal(night, aq.School.Night, 3);
        // at night most chromis rest
        Assert.Equal(night > 0.5f, aq.School.Fish.Count(f => f.Resting) > aq.School.Fish.Count / 2);
    }

    [Fact]
    public void FastCycleRunsADayInEightMinutesAndTheSettingsScaleTheLight()
    {
        var s = Only("clownfish");
        s.Time = TimeMode.FastCycle;
        s.Brightness = 2f; s.GodRays = 0.5f; s.Caustics = 0f;
        var aq = Tank(s);
        float h0 = aq.Hour;
        aq.Update(20f);
        // A 24-hour day in 8 minutes is 480 s, so one 20 s step moves one hour. Adding 24 before
        // the modulo handles a step past midnight.
        Assert.Equal(1f, (aq.Hour - h0 + 24f) % 24f, 3);
        var plain = Daylight.At(aq.Hour, new ReefSettings());
        // Brightness 2 doubles the exposure, GodRays 0.5 halves the god rays and Caustics 0 turns
        // the caustics off, all measured against default settings at the same hour.
        Assert.Equal((plain.Exposure * 2f, plain.GodRays * 0.5f, 0f), (aq.Light.Exposure, aq.Light.GodRays, aq.Light.Caustics));
    }

    [Fact]
    public void AWallOfMonitorsGivesOneViewEachWithBezelsAndCurve()
    {
        var s = Only("clownfish");
        var aq = Tank(s, "1920x1080,1920x1080,1920x1080");
        var reef = aq.Reef;
        // the direction through a point of a view's screen, in normalized device coordinates
        Vector3 Ray(View v, float x, float y)
        {
            // Unprojects a point at depth 0 through the inverse view-projection, divides by W,
            // then normalizes the offset from the camera.
            var p = Vector4.Transform(new Vector4(x, y, 0f, 1f), v.InvViewProj);
            return Vector3.Normalize(new Vector3(p.X, p.Y, p.Z) / p.W - v.Position);
        }
        // The angle, in radians, between the ray through view 0's right edge and the ray through
        // view 1's left edge. 0 means the edges meet with no gap.
        float Seam() => MathF.Acos(Math.Min(1f, Vector3.Dot(Ray(aq.Rig.Views[0], 1f, 0f), Ray(aq.Rig.Views[1], -1f, 0f))));
        // The angle, in degrees, between the forward directions of the first two views.
        float Turn() => MathF.Acos(Math.Min(1f, Vector3.Dot(aq.Rig.Views[0].Forward, aq.Rig.Views[1].Forward))) * 180f / MathF.PI;

        Assert.Equal(3, aq.Rig.Views.Count);
        Assert.Equal(new Vector4(1f / 3, 0f, 2f / 3, 1f), aq.Rig.Views[1].CanvasUV);
        Assert.True(Seam() < 1e-3f, "one continuous picture across the seams");
        Assert.True(Turn() < 0.01f, "a flat wall");

        s.BezelPixels = 150; s.Projection = Projection.Curved; s.CurveDegrees = 30f;
        aq.Relayout(Monitors.Parse("1920x1080,1920x1080,1920x1080"), 5760, 1080, 0.5f);
        // Relayout must keep the same Reef object rather than building a new scene.
        Assert.Same(reef, aq.Reef);
        // With the 0.5 factor, the middle view renders 960–1920 while its output covers 1920–3840:
        // half of each output coordinate.
        Assert.Equal((960, 1920), (aq.Rig.Views[1].Pixels.Left, aq.Rig.Views[1].Pixels.Right));
        Assert.Equal((1920, 3840), (aq.Rig.Views[1].OutputPixels.Left, aq.Rig.Views[1].OutputPixels.Right));
        // The 150-pixel bezel is expected to leave a small angle, 0.05 to 0.2 radians, between
        // neighbouring edges.
        Assert.InRange(Seam(), 0.05f, 0.2f);    // what the bezel hides
        // The 30-degree curve turns each view about 30 degrees from its neighbour.
        Assert.InRange(Turn(), 29.5f, 30.5f);
    }
}
