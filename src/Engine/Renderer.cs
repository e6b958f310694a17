/*
 * Draws an aquarium scene with Direct3D 11 through one device context: it loads fish bodies and
 * static reef batches into GPU meshes and instance buffers, then renders each frame as a chain of
 * passes (caustics, shadow map, per-view HDR scene, MSAA resolve, god rays, bloom, composite and
 * text overlays). CreateShaders and Resize must both run before Render, which throws if the HDR
 * target is missing. LoadContent must run before Render, and LoadReef again after any reef edit.
 * Per frame, BuildFishInstances fills _fishDraws and _fishSph for DrawFish, and SetCullView stores
 * the frustum planes that VisibleRange reads. DrawWorld and DrawFish also bind their own shaders
 * and buffers, so they depend on the pass state that Render has set just before calling them.
 */
using System.Runtime.InteropServices;
using System.Diagnostics;
using Vortice.Direct3D11;
using Vortice.Direct3D;
using Vortice.DXGI;
using Vortice.Mathematics;
using SharpGen.Runtime;
using Reef.Content;
using Reef.World;

namespace Reef.Engine;

/// <summary>Batched, instanced GPU drawer. All D3D work on one device context.</summary>
public sealed class Renderer : IDisposable
{
    /// <summary>
    /// Source of the device, shader loaders, shared pipeline states and upload helpers used
    /// throughout.
    /// </summary>
    readonly Gpu _g;
    /// <summary>
    /// The single immediate context that every pass records on; none of the state set here is
    /// restored between passes unless a pass sets it again.
    /// </summary>
    readonly ID3D11DeviceContext _c;

    // Shaders
    ID3D11VertexShader _fishVS = null!, _fishShadowVS = null!, _worldVS = null!, _worldShadowVS = null!,
        _fullVS = null!, _bgVS = null!, _partVS = null!, _quadVS = null!, _overlayVS = null!;
    ID3D11PixelShader _fishPS = null!, _fishShadowPS = null!, _worldShadowPS = null!, _bgPS = null!,
        _causticPS = null!, _resolveDepthPS = null!, _godPS = null!, _bloomPrePS = null!, _bloomDownPS = null!,
        _bloomUpPS = null!, _compositePS = null!, _partPS = null!, _quadPS = null!, _overlayPS = null!;
    /// <summary>
    /// One world pixel shader per material value 0..3, compiled with a MATERIAL define; DrawWorld
    /// clamps the batch material into this range before indexing.
    /// </summary>
    readonly ID3D11PixelShader[] _worldPS = new ID3D11PixelShader[4];
    ID3D11InputLayout _layoutFish = null!, _layoutWorld = null!;
    ID3D11Buffer _frameCB = null!, _fishCB = null!, _worldCB = null!, _bgCB = null!, _postCB = null!, _partCB = null!, _overlayCB = null!;
    ID3D11BlendState _bloomAdd = null!;
    /// <summary>
    /// Index in _species where visitor bodies begin; a visitor with species v uses entry
    /// _visitorBase + v.
    /// </summary>
    int _visitorBase;

    // Species bodies (species first, then visitors)
    sealed class SpeciesGpu { public SpeciesDef Def = null!; public Gpu.Tex Tex = null!; public GpuMesh[] Lods = null!; public float CenterY; }
    /// <summary>
    /// School fish index this list by their species number directly, and visitors index it after
    /// the offset. Each entry's Lods has one mesh per Quality.FishCols value, or three meshes when
    /// the species failed to build.
    /// </summary>
    readonly List<SpeciesGpu> _species = new();
    /// <summary>
    /// One immutable structured buffer holding every batch's instances back to back; each batch
    /// reads its own slice through Offset.
    /// </summary>
    ID3D11Buffer _staticInst = null!;
    ID3D11ShaderResourceView _staticSrv = null!;
    /// <summary>
    /// Dynamic structured buffer rebuilt from _fishData each frame; _fishCap counts elements, not
    /// bytes, and only ever grows.
    /// </summary>
    ID3D11Buffer _fishInst = null!;
    ID3D11ShaderResourceView _fishSrv = null!;
    int _fishCap;

    // Batches (grouped by (mesh, texture, material))
    sealed class BatchGpu
    {
        /// <summary>
        /// The reef batch this entry was built from; its material, spec, roughness, bump and shadow
        /// flags drive the draw.
        /// </summary>
        public StaticBatch Batch = null!;
        /// <summary>
        /// ShadowMesh is the same object as Mesh when the batch has no shadow mesh, which is why
        /// disposal checks ReferenceEquals before freeing it.
        /// </summary>
        public GpuMesh Mesh = null!, ShadowMesh = null!;
        public Gpu.Tex? Tex;
        /// <summary>
        /// Start and length of this batch's slice in _staticInst; the shadow pass always draws the
        /// whole slice.
        /// </summary>
        public uint Offset, Count;              // instance range (depth+shadow)
        /// <summary>
        /// World-space bounding sphere per instance, with center in xyz and radius in w.
        /// </summary>
        public System.Numerics.Vector4[] Spheres = Array.Empty<System.Numerics.Vector4>(); // per instance, sorted same as Offset
        /// <summary>
        /// Swaying batches are left out of the cached static shadow and redrawn every frame
        /// instead.
        /// </summary>
        public bool Sways;                       // any instance has nonzero params.x
    }
    readonly List<BatchGpu> _batches = new();
    /// <summary>
    /// When false, VisibleRange returns every entry, as in the shadow passes.
    /// </summary>
    bool _cull;
    readonly System.Numerics.Vector4[] _planes = new System.Numerics.Vector4[6];
    /// <summary>
    /// Builds six normalized frustum planes from the view-projection matrix, or switches culling
    /// off when v is null.
    /// </summary>
    void SetCullView(View? v) { _cull = v != null; if (v != null)
    {
        // System.Numerics matrices transform row vectors, so the four clip-space rows used for
        // plane extraction are the matrix columns.
        var a=v.ViewProj; var r0=new System.Numerics.Vector4(a.M11,a.M21,a.M31,a.M41);var r1=new System.Numerics.Vector4(a.M12,a.M22,a.M32,a.M42);var r2=new System.Numerics.Vector4(a.M13,a.M23,a.M33,a.M43);var r3=new System.Numerics.Vector4(a.M14,a.M24,a.M34,a.M44);
        // Order is left, right, bottom, top, near and far. Near is r2 alone because Direct3D clip
        // depth starts at 0, not −w.
        _planes[0]=r3+r0;_planes[1]=r3-r0;_planes[2]=r3+r1;_planes[3]=r3-r1;_planes[4]=r2;_planes[5]=r3-r2;
        // Dividing by the normal's length makes the plane dot product a true distance, which
        // Visible compares with the sphere radius. The floor of 1e-6 keeps a degenerate plane from
        // dividing by zero.
        for(int k=0;k<6;k++){float L=new System.Numerics.Vector3(_planes[k].X,_planes[k].Y,_planes[k].Z).Length();_planes[k]/=MathF.Max(L,1e-6f);}
    } }
    /// <summary>
    /// A sphere is rejected only when it lies entirely behind some plane. With radius 1.5, a signed
    /// distance of −2 culls it, but −1 keeps it.
    /// </summary>
    bool Visible(System.Numerics.Vector4 s) { for (int i = 0; i < 6; i++) { var p = _planes[i]; if (p.X * s.X + p.Y * s.Y + p.Z * s.Z + p.W < -s.W) return false; } return true; }
    /// <summary>[start,len) of sphere-visible entries in a sorted-by-sphere range (spheres parallel to instance range).</summary>
    (int Start, int Len) VisibleRange(ReadOnlySpan<System.Numerics.Vector4> sph)
    {
        // Culling is off, so the full span is drawn.
        if (!_cull) return (0, sph.Length);
        // Finds the first and last visible entries. Hidden entries between them stay in the range,
        // so visibility flags F,T,F,T,F give (1,3). A single draw works only because callers sort
        // entries by azimuth, which makes the visible ones roughly contiguous.
        int a = -1, b = -1; for (int i = 0; i < sph.Length; i++) if (Visible(sph[i])) { if (a < 0) a = i; b = i; }
        // No visible entry yields an empty range, and callers skip the draw.
        return a < 0 ? (0, 0) : (a, b - a + 1);
    }
    /// <summary>
    /// A 3D noise texture created on first use in BindCommon and bound to slot 11 of both stages.
    /// </summary>
    ID3D11ShaderResourceView _noiseVol = null!;

