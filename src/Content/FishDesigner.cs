/*
 * Builds fish sprites from a CustomFish description, plus one fixed manta ray image, by drawing
 * vector shapes with SkiaSharp on a 1024×1024 transparent canvas. Each fish faces right: its tail
 * end is at bodyX0 and its snout at bodyX1. Render first builds the body outline and draws the
 * tail, dorsal, anal and lower pectoral fins, so the body painted next covers their roots. It then
 * clips to the outline for the pattern, scales, flecks, shading and gill, and draws the upper
 * pectoral fin, eye and mouth on top. A Random seeded from CustomFish.Seed feeds the pattern and
 * the flecks, so the same description always yields the same pixels.
 */
using SkiaSharp;

namespace Reef.Content;

/// <summary>
/// Holds ready-made fish descriptions and the drawing code that turns a CustomFish into pixels; it
/// has no state between calls.
/// </summary>
public static class FishDesigner
{
    /// <summary>
    /// All drawing coordinates are absolute pixels in this square; the body limits below are fixed
    /// fractions of W.
    /// </summary>
    private const int W = 1024, H = 1024;

    // ===== Preset species =====
    public static CustomFish Chromis() => new()
    {
        Name = "Chromis",
        Length = .11f, BodyDepth = .42f, Girth = .35f, Snout = .35f, TailShape = 1, TailSize = .55f,
        DorsalHeight = .35f, DorsalLength = .55f, AnalSize = .45f, PectoralSize = .4f,
        BaseColor = "#56C8C8", BellyColor = "#BCEBF0", FinColor = "#6FD0D8",
        PatternColor = "#2E8FB0", Pattern = 6, PatternScale = .5f, Iridescence = .5f, Seed = 11,
    };
    /// <summary>
    /// Pattern 2 with Name "Silverside" also gets the dark back shading in DrawPattern, because
    /// that branch matches on this exact name.
    /// </summary>
    public static CustomFish Silverside() => new()
    {
        Name = "Silverside",
        Length = .10f, BodyDepth = .2f, Girth = .4f, Snout = .6f, TailShape = 1, TailSize = .45f,
        DorsalHeight = .2f, DorsalLength = .25f, AnalSize = .25f, PectoralSize = .3f,
        BaseColor = "#9FB6C4", BellyColor = "#F2F7FA", FinColor = "#C9D8E0",
        PatternColor = "#F4FBFF", Pattern = 2, PatternCount = 1, PatternScale = .35f, Iridescence = .8f, Seed = 21,
        SecondColor = "#3E5F77",
    };
    /// <summary>
    /// Special = 3 selects the swept-back dorsal and anal fins, the longer snout, the tail-end
    /// colour block drawn with SecondColor, and the larger eye set further back.
    /// </summary>
    public static CustomFish MoorishIdol() => new()
    {
        Name = "Moorish Idol",
        Length = .26f, BodyDepth = .95f, Girth = .25f, Snout = .9f, TailShape = 2, TailSize = .5f,
        DorsalHeight = .9f, DorsalLength = .5f, AnalSize = .8f, PectoralSize = .35f,
        BaseColor = "#F4F1E4", BellyColor = "#FFFFFF", FinColor = "#F7D23C",
        PatternColor = "#121212", Pattern = 1, PatternCount = 2, PatternScale = .75f,
        Special = 3, Seed = 31, SecondColor = "#F7D23C",
    };
    /// <summary>
    /// Pattern 8 splits the body colour front to back: SecondColor on the tail half, BaseColor
    /// toward the head.
    /// </summary>
    public static CustomFish RoyalGramma() => new()
    {
        Name = "Royal Gramma",
        Length = .10f, BodyDepth = .36f, Girth = .35f, Snout = .45f, TailShape = 0, TailSize = .5f,
        DorsalHeight = .35f, DorsalLength = .8f, AnalSize = .5f, PectoralSize = .4f,
        BaseColor = "#8A3BC7", BellyColor = "#A55BD6", FinColor = "#FFC21F",
        PatternColor = "#141018", Pattern = 8, SecondColor = "#FFC926", Seed = 41, GlowAtNight = false,
    };
    /// <summary>
    /// Special = 1 swaps in the lobed tail (case 10), a short fixed dorsal, five gill slits, a
    /// lighter scale texture and a smaller eye, and it skips fin rays on the tail.
    /// </summary>
    public static CustomFish ReefShark() => new()
    {
        Name = "Reef Shark",
        Length = 2.1f, BodyDepth = .22f, Girth = .45f, Snout = .7f, TailShape = 1, TailSize = .6f,
        DorsalHeight = .75f, DorsalLength = .22f, AnalSize = .3f, PectoralSize = .9f,
        BaseColor = "#6E7C86", BellyColor = "#E8ECEE", FinColor = "#5E6C76",
        PatternColor = "#1C2226", Pattern = 4, Special = 1, Seed = 51,
    };
    /// <summary>
    /// Special = 2 starts the body further left, uses the default tail case, skips the lower
    /// pectoral, draws throat grooves in place of a gill, and stretches the upper pectoral 3.2
    /// times in the belly colour.
    /// </summary>
    public static CustomFish Whale() => new()
    {
        Name = "Humpback",
        Length = 13f, BodyDepth = .32f, Girth = .5f, Snout = .3f, TailShape = 2, TailSize = .7f,
        DorsalHeight = .15f, DorsalLength = .12f, AnalSize = 0, PectoralSize = 1f,
        BaseColor = "#3A434A", BellyColor = "#8E979C", FinColor = "#C9CFD2",
        PatternColor = "#20262A", Pattern = 4, Special = 2, Seed = 61,
    };

