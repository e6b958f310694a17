/*
 * Turns the configured message into screen overlays, world-space text quads, a one-off bubble
 * burst, a sand imprint and fish targets, and adds clock, stats and signature overlays beside
 * them. Init must run before Update, since it stores the settings, rig and layout and splits the
 * message into lines. Each Update call clears and refills Overlays and Floating and advances a
 * two-phase timer: _cycleT counts down while waiting, then _showT counts up to ShowLength while a
 * line is shown. Starting a show builds a closed path through the glyph's sample points, FlowFish
 * moves the chosen fish along it, and ReleaseFish clears their targets when the show ends. Text
 * aspect ratios are cached in a static dictionary shared by every instance; the clock and stats
 * images are re-rendered only when their key strings change.
 */
using System.Numerics;
using Reef.Content;
using Reef.Engine;
using SkiaSharp;

namespace Reef.World;

/// <summary>Builds the text, clock, stats and signature overlays, and steers fish along
/// the shape of the current text.</summary>
public sealed class TextFx
{
    /// <summary>
    /// Screen-space items in output pixels, emptied and rebuilt on each Update call, so they are
    /// only complete after Update returns.
    /// </summary>
    public readonly List<OverlayItem> Overlays = new();
    /// <summary>
    /// World-space text quads, also emptied at the start of each Update call.
    /// </summary>
    public readonly List<FloatingText> Floating = new();

    /// <summary>
    /// Trimmed, non-blank message lines; with RotateLines off this holds a single entry that joins
    /// them with newlines.
    /// </summary>
    private string[] _lines = Array.Empty<string>();
    /// <summary>
    /// Seconds left before the next show starts; it only counts down while _showT is negative.
    /// </summary>
    private float _cycleT = 8f;
    /// <summary>
    /// A negative value means no show is running; otherwise it holds the seconds elapsed since the
    /// show began.
    /// </summary>
    private float _showT = -1f;
    private const float ShowLength = 22f;
    /// <summary>
    /// Indices into school.Fish, kept parallel to _fishU by position k.
    /// </summary>
    private readonly List<int> _formingFish = new();
    /// <summary>
    /// Limits the bubble burst to one per show; it is reset when a show starts.
    /// </summary>
    private bool _bubblesDone;
    private string _clockText = "";

    public int OutW, OutH;
    private RawImage? _statsImg;
    private RawImage? _clockImg;
    /// <summary>
    /// Path-index units per second, set so that a fish covers about 0.14 world units per second
    /// along the text part of the path.
    /// </summary>
    private float _textRate;
    public string[] StatsLines = Array.Empty<string>();
    /// <summary>
    /// Keys of the last rendered stats and clock images; an image is re-rendered only when its key
    /// differs.
    /// </summary>
    private string _statsKey = "", _clockKey = "";

    // The path the formed text traces.
    private Vector3[] _textPath = Array.Empty<Vector3>();

    /// <summary>The path index where the text ends and the fish head back to its start.</summary>
    private int _arcStart = int.MaxValue;

    // Measured aspect ratios, cached per text and font.
    private static readonly Dictionary<string, float> _aspects = new();

    /// <summary>Each fish's place along _textPath, advanced with time rather than toward
    /// a fixed point — so the word drifts across instead of hanging still.</summary>
    private readonly List<float> _fishU = new();

    /// <summary>The sand that spells the text, for the terrain shader to darken.</summary>
    public string? SandKey;
    /// <summary>
    /// Deferred render of the sand raster. SandKey and SandMake keep their last values after sand
    /// is turned off; only SandStrength drops to 0.
    /// </summary>
    public Func<RawImage>? SandMake;
    /// <summary>
    /// Packs X = centre x, Y = forward distance, Z = half width, W = half height.
    /// </summary>
    public Vector4 SandRect;
    public float SandStrength;

    /// <summary>
    /// Assigned in Init; calling Update before Init dereferences null.
    /// </summary>
    private ReefSettings _s = null!;
    private Rig _rig = null!;
    private ReefLayout _reef = null!;

