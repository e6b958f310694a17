using System.Numerics;
using Reef.Engine;

namespace Reef.World;

/// <summary>
/// The camera: one eye looking into the tank (+z) through one continuous wall of monitors, one
/// View per monitor. The bezels are hidden between the screens, and a curved wall turns the
/// side monitors in about their inner edges.
/// </summary>
public sealed class Rig
{
    public readonly List<View> Views = new();
    /// <summary>The wall's vertical field of view, radians.</summary>
    public float VFov;
    public Vector3 Eye = Home;
    static readonly Vector3 Home = new(0f, 1.2f, -2.7f);
    const float Pitch = 0.08f, Near = 0.1f, Far = 150f;
    readonly ReefSettings _s;
    // per view: its screen's axes before the camera turns; and the corner rays of all views
    readonly List<(Vector3 R, Vector3 U, Vector3 N)> _axes = new();
    readonly List<Vector3> _corners = new();

    public Rig(ReefSettings s) => _s = s;

    public void Build(List<MonitorInfo> monitors, int w, int h, float renderScale)
    {
        Views.Clear(); _axes.Clear(); _corners.Clear();
        VFov = 40f * MathF.PI / 180f * _s.FieldOfView;
        // Each monitor moves apart by one bezel per column of screens left of it and per row above.
        int bezel = _s.BezelPixels;
        var wall = monitors.Select(m =>
        {
            var b = m.Bounds;
            int dx = bezel * monitors.Where(o => o.Bounds.Right <= b.Left).Select(o => o.Bounds.Right).Distinct().Count();
            int dy = bezel * monitors.Where(o => o.Bounds.Bottom <= b.Top).Select(o => o.Bounds.Bottom).Distinct().Count();
            return new RECT { Left = b.Left + dx, Top = b.Top + dy, Right = b.Right + dx, Bottom = b.Bottom + dy };
        }).ToList();
        float top = wall.Min(b => b.Top), bottom = wall.Max(b => b.Bottom);
        float cx = (wall.Min(b => b.Left) + wall.Max(b => b.Right)) / 2f, cy = (top + bottom) / 2f;
        float focal = (bottom - top) / 2f / MathF.Tan(VFov / 2);
        // Curved: past the edges of the middle screen (or the middle seam) the wall folds toward the eye.
        float th = _s.Projection == Projection.Curved ? _s.CurveDegrees * MathF.PI / 180f : 0f;
        var mid = wall.FirstOrDefault(b => b.Left < cx && b.Right > cx);
        float hl = mid.Left - cx, hr = mid.Right - cx;
        if (mid.Width == 0) hl = hr = 0;
        Vector3 P(float x, float y)
        {
            float dx = x - cx, past = dx > hr ? dx - hr : dx < hl ? dx - hl : 0f;
            return new(dx - past + past * MathF.Cos(th), cy - y, focal - MathF.Abs(past) * MathF.Sin(th));
        }
        var turn = Matrix4x4.CreateRotationX(-Pitch);
        for (int i = 0; i < monitors.Count; i++)
        {
            RECT b = monitors[i].Bounds, s = wall[i];
            // the screen's corners seen from the eye: lower left, lower right, upper left, upper right
            Vector3 pa = P(s.Left, s.Bottom), pb = P(s.Right, s.Bottom), pc = P(s.Left, s.Top), pd = P(s.Right, s.Top);
            Vector3 vr = Vector3.Normalize(pb - pa), vu = Vector3.Normalize(pc - pa), vn = Vector3.Normalize(Vector3.Cross(vr, vu));
            // an off-axis frustum through the screen's edges
            float k = Near / Vector3.Dot(pa, vn);
            float l = Vector3.Dot(vr, pa) * k, r = Vector3.Dot(vr, pb) * k, bt = Vector3.Dot(vu, pa) * k, t = Vector3.Dot(vu, pc) * k;
            Views.Add(new View
            {
                Index = i,
                OutputPixels = b,
                Pixels = new RECT
                {
                    Left = (int)MathF.Round(b.Left * renderScale), Top = (int)MathF.Round(b.Top * renderScale),
                    Right = (int)MathF.Round(b.Right * renderScale), Bottom = (int)MathF.Round(b.Bottom * renderScale),
                },
                CanvasUV = new((float)b.Left / w, (float)b.Top / h, (float)b.Right / w, (float)b.Bottom / h),
                Proj = new(2 * Near / (r - l), 0, 0, 0, 0, 2 * Near / (t - bt), 0, 0,
                    (l + r) / (l - r), (t + bt) / (bt - t), Far / (Far - Near), 1, 0, 0, Near * Far / (Near - Far), 0),
                BaseForward = Vector3.TransformNormal(vn, turn),
            });
            _axes.Add((vr, vu, vn));
            foreach (var c in new[] { pa, pb, pc, pd }) _corners.Add(Vector3.TransformNormal(Vector3.Normalize(c), turn));
        }
        Update(0f);
    }