    /// <summary>
    /// Labelled entries for a picker; the properties these entries leave out keep whatever values
    /// CustomFish itself sets.
    /// </summary>
    public static List<(string Label, CustomFish Fish)> Presets() => new()
    {
        ("Neon Tetra-style", new CustomFish {
            Name = "Neon", Length = .09f, BodyDepth = .3f, BaseColor = "#3A57C9", BellyColor = "#E8E3E0",
            FinColor = "#CFE4F5", PatternColor = "#3EF2FF", Pattern = 2, PatternCount = 1, SecondColor = "#E3232C",
            Special = 4, Schooling = true, Count = 40, Iridescence = .8f, TailShape = 1 }),
        ("Sunset Wrasse", new CustomFish {
            Name = "Sunset", Length = .22f, BodyDepth = .32f, BaseColor = "#27A38F", BellyColor = "#8FE0C8",
            FinColor = "#F29B38", PatternColor = "#E0508A", Pattern = 5, Count = 5, Iridescence = .4f, TailShape = 3 }),
        ("Golden Koi-style", new CustomFish {
            Name = "Koi", Length = .35f, BodyDepth = .34f, BaseColor = "#F7F2EA", BellyColor = "#FFFFFF",
            FinColor = "#F1E6D8", PatternColor = "#E8541E", Pattern = 3, PatternCount = 6, PatternScale = .8f,
            Count = 3, TailShape = 0, TailSize = .7f }),
        ("Midnight Glow", new CustomFish {
            Name = "Glow", Length = .15f, BodyDepth = .4f, BaseColor = "#141B3A", BellyColor = "#27305A",
            FinColor = "#2BE3FF", PatternColor = "#35F0D0", Pattern = 3, PatternCount = 14, PatternScale = .25f,
            GlowAtNight = true, Count = 8, TailShape = 4 }),
        ("Tiger Barb-style", new CustomFish {
            Name = "Tiger", Length = .12f, BodyDepth = .55f, BaseColor = "#E8B54A", BellyColor = "#F5E3B0",
            FinColor = "#E34A2A", PatternColor = "#141414", Pattern = 1, PatternCount = 4, PatternScale = .45f,
            Schooling = true, Count = 18, TailShape = 1 }),
    };

    // ===== Builder =====
    private static SKColor C(string hex, byte a = 255)
    {
        // A colour string that doesn't parse yields orange rather than an exception, so a bad hex
        // value still gives a visible fish.
        if (!SKColor.TryParse(hex, out var c)) c = SKColors.Orange;
        return c.WithAlpha(a);
    }
    /// <summary>
    /// Linear blend per channel, including alpha: t = 0 gives a, t = 1 gives b. The byte cast
    /// truncates, so blending 0 and 255 at t = .5 gives 127, not 128.
    /// </summary>
    private static SKColor Mix(SKColor a, SKColor b, float t) => new(
        (byte)(a.Red + (b.Red - a.Red) * t), (byte)(a.Green + (b.Green - a.Green) * t),
        (byte)(a.Blue + (b.Blue - a.Blue) * t), (byte)(a.Alpha + (b.Alpha - a.Alpha) * t));
    /// <summary>
    /// Scales only red, green and blue and keeps alpha. For example, f = .72 turns a channel of 200
    /// into 144. Factors above 1 can overflow the byte cast.
    /// </summary>
    private static SKColor Darker(SKColor c, float f) => new((byte)(c.Red * f), (byte)(c.Green * f), (byte)(c.Blue * f), c.Alpha);

    /// <summary>
    /// Renders, converts, then disposes the bitmap at the end of the using scope, so the conversion
    /// must finish reading the pixels before it returns.
    /// </summary>
    public static RawImage Draw(CustomFish f)
    {
        using var bmp = Render(f);
        return RawImage.FromSk(bmp);
    }

