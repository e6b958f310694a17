/*
 * Builds a seeded underwater scene: a height function for the sea floor, plus one Build pass that
 * fills instanced static batches with terrain, rocks and corals and records obstacle spheres,
 * anemone points and bubble-vent points for other systems to read. Floor depends only on position
 * and the seed, and Build calls it wherever it needs ground height, so placed objects sit on the
 * same surface the terrain mesh is sampled from. Build draws every random choice from one Random
 * seeded from the constructor's seed, in a fixed order, so a given seed repeats the same layout.
 * Its local helpers share that generator and a mutable placeScale that every coral placer reads.
 * Build appends to the public lists without clearing them, so a second call on the same instance
 * layers a second layout over the first.
 */
using System.Numerics;
using Reef.Content;
using Reef.Engine;

namespace Reef.World;

/// <summary>Procedural reef layout: terrain, rock walls,
/// coral distribution, anemones and bubble vents, built as instanced static batches.</summary>
public sealed class ReefLayout
{
    /// <summary>
    /// Every batch Build creates ends up here; the last step of Build removes those that received
    /// no instances.
    /// </summary>
    public readonly List<StaticBatch> Batches = new();
    /// <summary>
    /// Collision spheres, one per rock placed through PlaceRock; rubble mounds and floor chips add
    /// none.
    /// </summary>
    public readonly List<Obstacle> Obstacles = new();
    /// <summary>
    /// Anemone points are raised above the anemone's base by 45% of its size, not set at the floor
    /// contact point.
    /// </summary>
    public readonly List<Vector3> Anemones = new();
    /// <summary>
    /// Vent positions lie exactly on the Floor height at their x and z.
    /// </summary>
    public readonly List<Vector3> BubbleVents = new();
    /// <summary>
    /// This default is replaced by the argument passed to Build.
    /// </summary>
    public float SurfaceY = 5.4f;
    /// <summary>
    /// Zero until Build runs; Build sets it from the rig and uses it to bound the rim walls, front
    /// clusters and every floor scatter pass.
    /// </summary>
    public float HalfWidth;

    /// <summary>
    /// The seed drives both the noise terms in Floor and the Random in Build, so terrain shape and
    /// object placement change together when it changes.
    /// </summary>
    private readonly int _seed;
    public ReefLayout(int seed) => _seed = seed;

    // ----- terrain height -----
    public float Floor(float x, float z)
    {
        // Small-scale bumpiness: the fractal noise is shifted by 0.5 and scaled by 0.55. The fixed
        // offsets on x and z move the sample away from the origin of the noise field.
        float n = (Noise.Fbm2(x * 0.08f + 3.1f, z * 0.08f + 7.3f, 4, _seed) - 0.5f) * 0.55f;
        // A low sine ripple whose phase bends with z, so the ridges curve instead of running
        // straight along z.
        float ridge = MathF.Sin(x * 0.55f + MathF.Sin(z * 0.3f) * 1.3f) * 0.04f;
        // gentle rise toward the back of the reef
        float rise = SmoothStep(6.5f, 20f, z) * 2.4f + SmoothStep(17f, 34f, z) * 2.5f;
        // Large mounds come from a second noise field with its own seed offset, so they do not
        // follow the bumps above; the SmoothStep(12, 26, z) factor makes them zero for z up to 12
        // and full strength from z 26 onward.
        float m = (Noise.Fbm2(x * 0.05f, z * 0.05f + 11f, 3, _seed + 5) - 0.4f) * 1.6f * SmoothStep(12f, 26f, z);
        // SmoothStep is called with its range reversed here, so the factor is 1 behind the spawn
        // and 0 in front of it: at z = 1.5 or more the bowl is 0, at z = -0.5 it is -0.125, and at
        // z = -2.5 or less it is -0.25.
        float bowl = -SmoothStep(1.5f, -2.5f, z) * 0.25f;   // shallow pit under the spawn
        // Clamping the mound term at -0.3 stops the large noise from cutting deep pits in the back
        // of the reef; only the upward part of m is unbounded. At z = 20 the rise term alone is
        // about 2.4 + 0.2 = 2.6.
        return n + ridge + rise + MathF.Max(m, -0.3f) + bowl;
    }
    /// <summary>
    /// Hermite ease between a and b, clamped to 0..1. For a = 6.5, b = 20 and x = 13.25, t = 0.5
    /// and the result is 0.25 * 2 = 0.5. When a is greater than b the curve falls instead of
    /// rising; a equal to b would divide by zero.
    /// </summary>
    private static float SmoothStep(float a, float b, float x)
    { float t = Math.Clamp((x - a) / (b - a), 0, 1); return t * t * (3 - 2 * t); }

