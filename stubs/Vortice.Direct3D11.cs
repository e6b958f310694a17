// Stand-in for Vortice.Direct3D11 (the Direct3D 11 device and immediate context): objects keep
// their descriptions, buffers and textures own CPU memory (the top mip level) so Map,
// UpdateSubresource and CopyResource move real bytes; draws and state changes do nothing; queries
// answer at once from a Stopwatch.
using System.Diagnostics;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Vortice.Direct3D11;

/// <summary>
/// Nothing is checked against Direct3D 11's rules: every create call returns an object whatever its
/// arguments, and usage, bind and CPU access flags limit neither Map nor copies.
/// </summary>
[Flags] public enum BindFlags { None = 0, VertexBuffer = 1, IndexBuffer = 2, ConstantBuffer = 4, ShaderResource = 8, RenderTarget = 0x20, DepthStencil = 0x40, UnorderedAccess = 0x80 }
public enum ResourceUsage { Default, Immutable, Dynamic, Staging }
[Flags] public enum CpuAccessFlags { None = 0, Write = 0x10000, Read = 0x20000 }
[Flags] public enum ResourceOptionFlags { None = 0, GenerateMips = 1, BufferStructured = 0x40 }
[Flags] public enum DeviceCreationFlags { BgraSupport = 0x20 }
public enum MapMode { Read = 1, WriteDiscard = 4 }
public enum MapFlags { None }
public enum QueryType { TimestampDisjoint = 1, Timestamp = 2 }
public enum AsyncGetDataFlags { None, DoNotFlush }
[Flags] public enum DepthStencilClearFlags { Depth = 1 }
public enum DepthStencilViewDimension { Texture2D = 3, Texture2DMultisampled = 5 }
public enum DepthStencilViewFlags { None }
public enum Blend { Zero = 1, One, SourceAlpha = 5, InverseSourceAlpha }
public enum Filter { MinMagMipPoint = 0, MinMagMipLinear = 0x15, Anisotropic = 0x55, ComparisonMinMagMipLinear = 0x95 }
public enum TextureAddressMode { Wrap = 1, Clamp = 3 }
public enum ComparisonFunction { Never = 1, LessEqual = 4, Always = 8 }
public enum CullMode { None = 1, Back = 3 }
public enum FillMode { Solid = 3 }
public enum DepthWriteMask { Zero, All }

public record struct BufferDescription(uint ByteWidth, BindFlags BindFlags, ResourceUsage Usage, CpuAccessFlags CPUAccessFlags,
    ResourceOptionFlags MiscFlags, uint StructureByteStride);
public record struct Texture2DDescription(Format Format, uint Width, uint Height, uint ArraySize, uint MipLevels, BindFlags BindFlags,
    ResourceUsage Usage, CpuAccessFlags CPUAccessFlags, uint SampleCount, uint SampleQuality, ResourceOptionFlags MiscFlags);
public record struct Texture3DDescription(Format Format, uint Width, uint Height, uint Depth, uint MipLevels, BindFlags BindFlags,
    ResourceUsage Usage, CpuAccessFlags CPUAccessFlags, ResourceOptionFlags MiscFlags);
public record struct ShaderResourceViewDescription(ShaderResourceViewDimension ViewDimension, Format Format, uint First, uint Count)
{
    public ShaderResourceViewDescription(ID3D11Texture2D texture, ShaderResourceViewDimension viewDimension, Format format,
        uint mostDetailedMip, uint mipLevels, uint firstArraySlice, uint arraySize) : this(viewDimension, format, mostDetailedMip, mipLevels) { }
    public ShaderResourceViewDescription(ID3D11Buffer buffer, Format format, uint firstElement, uint numElements)
        : this(ShaderResourceViewDimension.Buffer, format, firstElement, numElements) { }
}
public record struct DepthStencilViewDescription(DepthStencilViewDimension ViewDimension, Format Format, uint MipSlice,
    uint FirstArraySlice, uint ArraySize, DepthStencilViewFlags Flags);
