using System.Numerics;
using Reef.Engine;
using Reef.Particles;

namespace Reef.World;

/// <summary>
/// Marine snow, bubbles (from the reef's vents and from bubble text) and fish food, written
/// each step into <see cref="Gpu"/> for the renderer.
/// </summary>
public sealed class Particles
{
    struct Bubble { public Vector3 Pos; public float Size, Age, Life, Rise; }

    public readonly List<Pellet> Food = new();
    public ParticleGpu[] Gpu = new ParticleGpu[1024];
    public int Count;
    readonly Random _rnd;
    readonly List<Bubble> _bubbles = new();
    Vector4[] _snow = Array.Empty<Vector4>();   // xyz position, w the floor under it
    float _time, _ventT;
    Rig _rig;
    ReefLayout _reef;
    ReefSettings _s;

    public Particles(int seed) => _rnd = new Random(seed);

    float R(float a, float b) => a + (b - a) * (float)_rnd.NextDouble();

    public void Init(Rig rig, ReefLayout reef, ReefSettings s)
    {
        _rig = rig; _reef = reef; _s = s;
        _bubbles.Clear(); Food.Clear();
        // about 60 flakes per unit of half width mid-tank
        _snow = new Vector4[(int)(60 * rig.HalfWidthAt(8f))];
        for (int i = 0; i < _snow.Length; i++) _snow[i] = Flake(R(0f, reef.SurfaceY));
    }

    Vector4 Flake(float y)
    {
        float z = R(0.3f, 16f), hw = _rig.HalfWidthAt(z), x = R(-hw, hw);
        return new Vector4(x, y, z, _reef.Floor(x, z));
    }

    /// <summary>One bubble of bubble text: it holds its place, rises slowly and fades out over its life.</summary>
    public void EmitBubble(Vector3 pos, float size, float life)
        => _bubbles.Add(new Bubble { Pos = pos, Size = size, Life = life, Rise = R(0.03f, 0.06f) });

    /// <summary>A pinch of food, dropped from above the surface over the front of the tank.</summary>
    public void Feed()
    {
        float z = R(1.5f, 4f), hw = _rig.HalfWidthAt(z) * 0.6f;
        var spot = new Vector3(R(-hw, hw), _reef.SurfaceY + 0.6f, z);
        for (int i = 0; i < 14; i++)
            Food.Add(new Pellet { Pos = spot + new Vector3(R(-0.25f, 0.25f), R(0f, 0.3f), R(-0.2f, 0.2f)), Lead = i == 0 });
    }

    public void Update(float dt, School school)
    {
        _time += dt;
        float surface = _reef.SurfaceY;

        // vents: a stream of small bubbles, a few a second from each
        if (_s.Bubbles)
            for (_ventT += dt; _ventT > 0.12f; _ventT -= 0.12f)
                foreach (var v in _reef.BubbleVents)
                    if (_rnd.NextDouble() < 0.5)
                        _bubbles.Add(new Bubble { Pos = v + new Vector3(R(-0.05f, 0.05f), 0f, R(-0.05f, 0.05f)), Size = R(0.008f, 0.022f), Life = 60f, Rise = R(0.3f, 0.5f) });
        for (int i = _bubbles.Count - 1; i >= 0; i--)
        {
            var b = _bubbles[i];
            b.Age += dt;
            b.Pos += new Vector3(MathF.Sin(_time * 3f + i) * 0.03f, b.Rise, MathF.Cos(_time * 2.3f + i) * 0.02f) * dt;
            // bubbles pop at the surface or at the end of their life
            if (b.Pos.Y > surface || b.Age > b.Life) _bubbles.RemoveAt(i);
            else _bubbles[i] = b;
        }

        // food: falls through the air, slows and drifts down in the water, dissolves on the floor
        for (int i = Food.Count - 1; i >= 0; i--)
        {
            var p = Food[i];
            if (!p.Wet)
            {
                p.Vel.Y -= 9.8f * dt;
                if (p.Pos.Y + p.Vel.Y * dt < surface)
                {
                    p.Wet = true;
                    if (p.Lead) school.CallToFood(p.Pos);
                }
            }
            else p.Vel += (new Vector3(MathF.Sin(_time + i) * 0.03f, -0.08f, 0f) - p.Vel) * MathF.Min(1f, dt * 3f);
            p.Pos += p.Vel * dt;
            if (p.Pos.Y < _reef.Floor(p.Pos.X, p.Pos.Z)) Food.RemoveAt(i);
        }

        // snow sinks slowly and starts again at the top once it reaches the floor
        if (_s.MarineSnow)
            for (int i = 0; i < _snow.Length; i++)
            {
                _snow[i].Y -= 0.03f * dt;
                if (_snow[i].Y < _snow[i].W) _snow[i] = Flake(surface);
            }

        int n = (_s.MarineSnow ? _snow.Length : 0) + _bubbles.Count + Food.Count;
        if (Gpu.Length < n) Array.Resize(ref Gpu, n + 256);
        Count = 0;
        if (_s.MarineSnow)
            for (int i = 0; i < _snow.Length; i++)
            {
                var f = _snow[i];
                Gpu[Count++] = new ParticleGpu
                {
                    Pos = new Vector3(f.X + MathF.Sin(_time * 0.4f + i) * 0.05f, f.Y, f.Z),
                    Size = 0.008f + (i % 5) * 0.002f, Color = new Vector4(0.75f, 0.8f, 0.75f, 0.45f), Kind = 0,
                };
            }
        foreach (var b in _bubbles)
            Gpu[Count++] = new ParticleGpu
            {
                Pos = b.Pos, Size = b.Size * (1f + 0.1f * b.Age / b.Life),
                Color = new Vector4(0.85f, 0.95f, 1f, 0.7f * Math.Clamp((b.Life - b.Age) / 1.5f, 0f, 1f)), Kind = 1,
            };
        foreach (var p in Food)
            Gpu[Count++] = new ParticleGpu { Pos = p.Pos, Size = 0.012f, Color = new Vector4(0.55f, 0.33f, 0.18f, 1f), Kind = 2 };
    }
}
