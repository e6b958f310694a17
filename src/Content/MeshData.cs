using System.Numerics;

namespace Reef.Content;

/// A CPU-side indexed triangle list: vertices plus three indices per triangle.
public sealed class MeshData
{
    public readonly List<Vertex> V = new();
    public readonly List<uint> I = new();

    public uint Add(Vertex v) { V.Add(v); return (uint)(V.Count - 1); }
    public void Tri(uint a, uint b, uint c) { I.Add(a); I.Add(b); I.Add(c); }

    /// Copies another mesh in, positions and normals transformed by m.
    public void Append(MeshData other, Matrix4x4 m)
    {
        uint b = (uint)V.Count;
        foreach (var v in other.V)
        { var t = v; t.Pos = Vector3.Transform(v.Pos, m); t.Nrm = Vector3.Normalize(Vector3.TransformNormal(v.Nrm, m)); V.Add(t); }
        foreach (var i in other.I) I.Add(b + i);
    }

    /// Axis-aligned box of all vertices; an empty mesh gives (0, 0).
    public (Vector3 min, Vector3 max) Bounds()
    {
        if (V.Count == 0) return (Vector3.Zero, Vector3.Zero);
        Vector3 min = V[0].Pos, max = min;
        foreach (var v in V) { min = Vector3.Min(min, v.Pos); max = Vector3.Max(max, v.Pos); }
        return (min, max);
    }

    /// Smooth normals: each vertex gets the area-weighted sum of its triangles' face normals.
    /// Tri(a, b, c) faces the side (b - a) × (c - a) points to.
    public void RecalcNormals()
    {
        var n = new Vector3[V.Count];
        for (int k = 0; k + 2 < I.Count; k += 3)
        {
            int a = (int)I[k], b = (int)I[k + 1], c = (int)I[k + 2];
            var f = Vector3.Cross(V[b].Pos - V[a].Pos, V[c].Pos - V[a].Pos);
            n[a] += f; n[b] += f; n[c] += f;
        }
        for (int i = 0; i < V.Count; i++)
        { var v = V[i]; if (n[i].LengthSquared() > 1e-20f) v.Nrm = Vector3.Normalize(n[i]); V[i] = v; }
    }
}
