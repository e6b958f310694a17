/*
 * Runs occasional visits to the scene. A countdown, reset from the frequency setting, picks one
 * enabled event once no visitor is active. Trigger then either sets the school's swirl for a bait
 * ball, sometimes adding a shark, or calls Spawn. Spawn lays control points from beyond one side
 * of the rig to beyond the other, and BuildPath turns them into a sampled spline with cumulative
 * distances. Each Update advances every visitor's distance, samples its position with PathAt,
 * steers, bends and banks its Fish body, and publishes it as a threat to the school. Init must run
 * before any event fires, because spawning reads the rig and reef layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Reef.Content;

namespace Reef.World;

// documentary chapters: baitball, or a slow visitor cutting across.
public sealed class Events
{
    /// <summary>
    /// Visitor.Species and Fish.Species hold indices into this list, so its order must not change
    /// while visitors are active.
    /// </summary>
    public readonly List<SpeciesDef> VisitorSpecies;
    /// <summary>
    /// Visitors still on their pass; Update removes each one once it has travelled its whole path.
    /// </summary>
    public readonly List<Visitor> Active = new();
    readonly Random _rnd;
    /// <summary>
    /// Seconds until the next event roll. It counts down only while events are on, and the first
    /// roll comes 45 to 105 seconds after construction.
    /// </summary>
    float _next;
    Rig _rig;
    ReefLayout _reef;

    /// <summary>
    /// One pass across the scene: the smoothed path, its cumulative distances, and the Fish body
    /// that Update drives along them.
    /// </summary>
    public sealed class Visitor
    {
        public string Id = "";
        public int Species;
        public Vector3 From, To;
        public Vector3[] Path = Array.Empty<Vector3>();
        /// <summary>
        /// Dist[i] is the arc length from Path[0] to Path[i]. PathAt binary-searches it, so it must
        /// be ascending and as long as Path.
        /// </summary>
        public float[] Dist = Array.Empty<float>();
        public float T, Duration, Weave, Seed;
        public float S;          // distance travelled along path
        public float Speed;
        public float Burst;      // shark burst envelope
        /// <summary>
        /// Seconds until the shark's next burst; Update counts it down.
        /// </summary>
        public float NextBurst;
        public Fish Body = new();
    }

    public Events(List<SpeciesDef> visitors, int seed)
    {
        VisitorSpecies = visitors;
        _rnd = new Random(seed);
        _next = 45f + (float)_rnd.NextDouble() * 60f;
    }

    /// <summary>
    /// Uniform float in [a, b) drawn from the seeded generator.
    /// </summary>
    float R(float a, float b) => a + (b - a) * (float)_rnd.NextDouble();

    /// <summary>
    /// Clearing Active drops visitors whose paths were laid out against an earlier rig or reef.
    /// </summary>
    public void Init(Rig rig, ReefLayout reef)
    {
        _rig = rig;
        _reef = reef;
        Active.Clear();
    }

    /// <summary>
    /// Raised with the event id at the start of Trigger, before any visitor is spawned.
    /// </summary>
    public event Action<string> Started;

    /// <summary>
    /// Id of the most recently triggered event; Update never resets it.
    /// </summary>
    public string Current;

    /// <summary>
    /// Rebuilds school.Threats from scratch on each call, so the school only sees visitors that are
    /// still active.
    /// </summary>
    public void Update(float dt, float time, School school, ReefSettings s)
    {
        if (s.Events != EventFrequency.Off)
        {
            _next -= dt;
            // A new event waits for an empty scene. If the timer runs out while a visitor is
            // crossing, it stays at or below zero and fires on the first frame after the last
            // visitor leaves.
            if (_next <= 0 && Active.Count == 0)
            {
                var pool = new List<string>();
                if (s.EventTurtle) pool.Add("turtle");
                if (s.EventManta) pool.Add("manta");
                if (s.EventShark) pool.Add("shark");
                if (s.EventWhale) pool.Add("whale");
                // The bait ball is offered only when silverside are in the school and enabled,
                // since it sets the swirl for that species.
                if (s.EventBaitBall && school.Species.Any(x => x.Id == "silverside") &&
                    s.SpeciesEnabled("silverside")) pool.Add("baitball");
                // With every event disabled nothing fires, but the timer is still reset below.
                if (pool.Count > 0) Trigger(pool[_rnd.Next(pool.Count)], time, school);
                // Rare waits 5 to 10 minutes, Frequent 60 to 140 seconds, and any other setting
                // 150 to 320 seconds.
                _next = s.Events switch
                {
                    EventFrequency.Rare => R(5f * 60, 10f * 60),
                    EventFrequency.Frequent => R(60f, 140f),
                    _ => R(150f, 320f),
                };
            }
        }

        // active visitors
        // own list of moving threats for the school's contagion
        school.Threats.Clear();
        // Iterates backwards so that RemoveAt(i) doesn't skip the following visitor.
        for (int i = Active.Count - 1; i >= 0; i--)
        {
            var v = Active[i];
            var sp = VisitorSpecies[v.Species];
            // speed profile
            float speed = 1f;
            switch (v.Id)
            {
                case "shark":
                    // burst-and-coast: explosive accel, gliding cruise, speed varies hugely along the pass
                    v.NextBurst -= dt;
                    if (v.NextBurst <= 0)
                    {
                        v.Burst = 1f;
                        v.NextBurst = R(4f, 9f);
                    }
                    v.Burst = MathF.Max(0f, v.Burst - dt * 0.6f);
                    // Burst falls from 1 to 0 in about 1.7 s. Squared, it gives a multiplier near
                    // 2.1 just after a burst, easing back to the 0.8 cruise, with a sway of ±0.1.
                    speed = 0.8f + v.Burst * v.Burst * 1.3f + 0.1f * MathF.Sin(time * 0.7f + v.Seed);
                    break;
                case "turtle":
                    float beat = MathF.Sin(time * 1.4f + v.Seed);
                    // Only the positive half of the sine counts. Speed therefore holds at 0.65 for
                    // half of each cycle and peaks at 1.2, like a stroke followed by a glide.
                    speed = 0.65f + 0.55f * MathF.Pow(MathF.Max(0f, beat), 2f);
                    break;
                case "manta":
                    // Mantas swing between 0.65 and 1.05. Any other id, such as whale, keeps a
                    // constant 1.
                    speed = 0.85f + 0.2f * MathF.Sin(time * 0.5f + v.Seed);
                    break;
            }
            v.S += v.Speed * speed * dt;
            float total = v.Dist.Length > 0 ? v.Dist[^1] : 1f;
            // The 0.01 floor avoids dividing by zero on a path of zero length.
            v.T = Math.Clamp(v.S / MathF.Max(total, 0.01f), 0f, 1f);
            // Removal happens before the body moves, so a finished visitor adds no threat on its
            // last frame.
            if (v.T >= 1f) { Active.RemoveAt(i); continue; }
            var f = v.Body;
            var pos = PathAt(v, v.S);
            // pure pursuit: head along the velocity that takes us to pos
            var vel = (pos - f.Pos) / MathF.Max(dt, 1e-4f);
            // Skips steering while the body sits at the origin or barely moves, because vel then
            // gives no usable direction.
            if (f.Pos != Vector3.Zero && vel.LengthSquared() > 1e-6f)
            {
                var prev = f.Fwd;
                var want = Vector3.Normalize(vel);
                // Eases the heading toward the travel direction at about 2.5 per second instead of
                // snapping, so the body swings through corners.
                var next = Vector3.Normalize(Vector3.Lerp(f.Fwd, want, MathF.Min(1f, dt * 2.5f)));
                var a = Vector3.Normalize(new Vector3(prev.X, 0, prev.Z) + new Vector3(1e-5f, 0, 0));
                var b = Vector3.Normalize(new Vector3(next.X, 0, next.Z) + new Vector3(1e-5f, 0, 0));
                // Signed horizontal turn angle per second. The tiny X offset keeps Normalize
                // defined for a vertical heading. Example: 0.05 rad in a 1/60 s step gives 3
                // rad/s, right at the clamp.
                float yaw = MathF.Atan2(Vector3.Cross(a, b).Y, Vector3.Dot(a, b)) / MathF.Max(dt, 1e-4f);
                f.YawRate += (Math.Clamp(yaw, -3f, 3f) - f.YawRate) * MathF.Min(1f, dt * 3f);
                f.Fwd = next;
                f.Speed = vel.Length();
            }
            f.Pos = pos;
            // body lag (drag): bend grows with yaw rate, trails off when straightening
            float bendTarget = Math.Clamp(-(f.YawRate / MathF.Max(f.Speed, 0.1f)) * f.Len * (sp.Manta ? 0.3f : 0.5f), -0.4f, 0.4f);
            f.Bend += (bendTarget - f.Bend) * MathF.Min(1f, dt * 3f);
            // live bank: lean into the turn
            {
                // fl is the horizontal side vector; the tiny Z offset keeps it normalizable when
                // Fwd is vertical.
                var fl = Vector3.Normalize(Vector3.Cross(f.Fwd, Vector3.UnitY) + new Vector3(0, 0, 1e-5f));
                var up = Vector3.Normalize(Vector3.Cross(fl, f.Fwd));
                // Mantas roll harder, 0.8 rad per rad/s of yaw against 0.45, capped at 0.6 rad
                // either way.
                float roll = Math.Clamp(f.YawRate * (sp.Manta ? 0.8f : 0.45f), -0.6f, 0.6f);
                // Rotates the level up vector about Fwd by the roll angle.
                f.Up = Vector3.Normalize(up * MathF.Cos(roll) + fl * MathF.Sin(roll));
            }
            // Tail frequency runs from 0.6 times TailHz at multiplier 0 to 1.7 times at 2.2 and
            // above.
            f.Phase += dt * MathF.PI * 2f * sp.TailHz * (0.6f + 0.5f * MathF.Min(speed, 2.2f));
            // gentle fade in/out
            f.Fade = MathF.Min(1f, MathF.Min(v.T, 1f - v.T) * 12f);
            // visitors are threats to the school, classed by size
            float threatRadius = v.Id switch { "shark" => 4.5f, "turtle" => 1.6f, "manta" => 2.6f, _ => 0f };
            // Whales map to radius 0 and add no threat. The shark passes 1.6 as the third
            // argument, against 0.6 for the others.
            if (threatRadius > 0) school.Threats.Add(new Threat(f.Pos, threatRadius, v.Id == "shark" ? 1.6f : 0.6f));
        }
    }

    /// <summary>
    /// An id with no matching visitor species reaches Spawn and is ignored there, although Current
    /// and Started still record it.
    /// </summary>
    public void Trigger(string id, float time, School school)
    {
        Current = id;
        Started?.Invoke(id);
        // dir is +1 or -1 and sets the direction of travel along X.
        float dir = _rnd.Next(2) == 0 ? 1f : -1f;
        if (id == "baitball")
        {
            float z = R(4f, 7f);
            // The bait ball sits at z 4 to 7, within 60% of HalfWidthAt(z, 0) on either side.
            float x = R(-_rig.HalfWidthAt(z, 0f) * 0.6f, _rig.HalfWidthAt(z, 0f) * 0.6f);
            school.SwirlSpecies = "silverside";
            // The centre stays 1.6 below the surface and never goes above 3.0.
            school.SwirlCentre = new Vector3(x, MathF.Min(_reef.SurfaceY - 1.6f, 3.0f), z);
            school.SwirlRadius = 1.1f;
            school.SwirlUntil = time + 55f;
            // Half of the bait balls also bring a shark.
            if (_rnd.NextDouble() < 0.5) Spawn("shark", dir, time);
            return;
        }
        Spawn(id, dir, time);
    }

    /// <summary>
    /// Samples each span 24 times. The first and last points only shape the tangents, so the curve
    /// runs from p[1] to p[^2]. Example: 6 points give 3 spans, 72 samples plus p[4], 73 in all.
    /// </summary>
    static void BuildPath(Visitor v, List<Vector3> p)
    {
        var smooth = new List<Vector3>();
        const int segments = 24;
        for (int i = 1; i < p.Count - 2; i++)
            for (int k = 0; k < segments; k++)
            {
                float t = k / (float)segments;
                smooth.Add(CatmullRom(p[i - 1], p[i], p[i + 1], p[i + 2], t));
            }
        // Sampling stops short of t = 1, so the curve's end point is appended here.
        smooth.Add(p[p.Count - 2]);
        v.Path = smooth.ToArray();
        v.Dist = new float[smooth.Count];
        // Cumulative arc length; Dist[0] stays 0.
        for (int i = 1; i < smooth.Count; i++)
            v.Dist[i] = v.Dist[i - 1] + Vector3.Distance(smooth[i], smooth[i - 1]);
    }

    /// <summary>
    /// Uniform Catmull-Rom segment: it passes through b at t = 0 and c at t = 1.
    /// </summary>
    static Vector3 CatmullRom(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float t)
    {
        float t2 = t * t, t3 = t2 * t;
        return 0.5f * ((2 * b) + (c - a) * t + (2 * a - 5 * b + 4 * c - d) * t2 + (3 * b - a - 3 * c + d) * t3);
    }

    /// <summary>
    /// Clamps distances past the end to the last point and interpolates linearly between the two
    /// bracketing samples.
    /// </summary>
    static Vector3 PathAt(Visitor v, float s)
    {
        if (v.Path.Length == 0) return v.From;
        if (s <= 0) return v.Path[0];
        int i = Array.BinarySearch(v.Dist, s);
        if (i >= 0) return v.Path[i];
        // The complement gives the first index whose distance exceeds s. It is at least 1 here
        // because Dist[0] is 0 and s is positive.
        i = ~i;
        if (i >= v.Path.Length) return v.Path[^1];
        float a = v.Dist[i - 1], b = v.Dist[i];
        // The 1e-5 floor covers repeated samples with zero spacing.
        return Vector3.Lerp(v.Path[i - 1], v.Path[i], (s - a) / MathF.Max(b - a, 1e-5f));
    }

    /// <summary>
    /// Builds the route: a lead-in pair beyond one edge, n interior waypoints across the width, and
    /// a lead-out pair beyond the other edge.
    /// </summary>
    void Spawn(string id, float dir, float time)
    {
        int sp = VisitorSpecies.FindIndex(x => x.Id == id);
        if (sp < 0) return;
        var def = VisitorSpecies[sp];
        // Any other id, such as whale, passes much farther back, at 26 to 34.
        float passZ = id switch
        {
            "turtle" => R(2.2f, 5f),
            "manta" => R(4f, 8f),
            "shark" => R(4.5f, 9f),
            _ => R(26f, 34f),
        };
        float passY = id switch
        {
            "turtle" => R(1.4f, 3.2f),
            "manta" => R(2.6f, 3.8f),
            "shark" => R(1.2f, 3f),
            _ => R(3f, 5f),
        };
        float lenScale = id switch
        {
            "shark" => 1.86f, "turtle" => 1.9375f, "manta" => 2.0149999f, _ => 1f,
        };
        float len = def.Length * lenScale * R(0.9f, 1.1f);
        // offEnd is the half width at passZ, padded by 0.8 of the body length plus 1.5.
        float offEnd = _rig.HalfWidthAt(passZ, len * 0.8f + 1.5f);
        // Whales get one interior waypoint; the others get 2 to 4.
        int n = id == "whale" ? 1 : _rnd.Next(2, 5);
        // The first point only guides the tangent, 2.0 beyond the entry point where the spline
        // begins.
        var pts = new List<Vector3> { new Vector3(-offEnd * dir - dir * 2.0f, passY, passZ), new Vector3(-offEnd * dir, passY, passZ) };
        float minz = id switch { "turtle" => 1.8f, "manta" => 3.2f, "shark" => 3f, _ => passZ - 3 };
        float maxz = id switch { "turtle" => 6f, "manta" => 9f, "shark" => 10f, _ => passZ + 3 };
        for (int i = 1; i <= n; i++)
        {
            float f = i / (float)(n + 1);
            float z = R(minz, maxz);
            float hw = _rig.HalfWidthAt(z, 0f) * 0.85f;
            // Waypoint i sits at fraction i/(n+1) across, from -hw to +hw in the travel direction,
            // jittered by up to 0.6. Example: n = 3 and dir = 1 give roughly -0.5hw, 0 and 0.5hw.
            float x = (-1 + 2 * f) * hw * dir + R(-0.6f, 0.6f);
            float floor = _reef.Floor(x, z);
            // Keeps the body 0.6 plus 15% of its length above the floor and 0.8 below the surface.
            // Where the floor rises too near the surface (the whale's far pass), the surface bound wins.
            float y = Math.Clamp(passY + R(-1.2f, 1.2f), MathF.Min(floor + 0.6f + len * 0.15f, _reef.SurfaceY - 0.8f), _reef.SurfaceY - 0.8f);
            pts.Add(new Vector3(x, y, z));
        }
        // Keeps the exit depth inside the same z range as the waypoints.
        float endz = Math.Clamp(passZ + R(-2, 2), minz, maxz);
        float endx = _rig.HalfWidthAt(endz, len * 0.8f + 1.5f) * dir;
        pts.Add(new Vector3(endx, passY + R(-0.6f, 0.6f), endz));
        pts.Add(new Vector3(endx + dir * 2.0f, passY, endz));
        // From and To are the spline's real ends, pts[1] and pts[^2].
        var v = new Visitor { Id = id, Species = sp, Seed = R(0, 6.28f), From = pts[1], To = pts[^2], Weave = 0f, Speed = def.Speed * R(0.85f, 1.1f), NextBurst = R(2f, 6f) };
        BuildPath(v, pts);
        // Arc length over base speed, the crossing time at profile multiplier 1; Update does not
        // read it.
        v.Duration = v.Dist[^1] / v.Speed;
        // Starting Fwd along X in the travel direction gives Update a heading to turn from on the
        // first frame.
        v.Body = new Fish { Species = sp, Len = len, Pos = PathAt(v, 0), Fwd = new Vector3(dir, 0, 0), Up = Vector3.UnitY, Phase = R(0, 6.28f), Cruise = def.Speed };
        Active.Add(v);
    }
}
