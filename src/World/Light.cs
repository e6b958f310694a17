/*
 * Works out the reef's lighting for an hour of the day. It finds the two keyframes in Keys that
 * surround the hour and blends the Day, Dusk and Night states linearly between them. It then
 * multiplies exposure, god rays and caustics by the user's settings. Keys must stay sorted by
 * hour, and no two keys may share an hour.
 */
using System.Numerics;

namespace Reef.World;

/// <summary>The light of the reef through the day: day, dusk and night blended by the hour,
/// then scaled by the Brightness, GodRays and Caustics settings.</summary>
public static class Daylight
{
    static readonly LightState Day = new()
    {
        SunDir = Vector3.Normalize(new Vector3(0.3f, 1f, 0.25f)), SunColor = new(1f, 0.97f, 0.9f),
        SunIntensity = 2.2f, Caustics = 0.8f,
        Absorb = new(0.3f, 0.07f, 0.045f), ScatterDeep = new(0.01f, 0.09f, 0.17f), ScatterBrightness = 1f,
        ScatterUp = new(0.12f, 0.5f, 0.65f), GodRays = 1f,
        AmbientTop = new(0.35f, 0.55f, 0.7f), Ambient = 0.55f, AmbientBottom = new(0.1f, 0.18f, 0.22f),
        Exposure = 1f,
    };
    static readonly LightState Dusk = new()
    {
        SunDir = Vector3.Normalize(new Vector3(-0.8f, 0.35f, 0.3f)), SunColor = new(1f, 0.6f, 0.35f),
        SunIntensity = 1.4f, Caustics = 0.5f,
        Absorb = new(0.32f, 0.08f, 0.05f), ScatterDeep = new(0.03f, 0.04f, 0.1f), ScatterBrightness = 0.6f,
        ScatterUp = new(0.4f, 0.3f, 0.4f), GodRays = 1.3f,
        AmbientTop = new(0.45f, 0.35f, 0.45f), Ambient = 0.4f, AmbientBottom = new(0.08f, 0.08f, 0.14f),
        Night = 0.25f, Fluorescence = 0.3f, Exposure = 1.15f,
    };
    static readonly LightState Night = new()
    {
        SunDir = Vector3.Normalize(new Vector3(0.2f, 1f, -0.3f)), SunColor = new(0.5f, 0.65f, 1f),
        SunIntensity = 0.35f, Caustics = 0.25f,
        Absorb = new(0.32f, 0.08f, 0.05f), ScatterDeep = new(0.005f, 0.01f, 0.03f), ScatterBrightness = 0.35f,
        ScatterUp = new(0.03f, 0.06f, 0.12f), GodRays = 0.4f,
        AmbientTop = new(0.12f, 0.18f, 0.32f), Ambient = 0.25f, AmbientBottom = new(0.02f, 0.03f, 0.06f),
        Night = 1f, Fluorescence = 1f, Exposure = 1.4f, Moon = 1f,
    };
    /// <summary>Night until 5, dawn at 6.5, day from 8 to 17, dusk at 19, night from 21.</summary>
    static readonly (float Hour, LightState Light)[] Keys =
        { (0, Night), (5, Night), (6.5f, Dusk), (8, Day), (17, Day), (19, Dusk), (21, Night), (24, Night) };

    public static LightState At(float hour, ReefSettings s)
    {
        // The search starts at 1 and stops at the last index, so i always names a segment end. For
        // example, 7.25 stops at key 8, since it is above 6.5.
        int i = 1;
        while (i < Keys.Length - 1 && hour > Keys[i].Hour) i++;
        var (h0, a) = Keys[i - 1];
        var (h1, b) = Keys[i];
        // For 7.25 the blend is Dusk to Day with t = 0.75 / 1.5 = 0.5. The clamp holds hours past
        // 24 at Night, so 25 gives t = 1.
        var l = LightState.Lerp(a, b, Math.Clamp((hour - h0) / (h1 - h0), 0f, 1f));
        // These are applied after the blend, so the settings scale every hour alike.
        l.Exposure *= s.Brightness;
        l.GodRays *= s.GodRays;
        l.Caustics *= s.Caustics;
        return l;
    }
}