    // Particles
    ID3D11Buffer _partBuf = null!;
    /// <summary>
    /// Particle buffer and view follow the same grow-only pattern as the fish buffer, with _partCap
    /// counting elements.
    /// </summary>
    ID3D11ShaderResourceView _partSrv = null!;
    int _partCap;
    /// <summary>
    /// Rasterized text textures by key, with the aq.Time they were last requested; TextTexture
    /// evicts stale ones.
    /// </summary>
    readonly Dictionary<string, (Gpu.Tex Tex, double Used)> _textTex = new();

    // Textures
    Gpu.Tex _sandDetail = null!, _white = null!;

    // RT resources (rebuilt on Resize)
    RenderTarget _hdrMs = null!, _hdr = null!, _god = null!, _depthR = null!;
    DepthTarget _depthMs = null!, _shadow = null!;
    /// <summary>
    /// A depth map of the non-swaying reef casters only, copied into _shadow each frame.
    /// </summary>
    DepthTarget? _shadowStatic;
    /// <summary>
    /// The sun direction _shadowStatic was last drawn for.
    /// </summary>
    System.Numerics.Vector3 _shadowSun;
    bool _shadowDirty = true; // new static content → recompute cached shadow
    RenderTarget _caustics = null!;
    /// <summary>
    /// Bloom mip chain; each level is half the size of the one before it.
    /// </summary>
    RenderTarget[] _bloom = Array.Empty<RenderTarget>();
    /// <summary>
    /// _rw,_rh are the scaled internal render size, and _ow,_oh are the output size used for
    /// composite and overlays.
    /// </summary>
    int _rw, _rh, _ow, _oh;
    public QualityLevel Quality = new();
    public int DrawnInstances;
    public string Stats = "";
    public GpuProfiler? Profiler;
    public GpuFrameTimer? FrameTimer;
    /// <summary>
    /// The constructor creates no GPU objects; CreateShaders and Resize allocate them.
    /// </summary>
    public Renderer(Gpu g) { _g = g; _c = g.Ctx; }

    /// <summary>
    /// Compiles every shader with defines taken from the current Quality, so quality changes that
    /// affect those defines need this called again. It also creates constant buffers, the caustic
    /// target and the fixed textures.
    /// </summary>
    public void CreateShaders()
    {
        // STEPS is at least 1, so the post shaders still compile when god rays are off; Render
        // then skips the god-ray draws.
        var defs = new[] { ("STEPS", Math.Max(1, Quality.GodRaySteps).ToString()) };
        byte[] blob;
        // The bytecode of this vertex shader is kept to validate the fish input layout below; the
        // world layout uses the world shader's bytecode the same way.
        _fishVS = _g.VS("fish.hlsl", "VSMain", out blob);
        _fishShadowVS = _g.VS("fish.hlsl", "VSShadow", out _);
        // fishDefs[1] is FAST_SURFACES and is reused alone for the background and composite
        // shaders.
        var fishDefs = new[] { ("SHADOWS", Quality.ShadowSize > 0 ? "1" : "0"), ("FAST_SURFACES", Quality.FastSurfaces ? "1" : "0"), ("SHADOW_FILTER", Quality.ShadowFilter.ToString()) };
        _fishPS = _g.PS("fish.hlsl", "PSMain", fishDefs);
        _fishShadowPS = _g.PS("fish.hlsl", "PSShadow");
        _worldVS = _g.VS("world.hlsl", "VSMain", out byte[] worldBlob);
        _worldShadowVS = _g.VS("world.hlsl", "VSShadow", out _);
        for (int i = 0; i < _worldPS.Length; i++)
            _worldPS[i] = _g.PS("world.hlsl", "PSMain", new[] { ("MATERIAL", i.ToString()) }.Concat(fishDefs).ToArray());
        _worldShadowPS = _g.PS("world.hlsl", "PSShadow");
        _layoutFish = _g.Device.CreateInputLayout(Vertex.Layout, blob);
        _layoutWorld = _g.Device.CreateInputLayout(Vertex.Layout, worldBlob);
        _bgVS = _g.VS("background.hlsl", "VSFull", out _);
        _bgPS = _g.PS("background.hlsl", "PSMain", fishDefs[1]);
        _fullVS = _g.VS("post.hlsl", "VSFull", out _, defs);
        _causticPS = _g.PS("post.hlsl", "PSCaustics", defs);
        _resolveDepthPS = _g.PS("post.hlsl", "PSResolveDepth", defs);
        _godPS = _g.PS("post.hlsl", "PSGodRays", defs);
        _bloomPrePS = _g.PS("post.hlsl", "PSBloomPrefilter", defs);
        _bloomDownPS = _g.PS("post.hlsl", "PSBloomDown", defs);
        _bloomUpPS = _g.PS("post.hlsl", "PSBloomUp", defs);
        // Composite gets STEPS, FAST_SURFACES and FAST_UPSCALE, which is 1 for quality levels 2
        // and below.
        _compositePS = _g.PS("post.hlsl", "PSComposite", defs[0], fishDefs[1], ("FAST_UPSCALE", Quality.Level <= 2 ? "1" : "0"));
        _overlayVS = _g.VS("post.hlsl", "VSOverlay", out _, defs);
        _overlayPS = _g.PS("post.hlsl", "PSOverlay", defs);
        _partVS = _g.VS("particles.hlsl", "VSMain", out _);
        _partPS = _g.PS("particles.hlsl", "PSMain");
        _quadVS = _g.VS("particles.hlsl", "VSQuad", out _);
        _quadPS = _g.PS("particles.hlsl", "PSQuad");
        _frameCB = _g.Constant<FrameCB>();
        _fishCB = _g.Constant<FishDrawCB>();
        _worldCB = _g.Constant<WorldDrawCB>();
        _bgCB = _g.Constant<BgCB>();
        _postCB = _g.Constant<PostCB>();
        _partCB = _g.Constant<ParticleCB>();
        _overlayCB = _g.Constant<OverlayCB>();
        // One-plus-one additive blend, used while upsampling bloom levels into larger ones.
        _bloomAdd = _g.Device.CreateBlendState(new BlendDescription(Blend.One, Blend.One));
        // A full mip chain lets Render call GenerateMips after drawing caustics. A 512 target gets
        // 1 + log2(512) = 10 levels, down to 1×1.
        _caustics = RenderTarget.Create(_g, Quality.CausticSize, Quality.CausticSize, Format.R16_Float, 1, generateMips: true, mips: 1 + (int)Math.Log2(Quality.CausticSize));
        var sand = RawImage.Decode(new MemoryStream(ResourceBytes("Assets/Decor/sand_detail.jpg")));
        _sandDetail = _g.TextureFromBgra(sand.Bgra, sand.W, sand.H, generateMips: true);
        _white = _g.TextureFromBgra(new byte[] { 255, 255, 255, 255 }, 1, 1, srgb: false, generateMips: false);
    }

    /// <summary>
    /// Returns asset bytes by trying, in order: a loose file under the app directory, a .webp file
    /// of the same name, the exact manifest resource, and a resource whose name matches
    /// case-insensitively after backslashes become slashes. Otherwise it throws
    /// FileNotFoundException.
    /// </summary>
    static byte[] ResourceBytes(string name)
    {
        // A loose file (or its .webp sibling) beside the executable wins over the embedded
        // resource — every consumer goes through here.
        var ext = Path.Combine(AppContext.BaseDirectory, name.Replace('/', Path.DirectorySeparatorChar));
        if (File.Exists(ext)) return File.ReadAllBytes(ext);
        var webp = Path.ChangeExtension(ext, ".webp"); if (File.Exists(webp)) return File.ReadAllBytes(webp);

        // Resource lookup uses this assembly only.
        var asm = typeof(Renderer).Assembly;
        using var s = asm.GetManifestResourceStream(name)
            ?? asm.GetManifestResourceNames().Where(n => n.Replace('\\', '/').Equals(name, StringComparison.OrdinalIgnoreCase))
                  .Select(n => asm.GetManifestResourceStream(n)).FirstOrDefault()
            ?? throw new FileNotFoundException(name);
        // Copies the stream into memory so it can be disposed before the bytes are decoded.
        using var m = new MemoryStream(); s.CopyTo(m); return m.ToArray();
    }

    /// <summary>Decode an asset image (loose file or embedded resource) into BGRA.</summary>
    public static RawImage LoadImage(string name) => RawImage.Decode(new MemoryStream(ResourceBytes(name)));