public record struct InputElementDescription(string SemanticName, uint SemanticIndex, Format Format, uint AlignedByteOffset, uint Slot);
public record struct SamplerDescription(Filter Filter, TextureAddressMode AddressU, TextureAddressMode AddressV, TextureAddressMode AddressW)
{
    public uint MaxAnisotropy { get; set; } = 1;
    public ComparisonFunction ComparisonFunc { get; set; } = ComparisonFunction.Never;
}
public record struct BlendDescription(Blend SourceBlend, Blend DestinationBlend)
{
    public bool AlphaToCoverageEnable { get; set; }
}
public record struct RasterizerDescription(CullMode CullMode, FillMode FillMode)
{
    public bool ScissorEnable { get; set; }
    public int DepthBias { get; set; }
    public float SlopeScaledDepthBias { get; set; }
}
public record struct DepthStencilDescription(bool DepthEnable, DepthWriteMask DepthWriteMask, ComparisonFunction DepthFunc);
public record struct MappedSubresource(nint DataPointer, uint RowPitch);
public record struct QueryDataTimestampDisjoint(ulong Frequency, bool Disjoint);
public record struct Box;

public class ID3D11DeviceChild : IDisposable
{
    public void Dispose() { }
}

public class ID3D11DeviceChild<TDescription> : ID3D11DeviceChild
{
    public TDescription Description { get; internal set; } = default!;
}

public sealed class ID3D11VertexShader : ID3D11DeviceChild { }
public sealed class ID3D11PixelShader : ID3D11DeviceChild { }
public sealed class ID3D11ComputeShader : ID3D11DeviceChild { }
public sealed class ID3D11InputLayout : ID3D11DeviceChild<InputElementDescription[]> { }
public sealed class ID3D11SamplerState : ID3D11DeviceChild<SamplerDescription> { }
public sealed class ID3D11BlendState : ID3D11DeviceChild<BlendDescription> { }
public sealed class ID3D11RasterizerState : ID3D11DeviceChild<RasterizerDescription> { }
public sealed class ID3D11DepthStencilState : ID3D11DeviceChild<DepthStencilDescription> { }

public sealed class ID3D11Query : ID3D11DeviceChild<QueryType>
{
    internal object? Data;
}

/// <summary>Memory of the top level: Rows rows of RowPitch bytes, Slices times.</summary>
public abstract class ID3D11Resource : ID3D11DeviceChild
{
    internal readonly byte[] Data;
    internal readonly uint RowPitch, Rows, Slices;
    internal GCHandle Pin;

    private protected ID3D11Resource(uint rowPitch, uint rows, uint slices)
    {
        RowPitch = rowPitch; Rows = rows; Slices = slices;
        Data = new byte[(long)rowPitch * rows * slices];
    }

    private protected static uint PixelSize(Format f) => f switch
    {
        Format.R32G32B32A32_Float => 16,
        Format.R32G32B32_Float => 12,
        Format.R16G16B16A16_Float or Format.R32G32_Float => 8,
        Format.R16_Float or Format.R16_UNorm => 2,
        _ => 4,
    };
}

public sealed class ID3D11Buffer : ID3D11Resource
{
    internal ID3D11Buffer(BufferDescription d) : base(d.ByteWidth, 1, 1) => Description = d;
    public BufferDescription Description { get; }
}

public sealed class ID3D11Texture2D : ID3D11Resource
{
    /// <summary>
    /// One array slice and one sample are allocated whatever ArraySize and SampleCount say, and
    /// rows are packed with no padding.
    /// </summary>
    internal ID3D11Texture2D(Texture2DDescription d) : base(d.Width * PixelSize(d.Format), d.Height, 1) => Description = d;
    public Texture2DDescription Description { get; }
}

public sealed class ID3D11Texture3D : ID3D11Resource
{
    internal ID3D11Texture3D(Texture3DDescription d) : base(d.Width * PixelSize(d.Format), d.Height, d.Depth) => Description = d;
    public Texture3DDescription Description { get; }
}

public sealed class ID3D11ShaderResourceView : ID3D11DeviceChild { }
public sealed class ID3D11RenderTargetView : ID3D11DeviceChild { }
public sealed class ID3D11DepthStencilView : ID3D11DeviceChild { }
public sealed class ID3D11UnorderedAccessView : ID3D11DeviceChild { }

public static class D3D11
{
    public static Result D3D11CreateDevice(IDXGIAdapter1? adapter, DriverType driverType, DeviceCreationFlags flags,
        FeatureLevel[] featureLevels, out ID3D11Device device, out ID3D11DeviceContext immediateContext)
    {
        device = new ID3D11Device();
        immediateContext = new ID3D11DeviceContext();
        return Result.Ok;
    }
}