    /// <summary>
    /// The modulo lets _line keep counting up while still selecting a valid entry; an empty list
    /// yields "", which keeps the show timer idle.
    /// </summary>
    private string Current => _lines.Length == 0 ? "" : _lines[_line % _lines.Length];
    private int _line;

    public void Init(ReefSettings s, Rig rig, ReefLayout reef, int outW, int outH)
    {
        _s = s;
        _rig = rig;
        _reef = reef;
        OutW = outW;
        OutH = outH;
        // Removes CR, splits on LF, trims each line and drops blank ones; a null message gives an
        // empty list.
        _lines = (s.Text.Message ?? "").Replace("\r", "").Split('\n')
            .Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
        // A book of lines cycles them; one paragraph is a single beat.
        if (!s.Text.RotateLines && _lines.Length > 0) _lines = new[] { string.Join("\n", _lines) };
        _line = 0;
        // Overrides the field's initial 8, so the first show starts about 6 s after Init rather
        // than after CycleMinutes.
        _cycleT = 6f;
        _showT = -1f;
    }

    /// <summary>
    /// Parses the colour with SkiaSharp, falls back to white, and converts each sRGB channel to
    /// linear; for example, 128 gives c ≈ 0.502, and ((0.502 + 0.055) / 1.055)^2.4 ≈ 0.216.
    /// </summary>
    private static Vector3 Hex(string h)
    {
        static float ToLinear(byte v)
        {
            float c = v / 255f;
            return c <= 0.04045f ? c / 12.92f : MathF.Pow((c + 0.055f) / 1.055f, 2.4f);
        }
        if (!SKColor.TryParse(h, out var col)) col = SKColors.White;
        return new Vector3(ToLinear(col.Red), ToLinear(col.Green), ToLinear(col.Blue));
    }

    private IEnumerable<View> TargetViews(TextPlacement p)
    {
        // Sorting by left edge makes Left, Right and the default pick follow horizontal order; the
        // default takes index Count / 2, so three views give the middle one and two views give the
        // right one.
        var views = _rig.Views.OrderBy(v => v.OutputPixels.Left).ToList();
        // With no views nothing is yielded, so callers that use .First() need at least one view.
        if (views.Count == 0) yield break;
        switch (p)
        {
            case TextPlacement.EveryMonitor:
                foreach (var v in views) yield return v;
                break;
            case TextPlacement.Left:
                yield return views[0];
                break;
            case TextPlacement.Right:
                yield return views[views.Count - 1];
                break;
            default:
                yield return views[views.Count / 2];
                break;
        }
    }

    /// <summary>The world point on the ray through (ndcX, ndcY) of a view, at depth z.</summary>
    private Vector3 WorldAt(View v, float ndcX, float ndcY, float z)
    {
        // Unprojects the same NDC point at depth 0 and depth 1 and divides by W to get two world
        // points on the ray.
        var near = Vector4.Transform(new Vector4(ndcX, ndcY, 0f, 1f), v.InvViewProj);
        var far = Vector4.Transform(new Vector4(ndcX, ndcY, 1f, 1f), v.InvViewProj);
        var origin = new Vector3(near.X, near.Y, near.Z) / near.W;
        var dir = Vector3.Normalize(new Vector3(far.X, far.Y, far.Z) / far.W - origin);
        // Solves origin.Z + dir.Z * along = z, so z is a world Z plane, not a distance along the
        // ray.
        float along = (z - origin.Z) / dir.Z;
        return origin + dir * along;
    }

    // ----- Update ------------------------------------------------------------

