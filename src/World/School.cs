/*
 * Builds and steps a population of fish, each belonging to a group and a species. Populate must
 * run before Update, because it stores the rig and reef that goal picking, clamping and steering
 * read. Fish point to their group and species by index into Groups and Species, and groups list
 * their members by index into Fish. Each Update gives a group a new goal when its timer runs out
 * or its centroid arrives, then steps every fish. A step adds the force from one behaviour branch
 * to schooling, obstacle, threat and boundary terms, turns at a capped rate, moves the fish and
 * updates its animation state. Write then checks a fish and packs it into an instance record.
 */
using System.Numerics;
using System.Linq;
using Reef.Content;
using Reef.Particles;

namespace Reef.World;

/// <summary>
/// The life of the aquarium. Flocks fish around, sends them to food when it is wet and
/// steers them clear of obstacles and threats. The animation shader turns
/// <see cref="FishInstance"/>s into moving bodies — this class only moves the things.
/// </summary>
public sealed class School
{
    public readonly List<SpeciesDef> Species;
    readonly Random _rnd;
    Rig _rig;
    ReefLayout _reef;
    /// <summary>
    /// Above 0.5, fish whose Seed exceeds their species' NightActivity nap instead of following
    /// their normal behaviour.
    /// </summary>
    public float Night;
    /// <summary>
    /// While Now is before SwirlUntil, fish whose species Id matches this orbit SwirlCentre at
    /// SwirlRadius.
    /// </summary>
    public string SwirlSpecies;
    public Vector3 SwirlCentre;
    public float SwirlRadius;
    public float SwirlUntil;
    public float Now;
    /// <summary>
    /// Fish remove a pellet from this list when they eat it. When the list is non-null but empty,
    /// Update clears every fish's hunger.
    /// </summary>
    public List<Pellet> Food;
    public Vector3 FoodSpot;
    public readonly List<Fish> Fish = new();
    public readonly List<FishGroup> Groups = new();
    /// <summary>
    /// Scales every fish's desired speed. It also divides speed ratios, so the tail beat stays
    /// relative to the scaled cruise.
    /// </summary>
    public float SpeedMul = 1f;
    public readonly List<Threat> Threats = new();

    public School(List<SpeciesDef> species, int seed)
    {
        Species = species;
        _rnd = new Random(seed);
    }

    float R() => (float)_rnd.NextDouble();
    float R(float a, float b) => a + (b - a) * (float)_rnd.NextDouble();

    public void Populate(Rig rig, ReefLayout reef, float density, Func<string, bool> enabled)
    {
        _rig = rig;
        _reef = reef;
        Fish.Clear();
        Groups.Clear();
        // Scales counts by reef width. HalfWidth 13.5 gives (13.5-4)/9.5 = 1, and HalfWidth 8
        // gives 0.42, which is raised to the floor of 0.6.
        float widthScale = MathF.Max(0.6f, (reef.HalfWidth - 4f) / 9.5f);
        for (int s = 0; s < Species.Count; s++)
        {
            var sp = Species[s];
            if (!enabled(sp.Id)) continue;
            // Host species get at least two fish and others at least one. BaseCount 20, density
            // 0.5 and widthScale 1 give 10.
            int left = Math.Max(sp.Behavior == Behavior.Host ? 2 : 1, (int)MathF.Round(sp.BaseCount * density * widthScale));
            while (left > 0)
            {
                // Random.Next has an exclusive upper bound, so the +1 lets a group reach GroupMax.
                // The last group takes whatever remains.
                int n = Math.Min(left, _rnd.Next(sp.GroupMin, sp.GroupMax + 1));
                var grp = new FishGroup { Species = s };
                if (sp.Behavior == Behavior.Host && reef.Anemones.Count > 0)
                    grp.Anemone = Groups.Count(x => x.Anemone >= 0) % reef.Anemones.Count;
                grp.Goal = RandomGoal(sp, null);
                grp.Pace = sp.Behavior == Behavior.Mid ? R(0.7f, 1.35f) : R(0.5f, 1.6f);
                grp.PacePhase = R(0f, 6.28f);
                // Host groups spawn just above their anemone. Other groups spawn at a second
                // random goal, separate from the one they will swim to.
                Vector3 centre = grp.Anemone >= 0
                    ? reef.Anemones[grp.Anemone] + new Vector3(0, 0.3f, 0)
                    : RandomGoal(sp, null);
                for (int k = 0; k < n; k++)
                {
                    var f = new Fish
                    {
                        Species = s,
                        Group = Groups.Count,
                        Len = sp.Length * 1.55f * SizeBump(sp.Length) * (1f + (R() - 0.5f) * 2f * sp.LengthVar),
                        Phase = R() * 6.28f,
                        Seed = R(),
                        Cruise = sp.Speed * grp.Pace * (sp.Behavior == Behavior.Mid ? R(0.95f, 1.05f) : R(0.7f, 1.35f)),
                        TailHz = sp.TailHz * R(0.9f, 1.1f)
                    };
                    // Mid schools spread wider as they grow: 50 fish give 0.6 + 0.6 = 1.2.
                    float spread = sp.Behavior == Behavior.Mid ? 0.6f + n * 0.012f : 0.8f;
                    f.Pos = centre + new Vector3(R(-1f, 1f), R(-0.4f, 0.4f), R(-1f, 1f)) * spread;
                    f.Pos = ClampToWater(sp, f.Pos);
                    // Fish start facing mostly along plus or minus X, with a small tilt.
                    f.Fwd = Vector3.Normalize(new Vector3(R() < 0.5f ? -1 : 1, R(-0.1f, 0.1f), R(-0.3f, 0.3f)));
                    f.Vel = f.Fwd * f.Cruise;
                    f.Speed = f.Cruise;
                    // Bottom and napping logic treat a Home of zero as unset. This spawn position
                    // gives them a starting point.
                    f.Home = f.Pos;
                    grp.Members.Add(Fish.Count);
                    Fish.Add(f);
                }
                Groups.Add(grp);
                left -= n;
            }
        }
    }

