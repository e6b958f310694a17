/*
 * One screen overlay: a factory for its image, the rectangle it fills, its style, scroll, repeat,
 * tint and opacity.
 */
using System;
using System.Numerics;
using RectangleF = System.Drawing.RectangleF;
using Reef.Content;

namespace Reef.World;

public sealed class OverlayItem
{
    public Func<RawImage> Make;
    public RectangleF Rect;
    public OverlayStyle Style;
    public float Scroll;
    public bool Repeat;
    public string Key = "";   // stable content key
    public Vector3 Color = Vector3.One;
    public float Opacity = 1f;
}