    /// <summary>Sets the view matrices, with the slow sway of CameraDrift when it is on.</summary>
    public void Update(float time)
    {
        float a = _s.CameraDrift ? _s.CameraDriftAmount : 0f;
        Eye = Home + a * new Vector3(0.35f * MathF.Sin(time * 0.043f), 0.12f * MathF.Sin(time * 0.061f + 1f), 0.2f * MathF.Sin(time * 0.037f + 2f));
        var turn = Matrix4x4.CreateRotationX(-Pitch - a * 0.02f * MathF.Sin(time * 0.05f)) * Matrix4x4.CreateRotationY(a * 0.04f * MathF.Sin(time * 0.031f));
        for (int i = 0; i < Views.Count; i++)
        {
            var v = Views[i];
            v.Position = Eye;
            v.Right = Vector3.TransformNormal(_axes[i].R, turn);
            v.Up = Vector3.TransformNormal(_axes[i].U, turn);
            v.Forward = Vector3.TransformNormal(_axes[i].N, turn);
            v.ViewMatrix = Look(Eye, v.Right, v.Up, v.Forward);
            v.ViewProj = v.ViewMatrix * v.Proj;
            Matrix4x4.Invert(v.ViewProj, out v.InvViewProj);
        }
    }

    /// <summary>Half the width of what the wall shows at depth z (world), plus a margin.</summary>
    public float HalfWidthAt(float z, float margin = 0f)
    {
        float hw = 0f;
        foreach (var d in _corners) hw = MathF.Max(hw, MathF.Abs(d.X) * MathF.Max(0f, z - Home.Z) / MathF.Max(d.Z, 0.2f));
        return hw + margin;
    }

    /// <summary>The shadow map's view-projection: an orthographic box around the visible reef, seen from the sun.</summary>
    public Matrix4x4 SunMatrix(Vector3 sunDir)
    {
        float r = MathF.Max(12f, HalfWidthAt(16f));
        var f = -Vector3.Normalize(sunDir);
        var right = Vector3.Normalize(Vector3.Cross(Vector3.UnitZ, f));
        return Look(new Vector3(0f, 1f, 8f) - f * 40f, right, Vector3.Cross(f, right), f)
            * new Matrix4x4(1 / r, 0, 0, 0, 0, 1 / r, 0, 0, 0, 0, 1 / 80f, 0, 0, 0, 0, 1);
    }

    /// <summary>A view matrix from a position and its right, up and forward axes (x right, y up, z ahead).</summary>
    static Matrix4x4 Look(Vector3 eye, Vector3 r, Vector3 u, Vector3 f) => new(
        r.X, u.X, f.X, 0, r.Y, u.Y, f.Y, 0, r.Z, u.Z, f.Z, 0,
        -Vector3.Dot(r, eye), -Vector3.Dot(u, eye), -Vector3.Dot(f, eye), 1);
}
