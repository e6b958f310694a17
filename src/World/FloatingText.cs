/*
 * A world-space label: image factory, centre, size, opacity, colour and key.
 */
using System;
using Reef.Content;

namespace Reef.World;

public sealed class FloatingText
{
    public Func<RawImage> Make;
    public System.Numerics.Vector3 Centre;
    public float Width, Height;
    public float Opacity;
    public System.Numerics.Vector3 Color;
    public string Key = "";
}
