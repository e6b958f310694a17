// Stand-in for Vortice.DXGI (DXGI 1.6): one hardware adapter whose outputs are the desktop's
// monitors, and a swap chain that owns its back buffer and paces Present at 60 Hz.
using SharpGen.Runtime;
using Vortice.Direct3D11;

namespace Vortice.DXGI;

/// <summary>
/// Nothing here reaches a GPU: QueryInterfaceOrNull is a C# type test, and Dispose releases
/// nothing, unlike Vortice, where Dispose releases the COM reference.
/// </summary>
public enum Format
{
    Unknown, R32G32B32A32_Float, R32G32B32_Float, R16G16B16A16_Float, R32G32_Float, R11G11B10_Float,
    R32_Typeless, D32_Float, R32_Float, R32_UInt, R16_Float, R16_UNorm, B8G8R8A8_UNorm, B8G8R8A8_UNorm_SRgb,
}

[Flags] public enum AdapterFlags { Software = 2 }
public enum GpuPreference { HighPerformance = 2 }
public enum Usage { RenderTargetOutput = 0x20 }
public enum Scaling { Stretch }
public enum SwapEffect { FlipDiscard = 4 }
public enum AlphaMode { Ignore = 3 }
public enum SwapChainFlags { None }
public enum PresentFlags { None }
public enum WindowAssociationFlags { IgnoreAll = 7 }

public record struct SampleDescription(uint Count, uint Quality);
public record struct AdapterDescription1(string Description, ulong DedicatedVideoMemory, AdapterFlags Flags);
public record struct OutputDescription(string DeviceName);
public record struct SwapChainDescription1(uint Width, uint Height, Format Format, uint BufferCount, Usage BufferUsage,
    SampleDescription SampleDescription, Scaling Scaling, SwapEffect SwapEffect, AlphaMode AlphaMode);
public record struct SwapChainFullscreenDescription(bool Windowed);

public static class DXGI
{
    internal static readonly Result NotFound = new(0x887A0002u);

    public static T CreateDXGIFactory1<T>() where T : IDXGIFactory1 => (T)(IDXGIFactory1)new IDXGIFactory6();
}

public class IDXGIObject : IDisposable
{
    public T? QueryInterfaceOrNull<T>() where T : class => this as T;
    public void Dispose() { }
}

public sealed class IDXGIOutput : IDXGIObject
{
    public OutputDescription Description { get; internal set; }
}

public sealed class IDXGIAdapter1 : IDXGIObject
{
    public AdapterDescription1 Description1 { get; } = new("Stand-in Direct3D 11 Adapter", 4UL << 30, 0);

    public Result EnumOutputs(uint index, out IDXGIOutput output)
    {
        var monitors = Reef.Engine.Monitors.Enumerate(false);
        output = index < monitors.Count ? new IDXGIOutput { Description = new(monitors[(int)index].Name) } : null!;
        return output != null ? Result.Ok : DXGI.NotFound;
    }
}

public class IDXGIFactory1 : IDXGIObject
{
    public Result EnumAdapters1(uint index, out IDXGIAdapter1 adapter)
    {
        // There is a single adapter at index 0, whereas DXGI also lists other adapters, such as
        // the software one.
        adapter = index == 0 ? new IDXGIAdapter1() : null!;
        return index == 0 ? Result.Ok : DXGI.NotFound;
    }
}

public class IDXGIFactory2 : IDXGIFactory1
{
    public IDXGISwapChain1 CreateSwapChainForHwnd(ID3D11Device device, nint hwnd, SwapChainDescription1 desc,
        SwapChainFullscreenDescription fullscreenDesc) => new(desc);

    public Result MakeWindowAssociation(nint hwnd, WindowAssociationFlags flags) => Result.Ok;
}

public sealed class IDXGIFactory6 : IDXGIFactory2
{
    public Result EnumAdapterByGpuPreference<T>(uint index, GpuPreference preference, out T adapter) where T : IDXGIObject
    {
        var r = EnumAdapters1(index, out var a);
        adapter = (T)(IDXGIObject)a;
        return r;
    }
}

public sealed class IDXGISwapChain1 : IDXGIObject
{
    ID3D11Texture2D _back = null!;

    internal IDXGISwapChain1(SwapChainDescription1 desc) => Resize(desc);

    SwapChainDescription1 _desc;

    void Resize(SwapChainDescription1 d)
    {
        _desc = d;
        _back = new ID3D11Texture2D(new Texture2DDescription(d.Format, d.Width, d.Height, 1, 1, BindFlags.RenderTarget,
            ResourceUsage.Default, CpuAccessFlags.None, 1, 0, ResourceOptionFlags.None));
    }

    public T GetBuffer<T>(uint index) where T : ID3D11Resource => (T)(ID3D11Resource)_back;

    public Result ResizeBuffers(uint bufferCount, uint width, uint height, Format newFormat, SwapChainFlags swapChainFlags)
    {
        // Zero sizes, a zero count and Format.Unknown are stored as given, whereas DXGI keeps the
        // current values for them, with a zero size taking the client area.
        Resize(_desc with { BufferCount = bufferCount, Width = width, Height = height, Format = newFormat });
        return Result.Ok;
    }

    /// <summary>Waits for the syncInterval-th 60 Hz refresh from now; 0 returns at once.</summary>
    public Result Present(uint syncInterval, PresentFlags flags)
    {
        for (uint i = 0; i < syncInterval; i++) Reef.Engine.Win32.DwmFlush();
        return Result.Ok;
    }
}
