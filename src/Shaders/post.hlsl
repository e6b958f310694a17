// Full-screen passes: caustic pattern, depth resolve, god rays, bloom chain, composite with
// exposure and tone map; and the screen overlays.
#include "common.hlsl"

cbuffer Post : register(b1)
{
    float4 SrcSize;    // xy 1/source size, zw size
    float4 DstRect;    // view in render-target pixels (god rays), in output pixels (composite)
    float4 CanvasUV;   // the view's part of the whole canvas: xy min, zw max
    float4 PostA;      // exposure, bloom strength, god ray strength, grain
    float4 PostB;      // bloom threshold, bloom knee, sharpen, white point
};
cbuffer Overlay : register(b2)
{
    float4 ORect;      // output pixels: x, y, w, h
    float4 OColor;     // rgb, opacity
    float4 OStyle;     // x style, w scroll
    float4 OTarget;    // xy output size
};
Texture2D Src : register(t0);
Texture2D Aux : register(t1);     // god rays; the blurred scene behind glass overlays
Texture2D Bloom : register(t2);
Texture2D<float> Depth : register(t3);
Texture2DMS<float> DepthMS : register(t4);

// OverlayStyle values
#define STYLE_IMAGE 0
#define STYLE_CRISP 1
#define STYLE_GLOW 2

// A tileable height field of crossing waves.
float Waviness(float2 p, float t)
{
    const float TAU = 6.2831853;
    return sin(TAU * (3 * p.x + 2 * p.y) + t * 0.9) + 0.7 * sin(TAU * (-2 * p.x + 5 * p.y) + t * 1.3)
        + 0.5 * sin(TAU * (5 * p.x - 3 * p.y) + t * 1.7) + 0.3 * sin(TAU * (7 * p.x + 6 * p.y) + t * 2.1);
}

// Light through a wavy surface gathers where the surface curves inward: brightness goes as the
// inverse of the spread of the refracted rays.
float4 PSCaustics(FullOut i) : SV_Target
{
    const float e = 1.0 / 256;
    float t = CamPos.w, h = Waviness(i.uv, t);
    float lap = (Waviness(i.uv + float2(e, 0), t) + Waviness(i.uv - float2(e, 0), t)
        + Waviness(i.uv + float2(0, e), t) + Waviness(i.uv - float2(0, e), t) - 4 * h) / (e * e);
    return 1 / max(0.15, 1 + lap * 0.0004);
}

float PSResolveDepth(FullOut i) : SV_Target { return DepthMS.Load(int2(i.pos.xy), 0); }

// Sunlight scattered along the eye ray, through the shadow map and the caustics.
float4 PSGodRays(FullOut i) : SV_Target
{
    float3 end = WorldAt(i.uv, Depth.Load(int3(int2(DstRect.xy + i.uv * DstRect.zw), 0)));
    float3 d = end - CamPos.xyz;
    float len = min(length(d), 30), dt = len / STEPS, t = dt * Dither(i.pos.xy);
    d = normalize(d);
    float3 sum = 0;
    for (int k = 0; k < STEPS; k++)
    {
        float3 p = CamPos.xyz + d * t;
        sum += SunShadow(p) * Caustics.SampleLevel(LinearWrap, p.xz * 0.35, 2) * exp(-Absorb.rgb * (t * Misc.y + max(0, Absorb.w - p.y)));
        t += dt;
    }
    return float4(sum * dt * SunColor.rgb * SunDir.w * ScatterUp.w * 0.15 * (0.2 + pow(saturate(dot(d, SunDir.xyz)), 4)), 1);
}

float4 Box4(float2 uv, float2 o)
{
    return (Src.Sample(LinearClamp, uv - o) + Src.Sample(LinearClamp, uv + o)
        + Src.Sample(LinearClamp, uv + float2(o.x, -o.y)) + Src.Sample(LinearClamp, uv + float2(-o.x, o.y))) * 0.25;
}

float4 PSBloomPrefilter(FullOut i) : SV_Target
{
    float3 c = Src.Sample(LinearClamp, i.uv).rgb + Aux.Sample(LinearClamp, i.uv).rgb * PostA.z;
    return float4(c * saturate((max(c.r, max(c.g, c.b)) - PostB.x) / PostB.y), 1);
}

float4 PSBloomDown(FullOut i) : SV_Target { return Box4(i.uv, SrcSize.xy); }

float4 PSBloomUp(FullOut i) : SV_Target { return Box4(i.uv, SrcSize.xy * 0.5); }

float4 PSComposite(FullOut i) : SV_Target
{
    float2 uv = (ViewRect.xy + i.uv * ViewRect.zw) * SrcSize.xy;
    float3 c = Src.Sample(LinearClamp, uv).rgb;
#if !FAST_UPSCALE
    c = max(0, c + (c - Box4(uv, SrcSize.xy).rgb) * PostB.z);   // sharpen what the render scale softened
#endif
    c += Aux.Sample(LinearClamp, uv).rgb * PostA.z + Bloom.Sample(LinearClamp, uv).rgb * PostA.y;
    c *= PostA.x;
    c = c * (1 + c / (PostB.w * PostB.w)) / (1 + c);
    float2 q = lerp(CanvasUV.xy, CanvasUV.zw, i.uv) - 0.5;
    c *= 1 - 0.35 * dot(q, q);   // vignette over the whole canvas, running on across monitors
    c = pow(saturate(c), 1 / 2.2);
#if !FAST_SURFACES
    c += (Dither(i.pos.xy) - 0.5) * PostA.w;
#endif
    return float4(c, 1);
}

struct OOut { float4 pos : SV_Position; float2 uv : TEXCOORD0; };

// Four-vertex strip over ORect; uv.x moves with the scroll.
OOut VSOverlay(uint id : SV_VertexID)
{
    float2 c = float2(id & 1, id >> 1);
    OOut o;
    o.pos = float4((ORect.xy + c * ORect.zw) / OTarget.xy * float2(2, -2) + float2(-1, 1), 0, 1);
    o.uv = c + float2(OStyle.w, 0);
    return o;
}

float4 PSOverlay(OOut i) : SV_Target
{
    float4 t = Src.Sample(LinearWrap, i.uv);
    int style = (int)OStyle.x;
    if (style == STYLE_IMAGE) return float4(t.rgb / max(t.a, 1e-4) * OColor.rgb, t.a * OColor.a);
    if (style == STYLE_CRISP) return float4(OColor.rgb, t.r * OColor.a);
    if (style == STYLE_GLOW) return float4(lerp(OColor.rgb, 1, t.r * 0.5), saturate(t.r + t.g * 0.6) * OColor.a);
    // glass: the blurred scene behind the letters, tinted, with a lit rim
    float3 back = Aux.Sample(LinearClamp, i.pos.xy / OTarget.xy).rgb * PostA.x;
    return float4(saturate(back / (1 + back) + OColor.rgb * 0.35 + t.g * 0.2), t.r * OColor.a);
}
