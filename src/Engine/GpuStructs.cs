using System.Numerics;
using System.Runtime.InteropServices;

namespace Reef.Engine;

// Constant-buffer and structured-buffer records. The cbuffers and structs in Shaders/*.hlsl
// mirror them field for field, in 16-byte rows, so both sides pack alike.

/// <summary>Per view (b0): cameras, sun, water and shadow settings.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct FrameCB
{
    public Matrix4x4 ViewProj, InvViewProj, LightViewProj;
    public Vector4 CamPos, SunDir, SunColor, Absorb, ScatterDeep, ScatterUp, AmbientTop, AmbientBottom,
        Params, ViewRect, Misc, SandText, ShadowP;
}

/// <summary>Per fish bucket (b1).</summary>
[StructLayout(LayoutKind.Sequential)]
public struct FishDrawCB
{
    public uint InstanceOffset;
    public float Translucency, Spec, Rough;
    public float BumpScale, BodyCenterY, AlphaClip, Pad;
}

/// <summary>Per reef batch (b1). Extra: x bump, y alpha clip.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct WorldDrawCB
{
    public uint InstanceOffset;
    public float Spec, Rough, AlphaTest;
    public Vector4 Extra;
}

/// <summary>Background pass (b1).</summary>
[StructLayout(LayoutKind.Sequential)]
public struct BgCB
{
    public float SurfaceOn;
    public Vector3 Pad;
}

/// <summary>Post passes (b1).</summary>
[StructLayout(LayoutKind.Sequential)]
public struct PostCB
{
    public Vector4 SrcSize, DstRect, CanvasUV, PostA, PostB;
}

/// <summary>Particles and floating text quads (b1).</summary>
[StructLayout(LayoutKind.Sequential)]
public struct ParticleCB
{
    public Vector4 CamRight, CamUp, Quad, QuadB, QuadColor;
}

/// <summary>One screen overlay (b2).</summary>
[StructLayout(LayoutKind.Sequential)]
public struct OverlayCB
{
    public Vector4 ORect, OColor, OStyle, OTarget;
}

/// <summary>
/// One particle as the shader reads it: Size is the half-width of its camera-facing square,
/// Color is straight (not premultiplied) with alpha in W, Kind 0 snow, 1 bubble, 2 food pellet.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct ParticleGpu
{
    public Vector3 Pos;
    public float Size;
    public Vector4 Color;
    public int Kind;
    public Vector3 Pad;
}
