using System.Numerics;
using System.Runtime.InteropServices;

namespace Reef.World;

/// <summary>One fish for the shader (structured buffer, 16-byte rows); School.Write fills it.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct FishInstance
{
    public Vector3 Pos;
    public float Len;
    public Vector3 Fwd;
    public float Bend;
    public Vector3 Up;
    public float Phase;
    public Vector4 P0, P1, Tint;
}

/// <summary>
/// One placement of a static batch mesh. Tint.W is fluorescence; Params: sway amount, sway
/// phase, material, sway frequency.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct StaticInstance
{
    public Matrix4x4 World;
    public Vector4 Tint, Params;
}
