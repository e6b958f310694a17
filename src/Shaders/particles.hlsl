// Particles (one camera-facing square per ParticleGpu, premultiplied) and floating text quads.
#include "common.hlsl"

struct Particle { float3 Pos; float Size; float4 Color; int Kind; float3 Pad; };
StructuredBuffer<Particle> Parts : register(t0);
Texture2D TextTex : register(t1);   // r: text, g: glow

cbuffer Part : register(b1)
{
    float4 CamRight, CamUp;
    float4 Quad;        // xyz centre, w width
    float4 QuadB;       // x height, y opacity
    float4 QuadColor;
};

static const float2 Corners[6] = { float2(-1, -1), float2(-1, 1), float2(1, -1), float2(1, -1), float2(-1, 1), float2(1, 1) };

struct POut { float4 pos : SV_Position; float2 c : TEXCOORD0; float4 col : COLOR; nointerpolation int kind : TEXCOORD1; };

POut VSMain(uint vid : SV_VertexID, uint iid : SV_InstanceID)
{
    Particle p = Parts[iid];
    float2 c = Corners[vid];
    POut o;
    o.pos = mul(float4(p.Pos + (CamRight.xyz * c.x + CamUp.xyz * c.y) * p.Size, 1), ViewProj);
    o.c = c;
    o.col = float4(Fog(p.Color.rgb, p.Pos), p.Color.a);
    o.kind = p.Kind;
    return o;
}

float4 PSMain(POut i) : SV_Target
{
    float r = length(i.c);
    float a = i.kind == 1 ? smoothstep(0.55, 0.9, r) * (1 - smoothstep(0.9, 1, r)) + 0.5 * (1 - smoothstep(0, 0.3, length(i.c - float2(-0.35, 0.35))))
            : i.kind == 2 ? 1 - smoothstep(0.7, 1, r)
            : saturate(1 - r) * saturate(1 - r);
    a = saturate(a) * i.col.a;
    return float4(i.col.rgb * a, a);
}

struct QOut { float4 pos : SV_Position; float2 uv : TEXCOORD0; };

QOut VSQuad(uint vid : SV_VertexID)
{
    float2 c = Corners[vid];
    QOut o;
    o.pos = mul(float4(Quad.xyz + CamRight.xyz * (c.x * Quad.w * 0.5) + CamUp.xyz * (c.y * QuadB.x * 0.5), 1), ViewProj);
    o.uv = float2(c.x, -c.y) * 0.5 + 0.5;
    return o;
}

float4 PSQuad(QOut i) : SV_Target
{
    float2 t = TextTex.Sample(LinearClamp, i.uv).rg;
    float a = saturate(t.r + t.g * 0.4) * QuadB.y;
    return float4(lerp(QuadColor.rgb * 0.6, QuadColor.rgb, t.r) * a, a);
}
