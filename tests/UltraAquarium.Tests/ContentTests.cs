/*
 * Tests the path from pictures to meshes. A drawn fish design is generated as a picture and
 * inflated into a 3D body at each of a quality level's column counts, and each mesh is checked for
 * size, symmetry, closed edges and outward normals. Procedural tube sponges and decor inflation
 * are checked for orientation and placement. The picture helpers are checked for a PNG round trip
 * and for edge bleeding.
 */
using System.Drawing;
using System.Numerics;
using Reef.Content;
using Reef.Engine;

namespace Reef.Tests;

public class ContentTests
{
    /// <summary>Height over width of the picture's opaque part.</summary>
    static float Proportion(RawImage img)
    {
        // The bounds start inverted so the first opaque pixel sets them, and the +1 counts pixels
        // inclusively; for example, columns 10 to 29 give a width of 20.
        int x0 = img.W, x1 = -1, y0 = img.H, y1 = -1;
        for (int y = 0; y < img.H; y++) for (int x = 0; x < img.W; x++)
            if (img.Bgra[(y * img.W + x) * 4 + 3] >= 128)
            { x0 = Math.Min(x0, x); x1 = Math.Max(x1, x); y0 = Math.Min(y0, y); y1 = Math.Max(y1, y); }
        return (y1 - y0 + 1f) / (x1 - x0 + 1f);
    }

    [Fact]
    public void ADrawnFishInflatesIntoAClosedBodyOfItsProportions()
    {
        // as the renderer loads a My Fish design
        float? slim = null;
        // A shallow design and then a deep one, so the last assertion can compare the second
        // proportion with the first.
        foreach (float depth in new[] { 0.25f, 0.8f })
        {
            var sp = new Settings_CustomFishAdapter(new CustomFish { Name = "Test", BodyDepth = depth }).ToSpecies();
            var img = sp.Generate();
            var opts = new InflateOptions { Girth = sp.Girth, FinThickness = sp.FinThin };
            var shape = InflatedShape.Build(img.Bgra, img.W, img.H, opts);
            // One mesh per level of detail from the column counts that quality level 7 lists; the
            // assertion after the loop expects those counts in descending order.
            var lods = QualityLevel.For(7).FishCols.Select(c => shape.ToMesh(c)).ToArray();
            float ratio = Proportion(img);
            foreach (var m in lods)
            {
                var (min, max) = m.Bounds();
                // Each mesh has width 1, so its height must equal the picture's opaque
                // height-to-width ratio, and its depth must be symmetric about z = 0.
                Assert.Equal(1f, max.X - min.X, 4);
                Assert.Equal(ratio, max.Y - min.Y, 4);
                Assert.Equal(max.Z, -min.Z, 4);
                // closed: every edge is walked once each way
                var edges = new Dictionary<(uint, uint), int>();
                for (int k = 0; k < m.I.Count; k += 3)
                    for (int e = 0; e < 3; e++)
                    {
                        uint a = m.I[k + e], b = m.I[k + (e + 1) % 3];
                        var key = a < b ? (a, b) : (b, a);
                        // Each directed edge adds 1 one way and -1 the other. In a closed,
                        // consistently wound mesh every undirected edge is walked once each way
                        // and sums to 0, while an edge used only once, or twice the same way,
                        // leaves a nonzero count.
                        edges[key] = (edges.TryGetValue(key, out int c) ? c : 0) + (a < b ? 1 : -1);
                    }
                Assert.All(edges.Values, c => Assert.Equal(0, c));
                // the normals face outward, front and back
                Assert.True(m.V.OrderBy(v => v.Pos.Z).Last().Nrm.Z > 0.5f && m.V.OrderBy(v => v.Pos.Z).First().Nrm.Z < -0.5f);
            }
            Assert.True(lods[0].I.Count > lods[1].I.Count && lods[1].I.Count > lods[2].I.Count, "more columns, more triangles");
            // thickness grows with girth
            var fat = InflatedShape.Build(img.Bgra, img.W, img.H, opts with { Girth = opts.Girth * 2 }).ToMesh(20);
            // Doubling the girth must double the maximum Z at the same 20 columns, to three
            // decimals, so thickness is linear in girth.
            Assert.Equal(2 * shape.ToMesh(20).Bounds().max.Z, fat.Bounds().max.Z, 3);
            // On the second pass, slim holds the proportion of the 0.25 design, and the 0.8 design
            // must be over 1.5 times as deep.
            if (slim is float s) Assert.True(ratio > s * 1.5f, $"a deeper design, a deeper body: {s} -> {ratio}");
            slim = ratio;
        }
    }