    public void Update(float dt, float time, School school, Particles parts)
    {
        var t = _s.Text;
        Overlays.Clear();
        Floating.Clear();

        var color = Hex(t.Color);
        var msg = Current;
        // When no text feature is on, the show timer stays frozen.
        bool enabled = t.Floating || t.FishSchool || t.Bubbles || t.Glass || t.Marquee || t.Sand;

        if (msg.Length > 0 && enabled)
        {
            if (_showT < 0)
            {
                _cycleT -= dt;
                if (_cycleT <= 0)
                {
                    _showT = 0;
                    _bubblesDone = false;
                    // The show runs even if StartFishText bails out early, for example when there
                    // are too few fish; then no fish are steered.
                    StartFishText(school, msg);
                }
            }
            else
            {
                _showT += dt;
                if (_showT > ShowLength)
                {
                    _showT = -1;
                    // The next wait is CycleMinutes long, so 2 minutes gives 120 s.
                    _cycleT = t.CycleMinutes * 60f;
                    ReleaseFish(school);
                    // Incremented after the release so that the next show uses the next line.
                    _line++;
                }
            }
        }

        // With no forming fish, FlowFish's loop does nothing.
        if (_showT >= 0) FlowFish(school, dt);

        // Ramps over 3 s at each end: _showT 1.5 gives 0.5, 10 gives 1, and 20.5 gives (22 − 20.5)
        // / 3 = 0.5.
        float fade = _showT < 0 ? 0 : MathF.Min(1f, MathF.Min(_showT / 3f, (ShowLength - _showT) / 3f));
        const float depth = 2.6f;

        // ---- text ------------------------------------------------------------
        if (msg.Length > 0)
        {
            // The key identifies the raster for whoever caches it, and make renders it only when
            // called.
            var key = $"txt|{msg}|{t.FontFamily}";
            var make = () => TextArt.Render(msg, t.FontFamily, 220f, 0.18f, 0.02f);
            float aspect = MeasureAspect(msg, t.FontFamily);

            if (t.Floating && fade > 0)
            {
                foreach (var v in TargetViews(t.Placement))
                {
                    // VerticalPosition 0 maps to ndcY 1 (top), 0.5 maps to 0, and 1 maps to −1
                    // (bottom).
                    float ndcY = 1f - 2f * t.VerticalPosition;
                    var centre = WorldAt(v, 0f, ndcY, depth);
                    float h = 0.55f * t.Size;
                    Floating.Add(new FloatingText
                    {
                        Key = key, Make = make, Centre = centre,
                        Height = h, Width = h * aspect,
                        Opacity = fade, Color = color,
                    });
                }
            }

            if (t.Bubbles && _showT >= 0 && !_bubblesDone)
            {
                _bubblesDone = true;
                var v = TargetViews(t.Placement).First();
                var centre = WorldAt(v, 0f, 1f - 2f * t.VerticalPosition, depth + 0.4f);
                float h = 0.6f * t.Size;
                float w = h * aspect;
                var raster = TextArt.Render(msg, t.FontFamily, 120f, 0.1f, 0.02f);
                // Sample points are in 0..1 raster space; Y is flipped so that raster rows map to
                // world up, and each point becomes a bubble at the text's scale.
                foreach (var p in TextArt.SamplePoints(raster, 700, 3))
                    parts.EmitBubble(centre + new Vector3((p.X - 0.5f) * w, (0.5f - p.Y) * h, 0),
                        0.007f + 0.004f * (float)Random.Shared.NextDouble(), 7);
            }

            if (t.Glass)
            {
                // Each monitor gets its own word, centred on it.
                foreach (var v in TargetViews(t.Placement))
                {
                    // SpanAll uses the whole canvas, so one word is centred across all monitors.
                    var r = t.Placement == TextPlacement.SpanAll ? CanvasRect() : v.OutputPixels;
                    // The height is 12 % of the rect height times Size, so 1080 px at Size 1 gives
                    // 129.6 px; the rect is centred horizontally, with its vertical centre at
                    // VerticalPosition.
                    float h = r.Height * 0.12f * t.Size;
                    float w = h * aspect;
                    Overlays.Add(new OverlayItem
                    {
                        Key = key + "|glass",
                        Make = () => TextArt.Render(msg, t.FontFamily, 220f, 0.08f, 0.02f),
                        Style = OverlayStyle.Glass,
                        Rect = new RectangleF(r.Left + (r.Width - w) / 2f, r.Top + r.Height * t.VerticalPosition - h / 2f, w, h),
                        Color = color, Opacity = 0.9f,
                    });
                }
            }

            if (t.Marquee)
            {
                var r = CanvasRect();
                // Capped at 160 px so that tall canvases do not get an oversized strip.
                float h = MathF.Min(r.Height * 0.08f * t.Size, 160f);
                // Newlines become a bullet separator, so a multi-line message scrolls as one
                // strip.
                string flat = msg.Replace("\n", "   •   ");
                float w = h * MeasureAspect(flat, t.FontFamily);
                // 110 px/s on a 1080-px-tall canvas, scaled in proportion to the height.
                float speed = 110f * (r.Height / 1080f);
                float span = r.Width + w;
                // The left edge slides from r.Right to r.Left − w, then wraps; with a width of
                // 1920 and w = 800, span is 2720, and at time * speed = 2720 it jumps back to the
                // right edge.
                float left = r.Right - (time * speed % span);
                Overlays.Add(new OverlayItem
                {
                    Key = $"marq|{flat}|{t.FontFamily}",
                    Make = () => TextArt.Render(flat, t.FontFamily, 160f, 0.25f, 0.02f),
                    Style = OverlayStyle.Glow,
                    Rect = new RectangleF(left, r.Top + r.Height * 0.86f - h / 2f, w, h),
                    Color = color, Opacity = 0.95f,
                });
            }

            if (t.Sand)
            {
                var v = TargetViews(t.Placement).First();
                float dist = 1.6f;
                // Places the imprint 1.6 units ahead, low in the view at ndcY −0.75.
                var centre = WorldAt(v, 0f, -0.75f, dist);
                // The half width is 3.2 × Size, capped at 1.6 times the view's half width at that
                // distance.
                float halfW = MathF.Min(3.2f * t.Size, _rig.HalfWidthAt(dist) * 1.6f);
                SandKey = $"sand|{msg}|{t.FontFamily}";
                SandMake = () => TextArt.Render(msg, t.FontFamily, 200f, 0.06f, 0.02f);
                SandRect = new Vector4(centre.X, dist, halfW, halfW / aspect);
                SandStrength = 1f;
            }
            else SandStrength = 0f;
        }
        else SandStrength = 0f;

        // ---- clock -----------------------------------------------------------
        if (t.Clock || t.Date)
        {
            var now = DateTime.Now;
            // "h:mm" gives a 12-hour time without a leading zero.
            string timeStr = t.Clock ? now.ToString(t.Clock24h ? "HH:mm" : "h:mm") : "";
            string ap = t.Clock && !t.Clock24h ? now.ToString("tt") : "";
            // The seconds take the second slot when enabled; otherwise the AM/PM designator takes
            // it, and both are empty when the clock is off.
            string second = t.Clock && t.ClockSeconds ? now.ToString("ss")
                          : ap;
            string dateStr = t.Date ? (t.ClockDateFormat switch
            {
                ClockDateFormat.Short => now.ToString("ddd, MMM d"),
                ClockDateFormat.Numeric => now.ToString("yyyy-MM-dd"),
                _ => now.ToString("dddd, MMMM d"),
            }) : "";

            var look = t.ClockStyle switch
            {
                ClockStyle.Glass => ClockArt.Look.Card,
                ClockStyle.Floating => ClockArt.Look.Glow,
                ClockStyle.Minimal => ClockArt.Look.Minimal,
                ClockStyle.Bold => ClockArt.Look.Bold,
                _ => ClockArt.Look.Modern,
            };
            bool right = t.ClockCorner is ClockCorner.TopRight or ClockCorner.BottomRight;
            // The key includes the formatted time and date, so the image is re-rendered about once
            // a minute, or once a second with seconds shown, and whenever a style setting changes.
            string key = $"clock|{timeStr}|{second}|{dateStr}|{t.ClockFont}|{t.ClockColor}|{look}|{right}";
            if (key != _clockKey || _clockImg == null)
            {
                var c = SKColor.TryParse(t.ClockColor, out var cc) ? cc : SKColors.White;
                _clockImg = ClockArt.Render(timeStr, second, dateStr, t.ClockFont, c, look, right);
                _clockKey = key;
            }
            var img = _clockImg;
            float clockAspect = (float)img.W / img.H;
            foreach (var v in TargetViews(t.ClockPlacement))
            {
                var r = t.ClockPlacement == TextPlacement.SpanAll ? CanvasRect() : v.OutputPixels;
                // The height is 17 % of the rect for clock plus date, 13 % for the clock alone and
                // 7 % for the date alone; for example, 1080 px with both at size 1 gives 183.6 px,
                // and Minimal scales that by 0.7.
                float clockH = r.Height * (t.Date && t.Clock ? 0.17f : t.Clock ? 0.13f : 0.07f)
                              * Math.Clamp(t.ClockSize, 0.4f, 2.5f)
                              * (look == ClockArt.Look.Minimal ? 0.7f : 1f);
                float clockW = clockH * clockAspect;
                float marginX = r.Width * 0.02f, marginY = r.Height * 0.035f;
                float x = t.ClockCorner switch
                {
                    ClockCorner.TopLeft or ClockCorner.BottomLeft => r.Left + marginX,
                    ClockCorner.TopCenter or ClockCorner.Center => r.Left + (r.Width - clockW) / 2f,
                    _ => r.Right - clockW - marginX,
                };
                // Bottom corners sit an extra 3 % of the height above the bottom margin.
                float y = t.ClockCorner switch
                {
                    ClockCorner.BottomLeft or ClockCorner.BottomRight
                        => r.Bottom - clockH - marginY - r.Height * 0.03f,
                    ClockCorner.Center => r.Top + (r.Height - clockH) / 2f,
                    _ => r.Top + marginY,
                };
                // Make returns the image captured above rather than re-rendering it.
                Overlays.Add(new OverlayItem
                {
                    Key = key, Make = () => img, Style = OverlayStyle.Image,
                    Rect = new RectangleF(x, y, clockW, clockH), Color = Vector3.One,
                    Opacity = Math.Clamp(t.ClockOpacity, 0.1f, 1f),
                });
            }
        }

        // ---- stats -----------------------------------------------------------
        if (StatsLines.Length > 0)
        {
            string key = "clock|stats|" + string.Join("|", StatsLines);
            // Anchors to the left-most view, with ties broken by the top edge.
            var r = _rig.Views.OrderBy(v => v.OutputPixels.Left).ThenBy(v => v.OutputPixels.Top)
                .First().OutputPixels;
            // The font size is the view height / 62, clamped to 12–30 px, so 1080 px gives about
            // 17.4 px; the panel is drawn at its native pixel size, inset by one font size.
            float fontPx = Math.Clamp(r.Height / 62f, 12f, 30f);
            if (key != _statsKey || _statsImg == null) { _statsImg = StatsArt.Render(StatsLines, fontPx); _statsKey = key; }
            var si = _statsImg;
            Overlays.Add(new OverlayItem
            {
                Key = key, Make = () => si, Style = OverlayStyle.Image,
                Rect = new RectangleF(r.Left + fontPx, r.Top + fontPx, si.W, si.H),
                Color = Vector3.One, Opacity = 1f,
            });
        }

        // ---- signature -------------------------------------------------------
        {
            // Anchors to the view whose right edge is furthest right.
            var r = _rig.Views.OrderBy(v => v.OutputPixels.Right).Last().OutputPixels;
            // The height is at least 14 px, otherwise 2.2 % of the view height; the item is pinned
            // to the bottom-right with small margins.
            float h = MathF.Max(14f, r.Height * 0.022f);
            float w = h * MeasureAspect("Created by Example Studio", "Segoe UI");
            Overlays.Add(new OverlayItem
            {
                Key = "sig",
                Make = () => TextArt.Render("Created by Example Studio", "Segoe UI", 96f, 0.12f, 0.06f),
                Style = OverlayStyle.Crisp,
                Rect = new RectangleF(r.Right - w - r.Width * 0.015f, r.Bottom - h - r.Height * 0.018f, w, h),
                Color = new Vector3(0.85f, 0.93f, 0.95f), Opacity = 0.42f,
            });
        }
    }