    /// <summary>
    /// Clamps Y between 0.25 above the local floor and 0.35 below the surface, and clamps Z into
    /// the species' depth range, never below 0.2. X is left as it is.
    /// </summary>
    Vector3 ClampToWater(SpeciesDef sp, Vector3 p)
    {
        float floor = _reef.Floor(p.X, p.Z);
        p.Y = Math.Clamp(p.Y, floor + 0.25f, _reef.SurfaceY - 0.35f);
        p.Z = Math.Clamp(p.Z, MathF.Max(0.2f, sp.ZMin), sp.ZMax);
        return p;
    }

    /// <summary>
    /// With no previous position, as during Populate, the goal is uniform within the species' band.
    /// With one, it deliberately moves the group elsewhere.
    /// </summary>
    Vector3 RandomGoal(SpeciesDef sp, Vector3? from)
    {
        if (from.HasValue && R() < 0.45f)
        {
            // cross the tank in depth: pick the half the group is not in
            float depth = sp.ZMax - sp.ZMin;
            float midZ = (sp.ZMin + sp.ZMax) * 0.5f;
            // Picks the half of the Z range the group is not in. With ZMin 1 and ZMax 5, a group
            // at Z 2 gets a goal between 3 and 5.
            float gz = from.Value.Z < midZ ? R(midZ, sp.ZMax) : R(sp.ZMin, midZ);
            if (depth < 1.5f) gz = R(sp.ZMin, sp.ZMax);
            float hw = _rig.HalfWidthAt(gz, 1.5f);
            float gx = Math.Clamp(from.Value.X + R(-2.5f, 2.5f), -hw, hw);
            float fl = _reef.Floor(gx, gz);
            // The height band sits on top of raised floor but is not lowered by negative floor. It
            // is then kept 0.3 above the floor and 0.5 below the surface.
            float gy = Math.Clamp(R(sp.YMin, sp.YMax) + MathF.Max(0f, fl), fl + 0.3f, _reef.SurfaceY - 0.5f);
            return new Vector3(gx, gy, gz);
        }
        float z = R(sp.ZMin, sp.ZMax);
        float halfW = _rig.HalfWidthAt(z, 1.5f);
        // More than half the time it crosses to the other side. A group at X 3 has sign +1, so x
        // lands between -halfW and -0.3 halfW.
        float x = from.HasValue && R() < 0.55f
            ? -MathF.Sign(from.Value.X + R(-0.5f, 0.5f)) * R(0.3f, 1f) * halfW
            : R(-halfW, halfW);
        float floor = _reef.Floor(x, z);
        float y = Math.Clamp(R(sp.YMin, sp.YMax) + MathF.Max(0f, floor), floor + 0.3f, _reef.SurfaceY - 0.5f);
        return new Vector3(x, y, z);
    }

