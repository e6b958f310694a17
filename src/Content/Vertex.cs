/*
 * Defines a 64-byte interleaved vertex and the matching Direct3D 11 input layout. The struct's
 * sequential field order must agree with the byte offsets in Layout.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace Reef.Content;

[StructLayout(LayoutKind.Sequential)]
public struct Vertex
{
    public Vector3 Pos, Nrm;
    public Vector2 Uv;
    public Vector4 Col;   // body tint
    public Vector4 Ex;    // extras
    /// <summary>
    /// 64 = Pos 12 + Nrm 12 + Uv 8 + Col 16 + Ex 16; Stride and Layout offsets must change
    /// together.
    /// </summary>
    public const int Stride = 64;
    public Vertex(Vector3 p, Vector3 n, Vector2 uv, Vector4 col, Vector4 ex) { Pos = p; Nrm = n; Uv = uv; Col = col; Ex = ex; }

    /// <summary>
    /// Offsets 0, 12, 24, 32 and 48 follow the field order. Ex uses TEXCOORD index 1 because index
    /// 0 is Uv, and all elements read from input slot 0.
    /// </summary>
    public static readonly InputElementDescription[] Layout =
    {
        new("POSITION", 0, Format.R32G32B32_Float, 0, 0),
        new("NORMAL",   0, Format.R32G32B32_Float, 12, 0),
        new("TEXCOORD", 0, Format.R32G32_Float,    24, 0),
        new("COLOR",    0, Format.R32G32B32A32_Float, 32, 0),
        new("TEXCOORD", 1, Format.R32G32B32A32_Float, 48, 0),
    };
}
