using System.Numerics;
using Reef.Content;
using Reef.Engine;

namespace Reef.World;

/// <summary>
/// The whole simulation: the species, the reef, the fish, the visitors, the text, the
/// particles, the light and the camera, stepped together. The renderer draws it.
/// </summary>
public sealed class Aquarium
{
    public readonly ReefSettings Settings;
    /// <summary>The enabled built-in species, then the enabled designs from My Fish.</summary>
    public readonly List<SpeciesDef> Species = new();
    public readonly List<SpeciesDef> Visitors = SpeciesDef.Visitors();
    public readonly School School;
    public readonly Events Events;
    public readonly TextFx Text = new();
    public readonly Particles Particles;
    public readonly ReefLayout Reef;
    public readonly Rig Rig;
    public LightState Light;
    /// <summary>Seconds simulated so far, and the hour of day the light shows.</summary>
    public float Time, Hour;
    readonly float _startHour = (float)DateTime.Now.TimeOfDay.TotalHours;

    public Aquarium(ReefSettings s, int seed)
    {
        Settings = s;
        Species.AddRange(SpeciesDef.BuiltIn().Where(d => s.SpeciesEnabled(d.Id)));
        Species.AddRange(s.MyFish.Where(c => c.Enabled).Select(c => new Settings_CustomFishAdapter(c).ToSpecies()));
        School = new School(Species, seed);
        Events = new Events(Visitors, seed + 1);
        Particles = new Particles(seed + 2);
        Reef = new ReefLayout(s.ReefSeed != 0 ? s.ReefSeed : seed);
        Rig = new Rig(s);
        StepLight();
    }

    public void Layout(List<MonitorInfo> monitors, int w, int h, float renderScale)
    {
        Rig.Build(monitors, w, h, renderScale);
        // the water surface, above the floor in view
        Reef.Build(Rig, 5.4f);
        School.Populate(Rig, Reef, Settings.FishDensity, Settings.SpeciesEnabled);
        Events.Init(Rig, Reef);
        Particles.Init(Rig, Reef, Settings);
        School.Food = Particles.Food;
        Text.Init(Settings, Rig, Reef, w, h);
    }

    /// <summary>A new size or new text settings: the same reef and fish, a new camera and text.</summary>
    public void Relayout(List<MonitorInfo> monitors, int w, int h, float renderScale)
    {
        Rig.Build(monitors, w, h, renderScale);
        // the text starts over, so no fish is left holding a letter
        Text.ReleaseFish(School);
        Text.Init(Settings, Rig, Reef, w, h);
    }

    public void Update(float dt)
    {
        Time += dt;
        StepLight();
        Rig.Update(Time);
        Particles.Update(dt, School);
        Events.Update(dt, Time, School, Settings);
        School.Night = Light.Night;
        School.SpeedMul = Settings.SwimSpeed;
        School.Update(dt, Time);
        Text.Update(dt, Time, School, Particles);
    }

    /// <summary>Runs the simulation on, in 30 Hz steps, without drawing.</summary>
    public void Warmup(float seconds)
    {
        for (float t = 0; t < seconds; t += 1f / 30) Update(1f / 30);
    }

    public void Feed() => Particles.Feed();

    /// <summary>The hour from the time mode (the fast cycle runs a day in 8 minutes), and its light.</summary>
    void StepLight()
    {
        Hour = Settings.Time switch
        {
            TimeMode.AlwaysDay => 12f,
            TimeMode.AlwaysDusk => 19f,
            TimeMode.AlwaysNight => 3f,
            TimeMode.FastCycle => (_startHour + Time * 24f / 480f) % 24f,
            _ => (float)DateTime.Now.TimeOfDay.TotalHours,
        };
        Light = Daylight.At(Hour, Settings);
    }
}