    public void Update(float dt, float time)
    {
        // Hunger ends only when the pellet list exists and is empty. A null list leaves hungry
        // fish hungry.
        if (Food != null && Food.Count == 0)
            foreach (var f in Fish) f.Hungry = false;

        // A long frame is stepped as at most 0.05 s, so a 0.2 s hitch advances the fish only 0.05
        // s, which keeps the spring forces stable.
        dt = MathF.Min(dt, 0.05f);
        Now = time;

        // group goals
        foreach (var g in Groups)
        {
            var sp = Species[g.Species];
            g.GoalTimer -= dt;
            Vector3 c = Vector3.Zero;
            foreach (int i in g.Members) c += Fish[i].Pos;
            // Dividing by at least 1 keeps an empty group's centroid at zero rather than NaN.
            c /= Math.Max(1, g.Members.Count);
            // The arrival radius grows with group size: 50 members give 1.7. A new goal is picked
            // from the current centroid, so it sends the group elsewhere.
            if (g.GoalTimer <= 0 || Vector3.Distance(c, g.Goal) < 1.2f + g.Members.Count * 0.01f)
            {
                g.Goal = RandomGoal(sp, c);
                g.GoalTimer = R(10f, 28f);
            }
        }

        // Goals are updated before any fish steps, so every fish in a frame sees the same group
        // goal.
        for (int i = 0; i < Fish.Count; i++)
            Step(i, dt, time);
    }

    /// Size multiplier that grows with the species' base length.
    public static float SizeBump(float length)
        => 1.1f + 0.35f * Math.Clamp((length - 0.1f) / 0.35f, 0f, 1f);

    /// <summary>A pellet went wet: about a tenth of the fish (at least three), the
    /// nearest ones weighted by each fish's own seed, turn hungry — capped so that no
    /// more than 70% of all fish are hungry at once. Spelling fish are left alone.</summary>
    public void CallToFood(Vector3 spot)
    {
        FoodSpot = spot;
        int already = 0;
        foreach (var f in Fish) if (f.Hungry) already++;
        int want = Math.Max(3, (int)MathF.Round(Fish.Count * 0.1f));
        int cap = (int)(Fish.Count * 0.7f);

        want = Math.Min(want, Math.Max(0, cap - already));
        if (want <= 0) return;
        // The seed factor runs from 0.6 to 1.4, so a low-seed fish can beat a slightly nearer
        // high-seed one.
        foreach (var f in Fish.Where(f => !f.Hungry && !f.TextTarget.HasValue)
                              .OrderBy(f => (spot - f.Pos).LengthSquared() * (0.6f + 0.8f * f.Seed)).Take(want))
            f.Hungry = true;
    }

