using System.Numerics;

namespace Reef.Particles;

/// <summary>One grain of fish food. It falls through the air, turns Wet in the water and sinks.</summary>
public sealed class Pellet
{
    public Vector3 Pos, Vel;
    public bool Wet;
    /// <summary>The first pellet of a pinch calls the fish when it goes wet.</summary>
    public bool Lead;
}
