// Fish and visitors: instanced body meshes (x along the body, head at +x, y up, z across),
// swum in the vertex shader from FishInstance.
#include "common.hlsl"

struct FishInstance
{
    float3 Pos; float Len;
    float3 Fwd; float Bend;
    float3 Up; float Phase;
    float4 P0;   // tail amount (m), waves along the body, night glow, iridescence
    float4 P1;   // variant (0 tail, 1 paddle, 2 manta), head amount, fade, tint lerp
    float4 Tint;
};
StructuredBuffer<FishInstance> Fish : register(t0);
Texture2D FishTex : register(t1);

cbuffer FishDraw : register(b1)
{
    uint InstanceOffset; float Translucency, Spec, Rough;
    float BumpScale, BodyCenterY, AlphaClip, FishPad;
};

struct VIn { float3 pos : POSITION; float3 nrm : NORMAL; float2 uv : TEXCOORD0; float4 col : COLOR; float4 ex : TEXCOORD1; uint iid : SV_InstanceID; };
struct VOut { float4 pos : SV_Position; float3 wp : TEXCOORD0; float3 n : NORMAL; float2 uv : TEXCOORD1; nointerpolation uint id : TEXCOORD2; };

VOut Swim(VIn v)
{
    uint id = InstanceOffset + v.iid;
    FishInstance f = Fish[id];
    float3 side = cross(f.Fwd, f.Up), p = v.pos, n = v.nrm;
    p.y -= BodyCenterY;
    // A manta's picture is seen from above: lay it flat, wings across.
    if (f.P1.x > 1.5) { p = p.xzy; n = n.xzy; }
    float s = saturate(0.5 - p.x);   // 0 at the head, 1 at the tail
    float wave = sin(f.Phase - f.P0.y * 6.2832 * s);
    float3 off = side * (f.Len * 0.5 * f.Bend * p.x * p.x);
    if (f.P1.x > 1.5) off += f.Up * (f.P0.x * 4 * p.z * p.z * wave);
    else if (f.P1.x > 0.5) off += (f.Fwd * 0.5 + f.Up) * (f.P0.x * sin(f.Phase) * saturate(-p.y * 8));
    else off += side * (f.P0.x * (s * s * wave - 0.1 * f.P1.y * (1 - s) * sin(f.Phase)));
    VOut o;
    o.wp = f.Pos + f.Len * (p.x * f.Fwd + p.y * f.Up + p.z * side) + off;
    o.n = normalize(n.x * f.Fwd + n.y * f.Up + n.z * side);
    o.pos = mul(float4(o.wp, 1), ViewProj);
    o.uv = v.uv;
    o.id = id;
    return o;
}

VOut VSMain(VIn v) { return Swim(v); }

VOut VSShadow(VIn v)
{
    VOut o = Swim(v);
    o.pos = mul(float4(o.wp, 1), LightViewProj);
    return o;
}

float4 PSMain(VOut i) : SV_Target
{
    FishInstance f = Fish[i.id];
    float4 tex = FishTex.Sample(AnisoWrap, i.uv);
    clip(tex.a - AlphaClip);
    clip(f.P1.z - Dither(i.pos.xy));   // fading visitors dissolve
    float3 v = normalize(CamPos.xyz - i.wp), n = normalize(i.n);
    n = Bump(dot(n, v) < 0 ? -n : n, i.wp, BumpScale);
    float3 albedo = lerp(tex.rgb, tex.rgb * f.Tint.rgb, f.P1.w);
    float nv = saturate(dot(n, v));
    albedo += f.P0.w * 0.3 * (1 - nv) * (0.5 + 0.5 * cos(6.2832 * (nv + float3(0, 0.33, 0.67))));
    float sh = 1;
#if SHADOWS
    sh = SunShadow(i.wp);
#endif
    float3 c = Shade(albedo, n, i.wp, Spec, Rough, Translucency, sh) + albedo * f.P0.z * AmbientBottom.w;
    return float4(Fog(c, i.wp), tex.a);
}

void PSShadow(VOut i) { clip(FishTex.Sample(AnisoWrap, i.uv).a - AlphaClip); }