    /// <summary>
    /// The caller owns and must dispose the returned bitmap. Drawing order matters: fins drawn
    /// before the body fill are partly covered by it, and anything drawn after Restore ignores the
    /// body clip.
    /// </summary>
    public static SKBitmap Render(CustomFish f)
    {
        // Unpremultiplied RGBA, so transparent areas outside the fish keep alpha 0.
        var bmp = new SKBitmap(new SKImageInfo(W, H, SKColorType.Rgba8888, SKAlphaType.Unpremul));
        using var s = new SKCanvas(bmp);
        s.Clear(SKColors.Transparent);
        // Every random choice below comes from this one generator in call order. Adding or
        // reordering a draw that calls rnd will move every later spot, scribble and fleck.
        var rnd = new Random(f.Seed);

        // Clamping keeps the body from collapsing to a line or growing taller than the canvas can
        // hold with fins.
        float depth = Math.Clamp(f.BodyDepth, .12f, 1.1f);
        float bodyX0 = 225.28f, bodyX1 = 972.8f;               // BODY_X0 = W*.22, BODY_X1 = W*.95
        // Starting the body at W * .2 gives this body kind a longer body.
        if (f.Special == 2) bodyX0 = 204.8f;
        float len = bodyX1 - bodyX0;
        // Height follows length. With depth .42 the height is 747.52 * .42 * .62, about 194.6 px.
        float bodyH = len * depth * .62f;
        // The taller of the dorsal and anal fins sets how much vertical room the body may use.
        // With both at .9 the limit is 430.08 / 2.01, about 214, so the body may reach about 342
        // px.
        float maxH = 430.08f / (1.2f + .9f * Math.Max(f.DorsalHeight, f.AnalSize));
        if (bodyH > maxH * 1.6f) // keep fins inside canvas
        {
            // The shrink keeps bodyX1 fixed and scales length and height by the same k, so the
            // fish keeps its proportions and moves toward the snout side. For depth .95 with fins
            // .9: k ≈ 342.35 / 440.29 ≈ .78, len ≈ 581 and bodyX0 ≈ 391.5.
            float k = (maxH * 1.6f) / bodyH;
            bodyX0 = bodyX1 - len * k; len *= k; bodyH *= k;
        }

        // Vertical centre line; the body, tail and patterns are all placed symmetrically around
        // it.
        float cy = H / 2f;
        // Height of the body where it meets the tail; the outline starts and ends at cy ± ped / 2
        // at bodyX0.
        float ped = bodyH * (f.Special == 1 ? .2f : .28f);
        // Snout length grows with f.Snout from 5% to 27% of body length (30% more for Special 3).
        // Chromis: .05 + .22 * .35 = .127, about 95 px.
        float snout = len * (.05f + .22f * f.Snout * (f.Special == 3 ? 1.3f : 1f));
        // The body is deepest at 52% of its length; TopY and BottomY use this point to switch from
        // their tail-side curve to their head-side curve.
        float maxX = bodyX0 + len * .52f;
        // The mouth point sits slightly below the centre line, so the top and bottom edges meet
        // below cy.
        float snoutY = cy + bodyH * (f.Special == 1 ? .05f : .08f);
        // Local closures capture the current body geometry so fin code can place roots on the body
        // edge. They must be used only after the shrink step above, which changes bodyX0, len and
        // bodyH.
        float BottomAt(float x) => BottomY(x, bodyX0, maxX, bodyX1, cy, ped, bodyH, snoutY);
        float TopAt(float x) => TopY(x, bodyX0, maxX, bodyX1, cy, ped, bodyH, snoutY);

        // Closed outline in four cubics: tail end to top peak, peak to snout, snout to bottom
        // peak, bottom peak back to the tail end. It is reused for the body fill, the clip and the
        // inner shade.
        var profile = new SKPath();
        profile.MoveTo(bodyX0, cy - ped / 2);
        profile.CubicTo(bodyX0 + len * .18f, cy - ped / 2 - bodyH * .05f, maxX - len * .18f, cy - bodyH / 2, maxX, cy - bodyH / 2);
        profile.CubicTo(maxX + len * .2f, cy - bodyH / 2, bodyX1 - snout * .4f, snoutY - bodyH * .25f, bodyX1, snoutY);
        profile.CubicTo(bodyX1 - snout * .2f, snoutY + bodyH * .18f, maxX + len * .18f, cy + bodyH / 2, maxX, cy + bodyH / 2);
        profile.CubicTo(maxX - len * .2f, cy + bodyH / 2, bodyX0 + len * .18f, cy + ped / 2 + bodyH * .05f, bodyX0, cy + ped / 2);
        profile.Close();

        // Colours are parsed once here. C falls back to orange for any value that fails to parse.
        var body = C(f.BaseColor);
        var belly = C(f.BellyColor);
        var fin = C(f.FinColor);
        var patC = C(f.PatternColor);
        var sec = C(f.SecondColor);

        // Everything drawn in this block lies behind the body, which is painted afterwards.
        using (var p = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill })
        {
            // ----- Tail -----
            float tailW = len * (.2f + .22f * f.TailSize);
            // Tail width runs from 20% to 42% of body length. Chromis: .2 + .22 * .55 = .321 of
            // 747.52, about 240 px, so tx lands near x = 0.
            float tailH = Math.Max(ped * 1.6f, bodyH * (.55f + .5f * f.TailSize));
            // These body kinds override the size rules: Special 1 gets a tail twice the body
            // height, Special 2 a flatter one.
            if (f.Special == 1) { tailH = bodyH * 2f; tailW *= 1.15f; }
            if (f.Special == 2) tailH = bodyH * .9f;
            // The tail root starts 2% inside the body, so the body fill hides the joint.
            float bx = bodyX0 + len * .02f;
            float tx = bx - tailW;
            var tail = new SKPath();
            // Special 1 forces case 10 and Special 2 forces 11, which falls to default. Any other
            // TailShape outside 0–4 also draws the default shape.
            switch (f.Special == 1 ? 10 : f.Special == 2 ? 11 : f.TailShape)
            {
                case 0: tail.MoveTo(bx, cy - ped * .45f);
                    tail.CubicTo(tx + tailW * .2f, cy - tailH * .55f, tx - tailW * .08f, cy - tailH * .2f, tx - tailW * .08f, cy);
                    tail.CubicTo(tx - tailW * .08f, cy + tailH * .2f, tx + tailW * .2f, cy + tailH * .55f, bx, cy + ped * .45f); break;
                case 1: tail.MoveTo(bx, cy - ped * .45f);
                    tail.CubicTo(bx - tailW * .4f, cy - tailH * .25f, tx + tailW * .1f, cy - tailH * .45f, tx, cy - tailH * .55f);
                    tail.CubicTo(tx + tailW * .25f, cy - tailH * .3f, tx + tailW * .55f, cy - tailH * .08f, tx + tailW * .6f, cy);
                    tail.CubicTo(tx + tailW * .55f, cy + tailH * .08f, tx + tailW * .25f, cy + tailH * .3f, tx, cy + tailH * .55f);
                    tail.CubicTo(tx + tailW * .1f, cy + tailH * .45f, bx - tailW * .4f, cy + tailH * .25f, bx, cy + ped * .45f); break;
                case 2: tail.MoveTo(bx, cy - ped * .45f);
                    tail.CubicTo(bx - tailW * .35f, cy - tailH * .2f, tx + tailW * .05f, cy - tailH * .5f, tx - tailW * .05f, cy - tailH * .62f);
                    tail.CubicTo(tx + tailW * .3f, cy - tailH * .25f, tx + tailW * .3f, cy + tailH * .25f, tx - tailW * .05f, cy + tailH * .62f);
                    tail.CubicTo(tx + tailW * .05f, cy + tailH * .5f, bx - tailW * .35f, cy + tailH * .2f, bx, cy + ped * .45f); break;
                case 3: tail.MoveTo(bx, cy - ped * .45f);
                    tail.LineTo(tx + tailW * .1f, cy - tailH * .48f);
                    tail.QuadTo(tx - tailW * .03f, cy, tx + tailW * .1f, cy + tailH * .48f);
                    tail.LineTo(bx, cy + ped * .45f); break;
                case 4: tail.MoveTo(bx, cy - ped * .45f);
                    tail.CubicTo(bx - tailW * .4f, cy - tailH * .3f, tx - tailW * .2f, cy - tailH * .55f, tx - tailW * .35f, cy - tailH * .75f);
                    tail.CubicTo(tx + tailW * .1f, cy - tailH * .35f, tx + tailW * .5f, cy - tailH * .1f, tx + tailW * .45f, cy);
                    tail.CubicTo(tx + tailW * .5f, cy + tailH * .1f, tx + tailW * .1f, cy + tailH * .35f, tx - tailW * .35f, cy + tailH * .75f);
                    tail.CubicTo(tx - tailW * .2f, cy + tailH * .55f, bx - tailW * .4f, cy + tailH * .3f, bx, cy + ped * .45f); break;
                case 10: // asymmetric lobed (sharks)
                    tail.MoveTo(bx + len * .02f, cy - ped * .5f);
                    tail.CubicTo(bx - tailW * .4f, cy - tailH * .35f, tx, cy - tailH * .7f, tx - tailW * .15f, cy - tailH * .95f);
                    tail.CubicTo(tx + tailW * .25f, cy - tailH * .35f, tx + tailW * .35f, cy - tailH * .05f, tx + tailW * .55f, cy + tailH * .02f);
                    tail.CubicTo(tx + tailW * .4f, cy + tailH * .2f, tx + tailW * .35f, cy + tailH * .4f, tx + tailW * .3f, cy + tailH * .5f);
                    tail.CubicTo(bx - tailW * .3f, cy + tailH * .2f, bx, cy + ped * .5f, bx + len * .02f, cy + ped * .5f); break;
                default: // horizontal stabilizer (whale)
                    tail.MoveTo(bx + len * .03f, cy - ped * .5f);
                    tail.CubicTo(bx - tailW * .2f, cy - ped * .55f, tx + tailW * .1f, cy - tailH * .45f, tx - tailW * .15f, cy - tailH * .55f);
                    tail.CubicTo(tx + tailW * .2f, cy - tailH * .1f, tx + tailW * .2f, cy + tailH * .1f, tx - tailW * .15f, cy + tailH * .35f);
                    tail.CubicTo(tx + tailW * .2f, cy + tailH * .3f, bx - tailW * .2f, cy + ped * .55f, bx + len * .03f, cy + ped * .5f); break;
            }
            tail.Close();
            // Rays are off (0) for Special 1 and 2 tails, so PaintFin returns after the gradient
            // fill.
            PaintFin(s, tail, fin, body, new SKPoint(bx, cy), rnd, f.Special >= 1 && f.Special <= 2 ? 0 : 1f);

            // ----- Dorsal -----
            float startDx = bodyX0 + len * (.62f - .4f * f.DorsalLength);
            // DorsalLength stretches the fin mostly toward the tail. At .55 it spans 40% to 68.6%
            // of the body length.
            float endDx = bodyX0 + len * (.62f + .12f * f.DorsalLength);
            if (f.Special == 1) { startDx = bodyX0 + len * .42f; endDx = bodyX0 + len * .58f; }
            // Height ranges from 12% to 82% of the body height and is measured up from the body
            // top returned by TopAt.
            float dorH = bodyH * (.12f + .7f * f.DorsalHeight);
            var dorsal = new SKPath();
            // The base starts 6% below the top edge, so the body covers the join.
            dorsal.MoveTo(startDx, TopAt(startDx) + bodyH * .06f);
            // For Special 3 the fin sweeps forward then trails back to about len * .62 behind its
            // start, giving a long streamer drawn in SecondColor.
            if (f.Special == 3)
            {
                dorsal.CubicTo(startDx + len * .05f, TopAt(startDx) - dorH * 1.4f, startDx - len * .35f, TopAt(startDx) - dorH * 1.2f, startDx - len * .62f, TopAt(startDx) - dorH * .55f);
                dorsal.CubicTo(startDx - len * .3f, TopAt(startDx) - dorH * .95f, startDx + len * .08f, TopAt(startDx) - dorH * .8f, endDx, TopAt(endDx) + bodyH * .04f);
            }
            else if (f.Special == 1)
            {
                dorsal.CubicTo(startDx + (endDx - startDx) * .25f, TopAt(startDx) - dorH * .9f,
                    startDx + (endDx - startDx) * .45f, TopAt(startDx) - dorH * 1.05f,
                    startDx + (endDx - startDx) * .42f, TopAt(startDx) - dorH * 1.1f);
                dorsal.CubicTo(startDx + (endDx - startDx) * .55f, TopAt(endDx) - dorH * .6f,
                    endDx - (endDx - startDx) * .1f, TopAt(endDx) - dorH * .1f, endDx, TopAt(endDx) + bodyH * .04f);
            }
            else
            {
                dorsal.CubicTo(startDx + (endDx - startDx) * .15f, TopAt(startDx) - dorH * .9f,
                    startDx + (endDx - startDx) * .55f, TopAt(endDx) - dorH * 1.05f,
                    endDx - (endDx - startDx) * .08f, TopAt(endDx) - dorH * .7f);
                dorsal.QuadTo(endDx, TopAt(endDx) - dorH * .2f, endDx + len * .03f, TopAt(endDx) + bodyH * .06f);
            }
            dorsal.Close();
            // The path is built regardless, but a near-zero height skips painting so no sliver
            // appears.
            if (f.DorsalHeight > .02f)
                PaintFin(s, dorsal, f.Special == 3 ? sec : fin, body, new SKPoint((startDx + endDx) / 2, cy), rnd, 1f);

            // ----- Anal -----
            if (f.AnalSize > .02f)
            {
                // The fin spans from 12% of the length to 32–44%, depending on AnalSize, near the
                // tail end of the belly.
                float ax0 = bodyX0 + len * .12f, ax1 = bodyX0 + len * (.32f + .12f * f.AnalSize);
                float anh = bodyH * (.1f + .45f * f.AnalSize);
                var anal = new SKPath();
                // The path starts toward the head end and runs back, with its base 5% inside the
                // bottom edge so the body hides the root.
                anal.MoveTo(ax1, BottomAt(ax1) - bodyH * .05f);
                if (f.Special == 3)
                    anal.CubicTo(ax1 - len * .05f, BottomAt(ax1) + anh * 1.2f, ax0 - len * .05f, BottomAt(ax0) + anh * 1.0f, ax0 - len * .02f, BottomAt(ax0) + anh * .5f);
                else
                    anal.CubicTo(ax1 - (ax1 - ax0) * .25f, BottomAt(ax1) + anh * 1.05f, ax0 + (ax1 - ax0) * .2f, BottomAt(ax0) + anh * .9f, ax0 - len * .02f, BottomAt(ax0) + anh * .2f);
                anal.LineTo(ax0 + len * .02f, BottomAt(ax0) - bodyH * .03f);
                anal.Close();
                // Special 3 paints the anal fin in the pattern colour; other fish use the fin
                // colour.
                PaintFin(s, anal, f.Special == 3 ? patC : fin, body, new SKPoint((ax0 + ax1) / 2, cy), rnd, 1f);
            }

            // ----- Pectoral -----
            float pdx = bodyX0 + len * .62f, pdy = BottomAt(pdx);
            // Size scales from half to one and a half of a quarter of the body height.
            float pr = bodyH * .25f * (.5f + f.PectoralSize);
            var pect = new SKPath();
            pect.MoveTo(pdx + pr * .4f, pdy - bodyH * .04f);
            pect.CubicTo(pdx, pdy + pr * .6f, pdx - pr * .5f, pdy + pr * .9f, pdx - pr * .9f, pdy + pr * .8f);
            pect.CubicTo(pdx - pr * .5f, pdy + pr * .3f, pdx - pr * .2f, pdy, pdx - pr * .1f, pdy - bodyH * .04f);
            pect.Close();
            // This fin sits under the body fill; only the part below the belly edge stays visible.
            if (f.Special != 2) PaintFin(s, pect, fin, body, new SKPoint(pdx, pdy), rnd, 1f);
        }

