/*
 * Renders a clock readout into a transparent BGRA bitmap and returns its pixels as a RawImage. The
 * readout is a large time string, optional smaller seconds beside it and a date line below. Render
 * chooses typefaces through Face and measures every string with Measure. It sizes the bitmap from
 * those widths plus a padding that depends on the look. Each string is drawn through the local
 * Text helper, which stacks shadow or glow passes under the final fill, all drawn by Draw.
 */
using System.Runtime.InteropServices;
using SkiaSharp;

namespace Reef.Content;

public static class ClockArt
{
    public enum Look { Modern, Bold, Card, Glow, Minimal }

    public static RawImage Render(string time, string seconds, string date,
        string family, SKColor color, Look look, bool alignRight)
    {
        float baseSize = 48f;
        // With the Bold look the weights are forced. Other looks let a weight suffix in the family
        // name override Light and Normal.
        using var tf = Face(family, look == Look.Bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Light, look == Look.Bold);
        using var tfS = Face(family, look == Look.Bold ? SKFontStyleWeight.SemiBold : SKFontStyleWeight.Normal, look == Look.Bold);

        using var big = new SKFont(tf, 200f) { Edging = SKFontEdging.Antialias, Subpixel = true };
        using var secF = new SKFont(tf, 84f) { Edging = SKFontEdging.Antialias, Subpixel = true };
        using var dateF = new SKFont(tfS, baseSize) { Edging = SKFontEdging.Antialias, Subpixel = true };

        // These widths size the bitmap and also set right alignment. The 12 added to the seconds
        // width is the same gap used when placing the seconds.
        float wBig = time.Length > 0 ? Measure(big, time) : 0;
        float wSec = seconds.Length > 0 ? Measure(secF, seconds) + 12 : 0;
        float dateSpacing = baseSize * 0.06f;
        // Draw adds dateSpacing after every character, so the width adds one gap per pair of
        // characters. With baseSize 48 the gap is 2.88, and a 5-character date gains 4 × 2.88 =
        // 11.52.
        float wDate = date.Length > 0 ? Measure(dateF, date) + dateSpacing * Math.Max(0, date.Length - 1) : 0;
        float contentW = MathF.Max(wBig + wSec, wDate);
        // With both time and date present the content height is 204 + 32 + 48 × 1.25 = 296 before
        // padding.
        float contentH = (time.Length > 0 ? 204f : 0) + (time.Length > 0 && date.Length > 0 ? 32f : 0) + (date.Length > 0 ? baseSize * 1.25f : 0);
        float pad = look switch { Look.Card => 72f, Look.Glow => 90f, Look.Minimal => 24f, _ => 60.000004f };
        // The floor of 8 keeps the bitmap valid when every string is empty.
        int w = Math.Max(8, (int)MathF.Ceiling(contentW + pad * 2));
        int h = Math.Max(8, (int)MathF.Ceiling(contentH + pad * 2));

        using var bmp = new SKBitmap(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul));
        using var cv = new SKCanvas(bmp);
        // Blur radius and shadow offset scale with font size. Modern, Bold and Card get a dark
        // shadow shifted down and right. Glow paints the wide blur twice and then a tighter core.
        // Minimal gets only the plain fill.
        void Text(string s, float x, float y, SKFont f, float spacing, SKColor col)
        {
            using var p = new SKPaint { IsAntialias = true, Color = col };
            if (look is Look.Modern or Look.Bold or Look.Card)
            {
                using var sh = new SKPaint { IsAntialias = true, Color = new SKColor(0, 12, 24, (byte)(look == Look.Card ? 90 : 130)), ImageFilter = SKImageFilter.CreateBlur(f.Size * 0.05f, f.Size * 0.05f) };
                Draw(cv, s, x + f.Size * 0.012f, y + f.Size * 0.03f, f, sh, spacing);
            }
            if (look == Look.Glow)
            {
                using var glow = new SKPaint { IsAntialias = true, Color = col.WithAlpha(200), ImageFilter = SKImageFilter.CreateBlur(f.Size * 0.16f, f.Size * 0.16f) };
                using var core = new SKPaint { IsAntialias = true, Color = col.WithAlpha(230), ImageFilter = SKImageFilter.CreateBlur(f.Size * 0.04f, f.Size * 0.04f) };
                Draw(cv, s, x, y, f, glow, spacing); Draw(cv, s, x, y, f, glow, spacing); Draw(cv, s, x, y, f, core, spacing);
            }
            Draw(cv, s, x, y, f, p, spacing);
        }
        cv.Clear(SKColors.Transparent);
        if (look == Look.Card)
        {
            // The card is inset by 35% of the padding. Its shadow is the same rectangle moved down
            // 8.
            var card = new SKRect(pad * 0.35f, pad * 0.35f, w - pad * 0.35f, h - pad * 0.35f);
            using var shadow = new SKPaint { IsAntialias = true, Color = new SKColor(0, 10, 20, 70), ImageFilter = SKImageFilter.CreateBlur(16, 16) };
            cv.DrawRoundRect(new SKRect(card.Left, card.Top + 8, card.Right, card.Bottom + 8), 32, 32, shadow);
            using var bg = new SKPaint { IsAntialias = true, Shader = SKShader.CreateLinearGradient(new SKPoint(0, card.Top), new SKPoint(0, card.Bottom), new[] { new SKColor(20, 46, 62, 120), new SKColor(6, 22, 34, 150) }, SKShaderTileMode.Clamp) };
            cv.DrawRoundRect(card, 32, 32, bg);
            using var edge = new SKPaint { IsAntialias = true, IsStroke = true, StrokeWidth = 2.4f, Color = new SKColor(255, 255, 255, 60) };
            cv.DrawRoundRect(card, 32, 32, edge);
        }

