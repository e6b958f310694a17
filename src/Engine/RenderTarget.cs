/*
 * Wraps a Direct3D 11 texture together with the views used to draw into it or read from it; they
 * are created in one call and released together.
 */
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace Reef.Engine;

public sealed class RenderTarget : IDisposable
{
    public ID3D11Texture2D Texture = null!;
    public ID3D11RenderTargetView Rtv = null!;
    public ID3D11ShaderResourceView? Srv;
    public ID3D11UnorderedAccessView? Uav;
    public int Width, Height;
    public uint Samples = 1;
    public Format Format;

    /// <summary>
    /// The texture is always a render target. generateMips adds shader-resource binding and an SRV,
    /// uav adds an unordered-access view, and mips &gt; 1 sets the generate-mips flag. The texture
    /// is at least 1 by 1, but Width and Height keep the values passed in, so w = 0 gives a texture
    /// 1 wide with Width 0.
    /// </summary>
    public static RenderTarget Create(Gpu g, int w, int h, Format fmt, uint sampleCount = 1, bool generateMips = true, bool uav = false, int mips = 1)
    {
        var bind = BindFlags.RenderTarget | (generateMips ? BindFlags.ShaderResource : 0) | (uav ? BindFlags.UnorderedAccess : 0);
        var desc = new Texture2DDescription(fmt, (uint)Math.Max(1, w), (uint)Math.Max(1, h), 1, (uint)mips, bind, ResourceUsage.Default, CpuAccessFlags.None, sampleCount, 0,
            mips > 1 ? ResourceOptionFlags.GenerateMips : ResourceOptionFlags.None);
        var tex = g.Device.CreateTexture2D(desc);
        var rt = new RenderTarget { Texture = tex, Width = w, Height = h, Samples = sampleCount, Format = fmt };
        rt.Rtv = g.Device.CreateRenderTargetView(tex);
        if (generateMips) rt.Srv = g.Device.CreateShaderResourceView(tex);
        if (uav) rt.Uav = g.Device.CreateUnorderedAccessView(tex);
        return rt;
    }

    public void Dispose()
    {
        // Views are released before the texture they were made from.
        Uav?.Dispose(); Srv?.Dispose(); Rtv?.Dispose(); Texture?.Dispose();
    }
}