    /// <summary>Load species bodies (generate meshes in parallel, then sequential upload).</summary>
    public void LoadContent(Aquarium aq, Action<string>? progress = null)
    {
        // Reloading frees the previous species textures and meshes first.
        foreach (var s in _species) { s.Tex.Dispose(); foreach (var l in s.Lods) l.Dispose(); }
        _species.Clear();
        // Species and visitors share one list; visitors start at _visitorBase.
        var all = aq.Species.Concat(aq.Visitors).ToList();
        // Recorded before drawing so visitor bucket keys in BuildFishInstances land after every
        // school species.
        _visitorBase = aq.Species.Count;
        // Results are stored by index so the parallel work can finish in any order while uploads
        // stay in list order.
        var results = new (RawImage Img, MeshData[] Lods, float Cy)[all.Count];
        // Only CPU work (decode, inflate, mesh build) runs in parallel; every GPU upload happens
        // in the loop below on this thread.
        Parallel.For(0, all.Count, i =>
        {
            var sp = all[i];
            try
            {
                // A species uses its image asset when it names one and a generated image
                // otherwise.
                var img = sp.Image != null ? LoadImage(sp.Image) : sp.Generate();
                // The fish model: inflate the silhouette into a 3D body, one mesh per LOD.
                var shape = InflatedShape.Build(img.Bgra, img.W, img.H,
                    new InflateOptions { Girth = sp.Girth, FinThickness = sp.FinThin });
                // One mesh per column count in Quality.FishCols, so the LOD count follows that
                // array.
                var lods = Quality.FishCols.Select(c => shape.ToMesh(c)).ToArray();
                Imaging.BleedEdges(img.Bgra, img.W, img.H);
                // Body center offset is (0.5 − CenterY/H) × Aspect; for CenterY = H/4 and Aspect 2
                // it is (0.5 − 0.25) × 2 = 0.5.
                results[i] = (img, lods, (0.5f - shape.CenterY / shape.H) * shape.Aspect);
            }
            catch (Exception ex) { Log.Write($"species {sp.Id} failed: {ex.Message}");
                // A failing species still gets an entry: a grey 1×1 texture and three empty
                // meshes, so LOD indices 0..2 remain valid.
                results[i] = (new RawImage(new byte[] { 128, 128, 128, 255 }, 1, 1), new[] { new MeshData(), new MeshData(), new MeshData() }, 0); }
        });
        for (int i = 0; i < all.Count; i++)
        {
            var (img, lods, cy) = results[i];
            // Empty meshes are swapped for Dummy, so every LOD has a real GPU mesh to bind.
            _species.Add(new SpeciesGpu { Def = all[i], Tex = _g.TextureFromBgra(img.Bgra, img.W, img.H),
                Lods = lods.Select(l => l.V.Count > 0 ? GpuMesh.Create(_g, l) : GpuMesh.Create(_g, Dummy())).ToArray(), CenterY = cy });
        }
        progress?.Invoke("fish ready");
        // Rebuilds the reef with the current eye position, which the reef instance azimuth sort
        // needs.
        LoadReef(aq.Reef, aq.Rig.Eye);
    }

    /// <summary>
    /// Three identical vertices at the origin make one zero-area triangle; binding and drawing it
    /// yields no pixels.
    /// </summary>
    static MeshData Dummy()
    {
        var m = new MeshData(); m.Add(new Vertex(System.Numerics.Vector3.Zero, System.Numerics.Vector3.UnitY, System.Numerics.Vector2.Zero, System.Numerics.Vector4.One, System.Numerics.Vector4.Zero));
        m.Add(new Vertex(System.Numerics.Vector3.Zero, System.Numerics.Vector3.UnitY, System.Numerics.Vector2.Zero, System.Numerics.Vector4.One, System.Numerics.Vector4.Zero));
        m.Add(new Vertex(System.Numerics.Vector3.Zero, System.Numerics.Vector3.UnitY, System.Numerics.Vector2.Zero, System.Numerics.Vector4.One, System.Numerics.Vector4.Zero));
        m.Tri(0, 1, 2); return m;
    }

    /// <summary>(Re)build all static batch meshes + instance buffer. Call after editor edits.</summary>
    public void LoadReef(ReefLayout reef, System.Numerics.Vector3 eye)
    {
        // Frees the previous batch resources, freeing ShadowMesh only when it is a separate
        // object.
        foreach (var b in _batches) { if (!ReferenceEquals(b.ShadowMesh, b.Mesh)) b.ShadowMesh?.Dispose(); b.Mesh.Dispose(); b.Tex?.Dispose(); }
        _batches.Clear();
        // New static content forces the cached static shadow to be redrawn on the next frame.
        _shadowDirty = true;
        _staticSrv?.Dispose(); _staticInst?.Dispose();
        // Decode + inflate material batches IN PARALLEL — this is the load-time hog for a full reef.
        var imgCache = new Dictionary<string, RawImage>();
        // Inflated batches decode and build meshes in parallel; the image cache is shared, so
        // writes are locked.
        Parallel.ForEach(reef.Batches.Where(b => b.Inflated).ToList(), b =>
        {
            var img = LoadImage(b.Texture);
            var shape = InflatedShape.Build(img.Bgra, img.W, img.H, new InflateOptions { Girth = b.Girth, FinThickness = .25f, Mode = InflateMode.Decor });
            // Two meshes with different column counts: one for the lit pass, and a separate one
            // for shadows.
            b.Data = shape.ToMesh(Quality.DecorCols, InflateMode.Decor);
            b.ShadowData = shape.ToMesh(Quality.DecorShadowCols, InflateMode.Decor);
            Imaging.BleedEdges(img.Bgra, img.W, img.H);
            // Cached so the upload loop does not decode the same texture again.
            lock (imgCache) imgCache[b.Texture] = img;
        });
        var allInst = new List<StaticInstance>();
        // Batches are visited in reef order, so Offsets follow that order even after _batches is
        // re-sorted below.
        foreach (var b in reef.Batches)
        {
            Gpu.Tex? tex = null;
            if (b.Texture != null)
            {
                // Non-inflated batches, or textures not in the cache, are decoded here on this
                // thread.
                var img = imgCache.TryGetValue(b.Texture, out var ic) ? ic : LoadImage(b.Texture);
                tex = _g.TextureFromBgra(img.Bgra, img.W, img.H);
            }
            var mesh = GpuMesh.Create(_g, b.Data);
            // Falls back to the lit mesh when no non-empty shadow mesh exists.
            var shadow = b.ShadowData != null && b.ShadowData.V.Count > 0 ? GpuMesh.Create(_g, b.ShadowData) : mesh;
            // Local bounding sphere from the mesh box. Extents (−1,0,−1)..(1,2,1) give center
            // (0,1,0) and r0 = √12/2 ≈ 1.73.
            var c0 = (mesh.Min + mesh.Max) * .5f; float r0 = (mesh.Max - mesh.Min).Length() * .5f;
            var inst = b.Instances.Select(si =>
            {
                var m = si.World;
                var wc = System.Numerics.Vector3.Transform(c0, m);
                // Uses the largest axis scale of the world matrix so the sphere covers non-uniform
                // scaling; with scale 2 the radius is 1.73 × 2 + 0.3 ≈ 3.76.
                float s = MathF.Max(new System.Numerics.Vector3(m.M11, m.M12, m.M13).Length(), MathF.Max(new System.Numerics.Vector3(m.M21, m.M22, m.M23).Length(), new System.Numerics.Vector3(m.M31, m.M32, m.M33).Length()));
                // Each instance carries its world sphere and its azimuth around the eye on the XZ
                // plane.
                return (si, new System.Numerics.Vector4(wc, r0 * s + .3f), MathF.Atan2(wc.X - eye.X, wc.Z - eye.Z));
            }).OrderBy(t => t.Item3).ToList();
            _batches.Add(new BatchGpu
            {
                Batch = b, Mesh = mesh, ShadowMesh = shadow, Tex = tex, Offset = (uint)allInst.Count, Count = (uint)inst.Count,
                Spheres = inst.Select(t => t.Item2).ToArray(),
                Sways = b.Instances.Any(si => si.Params.X > 1e-4f)
            });
            // Appended in the same sorted order as Spheres, so sphere k matches instance Offset +
            // k.
            allInst.AddRange(inst.Select(t => t.si));
        }
        // Draw order is material 1, then 3, then 0, then all others. Offsets stay valid because
        // they point into allInst, not into this list.
        _batches.Sort((a, b) => MaterialDrawOrder(a).CompareTo(MaterialDrawOrder(b)));
        // An empty reef still gets a one-element buffer, so the buffer and view can be created.
        var arr = allInst.Count > 0 ? allInst.ToArray() : new StaticInstance[1];
        // Immutable structured buffer whose stride is the marshalled StaticInstance size; the
        // shaders index it by InstanceOffset plus instance id.
        _staticInst = _g.Device.CreateBuffer(arr, BindFlags.ShaderResource, ResourceUsage.Immutable, CpuAccessFlags.None, ResourceOptionFlags.BufferStructured, 0, (uint)Marshal.SizeOf<StaticInstance>());
        _staticSrv = _g.Device.CreateShaderResourceView(_staticInst, new ShaderResourceViewDescription(_staticInst, Format.Unknown, 0, (uint)arr.Length));
    }
    /// <summary>
    /// Maps material to draw order: 1 first, 3 second, 0 third, anything else last.
    /// </summary>
    static int MaterialDrawOrder(BatchGpu b) => b.Batch.Material switch { 1 => 0, 3 => 1, 0 => 2, _ => 3 };

