using System.Numerics;
using Reef.Content;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace Reef.Engine;

/// <summary>A mesh on the GPU: immutable vertex and 32-bit index buffers plus its bounding box.</summary>
public sealed class GpuMesh : IDisposable
{
    public ID3D11Buffer Vertices = null!, Indices = null!;
    public uint IndexCount;
    public Vector3 Min, Max;

    public static GpuMesh Create(Gpu g, MeshData m)
    {
        var (min, max) = m.Bounds();
        return new GpuMesh
        {
            Vertices = g.Immutable(m.V.ToArray(), BindFlags.VertexBuffer),
            Indices = g.Immutable(m.I.ToArray(), BindFlags.IndexBuffer),
            IndexCount = (uint)m.I.Count, Min = min, Max = max,
        };
    }

    public void Bind(ID3D11DeviceContext c)
    {
        c.IASetVertexBuffer(0, Vertices, Vertex.Stride);
        c.IASetIndexBuffer(Indices, Format.R32_UInt, 0);
    }

    public void Dispose() { Vertices.Dispose(); Indices.Dispose(); }
}
