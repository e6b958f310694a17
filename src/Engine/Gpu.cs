/*
 * Sets up one Direct3D 11 device and context on a chosen adapter, plus a fixed set of sampler,
 * blend, rasterizer and depth states that the renderers share, and tears them down together in
 * Dispose. HLSL files are read with their #include lines inlined, compiled with prepended defines,
 * and kept in an on-disk cache keyed by a hash of the final source, entry point and profile.
 * Helpers build buffers, constant buffers and textures on that device and upload data through its
 * context. Two timing classes read GPU timestamps: GpuFrameTimer polls a ring of query sets
 * without stalling, while GpuProfiler blocks in Report until the GPU has finished the marked
 * frame.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.D3DCompiler;
using Vortice.Mathematics;
using Reef.Content;
using Color = System.Drawing.Color;

namespace Reef.Engine;

/// <summary>Shared D3D11 device + factory + common GPU objects.</summary>
public sealed class Gpu : IDisposable
{
    public readonly ID3D11Device Device;
    public readonly ID3D11DeviceContext Ctx;
    public readonly IDXGIFactory2 Factory;
    public readonly string AdapterName;
    public readonly long VideoMemory;

    // common states
    public readonly ID3D11SamplerState LinearWrap, LinearClamp, PointClamp, AnisoWrap, ShadowCmp;
    public readonly ID3D11BlendState Opaque, AlphaBlend, Additive, PremulAlpha, AlphaToCoverage;
    public readonly ID3D11RasterizerState CullNone, CullBack, CullNoneScissor, ShadowRaster;
    public readonly ID3D11DepthStencilState DepthDefault, DepthRead, DepthOff;

    /// <summary>Adapter the caller wants (from launch settings). Falls back to automatic pick.</summary>
    public static string? PreferAdapter;

    /// <summary>
    /// PickAdapter reads the static PreferAdapter, so it must be set before this constructor runs.
    /// Level 11_1 is tried before 11_0, and CheckError throws if the device cannot be made.
    /// </summary>
    public Gpu()
    {
        Factory = DXGI.CreateDXGIFactory1<IDXGIFactory2>();
        // The using disposes the picked adapter when the constructor returns; after device
        // creation only its description is read.
        using var adapter = PickAdapter(Factory);
        // A given adapter needs DriverType.Unknown; without one the system's default hardware device is made.
        D3D11.D3D11CreateDevice(adapter, adapter == null ? DriverType.Hardware : DriverType.Unknown, DeviceCreationFlags.BgraSupport,
            new[] { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0 }, out Device, out Ctx).CheckError();
        // With no adapter picked, the name is "default" and VideoMemory stays 0.
        AdapterName = adapter?.Description1.Description ?? "default";
        VideoMemory = (long)(adapter?.Description1.DedicatedVideoMemory ?? 0);

        // Local helper that uses one address mode for U, V and W; the comparison function only
        // affects comparison filters, so non-shadow samplers keep Never.
        ID3D11SamplerState Sampler(Filter f, TextureAddressMode a, uint aniso = 1, ComparisonFunction cmp = ComparisonFunction.Never)
            => Device.CreateSamplerState(new SamplerDescription(f, a, a, a) { MaxAnisotropy = aniso, ComparisonFunc = cmp });
        LinearWrap = Sampler(Filter.MinMagMipLinear, TextureAddressMode.Wrap);
        LinearClamp = Sampler(Filter.MinMagMipLinear, TextureAddressMode.Clamp);
        PointClamp = Sampler(Filter.MinMagMipPoint, TextureAddressMode.Clamp);
        AnisoWrap = Sampler(Filter.Anisotropic, TextureAddressMode.Wrap, 8);
        // Comparison sampler: each tap returns the result of reference depth <= stored depth, and
        // the linear filter blends those results across neighbouring texels.
        ShadowCmp = Sampler(Filter.ComparisonMinMagMipLinear, TextureAddressMode.Clamp, cmp: ComparisonFunction.LessEqual);

        // Opaque writes the source color unchanged; AlphaBlend gives src*a + dst*(1-a); Additive
        // gives src*a + dst; PremulAlpha expects color already multiplied by alpha.
        Opaque = Device.CreateBlendState(new BlendDescription(Blend.One, Blend.Zero));
        AlphaBlend = Device.CreateBlendState(new BlendDescription(Blend.SourceAlpha, Blend.InverseSourceAlpha));
        Additive = Device.CreateBlendState(new BlendDescription(Blend.SourceAlpha, Blend.One));
        PremulAlpha = Device.CreateBlendState(new BlendDescription(Blend.One, Blend.InverseSourceAlpha));
        // Writes opaque color but turns alpha into a multisample coverage mask, so it only differs
        // from Opaque on multisampled targets.
        AlphaToCoverage = Device.CreateBlendState(new BlendDescription(Blend.One, Blend.Zero) { AlphaToCoverageEnable = true });

        CullNone = Device.CreateRasterizerState(new RasterizerDescription(CullMode.None, FillMode.Solid));
        CullBack = Device.CreateRasterizerState(new RasterizerDescription(CullMode.Back, FillMode.Solid));
        // Same as CullNone but clips to whatever scissor rectangles are bound on the context.
        CullNoneScissor = Device.CreateRasterizerState(new RasterizerDescription(CullMode.None, FillMode.Solid) { ScissorEnable = true });
        // Depth bias keeps surfaces from shadowing themselves (acne).
        ShadowRaster = Device.CreateRasterizerState(new RasterizerDescription(CullMode.None, FillMode.Solid) { DepthBias = 1000, SlopeScaledDepthBias = 2f });

        // LessEqual lets a surface drawn again at the same depth pass; DepthRead tests without
        // writing, DepthOff neither tests nor writes.
        DepthDefault = Device.CreateDepthStencilState(new DepthStencilDescription(true, DepthWriteMask.All, ComparisonFunction.LessEqual));
        DepthRead = Device.CreateDepthStencilState(new DepthStencilDescription(true, DepthWriteMask.Zero, ComparisonFunction.LessEqual));
        DepthOff = Device.CreateDepthStencilState(new DepthStencilDescription(false, DepthWriteMask.Zero, ComparisonFunction.Always));
    }

    /// <summary>All adapters and their attached outputs, e.g. "[NVIDIA RTX 4090: \\.\DISPLAY1 \\.\DISPLAY2]".</summary>
    public static string Topology()
    {
        // Failures don't throw: the text built so far is returned with the exception message
        // appended.
        var sb = new StringBuilder();
        try
        {
            using var f = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            uint i = 0;
            // EnumAdapters1 fails past the last index, which ends the loop; each adapter is
            // disposed after its outputs are listed.
            while (f.EnumAdapters1(i, out var a).Success) using (a)
            {
                sb.Append($"[{a.Description1.Description}:");
                uint o = 0;
                while (a.EnumOutputs(o, out var outp).Success) using (outp) { sb.Append(' ').Append(outp.Description.DeviceName); o++; }
                sb.Append("] "); i++;
            }
        }
        catch (Exception e) { sb.Append(e.Message); }
        return sb.ToString();
    }

    /// <summary>The adapter whose output list contains the given DXGI device name (\\.\DISPLAYn).</summary>
    public static string? AdapterFor(string device)
    {
        // Any failure, or no output with that name, gives null. The returned text is the same
        // adapter description PickAdapter compares against PreferAdapter.
        try
        {
            using var f = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            uint i = 0;
            while (f.EnumAdapters1(i, out var a).Success) using (a)
            {
                uint o = 0;
                while (a.EnumOutputs(o, out var outp).Success) using (outp)
                {
                    // Device names are compared case-insensitively; returning from inside the
                    // usings still disposes the adapter and output.
                    if (string.Equals(outp.Description.DeviceName, device, StringComparison.OrdinalIgnoreCase))
                        return a.Description1.Description;
                    o++;
                }
                i++;
            }
        }
        catch { }
        return null;
    }

#pragma warning disable CA1416
    /// <summary>
    /// Three stages in order: an exact description match to PreferAdapter, then DXGI 1.6's
    /// high-performance order, then plain enumeration order, the last two skipping software
    /// adapters. Null makes the constructor ask for the default hardware device. The caller owns
    /// and disposes the adapter returned.
    /// </summary>
    static IDXGIAdapter1? PickAdapter(IDXGIFactory2 factory)
    {
        if (!string.IsNullOrEmpty(PreferAdapter))
            for (uint i = 0; factory.EnumAdapters1(i, out var a).Success; i++)
            {
                if (a.Description1.Description == PreferAdapter) return a;
                // Every enumeration hands out a new reference, so each non-matching adapter is
                // released here; an unmatched name falls through to the automatic pick.
                a.Dispose();
            }
        // Null when the runtime lacks IDXGIFactory6; the queried interface is released in the
        // finally without affecting the adapter returned.
        var f6 = factory.QueryInterfaceOrNull<IDXGIFactory6>();
        try
        {
            if (f6 != null)
                for (uint i = 0; f6.EnumAdapterByGpuPreference<IDXGIAdapter1>(i, GpuPreference.HighPerformance, out var a).Success; i++)
                    if (a != null)
                    {
                        if ((a.Description1.Flags & AdapterFlags.Software) == 0) return a;
                        a.Dispose();
                    }
            for (uint i = 0; factory.EnumAdapters1(i, out var a).Success; i++)
                if ((a.Description1.Flags & AdapterFlags.Software) != 0) a.Dispose();
                else return a;
            return null;
        }
        finally { f6?.Dispose(); }
    }
#pragma warning restore CA1416

    /// <summary>Highest MSAA level supported for `fmt`, capped at `wanted`.</summary>
    public uint MaxMsaa(Format fmt, uint wanted)
    {
        // Tries wanted, then halves it: wanted 8 checks 8, 4, 2 and otherwise returns 1; wanted 6
        // checks 6 and 3. A zero quality-level count means the sample count is unsupported; wanted
        // 0 or 1 returns 1 at once.
        for (uint s = wanted; s > 1; s /= 2)
            if (Device.CheckMultisampleQualityLevels(fmt, s) != 0) return s;
        return 1;
    }

    // ------- shader cache -------
    static readonly Dictionary<string, string> _sources = new();

    /// <summary>
    /// Expanded text is cached by name for the process lifetime, so each file is read and expanded
    /// once. The lock is reentrant, so the recursive include calls below run inside it.
    /// </summary>
    public static string ShaderSource(string name)
    {
        lock (_sources)
        {
            if (_sources.TryGetValue(name, out var cached)) return cached;
            var text = Resources.Text("Shaders/" + name);
            // expand #include "file"
            var sb = new StringBuilder();
            foreach (var raw in text.Split('\n'))
            {
                // The trimmed copy only detects includes; other lines keep their indentation and
                // lose just a trailing carriage return.
                var line = raw.Trim();
                if (line.StartsWith("#include"))
                {
                    // The name is taken between the first and last quote, so #include
                    // "common.hlsl" loads Shaders/common.hlsl; includes always resolve from the
                    // Shaders folder.
                    int q1 = line.IndexOf('"'), q2 = line.LastIndexOf('"');
                    sb.AppendLine(ShaderSource(line.Substring(q1 + 1, q2 - q1 - 1)));
                }
                else sb.AppendLine(raw.TrimEnd('\r'));
            }
            var expanded = sb.ToString();
            _sources[name] = expanded;
            return expanded;
        }
    }

    /// <summary>Compiled once into the settings folder's shadercache, keyed by source+defines.</summary>
    public static byte[] Compile(string file, string entry, string profile,
                                 params (string Name, string Value)[] defines)
    {
        // Defines go in front as lines such as "#define SHADOWS 1", so the hashed key below
        // differs per define set as well as per entry point and profile.
        var src = ShaderSource(file);
        if (defines.Length > 0)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var (k, v) in defines) sb.Append("#define ").Append(k).Append(' ').AppendLine(v);
            src = sb + src;
        }
        var key = Hash(src + "|" + entry + "|" + profile);
        var cacheDir = Path.Combine(ReefSettings.Folder, "shadercache");
        var cached = Path.Combine(cacheDir, key + ".bin");
        try
        {
            if (File.Exists(cached))
            {
                var bytes = File.ReadAllBytes(cached);
                // Truncated (power loss mid-write) or wrong-blob files → recompile
                if (bytes.Length > 32 && bytes[0] == (byte)'D' && bytes[1] == (byte)'X' && bytes[2] == (byte)'B' && bytes[3] == (byte)'C'
                    && BitConverter.ToInt32(bytes, 24) == bytes.Length)
                    return bytes;
                File.Delete(cached);
            }
        }
        catch { }

        try
        {
            // The file name is passed as the source name so compiler messages point at it.
            var blob = Compiler.Compile(src, entry, file, profile, ShaderFlags.OptimizationLevel3);
            var code = blob.ToArray();
            try
            {
                Directory.CreateDirectory(cacheDir);
                // The blob is written under a name unique to this process and thread, then moved
                // over the cache entry, so a half-written file only ever has the temporary name.
                var tmp = cached + "." + Environment.ProcessId + "." + Environment.CurrentManagedThreadId + ".tmp";
                File.WriteAllBytes(tmp, code);
                File.Move(tmp, cached, true);
            }
            catch { }
            return code;
        }
        catch (SharpGen.Runtime.SharpGenException e)
        {
            // The wrapped message names file and entry and carries the compiler's error text.
            throw new InvalidOperationException($"Shader {file}:{entry} failed:\n{e.Message}", e);
        }
    }

    static string Hash(string s)
    {
        var h = System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(s));
        // The first 10 bytes of the SHA-1 digest give a 20-character hex file name.
        return Convert.ToHexString(h, 0, 10);
    }

    // ------- resource helpers -------
    public ID3D11VertexShader VS(string file, string entry, out byte[] code, params (string, string)[] defines)
    {
        // The bytecode is handed back because creating an input layout needs the vertex shader's
        // bytecode.
        code = Compile(file, entry, "vs_5_0", defines);
        return Device.CreateVertexShader(code);
    }

    public ID3D11PixelShader PS(string file, string entry, params (string, string)[] defines)
        => Device.CreatePixelShader(Compile(file, entry, "ps_5_0", defines));

    public ID3D11ComputeShader CS(string file, string entry, params (string, string)[] defines)
        => Device.CreateComputeShader(Compile(file, entry, "cs_5_0", defines));

    /// <summary>
    /// Contents are fixed at creation; the GPU can read but nothing can write the buffer later.
    /// </summary>
    public ID3D11Buffer Immutable<T>(T[] data, BindFlags bind) where T : unmanaged
        => Device.CreateBuffer(data, bind, ResourceUsage.Immutable);

    /// <summary>
    /// Meant for Upload: the CPU can only write, through WriteDiscard maps.
    /// </summary>
    public ID3D11Buffer Dynamic(uint bytes, BindFlags bind)
        => Device.CreateBuffer(bytes, bind, ResourceUsage.Dynamic, CpuAccessFlags.Write);

    public unsafe void Upload<T>(ID3D11Buffer buf, ReadOnlySpan<T> data) where T : unmanaged
    {
        // Empty data skips the map, so the buffer keeps its previous contents.
        if (data.Length == 0) return;
        // WriteDiscard hands back fresh memory whose old contents are undefined, so each call must
        // write everything the next draw reads. The destination size passed to MemoryCopy is the
        // buffer's ByteWidth, so data larger than the buffer is rejected.
        var map = Ctx.Map(buf, MapMode.WriteDiscard);
        fixed (T* src = data) System.Buffer.MemoryCopy(src, (void*)map.DataPointer,
            buf.Description.ByteWidth, (long)data.Length * sizeof(T));
        Ctx.Unmap(buf);
    }

    public unsafe void Upload<T>(ID3D11Buffer buf, in T value) where T : unmanaged
    {
        // Writes one value at offset 0; the buffer must be at least sizeof(T) bytes.
        var map = Ctx.Map(buf, MapMode.WriteDiscard);
        *(T*)map.DataPointer = value;
        Ctx.Unmap(buf);
    }

    public ID3D11Buffer Constant<T>() where T : unmanaged
    {
        // Constant buffer sizes must be multiples of 16 bytes: a 68-byte struct gives (68+15) &
        // ~15 = 80.
        uint size = (uint)((System.Runtime.CompilerServices.Unsafe.SizeOf<T>() + 15) & ~15);
        return Device.CreateBuffer(size, BindFlags.ConstantBuffer, ResourceUsage.Dynamic, CpuAccessFlags.Write);
    }

    /// <summary>BGRA32 pixels → shader resource view with mipmaps.</summary>
    public sealed class Tex : IDisposable
    {
        public ID3D11Texture2D Texture = null!;
        public ID3D11ShaderResourceView Srv = null!;
        public int Width, Height;
        public void Dispose() { Srv?.Dispose(); Texture?.Dispose(); }
    }

    public unsafe Tex TextureFromBgra(byte[] bgra, int w, int h, bool srgb = true, bool generateMips = true)
    {
        var fmt = srgb ? Format.B8G8R8A8_UNorm_SRgb : Format.B8G8R8A8_UNorm;
        // Full mip chain: 1 + floor(log2(max side)), so 1024x512 gives 11 levels and 1x1 gives 1.
        uint mipCount = generateMips ? (uint)(1 + System.Math.Floor(System.Math.Log2(System.Math.Max(w, h)))) : 1;
        // GenerateMips needs the RenderTarget bind flag and the GenerateMips option together;
        // without mips neither is set.
        var td = new Texture2DDescription(fmt, (uint)w, (uint)h, 1, mipCount,
            generateMips ? BindFlags.ShaderResource | BindFlags.RenderTarget : BindFlags.ShaderResource,
            ResourceUsage.Default, CpuAccessFlags.None, 1, 0,
            generateMips ? ResourceOptionFlags.GenerateMips : ResourceOptionFlags.None);
        var tex = Device.CreateTexture2D(td);
        // upload mip 0
        fixed (byte* src = bgra)
        {
            // Only level 0 is uploaded, tightly packed at 4 bytes per pixel, so bgra needs at
            // least w*h*4 bytes; GenerateMips then fills the other levels on the GPU.
            Ctx.UpdateSubresource(tex, 0, null, (nint)src, (uint)(w * 4), 0);
        }
        var srv = Device.CreateShaderResourceView(tex);
        if (generateMips) Ctx.GenerateMips(srv);
        return new Tex { Texture = tex, Srv = srv, Width = w, Height = h };
    }

    /// <summary>Tileable 3D value-noise texture (R16). For triplanar detail.</summary>
    public unsafe ID3D11ShaderResourceView NoiseVolume(int n = 64, int seed = 1337)
    {
        var rng = new System.Random(seed);
        var lat = new ushort[n * n * n];
        // A fixed seed gives the same lattice on each run of the same runtime; the default n=64
        // makes 262144 texels, 512 KiB.
        for (int i = 0; i < lat.Length; i++) lat[i] = (ushort)rng.Next(65536);
        var td = new Texture3DDescription(Format.R16_UNorm, (uint)n, (uint)n, (uint)n, 1,
            BindFlags.ShaderResource, ResourceUsage.Default, CpuAccessFlags.None, ResourceOptionFlags.None);
        using var tex = Device.CreateTexture3D(td);
        fixed (ushort* p = lat)
            Ctx.UpdateSubresource(tex, 0, null, (nint)p, (uint)(n * 2), (uint)(n * n * 2));
        // The view holds its own reference to the texture, so the local one can be released by the
        // using.
        return Device.CreateShaderResourceView(tex);
    }

    /// <summary>Raw float texture (e.g. LUT exports).</summary>
    public unsafe Tex TextureFloat(float[] data, int w, int h, Format fmt, int channels)
    {
        var td = new Texture2DDescription(fmt, (uint)w, (uint)h, 1, 1,
            BindFlags.ShaderResource, ResourceUsage.Default, CpuAccessFlags.None, 1, 0, ResourceOptionFlags.None);
        var tex = Device.CreateTexture2D(td);
        fixed (float* src = data)
            Ctx.UpdateSubresource(tex, 0, null, (nint)src, (uint)(w * channels * 4), 0);
        return new Tex { Texture = tex, Srv = Device.CreateShaderResourceView(tex), Width = w, Height = h };
    }

    public Tex TextureFromBitmap(System.Drawing.Bitmap bmp, bool srgb = true, bool mips = true)
    {
        var (px, w, h) = Imaging.ToBgra(bmp);
        return TextureFromBgra(px, w, h, srgb, mips);
    }

    public void Dispose()
    {
        foreach (var s in new System.IDisposable[] { LinearWrap, LinearClamp, PointClamp, AnisoWrap, ShadowCmp,
            Opaque, AlphaBlend, Additive, PremulAlpha, AlphaToCoverage, CullNone, CullBack, CullNoneScissor, ShadowRaster,
            DepthDefault, DepthRead, DepthOff }) s.Dispose();
        // ClearState unbinds everything from the pipeline and Flush submits pending commands
        // before the context, device and factory are released in that order.
        Ctx.ClearState(); Ctx.Flush();
        Ctx.Dispose(); Device.Dispose(); Factory.Dispose();
    }
}

/// <summary>Per-frame GPU time from timestamp-disjoint query pairs, read back a few frames later.</summary>
public sealed class GpuFrameTimer : IDisposable
{
    /// <summary>
    /// Five query sets in a ring let results arrive up to a few frames late without the CPU
    /// waiting.
    /// </summary>
    const int N = 5;
    readonly Gpu _g;
    readonly ID3D11Query[] _disjoint = new ID3D11Query[N], _start = new ID3D11Query[N], _end = new ID3D11Query[N];
    readonly bool[] _pending = new bool[N];
    int _cur;
    public double Ms;

    public GpuFrameTimer(Gpu g)
    {
        _g = g;
        for (int i = 0; i < N; i++)
        {
            _disjoint[i] = g.Device.CreateQuery(QueryType.TimestampDisjoint);
            _start[i] = g.Device.CreateQuery(QueryType.Timestamp);
            _end[i] = g.Device.CreateQuery(QueryType.Timestamp);
        }
    }

    public void Begin()
    {
        Collect();
        // If this slot's previous queries have not been read back yet, the frame goes untimed; End
        // sees the same flag and only advances the slot.
        if (_pending[_cur]) return;
        _g.Ctx.Begin(_disjoint[_cur]);
        _g.Ctx.End(_start[_cur]);
    }

    public void End()
    {
        if (_pending[_cur]) { _cur = (_cur + 1) % N; return; }
        _g.Ctx.End(_end[_cur]);
        _g.Ctx.End(_disjoint[_cur]);
        _pending[_cur] = true;
        _cur = (_cur + 1) % N;
    }

    void Collect()
    {
        for (int i = 0; i < N; i++)
        {
            if (!_pending[i]) continue;
            // DoNotFlush keeps polling from forcing a submit; a query not yet ready stays pending
            // and is retried at the next Begin.
            if (!_g.Ctx.GetData<QueryDataTimestampDisjoint>(_disjoint[i], AsyncGetDataFlags.DoNotFlush, out var dj)) continue;
            if (!_g.Ctx.GetData<ulong>(_start[i], AsyncGetDataFlags.DoNotFlush, out var t0)) continue;
            if (!_g.Ctx.GetData<ulong>(_end[i], AsyncGetDataFlags.DoNotFlush, out var t1)) continue;
            _pending[i] = false;
            // A disjoint result means the timestamp frequency was unreliable for that span, so the
            // sample is dropped but the slot is freed.
            if (!dj.Disjoint && dj.Frequency != 0 && t1 >= t0)
            {
                // Ticks to milliseconds: 16,600,000 ticks at 1 GHz give 16.6 ms.
                double ms = (t1 - t0) * 1000.0 / dj.Frequency;
                // Exponential moving average with weight 0.1; the first sample, while Ms is still
                // 0, is taken directly.
                Ms = Ms <= 0 ? ms : Ms * 0.9 + ms * 0.1;
            }
        }
    }

    public void Dispose()
    {
        for (int i = 0; i < N; i++) { _disjoint[i].Dispose(); _start[i].Dispose(); _end[i].Dispose(); }
    }
}

/// <summary>Per-pass GPU time. Disjoint query spans the scene; marks partition it.</summary>
public sealed class GpuProfiler : IDisposable
{
    /// <summary>
    /// While false, Begin, Mark and Report do nothing, and Report returns an empty string.
    /// </summary>
    public bool Active;
    readonly Gpu _g;
    readonly ID3D11Query _disjoint;
    readonly List<(string Name, ID3D11Query Q)> _marks = new();
    readonly List<ID3D11Query> _pool = new();

    public GpuProfiler(Gpu g) { _g = g; _disjoint = g.Device.CreateQuery(QueryType.TimestampDisjoint); }

    public void Begin()
    {
        if (!Active) return;
        // The previous frame's mark queries go back into the pool for reuse, so queries are only
        // created when a frame has more marks than any before.
        foreach (var m in _marks) _pool.Add(m.Q);
        _marks.Clear();
        _g.Ctx.Begin(_disjoint);
        Mark("start");
    }

    /// <summary>
    /// Each mark is a timestamp; the interval since the previous mark is charged to this mark's
    /// name.
    /// </summary>
    public void Mark(string name)
    {
        if (!Active) return;
        var q = _pool.Count > 0 ? _pool[^1] : null;
        if (q != null) _pool.RemoveAt(_pool.Count - 1);
        else q = _g.Device.CreateQuery(QueryType.Timestamp);
        _g.Ctx.End(q);
        _marks.Add((name, q));
    }

    public string Report()
    {
        // Must follow Begin and the marks of the same frame. The loops below sleep until the GPU
        // has finished everything up to the last mark, stalling the CPU for that long.
        if (!Active || _marks.Count < 2) return "";
        _g.Ctx.End(_disjoint);
        QueryDataTimestampDisjoint dj;
        while (!_g.Ctx.GetData<QueryDataTimestampDisjoint>(_disjoint, out dj)) System.Threading.Thread.Sleep(1);
        var ts = new ulong[_marks.Count];
        for (int i = 0; i < _marks.Count; i++)
            while (!_g.Ctx.GetData<ulong>(_marks[i].Q, out ts[i])) System.Threading.Thread.Sleep(1);
        if (dj.Disjoint) return "profile: disjoint\n";
        var sb = new StringBuilder();
        double total = 0;
        var rows = new List<(string, double)>();
        // Starts at 1 because the first mark only sets the baseline. Repeated names are summed:
        // marks start, shadow, opaque, shadow give shadow two intervals. The total equals last
        // mark minus first.
        for (int i = 1; i < _marks.Count; i++)
        {
            double ms = (ts[i] - ts[i - 1]) * 1000.0 / dj.Frequency;
            total += ms;
            int hit = rows.FindIndex(r => r.Item1 == _marks[i].Name);
            if (hit >= 0) rows[hit] = (rows[hit].Item1, rows[hit].Item2 + ms);
            else rows.Add((_marks[i].Name, ms));
        }
        // One line per name in first-seen order, as gpu_name=1.23, then gpu_total.
        foreach (var (n, m) in rows) sb.Append($"gpu_{n}={m:F2}\n");
        sb.Append($"gpu_total={total:F2}\n");
        return sb.ToString();
    }

    public void Dispose()
    {
        _disjoint.Dispose();
        // Queries live either in the current marks or in the pool, so releasing both lists
        // releases every one created.
        foreach (var m in _marks) m.Q.Dispose();
        foreach (var q in _pool) q.Dispose();
    }
}