    /// <summary>
    /// Stores the output size and rebuilds the internal targets when the scaled render size
    /// changes.
    /// </summary>
    public void Resize(int outW, int outH)
    {
        _ow = outW; _oh = outH;
        // Render size is output × RenderScale, at least 16; 1920 × 0.75 gives 1440.
        int rw = Math.Max(16, (int)MathF.Round(outW * Quality.RenderScale));
        int rh = Math.Max(16, (int)MathF.Round(outH * Quality.RenderScale));
        // An unchanged render size keeps every target; only the output size was updated.
        if (rw == _rw && rh == _rh && _hdr != null) return;
        _rw = rw; _rh = rh;
        _hdrMs?.Dispose(); _hdr?.Dispose(); _god?.Dispose(); _depthR?.Dispose(); _depthMs?.Dispose();
        foreach (var b in _bloom) b.Dispose();
        var fmt = Format.R16G16B16A16_Float;
        // MaxMsaa may lower the requested sample count, and the result is written back, so
        // Render's alpha-to-coverage choice sees the real count.
        uint msaa = _g.MaxMsaa(fmt, Quality.Msaa);
        Quality.Msaa = msaa;
        _hdr = RenderTarget.Create(_g, rw, rh, fmt, generateMips: true);
        // With MSAA the scene draws to multisampled color and depth, and a separate R32 target
        // receives resolved depth.
        if (msaa > 1)
        {
            _hdrMs = RenderTarget.Create(_g, rw, rh, fmt, sampleCount: msaa, generateMips: false);
            _depthMs = DepthTarget.Create(_g, rw, rh, msaa);
            _depthR = RenderTarget.Create(_g, rw, rh, Format.R32_Float, generateMips: true);
        }
        else { _hdrMs = null!; _depthMs = DepthTarget.Create(_g, rw, rh); _depthR = null!; }
        // God rays render at half resolution (at least 8 per side), or into a 1×1 target when
        // disabled.
        int gw = Quality.GodRaySteps > 0 ? Math.Max(8, rw / 2) : 1, gh = Quality.GodRaySteps > 0 ? Math.Max(8, rh / 2) : 1;
        _god = RenderTarget.Create(_g, gw, gh, fmt, generateMips: true);
        var blooms = new List<RenderTarget>();
        // Up to seven bloom levels, halving from half resolution while both sides are at least 8.
        // For 1440×810 that is 720×405 down to 22×12: six levels, since 11×6 fails.
        for (int w = rw / 2, h = rh / 2, i = 0; i < (Quality.Bloom ? 7 : 0) && w >= 8 && h >= 8; i++, w /= 2, h /= 2)
            blooms.Add(RenderTarget.Create(_g, w, h, Format.R11G11B10_Float, generateMips: true));
        _bloom = blooms.ToArray();
        // The shadow map is recreated only when its size setting changes, with 16 as the minimum
        // side.
        if (_shadow == null || _shadow.Width != Math.Max(16, Quality.ShadowSize))
        { _shadow?.Dispose(); _shadow = DepthTarget.Create(_g, Math.Max(16, Quality.ShadowSize), Math.Max(16, Quality.ShadowSize)); }
    }

    // ---------------- per-frame ----------------
    FrameCB MakeFrame(Aquarium aq, View v, System.Numerics.Matrix4x4 sun)
    {
        // Builds the per-view frame constants; the fourth components carry extra scalars such as
        // time, sun intensity and the god-ray amount.
        var l = aq.Light;
        // ScatterDeep.w doubles its scale (2.3 instead of 1.15) when god rays are off. Misc.y
        // drops from .6 to .05 under the "nofog" debug flag. ShadowP.x maps softness s to .5 +
        // 2.5s, so s = 0.4 gives 1.5.
        return new FrameCB
        {
            ViewProj = v.ViewProj, InvViewProj = v.InvViewProj, LightViewProj = sun,
            CamPos = new(v.Position, aq.Time),
            SunDir = new(l.SunDir, l.SunIntensity),
            SunColor = new(l.SunColor, l.Caustics),
            Absorb = new(l.Absorb, 4.7f),
            ScatterDeep = new(l.ScatterDeep, l.ScatterBrightness * (Quality.GodRaySteps == 0 ? 2.3f : 1.15f)),
            ScatterUp = new(l.ScatterUp, l.GodRays),
            AmbientTop = new(l.AmbientTop, l.Ambient),
            AmbientBottom = new(l.AmbientBottom, l.Night),
            Params = new(l.Fluorescence, 1f, .3f, l.Moon),
            ViewRect = new(v.Pixels.Left, v.Pixels.Top, v.Pixels.Width, v.Pixels.Height),
            Misc = new(1f / Math.Max(1, Quality.ShadowSize), Options.Debug.Contains("nofog") ? 0.05f : .6f, Quality.RenderScale, aq.Text.SandStrength),
            SandText = aq.Text.SandStrength > 0 ? aq.Text.SandRect : default,
            ShadowP = new(.5f + Quality.ShadowSoftness * 2.5f, Quality.ShadowStrength, 0, 0)
        };
    }

    /// <summary>
    /// Uploads into one shared buffer bound at slot 0 of both stages, so each view's frame must be
    /// set right before that view's draws.
    /// </summary>
    void SetFrame(in FrameCB f) { _g.Upload(_frameCB, in f); _c.VSSetConstantBuffer(0, _frameCB); _c.PSSetConstantBuffer(0, _frameCB); }

    /// <summary>
    /// Binds state shared by every pass: the noise volume at slot 11, and samplers 0–3 (linear
    /// wrap, linear clamp, shadow comparison, anisotropic wrap).
    /// </summary>
    void BindCommon()
    {
        _noiseVol ??= _g.NoiseVolume();
        _c.PSSetShaderResource(11, _noiseVol);
        _c.VSSetShaderResource(11, _noiseVol);
        _c.PSSetSampler(0, _g.LinearWrap); _c.PSSetSampler(1, _g.LinearClamp); _c.PSSetSampler(2, _g.ShadowCmp); _c.PSSetSampler(3, _g.AnisoWrap);
        _c.VSSetSampler(0, _g.LinearWrap);
    }

    /// <summary>
    /// Sets the scissor to the same rectangle, rounding width and height up, so draws under a
    /// scissor-enabled rasterizer state stay inside the view.
    /// </summary>
    void SetViewport(float x, float y, float w, float h)
    {
        _c.RSSetViewport(new Viewport(x, y, w, h));
        _c.RSSetScissorRect((int)x, (int)y, (int)MathF.Ceiling(w), (int)MathF.Ceiling(h));
    }

