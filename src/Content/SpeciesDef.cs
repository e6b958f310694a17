/*
 * Holds the parameters that set one species apart as public mutable fields with defaults. Two
 * static factories each build a fresh catalogue: resident reef fish from BuiltIn and large passing
 * visitors from Visitors. Entries use object initializers, so any field an entry leaves out keeps
 * the default written here. Each entry supplies art either as an Image path or as a Generate
 * delegate, never both.
 */
using System.Numerics;

namespace Reef.Content;

/// <summary>Everything that distinguishes one species from another. Drives per-species look and
/// movement so the tank reads as many kinds of fish rather than one shape tinted to taste.
/// Lengths are in METRES head-to-tail (max adult size).</summary>
public sealed class SpeciesDef
{
    public string Id = "", Name = "";
    /// <summary>
    /// Set for every entry except the whale, which leaves it null and supplies Generate instead.
    /// </summary>
    public string Image;
    /// <summary>
    /// Builds the species' art in code instead of loading a file; only the whale sets it, through
    /// FishDesigner.Draw.
    /// </summary>
    public Func<RawImage> Generate;
    /// <summary>
    /// A const, so it is the same for every species and cannot be set in an entry's initializer.
    /// </summary>
    public const float Scale = 1.55f;

    // ---- body ----
    public float Length = 0.25f;       // metres
    /// <summary>
    /// No entry overrides this, so every species uses 0.15.
    /// </summary>
    public float LengthVar = 0.15f;
    /// <summary>
    /// Example: clownfish depth is about 0.62 * 0.19 = 0.118 m.
    /// </summary>
    public float Girth = 0.6f;         // body depth ~ Girth * Length
    /// <summary>
    /// Defaults to 0; only the species that list it get any, from 0.10 (angel) up to 0.7
    /// (silverside).
    /// </summary>
    public float Iridescence;
    /// <summary>
    /// Defaults to 0; only mandarin (.15) and gramma (.1) set it.
    /// </summary>
    public float NightGlow;
    public float FinThin = 0.16f;      // 0.1 for lionfish, ~0.2 for sharks

    // ---- behavior ----
    public Behavior Behavior = Behavior.Cruiser;
    /// <summary>
    /// Visitors leave these unset, so they keep 1, 3 and 6. Butterflyfish sets GroupMin equal to
    /// GroupMax (2). Silversides carry the largest values, 120 to 220 with BaseCount 180.
    /// </summary>
    public int GroupMin = 1, GroupMax = 3, BaseCount = 6;
    /// <summary>
    /// Relative to body size the values differ widely: clownfish 0.22 / 0.19 is about 1.2 lengths
    /// per second, whale 1.6 / 13 is about 0.12.
    /// </summary>
    public float Speed = 0.35f;        // m/s cruising
    /// <summary>
    /// Example: at the whale's 0.1 rad/s a half turn (pi rad) takes about 31 s, while a clownfish
    /// at 2.6 rad/s takes about 1.2 s.
    /// </summary>
    public float TurnRate = 1.6f;      // rad/s max
    /// <summary>
    /// The manta sets TailAmp to 0 and the turtle to .004, far below the fish values of .02 to .07.
    /// </summary>
    public float TailHz = 2.2f, TailAmp = 0.05f;
    /// <summary>
    /// Entries range from 0.3 (manta) to 1.1 (wrasse, silverside).
    /// </summary>
    public float Waves = 0.9f;
    /// <summary>
    /// Visitors keep these defaults. Mandarin narrows Z to 0.3..5, and silverside shifts it to
    /// 3..12.
    /// </summary>
    public float YMin = 0.4f, YMax = 3.6f, ZMin = 0.3f, ZMax = 9f;
    /// <summary>
    /// Only the turtle sets this.
    /// </summary>
    public bool Paddle;                // visitors: flipper strokes
    /// <summary>
    /// Only the manta sets this, and it is also the one entry with TailAmp 0.
    /// </summary>
    public bool Manta;                 // visitors: side-set wings, no tail
    public float TintLerp;
    /// <summary>
    /// No entry overrides TintLerp or Tint, so every species keeps 0 and white with W = 0.
    /// </summary>
    public Vector4 Tint = new(1, 1, 1, 0);

