namespace Reef.World;

/// <summary>Material ids of the world shader's variants (0 decor and 2 sand are used as plain numbers).</summary>
public static class DrawItem
{
    public const int MatRock = 1, MatSkel = 3;
}

/// <summary>How the overlay shader draws an OverlayItem; the values match post.hlsl.</summary>
public enum OverlayStyle { Image, Crisp, Glow, Glass }
