// Open water behind everything, with the surface and its bright window overhead.
#include "common.hlsl"

cbuffer Bg : register(b1) { float SurfaceOn; float3 BgPad; };

float4 PSMain(FullOut i) : SV_Target
{
    float3 dir = normalize(WorldAt(i.uv, 1) - CamPos.xyz);
    float3 c = WaterColor(dir);
    if (SurfaceOn > 0 && dir.y > 0)
    {
        float t = (Absorb.w - CamPos.y) / dir.y;
        float ripple = 0;
#if !FAST_SURFACES
        float3 hit = CamPos.xyz + dir * t;
        ripple = NoiseVol.Sample(LinearWrap, float3(hit.xz * 0.15, CamPos.w * 0.05)) - 0.5;
#endif
        // Snell's window: the sky shows within ~49 degrees of straight up; outside it the surface
        // mirrors the deep water.
        float window = smoothstep(0.6, 0.7, dir.y + ripple * 0.1);
        float3 surf = lerp(ScatterDeep.rgb * ScatterDeep.w, SunColor.rgb * SunDir.w * (1 + ripple), window);
        c = lerp(c, surf, exp(-dot(Absorb.rgb, 1.0 / 3) * t * Misc.y));
    }
    return float4(c, 1);
}