    public void Build(Rig rig, float surfaceY)
    {
        // SurfaceY is only stored for other code to read; nothing in Build depends on it.
        SurfaceY = surfaceY;
        // Every later rnd call advances this one sequence, so adding, removing or reordering any
        // draw, even in a helper, changes every object placed after it.
        var rnd = new Random(_seed);
        // placeScale is the shared multiplier Mk applies to every coral size; code that changes it
        // must restore it to 1 before the next direct placement. coralScale is the value used for
        // corals grown on rocks.
        float placeScale = 1f, coralScale = 1.35f;
        HalfWidth = rig.HalfWidthAt(12f, 4f);   // corals etc. always hug the visible corridor

        // ---- terrain ----
        float farW = rig.HalfWidthAt(40f, 6f);
        // Material 2 and the third Params component of 2 below go together and select the sand
        // shading.
        var sand = new StaticBatch { Name = "sand", Material = 2, Spec = 0.08f, Rough = 0.85f,
            Texture = null };
        sand.Data = new MeshData();
        // Near terrain spans z from -3 to 10.1 at the quality level's step; far terrain starts at
        // z 10, so the two strips overlap by 0.1 and leave no gap.
        var nearT = Procedural.Terrain(-rig.HalfWidthAt(10f, 4f), rig.HalfWidthAt(10f, 4f), -3f, 10.1f,
            QualityLevel.Current.TerrainStep, Floor);
        // The far strip is wider and sampled at 2.4 times the near step, never finer than 0.6,
        // because it covers much more area.
        var farT = Procedural.Terrain(-farW, farW, 10f, 44f,
            MathF.Max(0.6f, QualityLevel.Current.TerrainStep * 2.4f), Floor);
        // Both strips are baked into one mesh in world space, so a single identity instance draws
        // the whole floor.
        sand.Data.Append(nearT, Matrix4x4.Identity);
        sand.Data.Append(farT, Matrix4x4.Identity);
        sand.Instances.Add(new StaticInstance
        {
            World = Matrix4x4.Identity, Tint = Vector4.One, Params = new Vector4(0, 0, 2, 0)
        });
        Batches.Add(sand);

        // ---- rocks: several shape variants, all using the rock material ----
        var rockBatches = new List<StaticBatch>();
        // Six rock shapes come from distinct seeds derived from _seed; each also gets a separate
        // shadow mesh built from the same seed with a different second argument.
        for (int i = 0; i < 6; i++)
            rockBatches.Add(new StaticBatch
            {
                Name = "rock" + i, Material = DrawItem.MatRock, Texture = "Assets/Decor/rock_tile.jpg",
                Spec = 0.12f, Rough = 0.8f,
                Data = Procedural.Rock(_seed * 7 + i * 13),
                ShadowData = Procedural.Rock(_seed * 7 + i * 13, 3)
            });
        // These batches are added before any instances exist; the closing RemoveAll drops any
        // variant that PlaceRock never picked.
        Batches.AddRange(rockBatches);
        // Rubble has no separate shadow mesh and is used only by the mound and floor-chip passes
        // below, never by PlaceRock.
        var rubbleBatches = new List<StaticBatch>(); // small debris
        for (int i = 0; i < 3; i++)
            rubbleBatches.Add(new StaticBatch
            {
                Name = "rubble" + i, Material = DrawItem.MatRock, Texture = "Assets/Decor/rock_tile.jpg",
                Spec = 0.12f, Rough = 0.8f, Data = Procedural.Rock(_seed * 5 + i * 17, 2)
            });
        Batches.AddRange(rubbleBatches);
        // The rock-detail argument is capped at 3 whatever the quality level asks for.
        var farBatches = new List<StaticBatch>();
        for (int i = 0; i < 3; i++)
            farBatches.Add(new StaticBatch
            {
                Name = "farrock" + i, Material = DrawItem.MatRock, Texture = "Assets/Decor/rock_tile.jpg",
                Spec = 0.1f, Rough = 0.85f,
                Data = Procedural.Rock(_seed * 3 + i * 29, Math.Min(3, QualityLevel.Current.RockSubdiv)),
                ShadowData = Procedural.Rock(_seed * 3 + i * 29, 2)
            });
        // Far rocks are chosen automatically by PlaceRock for any position beyond z 20.
        Batches.AddRange(farBatches);

        // rock placement: walls, labyrinth pillars, overhang piers, scatter
        var tops = new List<(Vector3 c, float r)>();
        // Every rock placed through PlaceRock is recorded with its batch, matrix and size, so
        // corals can later be grown on its mesh.
        var placed = new List<(StaticBatch b, Matrix4x4 m, float size)>();
        // Places one rock instance and records its collision sphere. Squash scales height only, so
        // 0.6 gives a flattened slab. The System.Numerics row-vector order applies scale first,
        // then yaw, then translation, so the rock spins about its own base.
        void PlaceRock(Vector3 p, float size, float yaw, float squash = 1f)
        {
            // The choice depends only on z: any rock whose base lies beyond z 20 uses a far shape,
            // everything else a near shape.
            var b = p.Z > 20f ? farBatches[rnd.Next(farBatches.Count)] : rockBatches[rnd.Next(rockBatches.Count)];
            Matrix4x4 m = Matrix4x4.CreateScale(size, size * squash, size) *
                          Matrix4x4.CreateRotationY(yaw) * Matrix4x4.CreateTranslation(p);
            // The tint is 0.85 to 1.1, with green jittered slightly and blue lowered by 5% to warm
            // the stone.
            float tint = 0.85f + (float)rnd.NextDouble() * 0.25f;
            b.Instances.Add(new StaticInstance
            {
                World = m,
                Tint = new Vector4(tint, tint * (0.95f + (float)rnd.NextDouble() * 0.08f), tint * 0.95f, 0.8f),
                Params = new Vector4(0, 0, DrawItem.MatRock, 0)
            });
            // footprint of the source mesh (half dims at base)
            var (min, max) = b.Data.Bounds();
            // Height and radius come from the mesh bounds scaled like the instance; yaw is
            // ignored, so the radius uses the larger of the x and z extents. Example: bounds 2 by
            // 1.5 by 2, size 1.5 and squash 0.8 give h = 1.8 and r = 1.5.
            float h = (max.Y - min.Y) * size * squash;
            float r = MathF.Max(max.X - min.X, max.Z - min.Z) * 0.5f * size;
            // Continuing the example, the sphere center sits 0.81 above the base and its radius is
            // max(1.5, 1.08) * 0.85 = 1.275, so tall, thin rocks still get a sphere that reaches
            // near their top.
            Obstacles.Add(new Obstacle(p + new Vector3(0, h * 0.45f, 0), MathF.Max(r, h * 0.6f) * 0.85f));
            tops.Add((p + new Vector3(0, h * 0.92f, 0), r * 0.5f));
            placed.Add((b, m, size));
        }

        // HalfWidth was taken at 12 units ahead, so the rim wall, front clusters and floor scatter
        // all stay inside that corridor.
        float halfW = HalfWidth;
        // rim walls
        for (float x = -halfW; x < halfW; x += 1.9f + (float)rnd.NextDouble() * 1.8f)
        {
            // Each wall column sits between z 5.6 and 9.2, and its height is read at the column
            // center before the rocks are jittered.
            float z = 5.6f + (float)rnd.NextDouble() * 3.6f;
            float y = Floor(x, z);
            // Each column holds 2 to 5 rocks, each moved up to 0.8 in x and z and sunk 0.15 below
            // the sampled floor so the jitter does not leave gaps under them.
            int n = 2 + rnd.Next(4);
            for (int i = 0; i < n; i++)
            {
                // The floor height is not sampled again at the jittered point; the 0.15 sink
                // absorbs small slope differences.
                Vector3 p = new(x + (float)(rnd.NextDouble() - .5) * 1.6f, y - 0.15f,
                                z + (float)(rnd.NextDouble() - .5) * 1.6f);
                float s = 0.9f + (float)rnd.NextDouble() * 1.1f;
                PlaceRock(p, s, (float)rnd.NextDouble() * 6.28f, 0.8f + (float)rnd.NextDouble() * 0.6f);
                // With 55% odds a smaller rock, 0.6 of the size, is stacked 0.55 size above, with
                // no squash, to build the wall up.
                if (rnd.NextDouble() < 0.55)
                    PlaceRock(p + new Vector3((float)(rnd.NextDouble() - .5) * 0.6f, s * 0.55f,
                                              (float)(rnd.NextDouble() - .5) * 0.4f), s * 0.6f,
                              (float)rnd.NextDouble() * 6.28f);
            }
        }

        // labyrinth pillars + overhang piers
        for (float x = -rig.HalfWidthAt(24f, 4f); x < rig.HalfWidthAt(24f, 4f); x += 3.5f + (float)rnd.NextDouble() * 4f)
        {
            // Pillars stand between z 16 and 24 in a band whose width is taken at 24 units ahead;
            // steps of 3.5 to 7.5 keep them apart.
            float z = 16f + (float)rnd.NextDouble() * 8f;
            PlaceRock(new Vector3(x, Floor(x, z) - 0.3f, z), 2.2f + (float)rnd.NextDouble() * 2f,
                      (float)rnd.NextDouble() * 6.28f, 0.7f + (float)rnd.NextDouble() * 0.7f);
        }
        // Piers fill z 10.5 to 14.5 just behind the rim wall, with sizes 1.2 to 2.6 and strong
        // squash variation.
        for (float x = -rig.HalfWidthAt(12f, 3f); x < rig.HalfWidthAt(12f, 3f); x += 2.6f + (float)rnd.NextDouble() * 3.2f)
        {
            float z = 10.5f + (float)rnd.NextDouble() * 4f;
            PlaceRock(new Vector3(x, Floor(x, z) - 0.2f, z), 1.2f + (float)rnd.NextDouble() * 1.4f,
                      (float)rnd.NextDouble() * 6.28f, 0.6f + (float)rnd.NextDouble() * 0.9f);
        }
        // The large back rocks, between z 27 and 37, always use far shapes because z is over 20,
        // and they get no corals because the coral pass skips rocks beyond z 30.
        for (float x = -rig.HalfWidthAt(34f, 6f); x < rig.HalfWidthAt(34f, 6f); x += 5f + (float)rnd.NextDouble() * 6f)
        {
            float z = 27f + (float)rnd.NextDouble() * 10f;
            PlaceRock(new Vector3(x, Floor(x, z) - 0.5f, z), 3.2f + (float)rnd.NextDouble() * 3f,
                      (float)rnd.NextDouble() * 6.28f, 0.5f + (float)rnd.NextDouble() * 1f);
        }

        // ---- small rock clusters near the front ----
        float step = 7.5f;
        // The random start offset within one step keeps the first cluster from always landing at
        // the left edge; spacing then runs from 7.5 to 12.5.
        for (float x = -HalfWidth + (float)rnd.NextDouble() * step; x < HalfWidth; x += step + (float)rnd.NextDouble() * 5f)
        {
            float z = 2.2f + (float)rnd.NextDouble() * 2f;
            Vector3 p = new(x, Floor(x, z) - 0.1f, z);
            // With 60% odds a fixed 0.45-size companion rock is added at a fixed offset beside the
            // first.
            PlaceRock(p, 0.7f + (float)rnd.NextDouble() * 0.5f, (float)rnd.NextDouble() * 6.28f, 0.8f);
            if (rnd.NextDouble() < 0.6)
                PlaceRock(p + new Vector3(0.6f, 0, 0.3f), 0.45f, (float)rnd.NextDouble() * 6.28f);
        }

        // ---------- coral species batches ----------
        var brain = Coral("coral_brain", 0.9f);
        // The second argument to Coral is the girth value stored on the batch; each species uses
        // its own batch and texture named after it.
        var branch = Coral("coral_branch", 0.35f);
        var plate = Coral("coral_plate", 0.4f);
        var fan = Coral("gorgonian", 0.08f);
        var anem = Coral("anemone", 0.8f);
        // Seagrass is the only textured species batch here whose shadow casting is switched on.
        var sea = Coral("seagrass", 0.05f); sea.CastShadow = true;
        var stag = Coral("staghorn", 0.45f);   // spiky angular branches
        var sun = Coral("suncoral", 0.6f);     // domed sunburst cups
        var leather = Coral("leather", 0.55f); // soft floppy mounds
        var bubble = Coral("bubble", 0.75f);   // balloon clusters
        var tableC = Coral("table", 0.25f);    // flat mushroom plates
        var seafan = Coral("seafan", 0.07f);   // open lattice fan
        var clam = Coral("clam", 0.8f);        // ribbed giant clams
        // All thirteen species batches are registered here, before any are filled; unused species
        // are pruned at the end.
        Batches.AddRange(new[] { brain, branch, plate, fan, anem, sea, stag, sun, leather, bubble, tableC, seafan, clam });

        // ---------- procedural corals: one-off meshes from the deterministic generators
        var procBranch = new List<StaticBatch>();
        // Four branching variants come from consecutive seeds, and the variant index is also
        // passed to the generator.
        for (int v = 0; v < 4; v++)
            procBranch.Add(new StaticBatch
            {
                Name = "branching" + v, Material = DrawItem.MatSkel,
                Data = Procedural.BranchingCoral(_seed + 100 + v, v), // finger → table shapes
                Spec = 0.25f, Rough = 0.55f
            });
        // Each sponge and whip colour is its own mesh and batch, with the colour baked into the
        // generated data.
        var sponges = new List<StaticBatch>
        {
            new() { Name = "sponge_purple", Material = DrawItem.MatSkel,
                    Data = Procedural.TubeSponges(_seed + 200, new Vector4(.45f,.22f,.62f,1)) },
            new() { Name = "sponge_orange", Material = DrawItem.MatSkel,
                    Data = Procedural.TubeSponges(_seed + 201, new Vector4(.95f,.45f,.15f,1)) },
            new() { Name = "sponge_yellow", Material = DrawItem.MatSkel,
                    Data = Procedural.TubeSponges(_seed + 202, new Vector4(.95f,.8f,.25f,1)) }
        };
        var whips = new List<StaticBatch>
        {
            new() { Name = "whips_red", Material = DrawItem.MatSkel,
                    Data = Procedural.SeaWhips(_seed + 300, new Vector4(.8f,.2f,.18f,1)) },
            new() { Name = "whips_purple", Material = DrawItem.MatSkel,
                    Data = Procedural.SeaWhips(_seed + 301, new Vector4(.55f,.3f,.75f,1)) }
        };
        var discs = new List<StaticBatch>
        {
            new() { Name = "discs_teal", Material = DrawItem.MatSkel,
                    Data = Procedural.DiscCorals(_seed + 400, new Vector4(.2f,.65f,.6f,1), new Vector4(.7f,1f,.5f,1)) },
            new() { Name = "discs_red", Material = DrawItem.MatSkel,
                    Data = Procedural.DiscCorals(_seed + 401, new Vector4(.75f,.2f,.3f,1), new Vector4(1f,.6f,.3f,1)) }
        };
        // Procedural batches are registered after the textured species, so their order in Batches
        // follows these calls.
        Batches.AddRange(procBranch); Batches.AddRange(sponges); Batches.AddRange(whips); Batches.AddRange(discs);

        // weighted species palette: each pick places one species at the given spot
        var palette = new (Action<Vector3, Vector3> place, float weight)[]
        {
            (Brain, 0.08f), (StagHorn, 0.12f), (Suncoral, 0.08f), (Leather, 0.08f),
            (Bubble, 0.06f), (Table, 0.05f), (SeaFan, 0.06f), (Fan, 0.03f),
            (Plate, 0.04f), (Branch, 0.04f), (Clam, 0.03f), (ProcBranch, 0.1f),
            (ProcSponge, 0.07f), (ProcWhip, 0.06f), (ProcDisc, 0.08f)
        };
        // The weights total 0.98, so no probability normalisation is needed: a pick in 0..0.98 is
        // compared against running sums.
        float totalW = palette.Sum(x => x.weight);

        // ---- corals on the upward-facing surfaces of the placed rocks ----
        foreach (var item in placed)
        {
            StaticBatch b = item.b;
            Matrix4x4 m = item.m; float size = item.size;
            // The rock's base position is the translation part of its matrix, the image of the
            // local origin.
            Vector3 rockPos = Vector3.Transform(Vector3.Zero, m);
            // Rocks beyond z 30 get no corals at all.
            if (rockPos.Z > 30f) continue;
            var verts = b.Data.V;
            // Normals take the inverse transpose, so squashed rocks keep their faces' true slope.
            Matrix4x4.Invert(m, out var inv); Matrix4x4 nm = Matrix4x4.Transpose(inv);
            // Coral count by depth: beyond z 20 it is 3; between 11 and 20 it is round(3 + 1.5 *
            // size), for example 6 at size 2; nearer it is round(4 + 4.5 * size), for example 9 at
            // size 1.2.
            int want = rockPos.Z > 20f ? 3 : rockPos.Z > 11f
                ? (int)MathF.Round(3 + size * 1.5f)      // mid ring
                : (int)MathF.Round(4 + size * 4.5f);     // near rocks: thick coral pile
            // The quality multiplier scales the count, but at least one coral is always attempted
            // per rock.
            want = Math.Max(1, (int)MathF.Round(want * QualityLevel.Current.CoralMul));
            int done = 0;
            // Random vertices are tried up to twelve times the wanted count, so a rock with few
            // upward faces ends with fewer corals rather than looping forever.
            for (int tries = 0; tries < want * 12 && done < want; tries++)
            {
                // Vertices are picked uniformly by index, so densely meshed areas of a rock get
                // proportionally more corals.
                var v = verts[rnd.Next(verts.Count)];
                Vector3 n = Vector3.Normalize(Vector3.TransformNormal(v.Nrm, nm));
                // Rejects faces steeper than about 70 degrees from vertical, keeping corals on
                // tops and ledges.
                if (n.Y < 0.35f) continue;
                Vector3 wp = Vector3.Transform(v.Pos, m);
                // Rejects vertices within 0.12 of the sand, which would place corals buried or on
                // the floor at the rock's base.
                if (wp.Y < Floor(wp.X, wp.Z) + 0.12f) continue;
                // Moving 0.03 back along the normal sinks the coral base slightly into the rock so
                // it does not float.
                PlacePaletteOnRock(wp - n * 0.03f, n);
                done++;
            }
        }

        // ---- anemones along the play corridor, with seagrass tufts ----
        {
            // One anemone per roughly 9 units of corridor width, minimum 2; with HalfWidth 18 that
            // gives 4.
            int nAn = Math.Max(2, (int)(HalfWidth * 2 / 9));
            for (int i = 0; i < nAn; i++)
            {
                // Anemones are spread evenly over 85% of each half-width with up to 1 unit of
                // jitter; with HalfWidth 18 and 4 anemones the first sits near x = -11.5.
                float ax = -HalfWidth * 0.85f + (i + 0.5f) / nAn * HalfWidth * 1.7f +
                           (float)(rnd.NextDouble() - .5) * 2f;
                float az = 1.8f + (float)rnd.NextDouble() * 3f;
                Vector3 p = new(ax, Floor(ax, az) - 0.04f, az);
                float size = 0.55f + (float)rnd.NextDouble() * 0.25f;
                // Anemones use the shared anem batch with a slower sway speed of 0.9 in MkAt;
                // their placeScale is 1 here because these calls are not routed through a palette.
                anem.Instances.Add(MkAt(Mk(p, size, RandLean()), 0.05f, 0.5f, 0, null, 0.9f));
                Anemones.Add(p + new Vector3(0, size * 0.45f, 0));
                for (int g = 0; g < 3; g++)
                {
                    // Tuft offsets in z run from -0.18 to 0.72, so the grass sits mostly behind
                    // each anemone.
                    Vector3 gp = p + new Vector3(((float)rnd.NextDouble() - .5f) * 1.6f, 0,
                                                 ((float)rnd.NextDouble() - .2f) * 0.9f);
                    // Each tuft takes the floor height at its own jittered spot rather than the
                    // anemone's.
                    gp.Y = Floor(gp.X, gp.Z) - 0.02f;
                    sea.Instances.Add(MkAt(Mk(gp, 0.45f + (float)rnd.NextDouble() * 0.35f, RandLean()),
                                           0.10f, 0f, 0, null, 0.8f));
                }
            }
            // seagrass bed covering the whole play area (shallow half)
            for (int i = 0; i < (int)(HalfWidth * 3.2f); i++)
            {
                // The bed has 3.2 clusters per unit of half-width, spread across the full corridor
                // between z 0.5 and 7.
                float xx = ((float)rnd.NextDouble() * 2 - 1) * HalfWidth;
                float zz = 0.5f + (float)rnd.NextDouble() * 6.5f;
                int blades = 2 + rnd.Next(4);
                for (int j = 0; j < blades; j++)
                {
                    Vector3 p = new(xx + (float)(rnd.NextDouble() - .5) * 0.7f, 0, zz + (float)(rnd.NextDouble() - .5) * 0.5f);
                    p.Y = Floor(p.X, p.Z) - 0.02f;
                    sea.Instances.Add(MkAt(Mk(p, 0.35f + (float)rnd.NextDouble() * 0.35f, RandLean()),
                                           0.09f, 0f, 0, null, 0.8f));
                }
            }
            // disc corals + sea whips on the floor
            for (int i = 0; i < (int)(HalfWidth / 3); i++)
            {
                float xx = ((float)rnd.NextDouble() * 2 - 1) * HalfWidth;
                float zz = 1.2f + (float)rnd.NextDouble() * 4f;
                Vector3 p = new(xx, Floor(xx, zz) - 0.03f, zz);
                // Even odds between a disc and a whip, each of a randomly chosen colour batch.
                if (rnd.NextDouble() < 0.5)
                    discs[rnd.Next(discs.Count)].Instances.Add(
                        MkAt(Mk(p, 1.2f, (float)rnd.NextDouble() * 6.28f), 0f, 1f, DrawItem.MatSkel, null, 0.6f));
                else whips[rnd.Next(whips.Count)].Instances.Add(
                    MkAt(Mk(p, 0.8f, (float)rnd.NextDouble() * 6.28f), 0.12f, 0.5f, DrawItem.MatSkel, null, 0.7f));
            }
        }

        // ---- rubble mounds near the front, each crowned with a small coral cluster ----
        {
            // At least three mounds, otherwise one per 2.2 units of half-width.
            int nMounds = Math.Max(3, (int)(HalfWidth / 2.2f));
            for (int i = 0; i < nMounds; i++)
            {
                // Adding a random value in 0..1 to i gives each mound its own slot out of nMounds
                // across 90% of the half-width, so mounds cannot bunch together.
                float mx = -HalfWidth * 0.9f + (i + (float)rnd.NextDouble()) / nMounds * HalfWidth * 1.8f;
                float mz = 0.9f + (float)rnd.NextDouble() * 3.2f;
                Vector3 p = new(mx, Floor(mx, mz) - 0.05f, mz);
                var b = rubbleBatches[rnd.Next(rubbleBatches.Count)];
                float s = 0.35f + (float)rnd.NextDouble() * 0.3f;
                // Mound rock is flattened to 45% height and sunk 0.04 so it reads as a low heap.
                b.Instances.Add(new StaticInstance
                {
                    World = Matrix4x4.CreateScale(s, s * 0.45f, s)
                          * Matrix4x4.CreateRotationY((float)rnd.NextDouble() * 6.28f)
                          * Matrix4x4.CreateTranslation(p - new Vector3(0, 0.04f, 0)),
                    Tint = new Vector4(0.9f, 0.88f, 0.84f, 0.7f),
                    Params = new Vector4(0, 0, DrawItem.MatRock, 0)
                });
                int corals = 3 + rnd.Next(4);
                for (int j = 0; j < corals; j++)
                {
                    float ang = (float)rnd.NextDouble() * 6.28f;
                    // Coral offsets stay within 0.9 of the mound scale, and the z offset is
                    // squeezed to 70% to match the oval spread.
                    float rad = (float)rnd.NextDouble() * s * 0.9f;
                    Vector3 cp = p + new Vector3(MathF.Cos(ang) * rad, 0, MathF.Sin(ang) * rad * 0.7f);
                    // The coral rises toward the mound's center: with s = 0.5 and rad = 0.225 it
                    // sits about 0.033 above the mound base, unless the floor there is higher. The
                    // 0.01 floor guards the division.
                    cp.Y = MathF.Max(Floor(cp.X, cp.Z), p.Y + s * 0.12f * (1 - rad / MathF.Max(0.01f, s)));
                    // Scaling mound corals to 0.9 must be undone right after each pick, otherwise
                    // every later Mk call would shrink too.
                    placeScale = 0.9f;
                    PlacePalette(cp);
                    placeScale = 1f;
                }
            }
        }

        // ---- floor scatter: rock chips, small clams, brain and sun corals, seagrass ----
        {
            // Four scatter items per unit of half-width, between z 0.6 and 9.6.
            int nRocks = (int)(HalfWidth * 4f);
            for (int i = 0; i < nRocks; i++)
            {
                float rx = (float)rnd.NextDouble() * 2 * HalfWidth - HalfWidth;
                float rz = 0.6f + (float)rnd.NextDouble() * 9f;
                Vector3 p = new(rx, Floor(rx, rz) - 0.03f, rz);
                // A single roll splits the scatter into 45% rubble chips, 15% clams, 15% brain
                // corals, 10% sun corals and 15% seagrass.
                double roll = rnd.NextDouble();
                if (roll < 0.45)
                {
                    var b = rubbleBatches[rnd.Next(rubbleBatches.Count)];
                    float s = 0.08f + (float)rnd.NextDouble() * 0.22f;
                    float tint = 0.75f + (float)rnd.NextDouble() * 0.30f;
                    // Chips are squashed to 40% to 90% height and sunk by 15% of their size so
                    // they sit partly in the sand.
                    var m = Matrix4x4.CreateScale(s, s * (0.4f + (float)rnd.NextDouble() * 0.5f), s)
                          * Matrix4x4.CreateRotationY((float)rnd.NextDouble() * 6.28f)
                          * Matrix4x4.CreateTranslation(p - new Vector3(0, s * 0.15f, 0));
                    b.Instances.Add(new StaticInstance
                    {
                        World = m,
                        Tint = new Vector4(tint, tint * 0.97f, tint * 0.93f, 0.6f),
                        Params = new Vector4(0, 0, DrawItem.MatRock, 0)
                    });
                }
                else if (roll < 0.6)
                {
                    // small clams on the floor
                    clam.Instances.Add(MkAt(
                        Mk(p - new Vector3(0, 0.02f, 0), 0.12f + (float)rnd.NextDouble() * 0.10f, (float)rnd.NextDouble() * 6.28f),
                        0f, 1f, 0, RandTint(), 0.6f));
                }
                else if (roll < 0.75)
                {
                    // small brain corals
                    brain.Instances.Add(MkAt(
                        Mk(p - new Vector3(0, 0.05f, 0), 0.2f + (float)rnd.NextDouble() * 0.2f, RandLean()),
                        0f, 0.4f, 0, RandTint(), 0.6f));
                }
                else if (roll < 0.85)
                {
                    // tiny sun corals
                    sun.Instances.Add(MkAt(
                        Mk(p, 0.18f + (float)rnd.NextDouble() * 0.15f, RandLean()),
                        0.01f, 0.8f, 0, RandTint(), 0.6f));
                }
                else
                {
                    // sparse seagrass blades
                    sea.Instances.Add(MkAt(
                        Mk(p, 0.30f + (float)rnd.NextDouble() * 0.4f, RandLean()),
                        0.09f, 0, 0, null, 0.8f));
                }
            }
        }

        // ---- bubble vents ----
        {
            // One vent per 14 units of corridor width, minimum 1; HalfWidth 18 gives 2.
            int nVents = Math.Max(1, (int)(HalfWidth * 2 / 14));
            for (int i = 0; i < nVents; i++)
            {
                // Vents spread evenly over 70% of each half-width with up to 1.5 units of jitter,
                // between z 3 and 6.
                float vx = -HalfWidth * 0.7f + (i + 0.5f) / nVents * HalfWidth * 1.4f +
                           (float)(rnd.NextDouble() - .5) * 3f;
                float vz = 3f + (float)rnd.NextDouble() * 3f;
                BubbleVents.Add(new Vector3(vx, Floor(vx, vz), vz));
            }
        }


        // drop empty batches
        Batches.RemoveAll(b => b.Instances.Count == 0);

        // ===== helpers =====
        void PlacePaletteOnRock(Vector3 q, Vector3 nrm)
        {
            // Weighted pick: subtract weights in order until the remainder reaches zero. With pick
            // 0.25, Brain leaves 0.17, StagHorn leaves 0.05, and Suncoral drives it below zero, so
            // a sun coral is placed.
            float pick = (float)rnd.NextDouble() * totalW;
            foreach (var (place, weight) in palette)
            {
                pick -= weight;
                if (pick <= 0)
                {
                    // Rock corals are placed at 1.35 scale and the shared scale is set back to 1
                    // at once, before any other placement runs.
                    placeScale = coralScale;
                    place(q, nrm);
                    placeScale = 1f;
                    return;
                }
            }
        }
        // Same weighted pick as above, but the current placeScale is left untouched and the normal
        // passed is straight up.
        void PlacePalette(Vector3 q)
        {
            float pick = (float)rnd.NextDouble() * totalW;
            foreach (var (place, weight) in palette)
            {
                pick -= weight;
                if (pick <= 0) { place(q, Vector3.UnitY); return; }
            }
        }
        // Lean is a yaw in radians between -0.6 and 0.6, despite its name.
        float RandLean() => ((float)rnd.NextDouble() - 0.5f) * 1.2f;
        // Returns null 45% of the time, meaning untinted white; otherwise white is blended 35% to
        // 70% toward one of six pastel colours.
        Vector4? RandTint()   // pastel purple / pink / yellow / teal tints
        {
            if (rnd.NextDouble() < 0.45) return null;
            Vector3[] cols = { new(1, .62f, .78f), new(.78f, .62f, 1), new(1, .9f, .55f),
                               new(.6f, 1, .9f), new(1, .7f, .5f), new(.7f, .85f, 1) };
            var c = Vector3.Lerp(Vector3.One, cols[rnd.Next(cols.Length)], 0.35f + (float)rnd.NextDouble() * 0.35f);
            // W is set to 0 here because MkAt replaces it with the fluorescence value.
            return new Vector4(c, 0);
        }
        // Packs one instance: tint alpha carries fluo, and Params holds sway amount, a random
        // phase from 0 to about 2 pi, the material, and the sway speed.
        StaticInstance MkAt(Matrix4x4 m, float sway, float fluo, int mat,
                            Vector4? tint = null, float freq = 0.6f) => new()
        {
            // freq is the per-variant sway speed
            World = m,
            Tint = tint.HasValue ? new Vector4(tint.Value.X, tint.Value.Y, tint.Value.Z, fluo)
                                 : new Vector4(1, 1, 1, fluo),
            Params = new Vector4(sway, (float)rnd.NextDouble() * 6.28f, mat, freq)
        };
        // The size is multiplied by the shared placeScale, so the same placer gives 1.35x corals
        // on rocks, 0.9x on mounds and 1x elsewhere.
        Matrix4x4 Mk(Vector3 p, float size, float yaw) =>
            Matrix4x4.CreateScale(size * placeScale) * Matrix4x4.CreateRotationY(yaw) * Matrix4x4.CreateTranslation(p);

        // ---- per-species placers (each adds at the given spot) ----
        void Brain(Vector3 q, Vector3 nrm)
        { brain.Instances.Add(MkAt(Mk(q - new Vector3(0, 0.06f, 0), 0.4f + (float)rnd.NextDouble() * 0.35f,
            RandLean()), 0, 0.4f, 0, RandTint(), 0.6f)); }
        // Staghorn places two overlapping colonies: the second is offset slightly, 85% the size
        // and turned 1.3 radians further, to fill out the clump.
        void StagHorn(Vector3 q, Vector3 nrm)
        { float s = 0.45f + (float)rnd.NextDouble() * 0.35f, y = RandLean();
          stag.Instances.Add(MkAt(Mk(q, s, y), 0, 0.9f, 0));
          stag.Instances.Add(MkAt(Mk(q + new Vector3(0.03f, 0, 0.06f), s * 0.85f, y + 1.3f), 0, 0.9f, 0)); }
        // These floor placers use the nrm argument only to match the palette signature; corals
        // always stand upright whatever the surface slope.
        void Suncoral(Vector3 q, Vector3 nrm)
        { sun.Instances.Add(MkAt(Mk(q, 0.28f + (float)rnd.NextDouble() * 0.2f, RandLean()),
                                 0.01f, 0.8f, 0, RandTint(), 0.6f)); }
        void Leather(Vector3 q, Vector3 nrm)
        { leather.Instances.Add(MkAt(Mk(q, 0.35f + (float)rnd.NextDouble() * 0.25f, RandLean()),
                                 0.03f, 0.5f, 0, null, 0.5f)); }
        void Bubble(Vector3 q, Vector3 nrm)
        { bubble.Instances.Add(MkAt(Mk(q - new Vector3(0, 0.04f, 0), 0.3f + (float)rnd.NextDouble() * 0.2f,
            RandLean()), 0, 0.6f, 0, RandTint(), 0.6f)); }
        void Table(Vector3 q, Vector3 nrm)
        { tableC.Instances.Add(MkAt(Mk(q, 0.6f + (float)rnd.NextDouble() * 0.45f, RandLean()),
                                 0, 0.4f, 0, RandTint(), 0.6f)); }
        // Fans damp their lean to 60% so the flat blades stay close to upright.
        void SeaFan(Vector3 q, Vector3 nrm)
        { seafan.Instances.Add(MkAt(Mk(q, 0.8f + (float)rnd.NextDouble() * 0.6f, RandLean() * 0.6f),
                                 0.06f, 0.3f, 0, null, 0.5f)); }
        // Clams are sunk 0.03 and always untinted, with full fluorescence.
        void Clam(Vector3 q, Vector3 nrm)
        { clam.Instances.Add(MkAt(Mk(q - new Vector3(0, 0.03f, 0), 0.22f + (float)rnd.NextDouble() * 0.10f,
            RandLean()), 0, 1f, 0, null, 0.6f)); }
        void Plate(Vector3 q, Vector3 nrm)
        { plate.Instances.Add(MkAt(Mk(q, 0.45f + (float)rnd.NextDouble() * 0.35f, RandLean()),
                                 0, 0.3f, 0, RandTint(), 0.6f)); }
        // Branch coral, like staghorn, is a pair of colonies: the second is 90% the size and
        // turned 1.2 radians further.
        void Branch(Vector3 q, Vector3 nrm)
        { float s = 0.5f + (float)rnd.NextDouble() * 0.3f, y = RandLean();
          branch.Instances.Add(MkAt(Mk(q, s, y), 0, 0.6f, 0));
          branch.Instances.Add(MkAt(Mk(q + new Vector3(0.02f, 0, 0.05f), s * 0.9f, y + 1.2f), 0, 0.6f, 0)); }
        void Fan(Vector3 q, Vector3 nrm)
        { fan.Instances.Add(MkAt(Mk(q, 0.7f + (float)rnd.NextDouble() * 0.5f, RandLean() * 0.6f),
                                 0.06f, 0.2f, 0, null, 0.55f)); }
        // procedural corals along the surfaces (one add each)
        void ProcBranch(Vector3 q, Vector3 nrm)
        { procBranch[rnd.Next(procBranch.Count)].Instances.Add(
            MkAt(Mk(q, 0.7f + (float)rnd.NextDouble() * 0.6f, (float)rnd.NextDouble() * 6.28f),
                 0, 0.9f, DrawItem.MatSkel, null, 0.6f)); }
        // Procedural placers pick a colour or shape variant at random and use a full random yaw
        // instead of the small lean.
        void ProcSponge(Vector3 q, Vector3 nrm)
        { sponges[rnd.Next(sponges.Count)].Instances.Add(
            MkAt(Mk(q, 0.8f + (float)rnd.NextDouble() * 0.5f, (float)rnd.NextDouble() * 6.28f),
                 0.02f, 0.2f, DrawItem.MatSkel, null, 0.6f)); }
        void ProcWhip(Vector3 q, Vector3 nrm)
        { whips[rnd.Next(whips.Count)].Instances.Add(
            MkAt(Mk(q, 0.8f + (float)rnd.NextDouble() * 0.5f, (float)rnd.NextDouble() * 6.28f),
                 0.12f, 0.5f, DrawItem.MatSkel, null, 0.7f)); }
        // Disc corals are the largest procedural pick, 1.0 to 1.6 before placeScale.
        void ProcDisc(Vector3 q, Vector3 nrm)
        { discs[rnd.Next(discs.Count)].Instances.Add(
            MkAt(Mk(q, 1.0f + (float)rnd.NextDouble() * 0.6f, (float)rnd.NextDouble() * 6.28f),
                 0.01f, 1f, DrawItem.MatSkel, null, 0.6f)); }
    }

    /// <summary>
    /// Builds an empty textured coral batch with material 0, inflated shading and the given girth;
    /// the texture path is formed from the species name, so the name must match an asset file.
    /// </summary>
    internal static StaticBatch Coral(string name, float girth, float fin = 0.2f) => new()
    {
        Name = name, Material = 0, Texture = "Assets/Decor/" + name + ".png",
        Inflated = true, Girth = girth, Spec = 0.15f, Rough = 0.65f, Bump = 0.015f
    };
}