    // per-frame caps: builds the instance buffers + particle upload + text textures, then draws
    int[] _fishGroupCounts = Array.Empty<int>(), _fishGroupKeys = Array.Empty<int>();
    /// <summary>
    /// Scratch arrays reused across frames; each grows to the needed size plus 256 and never
    /// shrinks.
    /// </summary>
    FishInstance[] _fishData = new FishInstance[1024];
    System.Numerics.Vector4[] _fishSph = new System.Numerics.Vector4[1024];
    int[] _fishOrder = new int[1024];
    float[] _fishAz = new float[1024];
    /// <summary>
    /// One entry per non-empty (species, LOD) bucket, with its start and count in _fishData.
    /// </summary>
    readonly List<(int Sp, int Lod, int Start, int Count)> _fishDraws = new();
    /// <summary>
    /// Groups all fish and visitors by bucket key species×3+LOD with a counting sort, orders each
    /// bucket by azimuth, writes instance data in that order and uploads it.
    /// </summary>
    void BuildFishInstances(Aquarium aq)
    {
        int total = aq.School.Fish.Count + aq.Events.Active.Count;
        if (_fishData.Length < total) _fishData = new FishInstance[total + 256];
        int buckets = _species.Count * 3;
        if (_fishGroupCounts.Length < buckets) _fishGroupCounts = new int[buckets];
        if (_fishGroupKeys.Length < total) _fishGroupKeys = new int[total + 256];
        var counts = _fishGroupCounts;
        var keys = _fishGroupKeys;
        Array.Clear(counts, 0, buckets);
        // k = 1/tan(vfov/2) turns length/distance into a screen-size fraction; the tangent is
        // floored at .2 for narrow fields of view.
        var eye = aq.Rig.Eye; float k = 1f / MathF.Max(.2f, MathF.Tan(aq.Rig.VFov / 2));
        // LOD by apparent size, with a little hysteresis so the model swap isn't visible at a step or two
        // — a held fish is the stress case (full-size and close), nothing should pop on it.
        int GroupOf(int sp, float len, float dist, ref int lod)
        { float a = len / MathF.Max(.3f, dist) * k;
          // The threshold depends on the fish's current LOD, stored back through ref. At apparent
          // size .1, a fish already at LOD 0 stays there (.1 > .088), while a fish at LOD 1 stays
          // at 1 (.1 < .11).
          lod = Options.Debug.Contains("lod0") ? 0 : a > (lod == 0 ? .088f : .11f) ? 0 : a > (lod <= 1 ? .031f : .039f) ? 1 : 2; return sp * 3 + lod; }
        int n = 0;
        // School keys fill positions 0..nf−1 in list order; visitors follow.
        foreach (var f in aq.School.Fish) { float dist = System.Numerics.Vector3.Distance(f.Pos, eye); keys[n++] = GroupOf(f.Species, f.Len, dist, ref f.Lod); }
        // Visitors use fixed thresholds .1 and .035 with no stored LOD, and their bucket starts
        // after _visitorBase.
        foreach (var v in aq.Events.Active) { float dist = System.Numerics.Vector3.Distance(v.Body.Pos, eye); float size = v.Body.Len / MathF.Max(.3f, dist) * k; int lod = size > .1f ? 0 : size > .035f ? 1 : 2; keys[n++] = (_visitorBase + v.Species) * 3 + lod; }
        // Counts instances per bucket.
        for (int i = 0; i < total; i++) counts[keys[i]]++;
        int start = 0; _fishDraws.Clear();
        // A running sum gives each bucket's start. Counts of 2, 0 and 3 give starts 0, 2 and 2;
        // empty buckets get no draw.
        for (int bs = 0; bs < buckets; bs++)
        {
            if (counts[bs] > 0) _fishDraws.Add((bs / 3, bs % 3, start, counts[bs]));
            start += counts[bs];
        }
        if (_fishSph.Length < total) { _fishSph = new System.Numerics.Vector4[total + 256]; _fishOrder = new int[total + 256]; _fishAz = new float[total + 256]; }
        int nf = aq.School.Fish.Count;
        // azimuth arrays parallel to keys[] then grouped-ordered
        for (int i = 0; i < total; i++)
        {
            var pos = i < nf ? aq.School.Fish[i].Pos : aq.Events.Active[i - nf].Body.Pos;
            // Sort key = bucket × 16 + azimuth mapped to [0,8]: atan2/π lies in [−1,1], so (+1) ×
            // 4 lies in [0,8]. Buckets therefore never overlap; bucket 5 at azimuth 0 gets 84.
            _fishOrder[i] = i; _fishAz[i] = keys[i] * 16f + ((MathF.Atan2(pos.X - eye.X, pos.Z - eye.Z) / MathF.PI + 1f) * 4f);
        }
        // Sorting the keys with their indices puts the fish in bucket order, matching the starts
        // computed above, and by azimuth within each bucket.
        Array.Sort(_fishAz, _fishOrder, 0, total);
        for (int i = 0; i < total; i++)
        {
            int o = _fishOrder[i];
            if (o < nf)
            {
                var f = aq.School.Fish[o];
                // The school writes each fish's GPU instance into the slot given by the sorted
                // order.
                aq.School.Write(aq.Species[f.Species], f, ref _fishData[i]);
                // School cull radius is .75 × length + .1; visitors below use length + .3.
                _fishSph[i] = new(f.Pos, f.Len * .75f + .1f);
            }
            else
            {
                var v = aq.Events.Active[o - nf];
                aq.School.Write(aq.Visitors[v.Species], v.Body, ref _fishData[i]);
                _fishSph[i] = new(v.Body.Pos, v.Body.Len * 1.0f + .3f);
            }
        }
        // The buffer is recreated at 1.5× the needed count (at least 256), so small changes in
        // count don't reallocate it.
        if (_fishCap < total || _fishInst == null)
        {
            _fishSrv?.Dispose(); _fishInst?.Dispose();
            _fishCap = Math.Max(256, total + total / 2);
            _fishInst = _g.Device.CreateBuffer((uint)(_fishCap * Marshal.SizeOf<FishInstance>()), BindFlags.ShaderResource, ResourceUsage.Dynamic, CpuAccessFlags.Write, ResourceOptionFlags.BufferStructured, (uint)Marshal.SizeOf<FishInstance>());
            _fishSrv = _g.Device.CreateShaderResourceView(_fishInst, new ShaderResourceViewDescription(_fishInst, Format.Unknown, 0, (uint)_fishCap));
        }
        if (total > 0) _g.Upload(_fishInst, _fishData.AsSpan(0, total));
    }

    /// <summary>
    /// Copies the particle GPU array into a grow-only buffer (at least 1024, then 1.5× the count).
    /// </summary>
    void UploadParticles(Aquarium aq)
    {
        int n = aq.Particles.Count;
        if (_partCap < n || _partBuf == null)
        {
            _partSrv?.Dispose(); _partBuf?.Dispose();
            _partCap = Math.Max(1024, n + n / 2);
            _partBuf = _g.Device.CreateBuffer((uint)(_partCap * Marshal.SizeOf<ParticleGpu>()), BindFlags.ShaderResource, ResourceUsage.Dynamic, CpuAccessFlags.Write, ResourceOptionFlags.BufferStructured, (uint)Marshal.SizeOf<ParticleGpu>());
            _partSrv = _g.Device.CreateShaderResourceView(_partBuf, new ShaderResourceViewDescription(_partBuf, Format.Unknown, 0, (uint)_partCap));
        }
        if (n > 0) _g.Upload(_partBuf, aq.Particles.Gpu.AsSpan(0, n));
    }

    /// <summary>
    /// Returns a cached text texture and refreshes its last-used time; on a miss it builds one and
    /// evicts stale entries.
    /// </summary>
    Gpu.Tex TextTexture(string key, Func<RawImage> make, double now)
    {
        if (_textTex.TryGetValue(key, out var ex)) { _textTex[key] = (ex.Tex, now); return ex.Tex; }
        var img = make();
        var tex = _g.TextureFromBgra(img.Bgra, img.W, img.H, srgb: false);
        _textTex[key] = (tex, now);
        // Eviction runs only on a miss. Keys starting with "clock|" expire after 3 time units
        // unused and all others after 90. The new entry is kept because its age is 0.
        foreach (var k in _textTex.Where(p => now - p.Value.Used > (p.Key.StartsWith("clock|") ? 3 : 90)).Select(p => p.Key).ToList()) { _textTex[k].Tex.Dispose(); _textTex.Remove(k); }
        return tex;
    }