    void Step(int i, float dt, float time)
    {
        var f = Fish[i];
        var sp = Species[f.Species];
        var grp = Groups[f.Group];
        // All members share PacePhase, so a whole group speeds up and slows down together by up to
        // 30% over a cycle of about 70 s.
        float desSpeed = f.Cruise * SpeedMul * (1f + 0.3f * MathF.Sin(time * 0.09f + grp.PacePhase));
        Vector3 force = Vector3.Zero;
        float excite = 0;

        // Also records resting on the fish. Napping only chooses the bottom branch below when no
        // higher branch applies.
        bool napping = f.Resting = Night > 0.5f && f.Seed > sp.NightActivity;

        // --- what this fish wants ---
        if (f.Hungry && !f.TextTarget.HasValue && Food != null && Food.Count > 0)
        {
            // head for the nearest wet pellet
            int best = -1; float bd = float.MaxValue;
            for (int p = 0; p < Food.Count; p++)
                if (Food[p].Wet)
                {
                    // Only wet pellets count. If none is wet, the fish heads for the food spot
                    // instead.
                    float d2 = Vector3.DistanceSquared(Food[p].Pos, f.Pos);
                    if (d2 < bd) { bd = d2; best = p; }
                }
            // The chew timer only counts down while the fish is in this hungry branch.
            f.Chew = Math.Max(0f, f.Chew - dt);
            if (best >= 0)
            {
                Vector3 to = Food[best].Pos - f.Pos;
                float d = MathF.Sqrt(bd);
                // The bite radius grows with body length: Len 0.3 gives 0.035 + 0.105 = 0.14.
                if (d < 0.035f + f.Len * 0.35f && f.Chew <= 0f)
                {
                    // This removes the pellet from the shared list, so fish stepped later this
                    // frame no longer see it.
                    Food.RemoveAt(best);
                    f.Speed *= 0.6f;
                    f.Chew = 1.5f + f.Seed * 2f;
                }
                else if (f.Chew > 0f)                              // digesting —
                {                                                  // mill, don't camp
                    // Past 0.5 the fish is drawn toward the pellet; inside 0.5 it is pushed gently
                    // away. A per-fish sine wobble makes it circle.
                    force += to / MathF.Max(d, 0.001f) * (d > 0.5f ? 1.5f : -0.4f)
                        + new Vector3(MathF.Sin(time * 1.3f + f.Seed * 30), 0,
                                      MathF.Cos(time * 1.1f + f.Seed * 17)) * 0.8f;
                    excite = 0.2f;
                }
                else
                {
                    force += to / MathF.Max(d, 0.001f) * 3.5f;
                    // Speed falls off on approach: at d 0.5 the target is 1.02, capped at 2.8
                    // times cruise.
                    desSpeed = MathF.Min(f.Cruise * 2.8f, d * 1.6f + 0.22f);
                    excite = 0.7f;
                }
            }
            else
            {
                // Aims half a unit below the spot. The tiny offset keeps Normalize away from a
                // zero vector.
                Vector3 to2 = (FoodSpot - new Vector3(0, 0.5f, 0)) - f.Pos;
                force += Vector3.Normalize(to2 + new Vector3(1e-4f)) * 2f;
                desSpeed *= 1.6f;
                excite = 0.4f;
            }
        }
        else if (f.TextTarget.HasValue)
        {
            // spelling: far and fast, joining along the letter's tangent; close and a crawl
            Vector3 tt = f.TextTarget.Value - f.Pos;
            float d = tt.Length();
            Vector3 ahead = f.TextAhead.LengthSquared() > 1e-8f ? Vector3.Normalize(f.TextAhead) : Vector3.Zero;
            bool close = d < 0.2f;
            // Far away the pull is 3, within 0.2 it is 1.2, and it fades near the target: at d 0.1
            // the factor is 0.5.
            force += tt / MathF.Max(d, 1e-3f) * (close ? 1.2f : 3f) * MathF.Min(1f, d * 3f + 0.2f);
            force += ahead * (close ? 3f : 1f);
            desSpeed = close ? 0.16f : MathF.Min(f.Cruise * 3.2f, d * 1.6f + 0.3f);
            excite = 0.6f;
        }
        else if (SwirlSpecies == sp.Id && Now < SwirlUntil)
        {
            // the swirl — orbit the centre at its lip
            Vector3 off = f.Pos - SwirlCentre;
            Vector3 radial = new Vector3(off.X, 0, off.Z);
            float rad = radial.Length() + 1e-3f;
            // Crossing up with the horizontal radius gives a horizontal tangent, so fish circle
            // around the vertical axis.
            Vector3 orbit = Vector3.Normalize(Vector3.Cross(Vector3.UnitY, radial / rad));
            float jitter = MathF.Sin(f.Seed * 12.9f) * SwirlRadius * 0.7f;
            // The lip and jitter satisfy lip² + jitter² = R², which spreads fish over a sphere of
            // radius R. A jitter of 0.6R gives a lip of 0.8R.
            float lip = SwirlRadius * MathF.Sqrt(MathF.Max(0.1f, 1 - (jitter / SwirlRadius) * (jitter / SwirlRadius)));
            // Adds the tangent push, a spring toward the lip radius and a spring toward the fish's
            // own height offset.
            force += orbit * 1.6f - (radial / rad) * (rad - lip) * 1.5f
                     + new Vector3(0, (SwirlCentre.Y + jitter - f.Pos.Y) * 1.2f, 0);
            desSpeed *= 1.35f;
        }
        else if (sp.Behavior == Behavior.Host && grp.Anemone >= 0)
        {
            var anem = _reef.Anemones[grp.Anemone];
            f.Timer -= dt;
            if (f.Timer <= 0)
            {
                // Each host fish picks its own nearby spot above the anemone and renews it every
                // 1.2 to 3.5 s.
                f.Goal = anem + new Vector3(R(-0.55f, 0.55f), R(0.05f, 0.55f), R(-0.4f, 0.4f));
                f.Timer = R(1.2f, 3.5f);
            }
            Vector3 to = f.Goal - f.Pos;
            force += Vector3.Normalize(to + new Vector3(1e-4f)) * 1.3f;
            // Slows near the spot (0.35 of pace at the closest) and speeds to 1.3 when far.
            desSpeed *= Math.Clamp(to.Length() * 1.5f, 0.35f, 1.3f);
            // Straying beyond 1.4 adds a strong pull home and raises excitement, which quickens
            // turning.
            if (Vector3.Distance(f.Pos, anem) > 1.4f)
            {
                force += Vector3.Normalize(anem - f.Pos) * 2.5f;
                excite = 0.5f;
            }
        }
        else if (sp.Behavior == Behavior.Bottom || napping)
        {
            f.Timer -= dt;
            if (f.Timer <= 0 || f.Home == Vector3.Zero)
            {
                // resting fish always, others about one time in three, settle in
                // front of a nearby obstacle; otherwise they potter about nearby
                Vector3 h = f.Pos;
                if (_reef.Obstacles.Count > 0 && (napping || R() < 0.3f))
                {
                    var o = _reef.Obstacles[0];
                    float od = float.MaxValue;
                    // Draws 12 random obstacles with replacement and keeps the nearest with
                    // Centre.Z below 12. If none qualifies, obstacle 0 is kept.
                    for (int k = 0; k < 12; k++)
                    {
                        var o2 = _reef.Obstacles[_rnd.Next(_reef.Obstacles.Count)];
                        float d = Vector3.DistanceSquared(o2.Centre, f.Pos);
                        if (d < od && o2.Centre.Z < 12) { od = d; o = o2; }
                    }
                    // Places the rest spot on the obstacle's lower-Z side, 0.3 beyond its radius.
                    h = o.Centre + new Vector3(R(-0.5f, 0.5f), R(-0.2f, 0.4f), -o.Radius - 0.3f);
                }
                else h = f.Pos + new Vector3(R(-1.5f, 1.5f), R(-0.3f, 0.3f), R(-0.8f, 0.8f));
                f.Home = ClampToWater(sp, h);
                f.Timer = napping ? R(8, 20) : R(3, 8);
            }
            Vector3 to = f.Home - f.Pos;
            float dist = to.Length();
            force += to / MathF.Max(dist, 1e-3f) * 1.2f;
            // Nappers crawl between 0.08 and 0.6 of pace depending on distance; others move
            // between 0.2 and 1.
            desSpeed *= napping ? Math.Clamp(dist, 0.08f, 0.6f) : Math.Clamp(dist * 1.2f, 0.2f, 1f);
            if (sp.Behavior == Behavior.Bottom && !napping)
            {
                float fl = _reef.Floor(f.Pos.X, f.Pos.Z);
                // Bottom dwellers above their band get a steady downward nudge.
                if (f.Pos.Y > fl + sp.YMax) force.Y -= 0.6f;
            }
        }
        else
        {
            // cruise: swim toward the group goal, perturbed per fish
            Vector3 jitter = new Vector3(
                MathF.Sin(f.Seed * 40f) * 0.8f,
                MathF.Cos(f.Seed * 23f) * 0.3f,
                MathF.Sin(f.Seed * 17f) * 0.6f);
            // Mid schools keep only 20% of the per-fish offset, so they converge more tightly on
            // the goal.
            if (sp.Behavior == Behavior.Mid) jitter *= 0.2f;
            Vector3 to = grp.Goal + jitter - f.Pos;
            force += Vector3.Normalize(to + new Vector3(1e-4f)) * (sp.Behavior == Behavior.Mid ? 0.55f : 0.9f);
            // wander drift so motion isn't piecewise-linear
            force += new Vector3(
                MathF.Sin(time * 0.31f + f.Seed * 20f),
                MathF.Sin(time * 0.23f + f.Seed * 11f) * 0.3f,
                MathF.Cos(time * 0.27f + f.Seed * 13f)) * 0.18f;
        }

        // --- schooling ---
        if (!f.TextTarget.HasValue && grp.Members.Count > 1)
        {
            float tight = sp.SchoolTightness;
            // Mid fish keep a separation that shrinks as tightness rises. Others keep three body
            // lengths.
            float sep = f.Len * (sp.Behavior == Behavior.Mid ? 1.6f / tight : 3f);
            float perc = f.Len * (sp.Behavior == Behavior.Mid ? 7f : 12f);
            Vector3 sepV = Vector3.Zero, aliV = Vector3.Zero, cohV = Vector3.Zero;
            int cnt = 0;
            // above 80 members each fish tallies every other index, a fixed half of its shoal
            int step = grp.Members.Count > 80 ? 2 : 1, phase = step > 1 ? i & 1 : 0;
            for (int m = phase; m < grp.Members.Count; m += step)
            {
                int oi = grp.Members[m];
                if (oi == i) continue;
                var o = Fish[oi];
                Vector3 d = f.Pos - o.Pos;
                float d2 = d.LengthSquared();
                if (d2 > perc * perc) continue;
                float dd = MathF.Sqrt(d2) + 1e-4f;
                // Separation rises linearly from zero at sep to full strength at contact.
                if (dd < sep) sepV += (d / dd) * (sep - dd) / sep;
                aliV += o.Fwd;
                cohV += o.Pos;
                cnt++;
            }
            if (cnt > 0)
            {
                // This turns the summed positions into a vector from the fish to its neighbours'
                // centroid.
                cohV = cohV / cnt - f.Pos;
                float w = sp.Behavior == Behavior.Mid ? 1f : 0.35f;
                // Mid species use full alignment and cohesion weight. Others use 0.35, which gives
                // looser shoals.
                force += sepV * 2.2f + Vector3.Normalize(aliV + new Vector3(1e-4f)) * 0.8f * w * tight
                       + cohV * 0.5f * w * tight;
            }
        }

        // --- obstacles: steer around, and once inside, do not swim through ---
        Vector3 lookAhead = f.Pos + f.Fwd * MathF.Max(0.6f, f.Speed * 1.4f);
        foreach (var o in _reef.Obstacles)
        {
            // The obstacle radius is inflated by body size for the look-ahead test.
            float rr = o.Radius + (f.Len * 0.8f + 0.15f);
            Vector3 toC = lookAhead - o.Centre;
            float d2 = toC.LengthSquared();
            if (d2 < rr * rr)
            {
                float dd = MathF.Sqrt(d2) + 1e-4f;
                // The push rises from 0 at the inflated edge to 1 at the centre and doubles as
                // excitement.
                float push = (rr - dd) / rr;
                force += (toC / dd) * push * 4f;
                excite = MathF.Max(excite, push);
            }
            // inside: put the fish back on the surface at once
            Vector3 rel = f.Pos - o.Centre;
            float pd2 = rel.LengthSquared();
            if (pd2 < o.Radius * o.Radius)
            {
                float pd = MathF.Sqrt(pd2) + 1e-4f;
                // Snaps a fish that is inside back onto the obstacle's surface along the same
                // direction.
                f.Pos = o.Centre + rel / pd * o.Radius;
            }
        }

        // --- threats as hard steering: no one swims INTO one ---
        foreach (var th in Threats)
        {
            Vector3 away = f.Pos - th.Pos;
            float d = away.Length();
            if (d < th.Radius)
            {
                float push = (th.Radius - d) / th.Radius;
                force += (away / MathF.Max(d, 1e-3f)) * push * 5f * th.Strength;
                // Fish flee faster: push 0.5 at Strength 1 multiplies speed by 2.1.
                desSpeed *= 1f + push * 2.2f * th.Strength;
                excite = MathF.Max(excite, push);
            }
        }

        // --- water floor / ceiling / surface: hard steering ---
        float floor = _reef.Floor(f.Pos.X, f.Pos.Z);
        // Bottom species may sit closer to the floor.
        float floorMin = floor + (sp.Behavior == Behavior.Bottom ? 0.08f : 0.25f);
        if (f.Pos.Y < floorMin + 0.3f)
        {
            // The spring engages 0.3 above the minimum with stiffness 5.
            force.Y += (floorMin + 0.3f - f.Pos.Y) * 5f;
            excite = MathF.Max(excite, 0.4f);
        }
        float ceil = _reef.SurfaceY - 0.35f;
        if (f.Pos.Y > ceil - 0.3f) force.Y -= (f.Pos.Y - ceil + 0.3f) * 5f;
        if (!f.TextTarget.HasValue)
        {
            // soft pull back into the fish's band
            if (f.Pos.Y < sp.YMin + floor * 0.5f) force.Y += 0.3f;
            if (f.Pos.Y > sp.YMax + MathF.Max(0, floor)) force.Y -= 0.3f;
        }

        // --- front, back and side walls ---
        float zMin = MathF.Max(0.15f, sp.ZMin);
        if (f.Pos.Z < zMin + 0.5f)
        {
            // The front wall spring has stiffness 3 over a 0.5 margin. The back wall is softer at
            // 2.
            force.Z += (zMin + 0.5f - f.Pos.Z) * 3f;
            excite = MathF.Max(excite, 0.3f);
        }
        if (f.Pos.Z > sp.ZMax) force.Z -= (f.Pos.Z - sp.ZMax) * 2f;
        // Walls use 2.5 as the second argument to HalfWidthAt, while goal picking uses 1.5.
        float halfW = _rig.HalfWidthAt(f.Pos.Z, 2.5f);
        if (MathF.Abs(f.Pos.X) > halfW)
        {
            force.X -= MathF.Sign(f.Pos.X) * (MathF.Abs(f.Pos.X) - halfW) * 2f;
            excite = MathF.Max(excite, 0.3f);
        }

        // --- resolve into a velocity and orient ---
        Vector3 desDir = force.LengthSquared() > 1e-6f ? Vector3.Normalize(force) : f.Fwd;
        // Caps vertical heading at about 27°, so even strong floor or ceiling forces give slanted
        // climbs, not vertical ones: the horizontal part grows to keep the capped slope.
        desDir.Y = Math.Clamp(desDir.Y, -0.45f, 0.45f);
        var flat = new Vector2(desDir.X, desDir.Z);
        // Rescales the horizontal part to √(1 - y²), so a clamped Y of 0.45 leaves 0.893
        // horizontally and the vector stays unit length.
        if (flat.LengthSquared() > 1e-8f) { flat = Vector2.Normalize(flat) * MathF.Sqrt(1 - desDir.Y * desDir.Y); desDir.X = flat.X; desDir.Z = flat.Y; }
        desDir = Vector3.Normalize(desDir);

        // smooth the desired heading before turning toward it
        if (f.Desired == Vector3.Zero || !Finite(f.Desired)) f.Desired = f.Fwd;
        // The blend runs at 9 per second when excited or spelling, otherwise 3.5. At dt 0.016 that
        // is 0.056 per frame.
        float blend = MathF.Min(1f, dt * ((excite > 0.3f || f.TextTarget.HasValue) ? 9f : 3.5f));
        Vector3 blended = f.Desired + (desDir - f.Desired) * blend;
        f.Desired = blended.LengthSquared() > 1e-8f ? Vector3.Normalize(blended) : desDir;
        desDir = f.Desired;

        // a turn rate (rad/s), multiplied by the frame length
        float turnRate = sp.TurnRate * (1f + excite * 1.8f) * (f.TextTarget.HasValue ? 1.6f : 1f);
        // Turn rate 2 with excitement 0.5 gives 3.8 rad/s, so 0.076 rad in a 0.02 s step.
        float maxAngle = turnRate * dt;
        Vector3 oldFwd = f.Fwd;
        f.Fwd = RotateToward(f.Fwd, desDir, maxAngle);

        // measure the yaw actually turned this frame
        {
            // The tiny X offset keeps Normalize defined when the heading points straight up or
            // down.
            var a = Vector3.Normalize(new Vector3(oldFwd.X, 0, oldFwd.Z) + new Vector3(1e-5f, 0, 0));
            var b = Vector3.Normalize(new Vector3(f.Fwd.X, 0, f.Fwd.Z) + new Vector3(1e-5f, 0, 0));
            // The signed horizontal angle divided by dt gives the yaw rate in rad/s, clamped to
            // plus or minus 4.
            float yaw = MathF.Atan2(Vector3.Cross(a, b).Y, Vector3.Dot(a, b)) / MathF.Max(dt, 1e-4f);
            yaw = Math.Clamp(yaw, -4f, 4f);
            // one-pole lag
            f.YawRate += (yaw - f.YawRate) * MathF.Min(1f, dt * 3.5f);
        }

        // excitement speeds the fish up a little
        float targetSpeed = desSpeed * (1f + excite * 0.6f);
        // Speed eases toward its target at 3 per second when excited, otherwise 1.2.
        f.Speed += (targetSpeed - f.Speed) * MathF.Min(1f, dt * (excite > 0.3f ? 3f : 1.2f));
        f.Vel = f.Fwd * f.Speed;
        f.Pos += f.Vel * dt;

        // spelling fish are pulled onto their letter spot, hard when close
        if (f.TextTarget.HasValue)
        {
            Vector3 tt = f.TextTarget.Value - f.Pos;
            // 0.16 is 0.4 squared. Within 0.4 of the spot the fish is snapped 5 times per second,
            // farther out 0.5.
            float pull = tt.LengthSquared() < 0.16f ? 5f : 0.5f;
            f.Pos += tt * MathF.Min(1f, dt * pull);
        }

        // Uses the floor sampled before the move as a final hard floor.
        f.Pos.Y = MathF.Max(f.Pos.Y, floor + 0.05f);

        // --- animation state ---
        // bend = -yawRate / speed · L · 0.55: the body leads into the turn.
        float wantBend = Math.Clamp(-f.YawRate / MathF.Max(f.Speed, 0.08f) * f.Len * 0.55f, -0.55f, 0.55f);
        // Example: yaw rate 2 at speed 1 with Len 0.3 asks for a bend of -0.33.
        f.Bend += (wantBend - f.Bend) * MathF.Min(1f, dt * 3.5f);
        // bank: lean with the filtered yaw rate
        float wantBank = Math.Clamp(f.YawRate * 0.22f, -0.45f, 0.45f);
        f.Bank += (wantBank - f.Bank) * MathF.Min(1f, dt * 3f);
        Vector3 lateral = Vector3.Normalize(Vector3.Cross(f.Fwd, Vector3.UnitY) + new Vector3(0, 0, 1e-5f));
        Vector3 up = Vector3.Normalize(Vector3.Cross(lateral, f.Fwd));
        // Builds an up vector square to the heading, then rolls it by the bank angle around the
        // heading.
        f.Up = Vector3.Normalize(up * MathF.Cos(f.Bank) + lateral * MathF.Sin(f.Bank));

        // --- the tail: beats faster with relative speed and with turning ---
        float speedRatio = f.Speed / MathF.Max(f.Cruise * SpeedMul, 0.02f);
        // At cruise with no turning this gives 1.0. Sprinting and turning raise it.
        float wantedTail = 0.35f + 0.65f * MathF.Min(speedRatio, 2.2f) + MathF.Min(MathF.Abs(f.YawRate), 3f) * 0.2f;
        f.TailRate += (wantedTail - f.TailRate) * MathF.Min(1f, dt * 2f);
        f.Phase += dt * MathF.PI * 2f * f.TailHz * f.TailRate;
        // Subtracting whole cycles keeps sine-based tail motion unchanged while keeping the float
        // small.
        if (f.Phase > 1000f) f.Phase -= 100 * MathF.PI * 2f;
    }