    // ---- look ----
    public float Translucency = 0.6f, Spec = 0.35f, Rough = 0.45f, Bump = 0.012f;
    /// <summary>
    /// Entries range from 0.1 (silverside) to 0.9 (mandarin, lionfish).
    /// </summary>
    public float NightActivity = 0.4f;
    /// <summary>
    /// Set on School entries, from .55 (yellow tang) up to 1.35 (silversides); every other entry
    /// keeps 1.
    /// </summary>
    public float SchoolTightness = 1;

    /// <summary>
    /// Builds new SpeciesDef instances on each call, so edits to a returned list or entry do not
    /// carry into later calls. The 19 entries use Host, Cruiser, School or Bottom behavior, never
    /// Visitor. The silverside Id differs from its image file name, sardine.png.
    /// </summary>
    public static List<SpeciesDef> BuiltIn() => new()
    {
        new SpeciesDef { Id="clownfish", Name="Clownfish", Image="Assets/Species/clownfish.png", Length=0.19f, Girth=0.62f, Behavior=Behavior.Host, GroupMin=2, GroupMax=4, BaseCount=7, Speed=0.22f, TurnRate=2.6f, TailHz=3.4f, TailAmp=0.045f, YMin=0.35f,YMax=2.2f, Translucency=0.70f, NightActivity=0.7f },
        new SpeciesDef { Id="tang_blue",  Name="Blue Tang",                  Image="Assets/Species/tang_blue.png",  Length=0.34f, Girth=0.42f, Behavior=Behavior.Cruiser, GroupMin=2, GroupMax=5, BaseCount=7,  Speed=0.42f, TurnRate=1.5f, TailHz=2.0f, TailAmp=0.05f, Iridescence=0.25f, YMin=0.8f, YMax=3.8f },
        new SpeciesDef { Id="tang_yellow",Name="Yellow Tang",                Image="Assets/Species/tang_yellow.png",Length=0.30f, Girth=0.38f, Behavior=Behavior.School,  GroupMin=6, GroupMax=14,BaseCount=12, Speed=0.38f, TurnRate=1.5f, TailHz=2.1f, TailAmp=0.05f, SchoolTightness=.55f, YMin=0.6f,YMax=3.4f },
        new SpeciesDef { Id="angel",      Name="Flame Angelfish",             Image="Assets/Species/angel.png",      Length=0.30f, Girth=0.40f, Behavior=Behavior.Cruiser, GroupMin=1, GroupMax=2, BaseCount=3,  Speed=0.26f, TurnRate=1.3f, TailHz=1.7f, TailAmp=0.04f, YMin=0.5f, YMax=2.6f, Iridescence=0.10f },
        new SpeciesDef { Id="anthias",    Name="Lyretail Anthias",            Image="Assets/Species/anthias.png",    Length=0.15f, Girth=0.55f, Behavior=Behavior.School,  GroupMin=25,GroupMax=60,BaseCount=70, Speed=0.34f, TurnRate=2.4f, TailHz=3.4f, TailAmp=0.05f, YMin=1.2f,YMax=4.2f, SchoolTightness=.8f, NightActivity=.2f },
        new SpeciesDef { Id="butterfly",  Name="Copperband Butterflyfish",   Image="Assets/Species/butterfly.png",  Length=0.24f, Girth=0.34f, Behavior=Behavior.Cruiser, GroupMin=2, GroupMax=2, BaseCount=4,  Speed=0.24f, TurnRate=1.6f, TailHz=2.2f, TailAmp=0.035f, YMin=0.4f, YMax=2.4f },
        new SpeciesDef { Id="mandarin",   Name="Mandarin Dragonet",           Image="Assets/Species/mandarin.png",    Length=0.13f, Girth=0.75f, Behavior=Behavior.Bottom, GroupMin=1, GroupMax=2, BaseCount=3,  Speed=0.10f, TurnRate=2.0f, TailHz=1.6f, TailAmp=0.03f, YMin=0.1f,YMax=0.8f, ZMin=.3f,ZMax=5, Iridescence=.35f, NightGlow=.15f, NightActivity=.9f },
        new SpeciesDef { Id="wrasse",     Name="Striped Wrasse",               Image="Assets/Species/wrasse.png",      Length=0.26f, Girth=0.70f, Behavior=Behavior.Cruiser, GroupMin=3, GroupMax=7, BaseCount=8,  Speed=0.45f, TurnRate=2.0f, TailHz=2.6f, TailAmp=0.055f, Waves=1.1f, YMin=0.4f,YMax=2.8f, Iridescence=.3f },
        new SpeciesDef { Id="chromis",    Name="Blue-green Chromis",           Image="Assets/Species/chromis.png",    Length=0.11f, Girth=0.55f, Behavior=Behavior.School,  GroupMin=40,GroupMax=90,BaseCount=90, Speed=0.33f, TurnRate=2.6f, TailHz=3.6f, TailAmp=0.05f, YMin=0.8f,YMax=3.6f, Iridescence=.45f, SchoolTightness=.9f, NightActivity=.15f },
        new SpeciesDef { Id="silverside", Name="Silversides",                  Image="Assets/Species/sardine.png",    Length=0.12f, Girth=0.60f, Behavior=Behavior.School,  GroupMin=120,GroupMax=220,BaseCount=180,Speed=0.55f, TurnRate=2.8f, TailHz=4.2f, TailAmp=0.05f, Waves=1.1f, YMin=1.8f,YMax=4.6f, ZMin=3f,ZMax=12, Iridescence=.7f, Spec=.8f, Rough=.25f, SchoolTightness=1.35f, NightActivity=.1f },
        new SpeciesDef { Id="moorish",      Name="Moorish Idol",               Image="Assets/Species/moorish.png",      Length=0.26f, Girth=0.30f, Behavior=Behavior.Cruiser, GroupMin=1, GroupMax=3, BaseCount=3,  Speed=0.30f, TurnRate=1.4f, TailHz=1.8f, TailAmp=0.04f, YMin=0.8f, YMax=3.0f },
        new SpeciesDef { Id="gramma",       Name="Royal Gramma",               Image="Assets/Species/gramma.png",       Length=0.10f, Girth=0.60f, Behavior=Behavior.Bottom, GroupMin=2, GroupMax=4, BaseCount=5,  Speed=0.12f, TurnRate=2.4f, TailHz=2.8f, TailAmp=0.04f, YMin=0.3f,YMax=1.6f, NightGlow=.1f },
        new SpeciesDef { Id="emperor",      Name="Emperor Angelfish",          Image="Assets/Species/emperor.png",      Length=0.36f, Girth=0.36f, Behavior=Behavior.Cruiser, GroupMin=1, GroupMax=2, BaseCount=2,  Speed=0.28f, TurnRate=1.2f, TailHz=1.6f, TailAmp=0.035f, YMin=0.6f, YMax=2.8f, Iridescence=.15f },
        new SpeciesDef { Id="regal",        Name="Regal Angelfish",            Image="Assets/Species/regal.png",        Length=0.24f, Girth=0.36f, Behavior=Behavior.Cruiser, GroupMin=1, GroupMax=2, BaseCount=3,  Speed=0.26f, TurnRate=1.4f, TailHz=1.8f, TailAmp=0.035f, YMin=0.5f, YMax=2.4f },
        new SpeciesDef { Id="powderblue",   Name="Powder Blue Tang",           Image="Assets/Species/powderblue.png",   Length=0.28f, Girth=0.40f, Behavior=Behavior.Cruiser, GroupMin=2, GroupMax=4, BaseCount=5,  Speed=0.42f, TurnRate=1.6f, TailHz=2.1f, TailAmp=0.05f, YMin=0.7f, YMax=3.6f, Iridescence=.2f },
        new SpeciesDef { Id="lionfish",     Name="Red Lionfish",               Image="Assets/Species/lionfish.png",     Length=0.32f, Girth=0.55f, FinThin=0.1f, Behavior=Behavior.Bottom, GroupMin=1, GroupMax=2, BaseCount=2,  Speed=0.10f, TurnRate=0.9f, TailHz=1.1f, TailAmp=0.02f, YMin=0.4f,YMax=1.6f, Translucency=.9f, NightActivity=.9f },
        new SpeciesDef { Id="parrotfish",   Name="Stoplight Parrotfish",       Image="Assets/Species/parrotfish.png",   Length=0.45f, Girth=0.60f, Behavior=Behavior.Cruiser, GroupMin=1, GroupMax=3, BaseCount=3,  Speed=0.35f, TurnRate=1.1f, TailHz=1.4f, TailAmp=0.04f, YMin=0.4f, YMax=2.2f, Iridescence=.3f },
        new SpeciesDef { Id="trigger",      Name="Picasso Triggerfish",        Image="Assets/Species/trigger.png",      Length=0.25f, Girth=0.50f, Behavior=Behavior.Cruiser, GroupMin=1, GroupMax=2, BaseCount=3,  Speed=0.30f, TurnRate=1.6f, TailHz=1.5f, TailAmp=0.03f, YMin=0.3f, YMax=1.8f },
        new SpeciesDef { Id="bannerfish",   Name="Pennant Bannerfish",         Image="Assets/Species/bannerfish.png",   Length=0.24f, Girth=0.30f, Behavior=Behavior.Cruiser, GroupMin=2, GroupMax=5, BaseCount=5,  Speed=0.30f, TurnRate=1.4f, TailHz=1.8f, TailAmp=0.035f, YMin=0.8f, YMax=3.2f },
    };