    /// <summary>
    /// Runs the whole frame; the order of passes matters because later passes read earlier targets.
    /// </summary>
    public void Render(Aquarium aq, ID3D11RenderTargetView output)
    {
        // Profiler and frame timer are created on first render.
        Profiler ??= new GpuProfiler(_g);
        Profiler.Begin();
        FrameTimer ??= new GpuFrameTimer(_g);
        FrameTimer.Begin();
        if (_hdr == null) throw new InvalidOperationException("Resize not called");
        var sw = Stopwatch.StartNew();
        // Instance data is built and uploaded before any draw, because the shadow pass already
        // draws fish.
        BuildFishInstances(aq);
        UploadParticles(aq);
        BindCommon();
        var views = aq.Rig.Views;
        var sun = aq.Rig.SunMatrix(aq.Light.SunDir);
        // The first view's frame constants drive the caustic pass, which does not vary per view.
        var fr0 = MakeFrame(aq, views[0], sun);
        // Sand text is rasterized only when it has strength and a maker; otherwise slot 10 gets
        // the white texture.
        var sandTex = aq.Text.SandStrength > 0 && aq.Text.SandMake != null ? TextTexture(aq.Text.SandKey, aq.Text.SandMake!, aq.Time) : null;

        // caustics: refract a flat grid of sun rays through waviness(xz, t), integrate brightness
        _c.OMSetRenderTargets(_caustics.Rtv);
        // Caustics draw into their own square target regardless of the view layout.
        SetViewport(0, 0, _caustics.Width, _caustics.Height);
        SetFrame(fr0);
        _c.OMSetBlendState(_g.Opaque); _c.OMSetDepthStencilState(_g.DepthOff); _c.RSSetState(_g.CullNone);
        _c.IASetInputLayout(null); _c.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        _c.VSSetShader(_fullVS); _c.PSSetShader(_causticPS);
        // A three-vertex draw with no input layout or vertex buffer; the vertex shader builds a
        // full-screen triangle.
        _c.Draw(3, 0);
        // The caustic target must be unbound as a render target before its mips are generated and
        // it is read as a texture.
        _c.OMSetRenderTargets(Array.Empty<ID3D11RenderTargetView>());
        _c.GenerateMips(_caustics.Srv);
        Profiler.Mark("caustics");

        // shadow map
        _c.ClearDepthStencilView(_shadow.Dsv, DepthStencilClearFlags.Depth, 1f, 0);
        // Depth-only pass: no color target is bound.
        _c.OMSetRenderTargets(Array.Empty<ID3D11RenderTargetView>(), _shadow.Dsv);
        SetViewport(0, 0, _shadow.Width, _shadow.Height);
        _c.RSSetState(_g.ShadowRaster);
        _c.OMSetDepthStencilState(_g.DepthDefault);
        DrawnInstances = 0;
        // Shadow passes draw every instance with no frustum culling.
        SetCullView(null);
        if (Quality.ShadowSize > 0)
        {
            // The static cache is redrawn when missing, resized, marked dirty, or when the sun
            // turns by more than about 0.26° (dot product below 0.99999).
            var l = aq.Light.SunDir;
            // Static shadow cached: redrawn only on sun/content/size change, then
            // copied. Only the plant and fish shadow passes draw per frame.
            if (_shadowStatic == null || _shadowStatic.Width != _shadow.Width || System.Numerics.Vector3.Dot(l, _shadowSun) < 0.99999f || _shadowDirty)
            {
                // The cache texture is replaced only when its size no longer matches _shadow.
                if (_shadowStatic == null || _shadowStatic.Width != _shadow.Width)
                { _shadowStatic?.Dispose(); _shadowStatic = DepthTarget.Create(_g, _shadow.Width, _shadow.Height); }
                _c.ClearDepthStencilView(_shadowStatic.Dsv, DepthStencilClearFlags.Depth, 1f, 0);
                _c.OMSetRenderTargets(Array.Empty<ID3D11RenderTargetView>(), _shadowStatic.Dsv);
                // which: 1 draws only batches that do not sway.
                DrawWorld(true, which: 1);
                _shadowSun = l; _shadowDirty = false;
            }
            // Both depth textures are unbound before CopyResource copies the cache into the
            // per-frame map.
            _c.OMSetRenderTargets(Array.Empty<ID3D11RenderTargetView>(), null);
            // The cached static depth becomes the starting shadow map; plants and fish then draw
            // over it.
            _c.CopyResource(_shadow.Texture, _shadowStatic.Texture);
            _c.OMSetRenderTargets(Array.Empty<ID3D11RenderTargetView>(), _shadow.Dsv);
            // Plant casters every frame (tiny geometry, wind sway moves them); the reef part comes from the cache.
            if (Quality.PlantShadows) DrawWorld(true, which: 2);
            // Fish cast shadows with a fixed alpha clip of .5.
            if (Quality.FishShadows) DrawFish(true, .5f);
        }
        Profiler.Mark("shadows");

        // scene → HDR (MSAA if available)
        _c.OMSetRenderTargets(Array.Empty<ID3D11RenderTargetView>());
        // The scene goes to the MSAA target when one exists, otherwise straight into _hdr.
        var sceneRtv = _hdrMs?.Rtv ?? _hdr.Rtv;
        _c.ClearRenderTargetView(sceneRtv, new Color4(0, 0, 0, 1));
        _c.ClearDepthStencilView(_depthMs.Dsv, DepthStencilClearFlags.Depth, 1f, 0);
        _c.OMSetRenderTargets(sceneRtv, _depthMs.Dsv);
        // Shadow map, caustics and sand text go to slots 8–10 for the world and fish shaders.
        _c.PSSetShaderResource(8, _shadow.Srv);
        _c.PSSetShaderResource(9, _caustics.Srv);
        _c.PSSetShaderResource(10, sandTex?.Srv ?? _white.Srv);
        // Alpha-to-coverage is used only at 4× MSAA or more; then the alpha clip drops from .5 to
        // .02 and coverage shapes the edges.
        bool useMsa = Quality.Msaa >= 4; // alpha-to-coverage feathers the alpha edges
        foreach (var v in views)
        {
            // Each view uploads its own frame constants before its draws.
            SetFrame(MakeFrame(aq, v, sun));
            SetViewport(v.Pixels.Left, v.Pixels.Top, v.Pixels.Width, v.Pixels.Height);
            _c.RSSetState(_g.CullNoneScissor);
            _c.OMSetDepthStencilState(_g.DepthOff); _c.OMSetBlendState(_g.Opaque);
            _c.IASetInputLayout(null);
            // The background shader gets a 1/0 flag for whether the surface is visible.
            _g.Upload(_bgCB, new BgCB { SurfaceOn = aq.Settings.SurfaceVisible ? 1 : 0 });
            _c.PSSetConstantBuffer(1, _bgCB);
            _c.VSSetShader(_bgVS); _c.PSSetShader(_bgPS);
            _c.Draw(3, 0);
            Profiler.Mark("bg");
            _c.OMSetDepthStencilState(_g.DepthDefault);
            _c.OMSetBlendState(useMsa ? _g.AlphaToCoverage : _g.Opaque);
            // Culling applies only to this view's world and fish draws and is reset after them.
            SetCullView(v);
            if (!Options.Debug.Contains("noworld")) DrawWorld(false, alphaClip: useMsa ? 0.02f : 0.5f);
            Profiler.Mark("reef");
            if (!Options.Debug.Contains("nofish")) DrawFish(false, alphaClip: useMsa ? 0.02f : 0.5f);
            Profiler.Mark("fish");
            SetCullView(null);
            // Particles and text test depth without writing it and blend as premultiplied alpha.
            _c.OMSetDepthStencilState(_g.DepthRead); _c.OMSetBlendState(_g.PremulAlpha);
            // All particles in one instanced call, premultiplied blend.
            _c.IASetInputLayout(null); _c.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
            // The same constant buffer serves particles and text quads; the quad fields are filled
            // only for text.
            var part = new ParticleCB { CamRight = new(v.Right, 0), CamUp = new(v.Up, 0) };
            if (aq.Particles.Count > 0 && !Options.Debug.Contains("noparts"))
            {
                _g.Upload(_partCB, part);
                _c.VSSetConstantBuffer(1, _partCB); _c.PSSetConstantBuffer(1, _partCB);
                _c.VSSetShaderResource(0, _partSrv);
                _c.PSSetShaderResource(0, _partSrv);
                _c.VSSetShader(_partVS); _c.PSSetShader(_partPS);
                // Six vertices per particle; the vertex shader reads particle data by instance id.
                _c.DrawInstanced(6, (uint)aq.Particles.Count, 0, 0);
            }
            // Each floating text is a separate six-vertex quad draw with its own texture and
            // constants.
            foreach (var t in aq.Text.Floating)
            {
                var tex = TextTexture(t.Key, t.Make, aq.Time);
                part.Quad = new(t.Centre, t.Width);
                part.QuadB = new(t.Height, t.Opacity, 1, 0);
                part.QuadColor = new(t.Color, 1);
                _g.Upload(_partCB, part);
                _c.VSSetConstantBuffer(1, _partCB); _c.PSSetConstantBuffer(1, _partCB);
                _c.PSSetShaderResource(1, tex.Srv);
                _c.VSSetShader(_quadVS); _c.PSSetShader(_quadPS);
                _c.Draw(6, 0);
            }
            Profiler.Mark("particles");
        }
        // Unbinds the shadow map input once the scene is drawn.
        _c.OMSetRenderTargets(Array.Empty<ID3D11RenderTargetView>());
        _c.PSSetShaderResource(8, null);
        Profiler.Mark("scene");

        // resolve MSAA → single-sample + linear depth
        if (_hdrMs != null)
        {
            // Color resolves with the hardware; depth cannot use ResolveSubresource, so it is
            // resolved by a shader pass into _depthR.
            _c.ResolveSubresource(_hdr.Texture, 0, _hdrMs.Texture, 0, _hdr.Format);
            _c.OMSetRenderTargets(_depthR!.Rtv);
            SetViewport(0, 0, _rw, _rh);
            _c.RSSetState(_g.CullNone); _c.OMSetBlendState(_g.Opaque); _c.OMSetDepthStencilState(_g.DepthOff);
            _c.VSSetShader(_fullVS); _c.PSSetShader(_resolveDepthPS);
            _c.PSSetShaderResource(4, _depthMs.Srv);
            _c.Draw(3, 0);
            _c.PSSetShaderResource(4, null);
            _c.OMSetRenderTargets(Array.Empty<ID3D11RenderTargetView>());
        }
        // Later passes read depth from _depthR with MSAA, or from the single-sample depth texture
        // without it.
        var depthR = _hdrMs != null ? _depthR!.Srv : _depthMs.Srv;

        Profiler.Mark("resolve");
        // god rays per view; skipped when there are no ray steps
        _c.ClearRenderTargetView(_god.Rtv, new Color4(0, 0, 0, 0));
        _c.OMSetRenderTargets(_god.Rtv); _c.OMSetBlendState(_g.Opaque); _c.OMSetDepthStencilState(_g.DepthOff);
        _c.RSSetState(_g.CullNoneScissor);
        _c.PSSetShaderResource(3, depthR);
        _c.PSSetShaderResource(8, _shadow.Srv); _c.PSSetShaderResource(9, _caustics.Srv);
        _c.VSSetShader(_fullVS); _c.PSSetShader(_godPS);
        // Ratio of god-ray size to render size (720/1440 = 0.5), used to scale each view's
        // rectangle.
        float gScale = (float)_god.Width / _rw;
        foreach (var v in views)
        {
            // With zero steps, no view draws.
            if (Quality.GodRaySteps == 0) break;
            SetFrame(MakeFrame(aq, v, sun));
            _g.Upload(_postCB, new PostCB { SrcSize = new(1f / _rw, 1f / _rh, _rw, _rh), DstRect = new(v.Pixels.Left, v.Pixels.Top, v.Pixels.Width, v.Pixels.Height) });
            _c.PSSetConstantBuffer(1, _postCB);
            // The view rectangle scaled into the half-size god-ray target.
            SetViewport(v.Pixels.Left * gScale, v.Pixels.Top * gScale, v.Pixels.Width * gScale, v.Pixels.Height * gScale);
            _c.Draw(3, 0);
        }
        _c.OMSetRenderTargets(Array.Empty<ID3D11RenderTargetView>());
        _c.PSSetShaderResource(3, null);
        _c.RSSetState(_g.CullNone);

        // bloom chain
        var post = new PostCB
        {
            PostA = new(aq.Light.Exposure, Options.Debug.Contains("nobloom") || !Quality.Bloom ? 0 : .05f, Options.Debug.Contains("norays") || Quality.GodRaySteps == 0 ? 0 : .7f, .01f),
            PostB = new(.28f, 1.4f, Quality.Sharpen, 1.6f)
        };
        // PostA.y is the bloom weight (.05, or 0 when bloom is off or "nobloom" is set), and
        // PostA.z is the god-ray weight (.7, or 0).
        Profiler.Mark("godrays");
        // Bloom runs only when levels exist and the setting is on; otherwise composite reads white
        // at slot 2.
        if (_bloom.Length > 0 && Quality.Bloom)
        {
            // SrcSize carries the reciprocal and the full size of the texture being read.
            post.SrcSize = new(1f / _rw, 1f / _rh, _rw, _rh);
            _g.Upload(_postCB, post); _c.PSSetConstantBuffer(1, _postCB);
            _c.OMSetRenderTargets(_bloom[0].Rtv); SetViewport(0, 0, _bloom[0].Width, _bloom[0].Height);
            // The prefilter reads the HDR scene and the god-ray target into the first level.
            _c.PSSetShaderResource(0, _hdr.Srv); _c.PSSetShaderResource(1, _god.Srv);
            _c.PSSetShader(_bloomPrePS);
            _c.Draw(3, 0);
            // Each level downsamples the level before it.
            for (int i = 1; i < _bloom.Length; i++)
            {
                _c.OMSetRenderTargets(_bloom[i].Rtv);
                post.SrcSize = new(1f / _bloom[i - 1].Width, 1f / _bloom[i - 1].Height, _bloom[i - 1].Width, _bloom[i - 1].Height);
                _g.Upload(_postCB, post);
                SetViewport(0, 0, _bloom[i].Width, _bloom[i].Height);
                _c.PSSetShaderResource(0, _bloom[i - 1].Srv); _c.PSSetShader(_bloomDownPS);
                _c.Draw(3, 0);
                // Unbinds the level just written so it can be read as input next iteration.
                _c.OMSetRenderTargets(Array.Empty<ID3D11RenderTargetView>());
            }
            // Upsampling adds each smaller level into the next larger one, from the smallest level
            // up to level 0. With six levels: 5→4, 4→3, …, 1→0.
            _c.OMSetBlendState(_bloomAdd);
            for (int i = _bloom.Length - 1; i > 0; i--)
            {
                _c.OMSetRenderTargets(_bloom[i - 1].Rtv);
                post.SrcSize = new(1f / _bloom[i].Width, 1f / _bloom[i].Height, _bloom[i].Width, _bloom[i].Height);
                _g.Upload(_postCB, post);
                SetViewport(0, 0, _bloom[i - 1].Width, _bloom[i - 1].Height);
                _c.PSSetShaderResource(0, _bloom[i].Srv); _c.PSSetShader(_bloomUpPS);
                _c.Draw(3, 0);
                _c.OMSetRenderTargets(Array.Empty<ID3D11RenderTargetView>());
            }
            _c.OMSetBlendState(_g.Opaque);
        }

        Profiler.Mark("bloom");
        // composite + tone map per view + text overlays
        _c.OMSetRenderTargets(output);
        // The output is cleared black, or magenta under the "gap" flag, so areas no view covers
        // show up.
        _c.ClearRenderTargetView(output, Options.Debug.Contains("gap") ? new Color4(1, 0, 1, 1) : new Color4(0, 0, 0, 1));
        _c.RSSetState(_g.CullNoneScissor);
        _c.PSSetShaderResource(0, _hdr.Srv); _c.PSSetShaderResource(1, _god.Srv);
        // Level 0 holds the full accumulated bloom; without bloom, slot 2 gets white.
        _c.PSSetShaderResource(2, _bloom.Length > 0 ? _bloom[0].Srv : _white.Srv);
        _c.PSSetShader(_compositePS);
        foreach (var v in views)
        {
            // Here SrcSize.zw is the output size, while xy stays the reciprocal render size.
            post.SrcSize = new(1f / _rw, 1f / _rh, _ow, _oh);
            post.DstRect = new(v.OutputPixels.Left, v.OutputPixels.Top, v.OutputPixels.Width, v.OutputPixels.Height);
            post.CanvasUV = v.CanvasUV;
            _g.Upload(_postCB, post);
            _c.PSSetConstantBuffer(1, _postCB);
            // Composite also reads the per-view frame constants.
            SetFrame(MakeFrame(aq, v, sun));
            SetViewport(v.OutputPixels.Left, v.OutputPixels.Top, v.OutputPixels.Width, v.OutputPixels.Height);
            _c.Draw(3, 0);
        }
        Profiler.Mark("composite");
        // overlays in list order: each one is a textured quad (scroll = marquee offset)
        if (aq.Text.Overlays.Count > 0)
        {
            // Overlays alpha-blend over the whole output, with no scissor.
            _c.OMSetBlendState(_g.AlphaBlend); _c.RSSetState(_g.CullNone);
            SetViewport(0, 0, _ow, _oh);
            _c.VSSetShader(_overlayVS); _c.PSSetShader(_overlayPS);
            // Overlays can read bloom level 1, or the HDR scene when that level does not exist.
            _c.PSSetShaderResource(1, _bloom.Length > 1 ? _bloom[1].Srv : _hdr.Srv);
            _g.Upload(_postCB, post); _c.PSSetConstantBuffer(1, _postCB);
            // Each overlay is a four-vertex strip; the topology is reset to triangle lists
            // afterwards.
            _c.IASetPrimitiveTopology(PrimitiveTopology.TriangleStrip);
            foreach (var o in aq.Text.Overlays)
            {
                var tex = TextTexture(o.Key, o.Make, aq.Time);
                // OStyle carries the style id and scroll offset, and OTarget the output size.
                _g.Upload(_overlayCB, new OverlayCB { ORect = new(o.Rect.X, o.Rect.Y, o.Rect.Width, o.Rect.Height), OColor = new(o.Color, o.Opacity), OStyle = new((float)o.Style, 0, 1, o.Scroll), OTarget = new(_ow, _oh, 0, 0) });
                _c.VSSetConstantBuffer(2, _overlayCB); _c.PSSetConstantBuffer(2, _overlayCB);
                _c.PSSetShaderResource(0, tex.Srv);
                _c.Draw(4, 0);
            }
            _c.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        }
        _c.OMSetBlendState(_g.Opaque);
        // Clears pixel slots 0–10 so no target stays bound as input when it is written next frame;
        // slot 11 keeps the noise volume.
        for (uint s = 0; s < 11; s++) _c.PSSetShaderResource(s, null);
        _c.OMSetRenderTargets(Array.Empty<ID3D11RenderTargetView>());
        Profiler.Mark("overlays");
        FrameTimer.End();
        // One-line summary of counts and CPU time for display.
        Stats = $"{aq.School.Fish.Count} fish, {_fishDraws.Count} fish draws, {_batches.Count} reef batches, {DrawnInstances} drawn, {_batches.Sum(b => (long)b.Count)} reef inst, cpu {sw.Elapsed.TotalMilliseconds:F1} ms";
    }