public sealed class ID3D11Device : ID3D11DeviceChild
{
    public ID3D11Buffer CreateBuffer(uint sizeInBytes, BindFlags bindFlags, ResourceUsage usage = ResourceUsage.Default,
        CpuAccessFlags cpuAccessFlags = CpuAccessFlags.None, ResourceOptionFlags miscFlags = ResourceOptionFlags.None, uint structureByteStride = 0)
        => new(new BufferDescription(sizeInBytes, bindFlags, usage, cpuAccessFlags, miscFlags, structureByteStride));

    public ID3D11Buffer CreateBuffer<T>(T[] data, BindFlags bindFlags, ResourceUsage usage = ResourceUsage.Default,
        CpuAccessFlags cpuAccessFlags = CpuAccessFlags.None, ResourceOptionFlags miscFlags = ResourceOptionFlags.None,
        uint sizeInBytes = 0, uint structureByteStride = 0) where T : unmanaged
    {
        var bytes = MemoryMarshal.AsBytes(data.AsSpan());
        var buffer = CreateBuffer((uint)bytes.Length, bindFlags, usage, cpuAccessFlags, miscFlags, structureByteStride);
        bytes.CopyTo(buffer.Data);
        return buffer;
    }

    public ID3D11Texture2D CreateTexture2D(Texture2DDescription description) => new(description);
    public ID3D11Texture2D CreateTexture2D(ref Texture2DDescription description) => new(description);
    public ID3D11Texture3D CreateTexture3D(Texture3DDescription description) => new(description);

    public ID3D11ShaderResourceView CreateShaderResourceView(ID3D11Resource resource, ShaderResourceViewDescription? description = null) => new();
    public ID3D11RenderTargetView CreateRenderTargetView(ID3D11Resource resource) => new();
    public ID3D11DepthStencilView CreateDepthStencilView(ID3D11Resource resource, DepthStencilViewDescription description) => new();
    public ID3D11UnorderedAccessView CreateUnorderedAccessView(ID3D11Resource resource) => new();

    /// <summary>
    /// The bytecode is not read, so any bytes give a shader, whereas Direct3D 11 rejects bytecode
    /// that is not valid.
    /// </summary>
    public ID3D11VertexShader CreateVertexShader(byte[] shaderBytecode) => new();
    public ID3D11PixelShader CreatePixelShader(byte[] shaderBytecode) => new();
    public ID3D11ComputeShader CreateComputeShader(byte[] shaderBytecode) => new();
    public ID3D11InputLayout CreateInputLayout(InputElementDescription[] inputElements, byte[] shaderBytecode) => new() { Description = inputElements };

    public ID3D11SamplerState CreateSamplerState(SamplerDescription description) => new() { Description = description };
    public ID3D11BlendState CreateBlendState(BlendDescription description) => new() { Description = description };
    public ID3D11RasterizerState CreateRasterizerState(RasterizerDescription description) => new() { Description = description };
    public ID3D11DepthStencilState CreateDepthStencilState(DepthStencilDescription description) => new() { Description = description };
    public ID3D11Query CreateQuery(QueryType type) => new() { Description = type };

    /// <summary>
    /// Reports one quality level for 1 to 8 samples whatever the format, whereas in Direct3D 11 the
    /// count depends on format and hardware and may be zero.
    /// </summary>
    public uint CheckMultisampleQualityLevels(Format format, uint sampleCount) => sampleCount is >= 1 and <= 8 ? 1u : 0u;
}