    private RECT CanvasRect()
    {
        // Starts from inverted extremes so that the first view sets each edge; with no views those
        // extremes are returned unchanged.
        var c = new RECT { Left = int.MaxValue, Top = int.MaxValue, Right = int.MinValue, Bottom = int.MinValue };
        foreach (var v in _rig.Views)
        {
            c.Left = Math.Min(c.Left, v.OutputPixels.Left);
            c.Top = Math.Min(c.Top, v.OutputPixels.Top);
            c.Right = Math.Max(c.Right, v.OutputPixels.Right);
            c.Bottom = Math.Max(c.Bottom, v.OutputPixels.Bottom);
        }
        return c;
    }

    private static float MeasureAspect(string text, string font)
    {
        string key = text + "|" + font;
        // The cache is static and never evicted, so each distinct text and font pair is rendered
        // once at 64 px for the lifetime of the process.
        if (_aspects.TryGetValue(key, out float a)) return a;
        var r = TextArt.Render(text, font, 64f, 0.18f, 0.02f);
        a = (float)r.W / r.H;
        _aspects[key] = a;
        return a;
    }

    private void StartFishText(School school, string msg)
    {
        if (!_s.Text.FishSchool) return;
        // Takes schooling species no longer than 0.20 and flattens every member index from their
        // groups.
        var schoolers = school.Groups.Where(g => school.Species[g.Species].Behavior == Behavior.School
                                              && school.Species[g.Species].Length <= 0.20f)
                                 .SelectMany(g => g.Members).ToList();
        // Fewer than 30 such fish leaves the text unformed.
        if (schoolers.Count < 30) return;

        var v = TargetViews(_s.Text.Placement).First();
        float dist = 2.9f;
        var centre = WorldAt(v, 0f, 1f - 2f * _s.Text.VerticalPosition, dist);
        var raster = TextArt.Render(msg, _s.Text.FontFamily, 120f, 0.05f, 0.02f);
        float h = 1.1f * _s.Text.Size;
        float w = h * raster.W / raster.H;
        // Limits the text to 1.85 times the half width, which is 92.5 % of the view width at that
        // distance.
        float maxW = _rig.HalfWidthAt(dist) * 1.85f;
        // Too wide: both sides shrink, keeping the aspect. Example: h 1.1, w 4.4, maxW 3 gives h
        // 0.75, w 3.
        if (w > maxW) { h *= maxW / w; w = maxW; }

        // Uses four samples per fish, clamped to 200–1400: 100 fish give 400 samples, and 500 fish
        // give 1400 (2000 clamped).
        var points = TextArt.SamplePoints(raster, Math.Clamp(schoolers.Count * 4, 200, 1400), 5)
            .Select(p => centre + new Vector3((p.X - 0.5f) * w, (0.5f - p.Y) * h, 0)).ToList();

        // The sampled glyph points, routed into one walk from the left-most point.
        var path = OrderAsPath(points);
        // Aborts before _textPath and _arcStart change.
        if (path.Count < 4) return;

        float step = 0;
        for (int i = 1; i < path.Count; i++) step += Vector3.Distance(path[i], path[i - 1]);
        // Average spacing between consecutive path points, later used to size the arc and the
        // speed.
        step /= Math.Max(1, path.Count - 1);

        // Indices 0.._arcStart are the text itself; past that the path arcs back to
        // its start.
        var full = new List<Vector3>(path);
        _arcStart = path.Count;
        var last = path[^1]; var first = path[0];
        var gap = Vector3.Distance(last, first) * 1.15f;
        // At least 4 steps; the loop adds only the arcSteps − 1 interior points, because the path
        // already holds both endpoints.
        int arcSteps = Math.Max(4, (int)(gap / MathF.Max(step, 0.005f)));
        for (int i = 1; i < arcSteps; i++)
        {
            float t = (float)i / arcSteps;
            float lift = MathF.Sin(t * MathF.PI);
            // The sine lift peaks mid-arc, raising by 0.6h and pushing 1.2 units in Z; the
            // constant 0.15h keeps even the ends slightly above the line.
            full.Add(Vector3.Lerp(last, first, t) + new Vector3(0, lift * h * 0.6f + h * 0.15f, lift * 1.2f));
        }
        _textPath = full.ToArray();

        _textRate = 0.14f / MathF.Max(step, 0.005f);

        // Start from where they are, in order.
        var leftToRight = schoolers.OrderBy(i => school.Fish[i].Pos.X).ToList();
        _formingFish.Clear(); _fishU.Clear();
        for (int k = 0; k < leftToRight.Count; k++)
        {
            // Spreads the fish evenly over the text part only: 40 fish on 400 text points start 10
            // indices apart, in order of their X.
            float u = (float)k / leftToRight.Count * Math.Min(_arcStart, _textPath.Length);
            _formingFish.Add(leftToRight[k]);
            _fishU.Add(u);
            school.Fish[leftToRight[k]].TextTarget = PathPoint(u);
        }
    }