    /// <summary>
    /// Draws reef batches in sorted order. In shadow mode, only casters are drawn and the instances
    /// are not culled. which selects all batches (0), non-swaying ones (1) or swaying ones (2).
    /// </summary>
    void DrawWorld(bool shadow, float alphaClip = .5f, int which = 0)
    {
        _c.IASetInputLayout(_layoutWorld);
        _c.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        _c.VSSetShader(shadow ? _worldShadowVS : _worldVS);
        // In shadow mode one pixel shader serves every batch; the lit pass picks a material shader
        // per batch below.
        if (shadow) _c.PSSetShader(_worldShadowPS);
        // Instances are read from the structured buffer in both stages, and sand detail goes to
        // pixel slot 2.
        _c.VSSetShaderResource(0, _staticSrv);
        _c.PSSetShaderResource(0, _staticSrv);
        _c.PSSetShaderResource(2, _sandDetail.Srv);
        foreach (var b in _batches)
        {
            if (b.Count == 0) continue;
            // Shadows skip batches that don't cast shadows and material 2. With plant shadows off,
            // every batch except material 1 is skipped too.
            if (shadow && (!b.Batch.CastShadow || b.Batch.Material == 2 || (!Quality.PlantShadows && b.Batch.Material != 1))) continue;
            if (which == 1 && b.Sways) continue;
            if (which == 2 && !b.Sways) continue;
            // The "nomatN" debug flags hide a material.
            if (Options.Debug.Length > 0 && Options.Debug.Contains("nomat" + b.Batch.Material)) continue;
            // instances are sorted by azimuth around the eye, so the visible ones form one range
            var (vs, vn) = shadow ? (0, (int)b.Count) : VisibleRange(b.Spheres);
            // No visible instance means no draw.
            if (vn == 0) continue; // whole batch off-screen
            if (!shadow)
            {
                _c.PSSetShader(_worldPS[Math.Clamp(b.Batch.Material, 0, 3)]);
                DrawnInstances += vn;
            }
            // The shader reads instances starting at Offset + vs, so the culled prefix is skipped.
            // AlphaTest stays .5, and the pass's alpha clip goes in Extra.y.
            _g.Upload(_worldCB, new WorldDrawCB
            {
                InstanceOffset = b.Offset + (uint)vs, Spec = b.Batch.Spec, Rough = b.Batch.Rough,
                AlphaTest = .5f, Extra = new(b.Batch.Bump, alphaClip, 0, 0)
            });
            _c.VSSetConstantBuffer(1, _worldCB); _c.PSSetConstantBuffer(1, _worldCB);
            _c.PSSetShaderResource(1, b.Tex?.Srv ?? _white.Srv);
            var mesh = shadow ? b.ShadowMesh : b.Mesh;
            mesh.Bind(_c);
            // Draws only the visible run of instances.
            _c.DrawIndexedInstanced(mesh.IndexCount, (uint)vn, 0, 0, 0);
            // Adds a per-material timing mark only while profiling is active.
            if (!shadow && (Profiler?.Active ?? false)) Profiler!.Mark("material" + b.Batch.Material);
        }
    }