public sealed class ID3D11DeviceContext : ID3D11DeviceChild
{
    public void IASetInputLayout(ID3D11InputLayout? inputLayout) { }
    public void IASetPrimitiveTopology(PrimitiveTopology topology) { }
    public void IASetVertexBuffer(uint slot, ID3D11Buffer buffer, uint stride) { }
    public void IASetIndexBuffer(ID3D11Buffer buffer, Format format, uint offset) { }
    public void VSSetShader(ID3D11VertexShader? shader) { }
    public void PSSetShader(ID3D11PixelShader? shader) { }
    public void VSSetConstantBuffer(uint slot, ID3D11Buffer? buffer) { }
    public void PSSetConstantBuffer(uint slot, ID3D11Buffer? buffer) { }
    public void VSSetShaderResource(uint slot, ID3D11ShaderResourceView? view) { }
    public void PSSetShaderResource(uint slot, ID3D11ShaderResourceView? view) { }
    public void VSSetSampler(uint slot, ID3D11SamplerState? sampler) { }
    public void PSSetSampler(uint slot, ID3D11SamplerState? sampler) { }
    public void RSSetState(ID3D11RasterizerState? state) { }
    public void RSSetViewport(Viewport viewport) { }
    public void RSSetScissorRect(int x, int y, int width, int height) { }
    public void OMSetBlendState(ID3D11BlendState? state) { }
    public void OMSetDepthStencilState(ID3D11DepthStencilState? state) { }
    public void OMSetRenderTargets(ID3D11RenderTargetView renderTargetView, ID3D11DepthStencilView? depthStencilView = null) { }
    public void OMSetRenderTargets(ID3D11RenderTargetView[] renderTargetViews, ID3D11DepthStencilView? depthStencilView = null) { }
    public void ClearRenderTargetView(ID3D11RenderTargetView renderTargetView, Color4 color) { }
    public void ClearDepthStencilView(ID3D11DepthStencilView depthStencilView, DepthStencilClearFlags flags, float depth, byte stencil) { }
    public void Draw(uint vertexCount, uint startVertexLocation) { }
    public void DrawInstanced(uint vertexCountPerInstance, uint instanceCount, uint startVertexLocation, uint startInstanceLocation) { }
    public void DrawIndexedInstanced(uint indexCountPerInstance, uint instanceCount, uint startIndexLocation, int baseVertexLocation, uint startInstanceLocation) { }
    /// <summary>
    /// Resolve and mip generation leave the destination bytes untouched, whereas Direct3D 11 writes
    /// the resolved or downsampled texels.
    /// </summary>
    public void ResolveSubresource(ID3D11Resource dstResource, uint dstSubresource, ID3D11Resource srcResource, uint srcSubresource, Format format) { }
    public void GenerateMips(ID3D11ShaderResourceView view) { }
    public void ClearState() { }
    public void Flush() { }

    /// <summary>
    /// Copies the shorter length byte for byte, whereas Direct3D 11 requires matching dimensions
    /// and compatible formats.
    /// </summary>
    public void CopyResource(ID3D11Resource dstResource, ID3D11Resource srcResource)
        => Array.Copy(srcResource.Data, dstResource.Data, Math.Min(srcResource.Data.Length, dstResource.Data.Length));

    /// <summary>Copies the top level from rows rowPitch apart and slices depthPitch apart.</summary>
    public void UpdateSubresource(ID3D11Resource resource, uint subresource, Box? box, nint data, uint rowPitch, uint depthPitch)
    {
        // Subresource and box are ignored, so the whole top level is always rewritten; with a box,
        // Direct3D 11 updates only that region.
        for (uint z = 0; z < resource.Slices; z++)
            for (uint y = 0; y < resource.Rows; y++)
                Marshal.Copy(data + (nint)((long)z * depthPitch + (long)y * rowPitch), resource.Data,
                    (int)(((long)z * resource.Rows + y) * resource.RowPitch), (int)resource.RowPitch);
    }

    public MappedSubresource Map(ID3D11Resource resource, uint subresource, MapMode mode, MapFlags flags = MapFlags.None)
    {
        // Mode and CPU access flags are not checked, and WriteDiscard keeps the old bytes, whereas
        // Direct3D 11 leaves discarded contents undefined; RowPitch here is the packed row size,
        // while drivers may report a larger, padded pitch.
        resource.Pin = GCHandle.Alloc(resource.Data, GCHandleType.Pinned);
        return new(resource.Pin.AddrOfPinnedObject(), resource.RowPitch);
    }

    public MappedSubresource Map(ID3D11Resource resource, MapMode mode, MapFlags flags = MapFlags.None) => Map(resource, 0, mode, flags);

    public void Unmap(ID3D11Resource resource, uint subresource = 0) => resource.Pin.Free();

    public void Begin(ID3D11Query query) { }

    /// <summary>
    /// Results exist as soon as End returns: timestamps are Stopwatch ticks, and the disjoint query
    /// reports Stopwatch.Frequency and is never disjoint, whereas Direct3D 11 makes GetData return
    /// false until the GPU has finished.
    /// </summary>
    public void End(ID3D11Query query) => query.Data = query.Description == QueryType.Timestamp
        ? (ulong)Stopwatch.GetTimestamp() : new QueryDataTimestampDisjoint((ulong)Stopwatch.Frequency, false);

    public bool GetData<T>(ID3D11Query query, AsyncGetDataFlags flags, out T data)
    {
        data = query.Data is T d ? d : default!;
        return query.Data is T;
    }

    public bool GetData<T>(ID3D11Query query, out T data) => GetData(query, AsyncGetDataFlags.None, out data);
}