    private Vector3 PathPoint(float u)
    {
        int n = _textPath.Length;
        // Wraps u into [0, n) for negative input too: with n = 100, u = −0.5 becomes 99.5, halfway
        // between points 99 and 0.
        u %= n; if (u < 0) u += n;
        int i = (int)u;
        // Lerp, not Catmull-Rom: the path here is short and tightly sampled, and
        // Catmull-Rom bulges through its controls — on a stroke it rounds the turns
        // into wide loops and pulls the lettering apart from the fish that trail it.
        return Vector3.Lerp(_textPath[i], _textPath[(i + 1) % n], u - i);
    }

    /// <summary>Moves each forming fish along the path; the return arc is taken faster.</summary>
    private void FlowFish(School school, float dt)
    {
        if (_textPath.Length < 2) return;
        for (int k = 0; k < _formingFish.Count; k++)
        {
            int i = _formingFish[k];
            // Skips indices that no longer exist in the school.
            if (i >= school.Fish.Count) continue;
            float u = _fishU[k] % _textPath.Length;
            // The phase is decided from the wrapped position; on the return arc a fish moves five
            // times faster.
            _fishU[k] += _textRate * dt * (u >= _arcStart ? 5f : 1f);

            var target = PathPoint(_fishU[k]);
            school.Fish[i].TextTarget = target;
            // The vector to the point three indices ahead gives the direction of travel along the
            // path.
            school.Fish[i].TextAhead = PathPoint(_fishU[k] + 3f) - target;
        }
    }