    /// <summary>
    /// Returns the target when it is within maxAngle. Otherwise it rotates by exactly maxAngle,
    /// using Y as the axis when the two vectors are parallel or opposite.
    /// </summary>
    static Vector3 RotateToward(Vector3 from, Vector3 to, float maxAngle)
    {
        float angle = MathF.Acos(Math.Clamp(Vector3.Dot(from, to), -1f, 1f));
        if (angle <= maxAngle || angle < 1e-5f) return to;
        Vector3 axis = Vector3.Cross(from, to);
        if (axis.LengthSquared() < 1e-8f) axis = Vector3.UnitY;
        axis = Vector3.Normalize(axis);
        var q = Quaternion.CreateFromAxisAngle(axis, maxAngle);
        return Vector3.Normalize(Vector3.Transform(from, q));
    }

    /// <summary>
    /// Rejects NaN and infinity in any component.
    /// </summary>
    static bool Finite(Vector3 v) => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);

    /// <summary>Validate the sim state, then write the GPU instance. Non-finite or
    /// runaway state would spoil the instance buffer, so such a fish is sent home.</summary>
    public void Write(SpeciesDef sp, Fish f, ref FishInstance inst)
    {
        if (!Finite(f.Pos) || !Finite(f.Fwd) || !Finite(f.Up) || f.Pos.LengthSquared() > 1e4f || !float.IsFinite(f.Bend))
        {
            // Falls back to Home if set and finite, else to a fixed point.
            f.Pos = f.Home != Vector3.Zero && Finite(f.Home) ? f.Home : new Vector3(0f, 2f, 4f);
            f.Fwd = Vector3.UnitX; f.Up = Vector3.UnitY; f.Bend = 0f; f.Vel = Vector3.UnitX * f.Cruise; f.Speed = f.Cruise; f.YawRate = 0f;
        }
        f.Bend = Math.Clamp(f.Bend, -3f, 3f);

        // debug: every fish faces the camera
        if (Reef.Engine.Options.Debug.Contains("facecam"))
        {
            // Turns every fish toward a fixed point and makes Up square to that direction.
            var faced = Vector3.Normalize(new Vector3(0f, 1.2f, -2.7f) - f.Pos);
            if (Finite(faced))
            {
                f.Fwd = faced;
                f.Up = Vector3.Normalize(Vector3.UnitY - faced * faced.Y);
            }
        }

        float s = f.Speed / MathF.Max(f.Cruise * SpeedMul, 0.02f);
        // At cruise (s = 1) the amplitude is 1.15 times TailAmp, plus a little for body bend.
        float tailAmt = sp.TailAmp * (0.55f + 0.6f * MathF.Min(s, 1.8f)) + MathF.Abs(f.Bend) * 0.03f;

        inst.Pos = f.Pos; inst.Len = f.Len; inst.Fwd = f.Fwd; inst.Bend = f.Bend;
        inst.Up = f.Up; inst.Phase = f.Phase;
        inst.P0 = new Vector4(tailAmt, sp.Waves, sp.NightGlow, sp.Iridescence);
        // P1 = (variant, headAmp, fade, tintLerp). Variant: 0 = tail-only, 1 = paddle, 2 = manta.
        inst.P1 = new Vector4(sp.Manta ? 2 : (sp.Paddle ? 1 : 0), 1, f.Fade, sp.TintLerp);
        inst.Tint = sp.Tint;
    }

}
