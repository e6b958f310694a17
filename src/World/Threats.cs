using System.Numerics;
using Reef.Engine;

namespace Reef.World;

/// <summary>A point obstacle with a radius and a strength.</summary>
public readonly record struct Threat(Vector3 Pos, float Radius, float Strength);

/// <summary>One monitor: its slice of the canvas and its camera.</summary>
public sealed class View
{
    public int Index;
    public RECT Pixels;         // its slice of the shared canvas
    public RECT OutputPixels;   // the same slice mapped into the presentation surface
    public Vector4 CanvasUV;    // xy: min, zw: max
    /// <summary>
    /// WorldAt in TextFx unprojects screen points through InvViewProj to place text in the world.
    /// </summary>
    public Matrix4x4 ViewMatrix, Proj, ViewProj, InvViewProj;
    public Vector3 Position, Right, Up, Forward;
    public Vector3 BaseForward;
}
