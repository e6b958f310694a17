/*
 * Allocates one 32-bit depth texture and puts two views over it: a depth-stencil view to write
 * depth and a float shader-resource view to sample it. The sample count chooses multisampled or
 * plain dimensions for both views, so they always match the texture.
 */
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace Reef.Engine;

/// <summary>D32 depth + a depth-typed SRV over the same texture, so one pass
/// can render it and another can read it. With MSAA both views are
/// multisampled.</summary>
public sealed class DepthTarget : IDisposable
{
    public ID3D11Texture2D Texture = null!;
    public ID3D11DepthStencilView Dsv = null!;
    public ID3D11ShaderResourceView Srv = null!;
    public int Width, Height;
    public uint Samples = 1;

    public static DepthTarget Create(Gpu g, int w, int h, uint samples = 1)
    {
        // The typeless format lets one texture be read as D32_Float for depth and as R32_Float for
        // shaders. Each size is clamped to at least 1, so a width of 0 makes a 1-pixel texture
        // while the Width field still holds 0.
        var desc = new Texture2DDescription(Format.R32_Typeless,
            (uint)Math.Max(1, w), (uint)Math.Max(1, h), 1, 1,
            BindFlags.DepthStencil | BindFlags.ShaderResource, ResourceUsage.Default, CpuAccessFlags.None,
            samples, 0, ResourceOptionFlags.None);
        var tex = g.Device.CreateTexture2D(ref desc);

        var dsv = samples > 1
            ? new DepthStencilViewDescription(DepthStencilViewDimension.Texture2DMultisampled, Format.D32_Float, 0, 0, uint.MaxValue, DepthStencilViewFlags.None)
            : new DepthStencilViewDescription(DepthStencilViewDimension.Texture2D, Format.D32_Float, 0, 0, uint.MaxValue, DepthStencilViewFlags.None);
        var srv = new ShaderResourceViewDescription(tex,
            samples > 1 ? Vortice.Direct3D.ShaderResourceViewDimension.Texture2DMultisampled : Vortice.Direct3D.ShaderResourceViewDimension.Texture2D,
            Format.R32_Float, 0, uint.MaxValue, 0, uint.MaxValue);

        return new DepthTarget
        {
            Texture = tex, Width = w, Height = h, Samples = samples,
            Dsv = g.Device.CreateDepthStencilView(tex, dsv),
            Srv = g.Device.CreateShaderResourceView(tex, srv),
        };
    }

    public void Dispose()
    {
        // The views are released before the texture they reference.
        Srv?.Dispose(); Dsv?.Dispose(); Texture?.Dispose();
    }
}
