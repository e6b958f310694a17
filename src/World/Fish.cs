/*
 * Plain data for the world. Fish holds one animal's position, orientation, swimming animation and
 * behaviour state. Obstacle is a sphere given by a centre and a radius. LightState is a set of
 * lighting parameters, with a Lerp that blends two states field by field.
 */
using System.Numerics;

namespace Reef.World;

public sealed class Fish
{
    public int Species, Group;
    public Vector3 Pos, Vel, Fwd = Vector3.UnitX, Up = Vector3.UnitY; // Up = swim-body up (banked)
    /// <summary>
    /// Len scales body bend and threat reach in the visitor code. Phase is the tail beat angle in
    /// radians, advanced by the caller.
    /// </summary>
    public float Len, Phase, Bend, Bank, Speed;
    public float Cruise;
    public float TailRate = 1f, TailHz;
    /// <summary>
    /// YawRate is in radians per second and smoothed by the caller. Fade runs from 0 to 1.
    /// </summary>
    public float YawRate, Fade = 1f;
    public Vector3 Desired;
    public int Lod;
    public float Timer;
    public float Seed;
    public Vector3 Goal;
    public Vector3 Home;
    public bool Resting;
    public Vector3? TextTarget;
    public bool Hungry;
    public float Chew;
    public Vector3 TextAhead;
}

public readonly record struct Obstacle(Vector3 Centre, float Radius);

public struct LightState
{
    public Vector3 SunDir, SunColor;
    public float SunIntensity, Caustics;
    public Vector3 Absorb, ScatterDeep;
    public float ScatterBrightness;
    public Vector3 ScatterUp;
    public float GodRays;
    public Vector3 AmbientTop;         // hemispheric sky light from above
    public float Ambient;
    public Vector3 AmbientBottom;
    public float Night;
    public float Fluorescence, Exposure;
    public float Moon;
    /// <summary>
    /// t is not clamped, so values outside 0 to 1 extrapolate. Only SunDir is renormalized, and it
    /// has no defined direction when the two directions cancel.
    /// </summary>
    public static LightState Lerp(in LightState a, in LightState b, float t) => new()
    {
        SunDir = Vector3.Normalize(Vector3.Lerp(a.SunDir, b.SunDir, t)),
        SunColor = Vector3.Lerp(a.SunColor, b.SunColor, t),
        SunIntensity = a.SunIntensity + (b.SunIntensity - a.SunIntensity) * t,
        Caustics = a.Caustics + (b.Caustics - a.Caustics) * t,
        Absorb = Vector3.Lerp(a.Absorb, b.Absorb, t),
        ScatterDeep = Vector3.Lerp(a.ScatterDeep, b.ScatterDeep, t),
        ScatterBrightness = a.ScatterBrightness + (b.ScatterBrightness - a.ScatterBrightness) * t,
        ScatterUp = Vector3.Lerp(a.ScatterUp, b.ScatterUp, t),
        GodRays = a.GodRays + (b.GodRays - a.GodRays) * t,
        AmbientTop = Vector3.Lerp(a.AmbientTop, b.AmbientTop, t),
        Ambient = a.Ambient + (b.Ambient - a.Ambient) * t,
        AmbientBottom = Vector3.Lerp(a.AmbientBottom, b.AmbientBottom, t),
        Night = a.Night + (b.Night - a.Night) * t,
        Fluorescence = a.Fluorescence + (b.Fluorescence - a.Fluorescence) * t,
        Exposure = a.Exposure + (b.Exposure - a.Exposure) * t,
        Moon = a.Moon + (b.Moon - a.Moon) * t,
    };
}
