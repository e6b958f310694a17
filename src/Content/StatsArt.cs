using System.Runtime.InteropServices;
using SkiaSharp;

namespace Reef.Content;

/// <summary>Stats text on a dark translucent plaque; the first line is drawn brighter than
/// the rest. The pixel buffer is premultiplied.</summary>
public static class StatsArt
{
    public static RawImage Render(string[] lines, float px)
    {
        // If the Consolas lookup returns null, the default face is used, so the plaque still
        // renders.
        using var tf = SKTypeface.FromFamilyName("Consolas") ?? SKTypeface.Default;
        using var font = new SKFont(tf, px) { Edging = SKFontEdging.Antialias, Subpixel = true };
        using var head = new SKPaint { IsAntialias = true, Color = new SKColor(225, 245, 250) };
        using var body = new SKPaint { IsAntialias = true, Color = new SKColor(150, 205, 215) };
        float row = px * 1.3f, pad = px * 0.7f;
        // The width is measured with the font both paints draw with, so head and body lines measure
        // the same.
        float w = 0; foreach (var l in lines) w = MathF.Max(w, font.MeasureText(l));
        // The last row needs only px of height, not a full row, so (row - px) is taken back off.
        // Example: px 20, 3 lines gives row 26, pad 14, H = 78 + 28 - 6 = 100.
        int W = (int)MathF.Ceiling(w + pad * 2), H = (int)MathF.Ceiling(row * lines.Length + pad * 2 - (row - px));
        // The 8-pixel floor keeps the bitmap valid when the lines are empty or px is tiny.
        using var bmp = new SKBitmap(new SKImageInfo(Math.Max(8, W), Math.Max(8, H), SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var c = new SKCanvas(bmp))
        {
            c.Clear(SKColors.Transparent);
            using var plaque = new SKPaint { Color = new SKColor(4, 16, 24, 175), IsAntialias = true };
            c.DrawRoundRect(new SKRect(0, 0, W, H), px * 0.5f, px * 0.5f, plaque);
            for (int i = 0; i < lines.Length; i++)
                c.DrawText(lines[i], pad, pad + px * 0.85f + i * row, font, i == 0 ? head : body);
        }
        // The copy assumes tightly packed rows of Width * 4 bytes in BGRA order, premultiplied.
        var px8 = new byte[bmp.Width * bmp.Height * 4];
        Marshal.Copy(bmp.GetPixels(), px8, 0, px8.Length);
        return new RawImage(px8, bmp.Width, bmp.Height);
    }
}
