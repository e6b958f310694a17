using System.Numerics;
using Reef.Content;

namespace Reef.World;

/// <summary>
/// A batch of identical static meshes — one mesh, one material, one texture — drawn
/// instanced, one instance per placement.
/// </summary>
public sealed class StaticBatch
{
    /// <summary>
    /// Name starts empty; Texture can be null.
    /// </summary>
    public string Name = "", Texture;
    public float Spec = 0.2f, Rough = 0.7f, AlphaTest = 0.5f, Bump = 0.01f;
    public int Material;
    /// <summary>
    /// Batches cast shadows unless they turn it off.
    /// </summary>
    public bool Inflated, CastShadow = true;
    public MeshData Data, ShadowData;
    public float Girth = 0.6f;
    public readonly List<StaticInstance> Instances = new();
}
