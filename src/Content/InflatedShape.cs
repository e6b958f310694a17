using System.Numerics;

namespace Reef.Content;

/// Fish: centred, length 1 along +x (the picture's right, where the head is). Decor: standing on
/// y = 0, centred in x, the larger side 1.
public enum InflateMode { Fish, Decor }

public struct InflateOptions
{
    /// Half-thickness at the deepest point as a share of the largest inscribed radius.
    public float Girth;
    /// Thin parts (distance to the edge below this share of the largest) stay this thin.
    public float FinThickness;
    public InflateMode Mode;
}

/// A silhouette's alpha inflated into a closed body: half-thickness grows with the distance to
/// the edge, and front and back surfaces meet at z = 0 on the outline.
public sealed class InflatedShape
{
    readonly int _w, _h, _x0, _y0, _cw, _ch;
    readonly bool[] _in;
    readonly float[] _half;   // half-thickness per pixel, in pixels
    readonly float _r;        // largest distance to the edge
    readonly InflateOptions _o;
    /// Centroid row of the silhouette, from the top of its bounding box; H is that box's height
    /// and Aspect its height over width.
    public float CenterY { get; }
    public float H { get; }
    public float Aspect { get; }

    InflatedShape(byte[] bgra, int w, int h, InflateOptions o)
    {
        _w = w; _h = h; _o = o; _in = new bool[w * h];
        int x0 = w, y0 = h, x1 = -1, y1 = -1; double sy = 0; int n = 0;
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
            if (_in[y * w + x] = bgra[(y * w + x) * 4 + 3] >= 128)
            { x0 = Math.Min(x0, x); x1 = Math.Max(x1, x); y0 = Math.Min(y0, y); y1 = Math.Max(y1, y); sy += y + .5; n++; }
        _half = new float[w * h];
        if (n == 0) { _cw = w; _ch = h; H = h; CenterY = h / 2f; Aspect = h / (float)w; return; }
        _x0 = x0; _y0 = y0; _cw = x1 - x0 + 1; _ch = y1 - y0 + 1;
        H = _ch; CenterY = (float)(sy / n) - y0; Aspect = _ch / (float)_cw;
        // Chamfer distance (1, √2) to the nearest outside pixel; the picture's border counts as outside.
        var d = new float[w * h];
        float D(int x, int y) => x < 0 || y < 0 || x >= w || y >= h ? 0 : d[y * w + x];
        for (int i = 0; i < d.Length; i++) d[i] = _in[i] ? float.MaxValue : 0;
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) if (_in[y * w + x])
            d[y * w + x] = Math.Min(Math.Min(D(x - 1, y), D(x, y - 1)) + 1, Math.Min(D(x - 1, y - 1), D(x + 1, y - 1)) + 1.4142f);
        for (int y = h - 1; y >= 0; y--) for (int x = w - 1; x >= 0; x--) if (_in[y * w + x])
            d[y * w + x] = Math.Min(d[y * w + x], Math.Min(Math.Min(D(x + 1, y), D(x, y + 1)) + 1, Math.Min(D(x + 1, y + 1), D(x - 1, y + 1)) + 1.4142f));
        _r = d.Max();
        float ft = Math.Clamp(o.FinThickness, 0, .95f);
        // Below ft the thin parts rise only to ft; above it the body swells on a quarter ellipse to 1.
        for (int i = 0; i < d.Length; i++)
        {
            float t = d[i] / _r;
            t = t < ft ? ft * MathF.Sqrt(t / ft) : ft + (1 - ft) * MathF.Sqrt(MathF.Max(0, 1 - MathF.Pow((1 - t) / (1 - ft), 2)));
            _half[i] = o.Girth * _r * t;
        }
    }

    public static InflatedShape Build(byte[] bgra, int w, int h, InflateOptions o) => new(bgra, w, h, o);

    /// One mesh with `columns` cells across the silhouette (rows to match). A cell is solid when any
    /// pixel in it is; the texture's alpha trims the outline. u runs along x, v along y.
    public MeshData ToMesh(int columns, InflateMode? mode = null)
    {
        var md = new MeshData();
        if (_r <= 0) return md;
        int cols = Math.Max(1, columns), rows = Math.Max(1, (int)MathF.Round(cols * Aspect));
        float cx = _cw / (float)cols, cy = _ch / (float)rows;
        var solid = new bool[cols * rows];
        for (int j = 0; j < rows; j++) for (int i = 0; i < cols; i++)
        {
            int px0 = _x0 + (int)(i * cx), px1 = _x0 + (int)MathF.Ceiling((i + 1) * cx), py0 = _y0 + (int)(j * cy), py1 = _y0 + (int)MathF.Ceiling((j + 1) * cy);
            for (int y = py0; y < Math.Min(py1, _h) && !solid[j * cols + i]; y++)
                for (int x = px0; x < Math.Min(px1, _w); x++) if (_in[y * _w + x]) { solid[j * cols + i] = true; break; }
        }
        bool S(int i, int j) => i >= 0 && j >= 0 && i < cols && j < rows && solid[j * cols + i];
        bool decor = (mode ?? _o.Mode) == InflateMode.Decor;
        float s = decor ? 1f / Math.Max(_cw, _ch) : 1f / _cw, oy = decor ? _ch : _ch / 2f;
        // Corner (i, j) on side k (0 front, 1 back); corners on the outline are one vertex for both sides.
        var idx = new uint[2, cols + 1, rows + 1];
        uint V(int i, int j, int k)
        {
            if (idx[k, i, j] != 0) return idx[k, i, j] - 1;
            bool edge = !(S(i - 1, j - 1) && S(i, j - 1) && S(i - 1, j) && S(i, j));
            if (edge && k == 1) return V(i, j, 0);
            float px = _x0 + i * cx, py = _y0 + j * cy;
            int sx = Math.Min((int)px, _w - 1), sy = Math.Min((int)py, _h - 1);
            float half = edge ? 0 : _half[sy * _w + sx], z = k == 0 ? half : -half;
            var p = new Vector3((px - _x0 - _cw / 2f) * s, (oy - (py - _y0)) * s, z * s);
            uint v = md.Add(new Vertex(p, new Vector3(0, 0, k == 0 ? 1 : -1), new Vector2(px / _w, py / _h), Vector4.One,
                new Vector4(1 - (py - _y0) / _ch, half / (_o.Girth * _r + 1e-6f), 0, 0)));
            idx[k, i, j] = v + 1;
            if (edge) idx[1, i, j] = v + 1;
            return v;
        }
        for (int j = 0; j < rows; j++) for (int i = 0; i < cols; i++) if (solid[j * cols + i])
        {
            md.Tri(V(i, j, 0), V(i, j + 1, 0), V(i + 1, j, 0)); md.Tri(V(i + 1, j, 0), V(i, j + 1, 0), V(i + 1, j + 1, 0));
            md.Tri(V(i, j, 1), V(i + 1, j, 1), V(i, j + 1, 1)); md.Tri(V(i + 1, j, 1), V(i + 1, j + 1, 1), V(i, j + 1, 1));
        }
        md.RecalcNormals();
        return md;
    }
}