    /// <summary>Arranges glyph points into one walk through them: start at the left-most,
    /// repeatedly step to the nearest point not yet visited. Leftward steps cost more,
    /// so the walk tends to sweep the word from left to right.</summary>
    private static List<Vector3> OrderAsPath(List<Vector3> pts)
    {
        var result = new List<Vector3>();
        if (pts.Count == 0) return result;
        var used = new bool[pts.Count];
        int cur = 0;
        // Starts from the point with the smallest X.
        for (int i = 1; i < pts.Count; i++) if (pts[i].X < pts[cur].X) cur = i;
        for (int n = 0; n < pts.Count; n++)
        {
            used[cur] = true;
            result.Add(pts[cur]);
            int next = -1; float best = float.MaxValue;
            for (int j = 0; j < pts.Count; j++)
            {
                if (used[j]) continue;
                var d = pts[j] - pts[cur];
                // Squared distance, weighted by 1.6 for leftward steps: a point 1 unit left costs
                // 1.6, so a point 1.2 units right (cost 1.44) wins.
                float cost = d.LengthSquared() * (d.X < 0 ? 1.6f : 1.0f);
                if (cost < best) { best = cost; next = j; }
            }
            // Every point is used, so the walk is complete; the search is quadratic, about 2
            // million checks at 1400 points.
            if (next < 0) break;
            cur = next;
        }
        return result;
    }

    public void ReleaseFish(School school)
    {
        foreach (var i in _formingFish)
            if (i < school.Fish.Count)
            {
                // Clearing the target returns each fish to normal schooling.
                school.Fish[i].TextTarget = null;
                school.Fish[i].TextAhead = Vector3.Zero;
            }
        _formingFish.Clear();
        _fishU.Clear();
    }

    public void ShowNow(School school)
    {
        // While waiting, the next Update starts a show if there is a message and a feature is on;
        // during a show it rewinds to 3 s, where fade is already 1.
        _cycleT = 0;
        if (_showT >= 0) _showT = 3;
    }

    /// <summary>Skip straight to a point in the current show (for previews).</summary>
    public void JumpShow(float seconds) { if (_showT >= 0) _showT = seconds; }
}
