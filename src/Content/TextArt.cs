using System.Numerics;
using SkiaSharp;

namespace Reef.Content;

/// <summary>Renders text into a mask with per-letter spacing: crisp glyph coverage in one
/// channel and a pre-blurred glow in another, so the glow is baked into the pixels.</summary>
public static class TextArt
{
    /// <param name="letterSpacing">fraction of font size added per glyph</param>
    public static RawImage Render(string text, string family, float pxHeight,
        float glowRadius = 0.18f, float letterSpacing = 0.02f, int maxWidth = 16384)
    {
        // Blank input becomes one space so the measuring and sizing below always have a line to
        // work on.
        text = string.IsNullOrWhiteSpace(text) ? " " : text;
        // "\r" is removed first so CRLF text does not leave stray carriage returns in each line.
        string[] lines = text.Replace("\r", "").Split('\n');

        using var tf = Face(family, false);
        using var font = new SKFont(tf, pxHeight) { Edging = SKFontEdging.Antialias, Subpixel = true };
        using var paint = new SKPaint { IsAntialias = true, Color = SKColors.White };
        float row = pxHeight * 1.18f;
        // The glow margin is padded on every side. Example: 100 px with a 0.18 radius gives a 53
        // px margin.
        float glow = pxHeight * (0.35f + glowRadius), spacing = pxHeight * letterSpacing;

        // Spacing is added between glyphs only, hence Length - 1; an empty line measures 0.
        float measure(string l) => l.Length == 0 ? 0 : font.MeasureText(l) + spacing * (l.Length - 1);
        float maxLine = lines.Max(measure);
        // Lines wider than maxWidth are clipped, because the width is capped but the text is still
        // centred on W.
        int W = Math.Min(maxWidth, (int)MathF.Ceiling(maxLine + glow * 2));
        int H = (int)MathF.Ceiling(row * lines.Length + glow * 2 - (row - pxHeight));
        W = Math.Max(4, W); H = Math.Max(4, H);

        // 1) crisp white text on transparent
        using var crisp = new SKBitmap(new SKImageInfo(W, H, SKColorType.Rgba8888, SKAlphaType.Premul));
        using (var c = new SKCanvas(crisp))
        {
            c.Clear(SKColors.Transparent);
            for (int l = 0; l < lines.Length; l++)
            {
                var line = lines[l];
                // Each line is centred on its own measured width; the first baseline sits at 0.8
                // of the font height below the glow margin.
                float x = (W - measure(line)) / 2, y = glow + pxHeight * 0.8f + l * row;
                foreach (char ch in line)
                {
                    string s = ch.ToString();
                    // Glyphs are drawn one at a time so letterSpacing can be inserted; pair
                    // kerning between letters is lost.
                    c.DrawText(s, x, y, font, paint);
                    x += font.MeasureText(s) + spacing;
                }
            }
        }

        // 2) blurred copy of the same pixels as the glow layer
        using var glowBmp = new SKBitmap(new SKImageInfo(W, H, SKColorType.Rgba8888, SKAlphaType.Premul));
        using (var c = new SKCanvas(glowBmp))
        using (var g = new SKPaint { ImageFilter = SKImageFilter.CreateBlur(pxHeight * glowRadius, pxHeight * glowRadius) })
        { c.Clear(SKColors.Transparent); c.DrawBitmap(crisp, 0, 0, g); }

        // 3) pack text and glow into separate channels
        var crispRaw = RawImage.FromSk(crisp);
        var glowRaw = RawImage.FromSk(glowBmp);
        var px = new byte[W * H * 4];
        for (int i = 0; i < W * H; i++)
        {
            // R = text, G = glow (shader reads both), B/A unused
            px[i * 4 + 2] = crispRaw.Bgra[i * 4 + 3];                    // R: text coverage
            // The glow is boosted by 1.6 to make up for the blur spreading coverage thin, and
            // clamped to 255 to stay in byte range.
            px[i * 4 + 1] = (byte)Math.Min(255, glowRaw.Bgra[i * 4 + 3] * 1.6f);
            // Alpha is forced opaque, so consumers must read coverage from R and G, not from A.
            px[i * 4 + 0] = 0; px[i * 4 + 3] = 255;
        }
        return new RawImage(px, W, H);
    }

    /// <summary>Farthest-point sampling of the glyph ink: takes a grid sweep of ink, then
    /// repeatedly picks the ink point farthest from everything already chosen - distances are
    /// measured in the panel's aspect, so the points land evenly over the glyphs.</summary>
    public static List<Vector2> SamplePoints(RawImage mask, int count, int seed = 1)
    {
        var pts = new List<Vector2>();
        var ink = new List<Vector2>();
        // The step is chosen for about 20k samples. Example: 2000x500 is 1M pixels, /20000 = 50,
        // sqrt gives a step of 7.
        int step = Math.Max(1, (int)MathF.Sqrt(mask.W * mask.H / 20000f));
        for (int y = 0; y < mask.H; y += step)
            for (int x = 0; x < mask.W; x += step)
                if (mask.Bgra[(y * mask.W + x) * 4 + 2] > 140)
                    ink.Add(new Vector2(x / (float)mask.W, y / (float)mask.H));
        // No ink means an empty result, even when count > 0.
        if (ink.Count == 0) return pts;
        var rnd = new Random(seed);
        float aspect = mask.W / (float)mask.H;
        // The seed only picks the starting point; given the same mask and seed, the output is
        // fixed.
        pts.Add(ink[rnd.Next(ink.Count)]);
        // mind holds each ink sample's squared distance to its nearest chosen point, updated only
        // against the newest pick. That keeps each round at O(ink).
        var mind = new float[ink.Count];
        mind.AsSpan().Fill(float.MaxValue);
        // The result is capped at the number of ink samples. A count of 0 or less still returns
        // the single seed point.
        for (int n = 1; n < Math.Min(count, ink.Count); n++)
        {
            var last = pts[^1];
            int best = 0; float bestD = -1;
            for (int i = 0; i < ink.Count; i++)
            {
                // X is scaled by the aspect ratio because the coordinates are normalised 0..1 on
                // both axes.
                var d = ink[i] - last; d.X *= aspect;
                float d2 = d.LengthSquared();
                if (d2 < mind[i]) mind[i] = d2;
                if (mind[i] > bestD) { bestD = mind[i]; best = i; }
            }
            pts.Add(ink[best]);
        }
        return pts;
    }

    private static SKTypeface Face(string family, bool bold)
    {
        var style = bold ? SKFontStyle.Bold : SKFontStyle.Normal;
        // Segoe UI Semibold etc. arrive as full family names; style goes via the weight enum.
        var tf = SKTypeface.FromFamilyName(family, style);
        // If the face found has a different family (a substitute), the lookup is retried with the
        // style words stripped from the name.
        if (tf == null || (!tf.FamilyName.Equals(family) && !family.StartsWith(tf.FamilyName)))
        {
            var weight = family.Contains("Semibold") ? SKFontStyleWeight.SemiBold
                       : family.Contains("Light") ? SKFontStyleWeight.Light
                       : bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal;
            // Names such as "Segoe UI Semibold" become "Segoe UI" plus an explicit SemiBold
            // weight.
            string plain = family.Replace(" Semibold", "").Replace(" Light", "").Replace(" Bold", "");
            tf = SKTypeface.FromFamilyName(plain, weight, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright)
                 ?? SKTypeface.Default;
        }
        return tf;
    }
}