    /// <summary>
    /// Four entries, all Behavior.Visitor. None sets group counts or Y/Z bounds, so those keep the
    /// class defaults.
    /// </summary>
    public static List<SpeciesDef> Visitors() => new()
    {
        new SpeciesDef { Id="turtle", Name="Green Sea Turtle", Image="Assets/Species/turtle.png", Length=1.25f, Girth=0.55f, FinThin=.30f,
            Behavior=Behavior.Visitor, Speed=0.45f, TurnRate=0.5f, TailHz=.30f, TailAmp=.004f, Waves=.4f, Paddle=true,
            Translucency=.10f, Spec=.45f, Rough=.4f, Bump=.02f },
        new SpeciesDef { Id="shark", Name="Reef Shark", Image="Assets/Species/shark.png", Length=2.1f, Girth=0.7f, FinThin=.20f,
            Behavior=Behavior.Visitor, Speed=1.0f, TurnRate=0.45f, TailHz=.9f, TailAmp=.07f, Waves=.8f,
            Translucency=.15f, Spec=.5f, Rough=.35f },
        new SpeciesDef { Id="manta", Name="Manta Ray", Image="Assets/Species/manta.png", Length=2.4f, Girth=0.28f, FinThin=.35f,
            Behavior=Behavior.Visitor, Speed=0.8f, TurnRate=0.4f, TailHz=.22f, TailAmp=0f, Waves=.3f, Manta=true,
            Translucency=.05f, Spec=.35f, Rough=.45f, Bump=.01f },
        new SpeciesDef { Id="whale", Name="Humpback Whale", Generate=() => FishDesigner.Draw(FishDesigner.Whale()), Length=13f, Girth=.8f, FinThin=.25f,
            Behavior=Behavior.Visitor, Speed=1.6f, TurnRate=.1f, TailHz=.18f, TailAmp=.05f, Waves=.5f,
            Translucency=0f, Spec=.3f, Rough=.5f },
    };
}
