using System.Numerics;

namespace Reef.Content;

// Adapter that turns a hand-drawn CustomFish into a SpeciesDef the spawner can handle.
public readonly struct Settings_CustomFishAdapter(CustomFish c)
{
    public SpeciesDef ToSpecies()
    {
        // A lambda in a struct cannot capture its primary-constructor parameter, so Generate
        // captures this local copy.
        var fish=c;
        var def=new SpeciesDef{Id="custom_"+fish.Name.GetHashCode().ToString("x"),Name=fish.Name,Generate=()=>FishDesigner.Draw(fish),Length=fish.Length,Girth=Math.Clamp(fish.Girth*1.6f,0.25f,0.95f),Behavior=fish.Schooling?Behavior.School:Behavior.Solitary,
            GroupMin=!fish.Schooling?1:Math.Min(fish.Count,Math.Max(4,fish.Count/2)),GroupMax=fish.Schooling?fish.Count:Math.Min(4,fish.Count),BaseCount=fish.Count,Speed=0.25f+fish.Length*0.6f};
        // Bigger fish turn more slowly and beat their tail at a lower rate.
        def.TurnRate=2.2f-fish.Length; def.TailHz=3.2f-fish.Length*2f; def.TailAmp=0.05f;
        // Glowing fish stay fully active at night. Other fish drop to 0.4.
        def.Iridescence=fish.Iridescence; def.NightGlow=fish.GlowAtNight?0.6f:0f; def.NightActivity=fish.GlowAtNight?1f:0.4f;
        def.YMin=0.5f; def.YMax=3.8f;
        return def;
    }
}
