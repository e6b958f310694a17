// Reef: instanced static batches. MATERIAL 0 textured decor, 1 rock, 2 sand, 3 vertex-coloured
// coral. Vertex Ex.x weights the sway.
#include "common.hlsl"

struct StaticInstance
{
    row_major float4x4 World;
    float4 Tint;     // w fluorescence
    float4 Params;   // sway amount, sway phase, material, sway frequency
};
StructuredBuffer<StaticInstance> Statics : register(t0);
Texture2D Albedo : register(t1);
Texture2D SandDetail : register(t2);
Texture2D SandWords : register(t10);

cbuffer WorldDraw : register(b1)
{
    uint InstanceOffset; float Spec, Rough, AlphaTest;
    float4 Extra;    // x bump, y alpha clip
};

struct VIn { float3 pos : POSITION; float3 nrm : NORMAL; float2 uv : TEXCOORD0; float4 col : COLOR; float4 ex : TEXCOORD1; uint iid : SV_InstanceID; };
struct VOut { float4 pos : SV_Position; float3 wp : TEXCOORD0; float3 n : NORMAL; float2 uv : TEXCOORD1; float4 col : COLOR; nointerpolation uint id : TEXCOORD2; };

VOut Place(VIn v)
{
    uint id = InstanceOffset + v.iid;
    StaticInstance s = Statics[id];
    float3 wp = mul(float4(v.pos, 1), s.World).xyz;
    float t = CamPos.w * s.Params.w * 6.2832 + s.Params.y;
    wp.xz += s.Params.x * v.ex.x * float2(sin(t), cos(t * 0.7));
    VOut o;
    o.wp = wp;
    o.pos = mul(float4(wp, 1), ViewProj);
    o.n = normalize(mul(v.nrm, (float3x3)s.World));
    o.uv = v.uv;
    o.col = float4(v.col.rgb * s.Tint.rgb, v.col.a);
    o.id = id;
    return o;
}

VOut VSMain(VIn v) { return Place(v); }

VOut VSShadow(VIn v)
{
    VOut o = Place(v);
    o.pos = mul(float4(o.wp, 1), LightViewProj);
    return o;
}

float4 PSMain(VOut i) : SV_Target
{
    float3 v = normalize(CamPos.xyz - i.wp), n = normalize(i.n);
    n = dot(n, v) < 0 ? -n : n;
    float4 tex = Albedo.Sample(AnisoWrap, i.uv);
#if MATERIAL == 1
    // Rock meshes carry no uv: the tile is projected along the three axes.
    float3 w = pow(abs(n), 4);
    w /= w.x + w.y + w.z;
    tex = Albedo.Sample(AnisoWrap, i.wp.yz * 0.5) * w.x + Albedo.Sample(AnisoWrap, i.wp.xz * 0.5) * w.y + Albedo.Sample(AnisoWrap, i.wp.xy * 0.5) * w.z;
#elif MATERIAL == 2
    tex = SandDetail.Sample(AnisoWrap, i.wp.xz * 0.4);
    float2 su = float2((i.wp.x - SandText.x) / SandText.z, (CamPos.z + SandText.y - i.wp.z) / SandText.w) * 0.5 + 0.5;
    if (all(saturate(su) == su)) tex.rgb *= 1 - 0.45 * Misc.w * SandWords.Sample(LinearClamp, su).r;
#endif
    clip(tex.a - Extra.y);
    float3 albedo = tex.rgb * i.col.rgb;
    n = Bump(n, i.wp, Extra.x);
    float sh = 1;
#if SHADOWS
    sh = SunShadow(i.wp);
#endif
    float3 c = Shade(albedo, n, i.wp, Spec, Rough, 0, sh) * i.col.a + albedo * Statics[i.id].Tint.w * Params.x;
    return float4(Fog(c, i.wp), tex.a);
}

void PSShadow(VOut i) { clip(Albedo.Sample(AnisoWrap, i.uv).a - AlphaTest); }