        // ----- Body fill + gradient + pattern -----
        using (var p = new SKPaint { IsAntialias = true })
        {
            // The back is darkened to 72% and the colour fades to the belly colour near the
            // bottom, shading the body top to bottom.
            var dark = Darker(body, .72f);
            // A vertical gradient from the top to the bottom of the body; the Clamp mode holds the
            // end colours beyond those rows.
            p.Shader = SKShader.CreateLinearGradient(new SKPoint(0, cy - bodyH / 2), new SKPoint(0, cy + bodyH / 2),
                new[] { dark, body, Mix(body, belly, .5f), belly },
                new[] { 0f, .32f, .62f, .9f }, SKShaderTileMode.Clamp);
            s.DrawPath(profile, p);
        }

        // Save and Restore below bracket every layer that must stay inside the body outline;
        // PaintFin's own save and restore nests within this pair.
        s.Save();
        s.ClipPath(profile, SKClipOperation.Intersect, true);
        // The pattern is drawn first, so scales, flecks and shading lie over it.
        DrawPattern(s, f, rnd, bodyX0, bodyX1, cy, bodyH, len, body, patC, sec);

        // Scales
        using (var p = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.3f })
        {
            // Spacing is 1.8% of length, or 0.6% for Special 1 and 2, with at least 5 px. At full
            // length 747.52 this gives about 13.5 px, or the 5 px floor.
            float spacing = Math.Max(5, len * (f.Special is 1 or 2 ? .006f : .018f));
            // The grid covers twice the body height and extends past both ends; the clip trims
            // whatever falls outside the outline.
            for (float y = cy - bodyH; y < cy + bodyH; y += spacing * .7f)
                for (float x = bodyX0 - spacing; x < bodyX1 + spacing; x += spacing)
                {
                    // Alternate rows shift by half a spacing, so the arcs stagger like scales.
                    // Floor keeps the parity correct for rows above cy, where the quotient is
                    // negative.
                    float off = ((int)MathF.Floor((y - cy) / (spacing * .7f)) & 1) * spacing * .5f;
                    // Each cell gets a faint dark arc and a lighter arc just inside it; Special 1
                    // and 2 use lower alpha for smoother skin.
                    p.Color = (f.Special is 1 or 2) ? new SKColor(0, 0, 0, 10) : new SKColor(0, 0, 0, 22);
                    s.DrawArc(new SKRect(x + off - spacing * .6f, y - spacing * .6f, x + off + spacing * .6f, y + spacing * .6f), 100, 160, false, p);
                    p.Color = (f.Special is 1 or 2) ? new SKColor(255, 255, 255, 6) : new SKColor(255, 255, 255, 14);
                    s.DrawArc(new SKRect(x + off - spacing * .55f, y - spacing * .65f, x + off + spacing * .55f, y + spacing * .55f), 110, 140, false, p);
                }
        }

        // Lateral line
        using (var p = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 2, Color = new SKColor(255, 255, 255, 28) })
        {
            var lat = new SKPath();
            lat.MoveTo(bodyX0, cy - ped * .1f);
            lat.QuadTo(maxX, cy - bodyH * .28f, bodyX1 - snout * 1.4f, cy - bodyH * .2f);
            s.DrawPath(lat, p);
        }

        // Surface flecks
        using (var p = new SKPaint { IsAntialias = false })
        {
            // 9000 tiny squares scattered over the body's bounding box and clipped to the outline.
            // They are drawn after the pattern, so changing the pattern's random draws moves them.
            for (int i = 0; i < 9000; i++)
            {
                float x = bodyX0 + (float)rnd.NextDouble() * len;
                float y = cy - bodyH / 2 + (float)rnd.NextDouble() * bodyH;
                p.Color = rnd.Next(2) == 0 ? new SKColor(0, 0, 0, 14) : new SKColor(255, 255, 255, 12);
                s.DrawRect(x, y, 2, 2, p);
            }
        }

        // Inner shade
        using (var p = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = bodyH * .06f, Color = new SKColor(0, 0, 0, 40), MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, bodyH * .03f) })
            s.DrawPath(profile, p);

        // Gill
        float gx = bodyX1 - snout - len * (f.Special == 3 ? .16f : .07f);
        // Stroked, blurred outline clipped to the body, so only its inner half shows as a dark
        // rim.
        using (var p = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = Math.Max(2f, bodyH * .02f), Color = Darker(body, .55f).WithAlpha(110) })
        {
            // Special 1 draws five slanted slits stepping toward the tail by len * .018.
            if (f.Special == 1)
                for (int i = 0; i < 5; i++)
                {
                    float gs = gx - i * len * .018f;
                    s.DrawLine(gs, cy - bodyH * .18f, gs - len * .006f, cy + bodyH * .12f, p);
                }
            else if (f.Special == 2)
            {
                // Special 2 replaces the gill with nine lines at 3% steps of body height, running
                // from near the snout back to 45% of the length.
                using var p2 = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 2, Color = new SKColor(20, 24, 28, 90) };
                for (int i = 0; i < 9; i++)
                {
                    float y = cy + bodyH * (.2f + i * .03f);
                    s.DrawLine(bodyX1 - snout * .3f, y, bodyX0 + len * .45f, y + bodyH * .05f, p2);
                }
            }
            else
            {
                var gill = new SKPath();
                gill.MoveTo(gx + len * .02f, cy - bodyH * .32f);
                gill.QuadTo(gx - len * .035f, cy, gx + len * .015f, cy + bodyH * .33f);
                s.DrawPath(gill, p);
            }
        }
        // Closes the clip started before DrawPattern; the remaining parts may extend past the body
        // edge.
        s.Restore(); // end body clip chain

        // Pectoral
        if (f.PectoralSize > .02f)
        {
            // The fin root sits just behind the gill line, so gx from the gill step must be
            // computed first.
            float px = gx - len * .01f;
            float py = cy + bodyH * (f.Special is 1 or 2 ? .25f : .08f);
            // Special 2 stretches the fin 3.2 times and bends it down and back.
            float ph = bodyH * (.25f + .35f * f.PectoralSize) * (f.Special == 2 ? 3.2f : 1f);
            var pect = new SKPath();
            pect.MoveTo(px, py - ph * .12f);
            if (f.Special == 2)
            {
                pect.CubicTo(px - ph * .3f, py + ph * .15f, px - ph * .7f, py + ph * .35f, px - ph * 1.0f, py + ph * .5f);
                pect.CubicTo(px - ph * .6f, py + ph * .3f, px - ph * .2f, py + ph * .15f, px, py + ph * .1f);
            }
            else
            {
                pect.CubicTo(px - ph * .5f, py - ph * .35f, px - ph * 1.05f, py - ph * .05f, px - ph * .95f, py + ph * .25f);
                pect.CubicTo(px - ph * .6f, py + ph * .3f, px - ph * .25f, py + ph * .2f, px, py + ph * .12f);
            }
            pect.Close();
            // Drawn over the body with rays at 85% strength and alpha 190, so the body shows
            // through a little.
            PaintFin(s, pect, f.Special == 2 ? belly : fin, body, new SKPoint(px, py), rnd, .85f, 190);
        }

        // Eye
        {
            // Eye radius as a fraction of body height; it is smallest for Special 2 and largest
            // for ordinary fish.
            float size = f.Special switch { 1 => .06f, 2 => .035f, 3 => .07f, _ => .1f };
            // The 5 px minimum keeps the eye visible on very shallow bodies.
            float er = Math.Max(5, bodyH * size);
            // The eye sits behind the snout by most of its own radius, further for Special 3.
            float ex = bodyX1 - snout - er * (f.Special == 3 ? 1.2f : .6f) - len * .01f;
            // Places the eye 45% of the way down from the top edge toward the centre line, at the
            // eye's own x.
            float ey = TopAt(ex) + (cy - TopAt(ex)) * .45f;
            if (f.Special == 2) ey = cy + bodyH * .12f;
            using (var p = new SKPaint { IsAntialias = true })
            {
                // Drawing order: iris disc, then a darker pupil at 72% of the radius, a highlight
                // offset up and toward the snout, and a rim stroke in a darker body colour.
                p.Color = (f.Special is 1 or 2) ? new SKColor(40, 40, 36) : Mix(C("#E8D27A"), body, .35f);
                s.DrawCircle(ex, ey, er, p);
                p.Shader = SKShader.CreateRadialGradient(new SKPoint(ex, ey), er * .72f,
                    new[] { new SKColor(5, 5, 8), new SKColor(18, 18, 24) }, null, SKShaderTileMode.Clamp);
                s.DrawCircle(ex, ey, er * .72f, p);
                p.Shader = null;
                p.Color = new SKColor(255, 255, 255, 220);
                s.DrawCircle(ex + er * .28f, ey - er * .3f, er * .18f, p);
                p.Style = SKPaintStyle.Stroke; p.StrokeWidth = Math.Max(1.5f, er * .12f);
                p.Color = Darker(body, .5f).WithAlpha(160);
                s.DrawCircle(ex, ey, er * 1.02f, p);
            }
            using var sp = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = Math.Max(2f, bodyH * .015f), Color = new SKColor(20, 16, 16, 150), StrokeCap = SKStrokeCap.Round };
            // A short mouth line from near the snout tip, slanting back and slightly down.
            float mx = bodyX1 - snout * .05f, my = snoutY + bodyH * .01f;
            s.DrawLine(mx, my, mx - snout * .35f - len * .015f, my + bodyH * .035f, sp);
        }

        s.Flush();
        return bmp;
    }

    // ===== Manta =====
    public static RawImage MantaTop()
    {
        // Unlike Render, this image takes no parameters, and its noise uses a fixed seed of 7, so
        // the result is the same on every call.
        using var bmp = new SKBitmap(new SKImageInfo(W, H, SKColorType.Rgba8888, SKAlphaType.Unpremul));
        using var s = new SKCanvas(bmp);
        s.Clear(SKColors.Transparent);
        // The body centre sits slightly right of the canvas middle to leave room for the tail on
        // the left.
        float cx = W * .52f, cy = H / 2f;

        float bodyW = W * .26f, bodyH = H * .47f;
        var disc = new SKPath();
        // Seen from above, with the head to the right. The outline sweeps out to the upper wing
        // tip, comes back to the body, and runs as a 6 px wide tail to cx - bodyW * 2.1 ≈ -26.6,
        // past the left canvas edge. It then mirrors through the lower wing.
        disc.MoveTo(cx + bodyW * .95f, cy - bodyH * .12f);
        disc.CubicTo(cx + bodyW * .6f, cy - bodyH * .35f, cx + bodyW * .15f, cy - bodyH * .8f, cx - bodyW * .25f, cy - bodyH);
        disc.CubicTo(cx - bodyW * .2f, cy - bodyH * .6f, cx - bodyW * .55f, cy - bodyH * .25f, cx - bodyW * .75f, cy - bodyH * .08f);
        disc.LineTo(cx - bodyW * 2.1f, cy - 3);
        disc.LineTo(cx - bodyW * 2.1f, cy + 3);
        disc.LineTo(cx - bodyW * .75f, cy + bodyH * .08f);
        disc.CubicTo(cx - bodyW * .55f, cy + bodyH * .25f, cx - bodyW * .2f, cy + bodyH * .6f, cx - bodyW * .25f, cy + bodyH);
        disc.CubicTo(cx + bodyW * .15f, cy + bodyH * .8f, cx + bodyW * .6f, cy + bodyH * .35f, cx + bodyW * .95f, cy + bodyH * .12f);
        disc.Close();
        using (var p = new SKPaint { IsAntialias = true })
        {
            // The radial gradient is lighter near the front centre and darker toward the wing
            // tips, reaching the outer stop at distance bodyH.
            p.Shader = SKShader.CreateRadialGradient(new SKPoint(cx + bodyW * .2f, cy), bodyH,
                new[] { new SKColor(52, 58, 66), new SKColor(28, 32, 38) }, null, SKShaderTileMode.Clamp);
            s.DrawPath(disc, p);
            p.Shader = null;
            s.Save();
            // The pale blurred ovals and the speckle are clipped to the disc. The speckle covers
            // the whole canvas, so only the part inside the outline shows.
            s.ClipPath(disc, SKClipOperation.Intersect, true);
            p.Color = new SKColor(200, 205, 205, 170); p.MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 18);
            s.DrawOval(new SKRect(cx + bodyW * .05f, cy - bodyH * .55f, cx + bodyW * .55f, cy - bodyH * .2f), p);
            s.DrawOval(new SKRect(cx + bodyW * .05f, cy + bodyH * .2f, cx + bodyW * .55f, cy + bodyH * .55f), p);
            p.MaskFilter = null;
            var r = new Random(7);
            for (int i = 0; i < 6000; i++)
            {
                p.Color = r.Next(2) == 0 ? new SKColor(0, 0, 0, 18) : new SKColor(255, 255, 255, 10);
                s.DrawRect((float)r.NextDouble() * W, (float)r.NextDouble() * H, 2, 2, p);
            }
            // The two dark ovals drawn after the restore sit on the front edge at the head,
            // unclipped.
            s.Restore();
            p.Color = new SKColor(40, 44, 50);
            s.DrawOval(new SKRect(cx + bodyW * .85f, cy - bodyH * .17f, cx + bodyW * 1.12f, cy - bodyH * .07f), p);
            s.DrawOval(new SKRect(cx + bodyW * .85f, cy + bodyH * .07f, cx + bodyW * 1.12f, cy + bodyH * .17f), p);
        }
        return RawImage.FromSk(bmp);
    }

    // ===== Helpers =====
    private static float TopY(float x, float x0, float xm, float x1, float cy, float ped, float h, float snoutY)
    {
        // Top edge of the body at x. From x0 to xm a smoothstep rises from ped / 2 to h / 2 above
        // cy, flat at both ends. Past xm it moves toward snoutY along t². At x0 this gives cy -
        // ped / 2 and at xm cy - h / 2, matching the outline's end points.
        if (x <= xm) { float t = Math.Clamp((x - x0) / (xm - x0), 0, 1); float sT = t * t * (3 - 2 * t); return cy - (ped / 2 + (h / 2 - ped / 2) * sT); }
        { float t = Math.Clamp((x - xm) / (x1 - xm), 0, 1); return cy - h / 2 + (snoutY - (cy - h / 2)) * t * t; }
    }
    /// <summary>
    /// Mirror of TopY for the bottom edge. The head-side curve still ends at snoutY, so both edges
    /// meet at the mouth point below cy.
    /// </summary>
    private static float BottomY(float x, float x0, float xm, float x1, float cy, float ped, float h, float snoutY)
    {
        if (x <= xm) { float t = Math.Clamp((x - x0) / (xm - x0), 0, 1); float sT = t * t * (3 - 2 * t); return cy + (ped / 2 + (h / 2 - ped / 2) * sT); }
        { float t = Math.Clamp((x - xm) / (x1 - xm), 0, 1); return cy + h / 2 + (snoutY - (cy + h / 2)) * t * t; }
    }

    /// <summary>
    /// Fills a fin path with a radial gradient from its root and, when rays &gt; 0, adds clipped
    /// ray lines and a soft highlight along the edge. The root point should lie near or inside the
    /// body so the gradient starts in the blended body colour.
    /// </summary>
    private static void PaintFin(SKCanvas cv, SKPath path, SKColor fin, SKColor body, SKPoint root, Random rnd, float rays, byte alpha = 235)
    {
        var b = path.Bounds;
        using (var p = new SKPaint { IsAntialias = true })
        {
            // The larger bounding-box side sets the gradient radius, so the tip colour lands just
            // past the far edge of the fin.
            float maxDim = Math.Max(b.Width, b.Height);
            // Colour stops: a body-fin blend at the root, pure fin colour at 45%, and a slightly
            // whitened fin colour at the edge with alpha reduced by 10% (235 becomes 211).
            p.Shader = SKShader.CreateRadialGradient(root, maxDim * 1.1f,
                new[] { Mix(body, fin, .6f).WithAlpha(alpha), fin.WithAlpha(alpha), Mix(fin, SKColors.White, .2f).WithAlpha((byte)(alpha * .9f)) },
                new[] { 0f, .45f, 1f }, SKShaderTileMode.Clamp);
            cv.DrawPath(path, p);
        }
        // A rays value of zero or less ends here, with no rays and no edge highlight.
        if (rays <= 0) return;
        cv.Save();
        cv.ClipPath(path, SKClipOperation.Intersect, true);
        using (var p = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.6f })
        {
            // Each ray runs 1.4 times the larger side from the root, so it always reaches the fin
            // edge; the clip cuts off the rest.
            float len = Math.Max(b.Width, b.Height) * 1.4f;
            for (int i = 0; i < 60; i++)
            {
                double a = i / 60.0 * Math.PI * 2;
                // 60 rays spaced 6° apart all around the root. Ray darkness scales with rays: 1
                // gives alpha 38, .85 gives 32.
                p.Color = new SKColor(0, 0, 0, (byte)(38 * rays));
                cv.DrawLine(root.X, root.Y, root.X + (float)Math.Cos(a) * len, root.Y + (float)Math.Sin(a) * len, p);
            }
            // A wide white stroke blurred along the fin path; the clip keeps only its inner half
            // as a light edge.
            using var sp = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 5, Color = new SKColor(255, 255, 255, 40), MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 3) };
            cv.DrawPath(path, sp);
        }
        cv.Restore();
    }

    /// <summary>
    /// Draws the body pattern in pixel coordinates and expects the caller to have clipped to the
    /// body outline. Shapes overshoot the body edges on purpose. Spots, scribbles and the
    /// iridescent pattern take values from rnd, which changes the later flecks.
    /// </summary>
    private static void DrawPattern(SKCanvas cv, CustomFish f, Random rnd, float x0, float x1, float cy, float h, float len, SKColor baseC, SKColor pat, SKColor second)
    {
        using var p = new SKPaint { IsAntialias = true };
        // A count of zero or less is treated as one.
        int count = Math.Max(1, f.PatternCount);
        float scale = f.PatternScale;
        // Pattern values outside 0–8 match no case and draw nothing.
        switch (f.Pattern)
        {
            case 0: // plain
                return;
            case 1: // bars
                for (int i = 0; i < count; i++)
                {
                    // Bar centres are spread evenly between 20% and 90% of the length, measured
                    // back from the snout. With two bars they sit at 37.5% and 72.5%.
                    float bx = x1 - len * (.2f + .7f * (i + .5f) / count);
                    // Bar width shrinks as count grows past one (divided by count * .6). Two bars
                    // at scale .75 on a 581 px body are about 70 px in half-width.
                    float bw = len * (.04f + .14f * scale) / Math.Max(1, count * .6f);
                    var skew = new SKPath();
                    skew.MoveTo(bx - bw + bw * .3f, cy - h);
                    skew.CubicTo(bx - bw * 1.3f, cy - h * .3f, bx - bw * .8f, cy + h * .3f, bx - bw + bw * .2f, cy + h);
                    skew.LineTo(bx + bw - bw * .1f, cy + h);
                    skew.CubicTo(bx + bw * 1.2f, cy + h * .3f, bx + bw * .9f, cy - h * .3f, bx + bw, cy - h);
                    skew.Close();
                    p.Color = pat;
                    p.MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, Math.Max(1.5f, bw * .06f));
                    cv.DrawPath(skew, p);
                    p.MaskFilter = null;
                }
                // Special 3 adds a solid block in the second colour over the last 20% of the body
                // at the tail end.
                if (f.Special == 3)
                {
                    p.Color = second.WithAlpha(235);
                    cv.DrawRect(x0 - 10, cy - h, len * .2f, h * 2, p);
                }
                return;
            case 2: // stripes
                for (int i = 0; i < count; i++)
                {
                    // Stripes are centred a little above cy (8% of h) and spaced 18% of h apart; a
                    // single stripe sits right at that centre.
                    float y = cy - h * .08f + (i - (count - 1) / 2f) * h * .18f;
                    // Thickness runs from 4% to 16% of body height with scale; the blur is 30% of
                    // that.
                    float s = h * (.04f + .12f * scale);
                    p.Color = pat;
                    p.MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, s * .3f);
                    var line = new SKPath();
                    line.MoveTo(x0, y + h * .05f);
                    line.QuadTo(x0 + len * .5f, y - s * .8f, x1 - len * .08f, y - h * .06f);
                    p.Style = SKPaintStyle.Stroke; p.StrokeWidth = s; p.StrokeCap = SKStrokeCap.Round;
                    cv.DrawPath(line, p);
                    p.Style = SKPaintStyle.Fill; p.MaskFilter = null;
                }
                // Special 4 adds a blurred block in the second colour over the lower tail-side
                // half of the body.
                if (f.Special == 4)
                {
                    p.Color = second.WithAlpha(230);
                    p.MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, h * .04f);
                    cv.DrawRect(x0 - 5, cy + h * .02f, len * .55f, h * .35f, p);
                    p.MaskFilter = null;
                }
                // Runs only for a fish named exactly "Silverside" with a SecondColor: a gradient
                // from the second colour at the top fading to transparent at the centre line.
                if (f.SecondColor != null && f.Name == "Silverside")
                {
                    p.Color = second.WithAlpha(150);
                    p.Shader = SKShader.CreateLinearGradient(new SKPoint(0, cy - h / 2), new SKPoint(0, cy),
                        new[] { second.WithAlpha(200), second.WithAlpha(0) }, null, SKShaderTileMode.Clamp);
                    cv.DrawRect(x0, cy - h, len, h, p);
                    p.Shader = null;
                }
                return;
            case 3: // spots
                // Spot count is three times count, with at least three. A count of 6 gives 18
                // spots; 14 gives 42.
                int n = Math.Max(3, count * 3);
                for (int i = 0; i < n; i++)
                {
                    float dx = x0 + (float)rnd.NextDouble() * len * .85f;
                    float dy = cy + ((float)rnd.NextDouble() - .5f) * h * .9f;
                    float d = h * (.03f + .18f * scale) * (.5f + (float)rnd.NextDouble());
                    // Spot alpha varies from 200 to 254, since Next(55) returns 0–54.
                    p.Color = pat.WithAlpha((byte)(200 + rnd.Next(55)));
                    p.MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, d * .12f);
                    cv.DrawOval(new SKRect(dx - d * 1.2f, dy - d, dx + d * 1.2f, dy + d), p);
                }
                p.MaskFilter = null;
                return;
            case 4: // saddle
                // Darkens the back with the pattern colour fading to transparent just below the
                // centre line.
                p.Shader = SKShader.CreateLinearGradient(new SKPoint(0, cy - h / 2), new SKPoint(0, cy + h * .1f),
                    new[] { pat.WithAlpha(150), pat.WithAlpha(0) }, null, SKShaderTileMode.Clamp);
                cv.DrawRect(x0 - 10, cy - h, len + 20, h * 2, p);
                p.Shader = null;
                return;
            case 5: // scribble
                // Draws 90 random strokes of four segments each, every step up to ±17.5% of body
                // height.
                p.Style = SKPaintStyle.Stroke; p.StrokeWidth = h * (.015f + .03f * scale); p.Color = pat; p.StrokeCap = SKStrokeCap.Round;
                for (int i = 0; i < 90; i++)
                {
                    float sx = x0 + (float)rnd.NextDouble() * len, sy = cy + ((float)rnd.NextDouble() - .5f) * h;
                    var path = new SKPath(); path.MoveTo(sx, sy);
                    for (int k = 0; k < 4; k++) { sx += ((float)rnd.NextDouble() - .5f) * h * .35f; sy += ((float)rnd.NextDouble() - .5f) * h * .35f; path.LineTo(sx, sy); }
                    cv.DrawPath(path, p);
                }
                p.Style = SKPaintStyle.Fill;
                return;
            case 6: // iridescent
                // Draws 400 dots, each a random blend between the base and pattern colours at
                // alpha 120.
                for (int i = 0; i < 400; i++)
                {
                    float x = x0 + (float)rnd.NextDouble() * len;
                    float y = cy + ((float)rnd.NextDouble() - .5f) * h;
                    // The radius is the same for every dot and depends only on scale.
                    float r = h * .03f * (.5f + scale);
                    p.Color = Mix(baseC, pat, (float)rnd.NextDouble()).WithAlpha(120);
                    cv.DrawCircle(x, y, r, p);
                }
                return;
            case 7: // vertical bars
                for (int i = 0; i < count; i++)
                {
                    // Ovals placed like the bars in case 1 but only over the upper body, from 75%
                    // above cy down to 5% above it.
                    float bx = x1 - len * (.2f + .65f * (i + .5f) / count);
                    float bw = len * .06f * (.5f + scale);
                    p.Color = pat;
                    p.MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, bw * .25f);
                    cv.DrawOval(new SKRect(bx - bw, cy - h * .75f, bx + bw, cy - h * .05f), p);
                }
                p.MaskFilter = null;
                return;
            case 8: // royal
                // A horizontal gradient with Clamp mode: left of 42% of the length is all second
                // colour, right of 52% is all base colour, with a short blend between.
                p.Shader = SKShader.CreateLinearGradient(new SKPoint(x0 + len * .42f, 0), new SKPoint(x0 + len * .52f, 0),
                    new[] { second, baseC }, null, SKShaderTileMode.Clamp);
                cv.DrawRect(x0 - 10, cy - h, len + 20, h * 2, p);
                p.Shader = null;
                // A thin line in the pattern colour slanting up and back from the snout area.
                p.Color = pat; p.Style = SKPaintStyle.Stroke; p.StrokeWidth = h * .03f;
                cv.DrawLine(x1 - len * .02f, cy - h * .02f, x1 - len * .2f, cy - h * .18f, p);
                p.Style = SKPaintStyle.Fill;
                break;
        }
    }
}