    /// <summary>
    /// Draws each (species, LOD) bucket as one instanced call from the per-frame fish buffer.
    /// </summary>
    void DrawFish(bool shadow, float alphaClip)
    {
        // No buckets means no state changes at all.
        if (_fishDraws.Count == 0) return;
        _c.IASetInputLayout(_layoutFish);
        _c.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        _c.VSSetShader(shadow ? _fishShadowVS : _fishVS);
        _c.PSSetShader(shadow ? _fishShadowPS : _fishPS);
        _c.VSSetShaderResource(0, _fishSrv);
        _c.PSSetShaderResource(0, _fishSrv);
        foreach (var (sp, lod, start, count) in _fishDraws)
        {
            var sg = _species[sp];
            // The lowest LOD casts no shadow.
            if (shadow && lod == 2) continue;
            // sphere cull over this bucket's slice
            int vs, vn;
            // Culls within this bucket's slice of _fishSph; the slice is azimuth-sorted, so one
            // range covers the visible fish.
            if (!shadow) { var (a, n) = VisibleRange(_fishSph.AsSpan(start, count)); vs = a; vn = n; }
            else { vs = 0; vn = count; }
            if (vn == 0) continue;
            if (!shadow) DrawnInstances += vn;
            // InstanceOffset points at the first visible fish of the bucket in the structured
            // buffer.
            _g.Upload(_fishCB, new FishDrawCB
            {
                InstanceOffset = (uint)(start + vs),
                Translucency = sg.Def.Translucency, Spec = sg.Def.Spec, Rough = sg.Def.Rough, BumpScale = sg.Def.Bump, BodyCenterY = sg.CenterY, AlphaClip = alphaClip
            });
            _c.VSSetConstantBuffer(1, _fishCB); _c.PSSetConstantBuffer(1, _fishCB);
            _c.PSSetShaderResource(1, sg.Tex.Srv);
            // Shadows use one LOD coarser, limited to the last mesh, so LOD 1 casts with Lods[2].
            var m = sg.Lods[shadow ? Math.Min(lod + 1, sg.Lods.Length - 1) : lod];
            m.Bind(_c);
            _c.DrawIndexedInstanced(m.IndexCount, (uint)vn, 0, 0, 0);
        }
    }

    /// <summary>
    /// Releases everything this renderer created, including the lazily made noise volume, profiler
    /// and frame timer.
    /// </summary>
    public void Dispose()
    {
        FrameTimer?.Dispose();
        FrameTimer = null;
        foreach (var s in _species) { s.Tex.Dispose(); foreach (var l in s.Lods) l.Dispose(); }
        foreach (var b in _batches) { if (!ReferenceEquals(b.ShadowMesh, b.Mesh)) b.ShadowMesh?.Dispose(); b.Mesh.Dispose(); b.Tex?.Dispose(); }
        foreach (var t in _textTex.Values) t.Tex.Dispose();
        _staticSrv?.Dispose(); _staticInst?.Dispose();
        _fishSrv?.Dispose(); _fishInst?.Dispose();
        _partSrv?.Dispose(); _partBuf?.Dispose();
        _hdrMs?.Dispose(); _hdr?.Dispose(); _god?.Dispose(); _depthR?.Dispose(); _depthMs?.Dispose(); _shadow?.Dispose(); _shadowStatic?.Dispose();
        _noiseVol?.Dispose();
        _caustics?.Dispose(); foreach (var b in _bloom) b.Dispose();
        _sandDetail?.Dispose(); _white?.Dispose(); Profiler?.Dispose();
        foreach (var p in _worldPS) p?.Dispose();
        // Shaders, layouts, constant buffers and the blend state are released through IDisposable
        // in one pass.
        foreach (var s in new ID3D11DeviceChild[] { _fishVS, _fishShadowVS, _worldVS, _worldShadowVS, _fullVS, _bgVS, _partVS, _quadVS, _overlayVS, _fishPS, _fishShadowPS, _worldShadowPS, _bgPS, _causticPS, _resolveDepthPS, _godPS, _bloomPrePS, _bloomDownPS, _bloomUpPS, _compositePS, _partPS, _quadPS, _overlayPS, _layoutFish, _layoutWorld, _frameCB, _fishCB, _worldCB, _bgCB, _postCB, _partCB, _overlayCB, _bloomAdd })
            (s as IDisposable)?.Dispose();
    }
}