        // Right alignment puts the time and seconds block against the right padding. The date is
        // aligned on its own.
        float x = alignRight ? w - pad - (wBig + wSec) : pad;
        // Text is drawn at a baseline, so y is the time baseline, 172 below the top padding.
        float y = pad + 172f;
        if (time.Length > 0)
        {
            Text(time, x, y, big, 0f, color);
            // The seconds baseline is raised by the seconds font size, 84, so the seconds sit high
            // beside the digits, at 75% of the colour's alpha.
            if (seconds.Length > 0) Text(seconds, x + wBig + 12, y - secF.Size, secF, 0f, color.WithAlpha((byte)(color.Alpha * 0.75f)));
            y += (date.Length > 0 ? 32f : 0) + baseSize * 1.1f;
        }
        else y = pad + baseSize;
        if (date.Length > 0)
        {
            float x2 = alignRight ? w - pad - wDate : pad;
            var dc = new SKColor(color.Red, color.Green, color.Blue, (byte)(color.Alpha * 0.82f));
            Text(date, x2, y, dateF, dateSpacing, dc);
        }
        var px = bmp.GetPixels();
        // Bgra8888 uses 4 bytes per pixel, so w × h × 4 bytes are copied out before the bitmap is
        // disposed.
        var raw = new byte[w * h * 4];
        Marshal.Copy(px, raw, 0, raw.Length);
        return new RawImage(raw, w, h);
    }

    static float Measure(SKFont f, string s) => f.MeasureText(s);
    static void Draw(SKCanvas cv, string s, float x, float y, SKFont f, SKPaint p, float spacing)
    {
        // Spacing only takes effect in the per-character loop, which advances x by each
        // character's measured width plus the spacing.
        if (spacing <= 0) { cv.DrawText(s, x, y, f, p); return; }
        foreach (var ch in s) { var c = ch.ToString(); cv.DrawText(c, x, y, f, p); x += Measure(f, c) + spacing; }
    }
    static SKTypeface Face(string family, SKFontStyleWeight weight, bool forceWeight = false)
    {
        // For example, "Foo Semibold" becomes family "Foo" with SemiBold weight unless forceWeight
        // is set. Semilight names map to Light because "Light" is checked first. A failed lookup
        // falls back to the default typeface.
        string fam = family.Replace(" Semibold", "").Replace(" Light", "")
                           .Replace(" Bold", "").Replace(" Semilight", "");
        if (fam != family && !forceWeight)
            weight = family.Contains("Light") ? SKFontStyleWeight.Light : family.Contains("Semibold") ? SKFontStyleWeight.SemiBold : family.Contains("Bold") ? SKFontStyleWeight.Bold : weight;
        return SKTypeface.FromFamilyName(fam, weight, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright) ?? SKTypeface.Default;
    }
}