    [Fact]
    public void ATubeSpongesLipFacesOutOfItsMouthAsItsWallFacesOut()
    {
        var m = Procedural.TubeSponges(3, Vector4.One);
        // Face gives a triangle's normal from the cross product of its two edges, so its direction
        // follows the winding of the three indices.
        Vector3 Face(int k) => Vector3.Cross(m.V[(int)m.I[k + 1]].Pos - m.V[(int)m.I[k]].Pos, m.V[(int)m.I[k + 2]].Pos - m.V[(int)m.I[k]].Pos);
        // The first triangle's winding must agree with its stored vertex normal, which shows the
        // wall winds outward.
        Assert.True(Vector3.Dot(Face(0), m.V[(int)m.I[0]].Nrm) > 0);
        // the last 12 x 2 triangles join the last sponge's outer rim to its inner wall
        for (int k = m.I.Count - 72; k < m.I.Count; k += 3) Assert.True(Face(k).Y > 0, $"triangle {k / 3} faces down");
    }

    [Fact]
    public void DecorStandsOnTheFloorAndABlankPictureGivesNoMesh()
    {
        var px = new byte[64 * 64 * 4];
        // An opaque 48 by 24 block (x 8 to 55, y 20 to 43) in a 64 by 64 picture, twice as wide as
        // it is tall.
        for (int y = 20; y < 44; y++) for (int x = 8; x < 56; x++) px[(y * 64 + x) * 4 + 3] = 255;
        var o = new InflateOptions { Girth = 0.5f, FinThickness = 0.25f, Mode = InflateMode.Decor };
        // The 48-pixel width maps to 1, so the 24-pixel height becomes 0.5.
        var (min, max) = InflatedShape.Build(px, 64, 64, o).ToMesh(16, InflateMode.Decor).Bounds();
        // standing on y = 0, centred, its larger side 1
        Assert.Equal((-0.5f, 0f, 0.5f, 0.5f), (min.X, min.Y, max.X, max.Y));
        // A fully transparent picture yields a mesh with no indices.
        Assert.Empty(InflatedShape.Build(new byte[64 * 64 * 4], 64, 64, o).ToMesh(16).I);
    }

    [Fact]
    public void PicturesSurviveSavingAsPngAndDecoding()
    {
        using var bmp = new Bitmap(3, 2);
        var colors = new[] { Color.FromArgb(255, 200, 100, 50), Color.FromArgb(255, 0, 255, 1), Color.FromArgb(0, 0, 0, 0),
                             Color.FromArgb(255, 255, 255, 255), Color.FromArgb(255, 0, 0, 0), Color.FromArgb(255, 12, 34, 56) };
        // Pixel i goes to column i % 3 and row i / 3, which fills the 3 by 2 bitmap row by row.
        for (int i = 0; i < 6; i++) bmp.SetPixel(i % 3, i / 3, colors[i]);
        var (bgra, w, h) = Imaging.ToBgra(bmp);
        // The first pixel (alpha 255, red 200, green 100, blue 50) comes out in byte order blue,
        // green, red, alpha.
        Assert.Equal(new byte[] { 50, 100, 200, 255 }, bgra.Take(4));
        var path = Path.Combine(TestSetup.Home, "pictures", "roundtrip.png");
        new RawImage(bgra, w, h).SavePng(path);
        using var f = File.OpenRead(path);
        var back = RawImage.Decode(f);
        Assert.Equal((3, 2), (back.W, back.H));
        Assert.Equal(bgra, back.Bgra);
    }

    [Fact]
    public void BleedEdgesColoursTransparentPixelsFromTheirNeighbours()
    {
        // red, clear, blue, clear, clear: the gaps take their coloured neighbours' mean, ring by ring
        var px = new byte[] { 0, 0, 200, 255, 9, 9, 9, 0, 200, 0, 0, 255, 0, 0, 0, 0, 0, 0, 0, 0 };
        Imaging.BleedEdges(px, 5, 1);
        // Pixel 1 lies between red and blue and takes their mean (blue 100, red 100). Pixel 3
        // borders only blue, and pixel 4 copies pixel 3 on the next ring. Alpha stays 0 in every
        // bled pixel.
        Assert.Equal(new byte[] { 0, 0, 200, 255, 100, 0, 100, 0, 200, 0, 0, 255, 200, 0, 0, 0, 200, 0, 0, 0 }, px);
    }
}
