// Shared by every shader: the per-view constants (FrameCB), samplers, the shadow, caustic and
// noise textures, and the water lighting used by the scene passes.

cbuffer Frame : register(b0)
{
    row_major float4x4 ViewProj;
    row_major float4x4 InvViewProj;
    row_major float4x4 LightViewProj;
    float4 CamPos;        // xyz eye, w time
    float4 SunDir;        // xyz towards the sun, w intensity
    float4 SunColor;      // w caustic strength
    float4 Absorb;        // rgb absorption per metre, w surface height
    float4 ScatterDeep;   // w scatter brightness
    float4 ScatterUp;     // w god ray strength
    float4 AmbientTop;    // w ambient
    float4 AmbientBottom; // w night
    float4 Params;        // x fluorescence, w moon
    float4 ViewRect;      // view in render-target pixels: x, y, w, h
    float4 Misc;          // x 1/shadow size, y fog density, z render scale, w sand text strength
    float4 SandText;      // x centre x, y distance from the eye, z half width, w half depth
    float4 ShadowP;       // x filter radius in texels, y strength
};

SamplerState LinearWrap : register(s0);
SamplerState LinearClamp : register(s1);
SamplerComparisonState ShadowCmp : register(s2);
SamplerState AnisoWrap : register(s3);
Texture2D<float> ShadowMap : register(t8);
Texture2D<float> Caustics : register(t9);
Texture3D<float> NoiseVol : register(t11);

#ifndef SHADOW_FILTER
#define SHADOW_FILTER 0
#endif

struct FullOut { float4 pos : SV_Position; float2 uv : TEXCOORD0; };

// One triangle covering the viewport; uv runs 0..1 across it.
FullOut VSFull(uint id : SV_VertexID)
{
    FullOut o;
    o.uv = float2((id << 1) & 2, id & 2);
    o.pos = float4(o.uv * float2(2, -2) + float2(-1, 1), 0, 1);
    return o;
}

// The world point under a view uv at the given depth-buffer depth.
float3 WorldAt(float2 uv, float z)
{
    float4 p = mul(float4(uv.x * 2 - 1, 1 - uv.y * 2, z, 1), InvViewProj);
    return p.xyz / p.w;
}

float Dither(float2 px) { return frac(52.9829189 * frac(dot(px, float2(0.06711056, 0.00583715)))); }

float SunShadow(float3 wp)
{
    float4 lp = mul(float4(wp, 1), LightViewProj);
    float2 uv = lp.xy / lp.w * float2(0.5, -0.5) + 0.5;
    if (any(saturate(uv) != uv)) return 1;
    float z = lp.z / lp.w - 0.001, s = 0, r = ShadowP.x * Misc.x;
    [unroll] for (int y = -SHADOW_FILTER; y <= SHADOW_FILTER; y++)
        [unroll] for (int x = -SHADOW_FILTER; x <= SHADOW_FILTER; x++)
            s += ShadowMap.SampleCmpLevelZero(ShadowCmp, uv + float2(x, y) * r, z);
    return lerp(1, s / ((2 * SHADOW_FILTER + 1) * (2 * SHADOW_FILTER + 1)), ShadowP.y);
}

// Colour of open water seen along a direction.
float3 WaterColor(float3 dir)
{
    float up = saturate(dir.y * 0.5 + 0.5);
    return (lerp(ScatterDeep.rgb, ScatterUp.rgb, up * up)
        + SunColor.rgb * SunDir.w * 0.3 * pow(saturate(dot(dir, SunDir.xyz)), 8)) * ScatterDeep.w;
}

// Absorption and in-scatter between the eye and a world point.
float3 Fog(float3 c, float3 wp)
{
    float3 d = wp - CamPos.xyz;
    float dist = length(d);
    float3 t = exp(-Absorb.rgb * dist * Misc.y);
    return c * t + WaterColor(d / max(dist, 1e-4)) * (1 - t);
}

// Small surface relief from the noise volume; off with FAST_SURFACES.
float3 Bump(float3 n, float3 wp, float amount)
{
#if FAST_SURFACES
    return n;
#else
    const float d = 1.0 / 128;
    float3 p = wp * 0.5;
    float c = NoiseVol.Sample(LinearWrap, p);
    float3 g = float3(NoiseVol.Sample(LinearWrap, p + float3(d, 0, 0)), NoiseVol.Sample(LinearWrap, p + float3(0, d, 0)),
        NoiseVol.Sample(LinearWrap, p + float3(0, 0, d))) - c;
    return normalize(n - g * (0.5 / d) * amount);
#endif
}

// Sun (dimmed by the water above, shadowed, with caustics), hemisphere ambient, wrap-through
// light for thin bodies and a Blinn-Phong highlight.
float3 Shade(float3 albedo, float3 n, float3 wp, float spec, float rough, float trans, float shadow)
{
    float3 l = SunDir.xyz, h = normalize(l + normalize(CamPos.xyz - wp));
    float3 sun = SunColor.rgb * SunDir.w * exp(-Absorb.rgb * max(0, Absorb.w - wp.y));
    float lit = shadow * max(0, lerp(1, Caustics.Sample(LinearWrap, wp.xz * 0.35), SunColor.w));
    float3 amb = lerp(AmbientBottom.rgb, AmbientTop.rgb, n.y * 0.5 + 0.5) * AmbientTop.w;
    float diff = saturate(dot(n, l)) + trans * 0.5 * saturate(-dot(n, l));
    float sp = spec * pow(saturate(dot(n, h)), exp2(10 * (1 - rough)));
    return albedo * (amb + sun * diff * lit) + sun * sp * lit;
}
