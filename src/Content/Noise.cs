using System.Numerics;

namespace Reef.Content;

/// <summary>Seeded value noise and its fractal sums, all in 0..1.</summary>
public static class Noise
{
    static float Hash(int x, int y, int z, int seed)
    {
        unchecked
        {
            uint h = (uint)(x * 374761393 + y * 668265263 + z * 1440662683 + seed * 1274126177);
            h = (h ^ (h >> 13)) * 3266489917u;
            return ((h ^ (h >> 16)) & 0xffffff) / 16777215f;
        }
    }

    /// <summary>Lattice values blended with a smoothstep along each axis.</summary>
    static float Value(Vector3 p, int seed)
    {
        int x = (int)MathF.Floor(p.X), y = (int)MathF.Floor(p.Y), z = (int)MathF.Floor(p.Z);
        float fx = p.X - x, fy = p.Y - y, fz = p.Z - z;
        fx = fx * fx * (3 - 2 * fx); fy = fy * fy * (3 - 2 * fy); fz = fz * fz * (3 - 2 * fz);
        float Lerp(float a, float b, float t) => a + (b - a) * t;
        float Row(int j, int k) => Lerp(Hash(x, y + j, z + k, seed), Hash(x + 1, y + j, z + k, seed), fx);
        return Lerp(Lerp(Row(0, 0), Row(1, 0), fy), Lerp(Row(0, 1), Row(1, 1), fy), fz);
    }

    /// <summary>Octaves at doubling frequency and halving weight, divided by the total weight.</summary>
    public static float Fbm3(Vector3 p, int octaves, int seed)
    {
        float sum = 0, amp = 1, total = 0;
        for (int o = 0; o < octaves; o++, amp *= 0.5f, p *= 2f)
        {
            sum += Value(p, seed + o * 101) * amp;
            total += amp;
        }
        return sum / total;
    }

    public static float Fbm2(float x, float y, int octaves, int seed) => Fbm3(new Vector3(x, y, 0), octaves, seed);
}
