/*
 * Runs Host in snapshot mode, as Program.Main would, into its own folder under TestSetup.Home,
 * then checks the picture's size, the text report written beside it and the log lines added during
 * the run. The two shader tests check through Gpu that includes are expanded in place and that
 * compiled code is cached on disk, keyed on the defines.
 */
using System.Text.RegularExpressions;
using Reef.Content;
using Reef.Engine;

namespace Reef.Tests;

public class SnapshotTests
{
    /// <summary>Runs the snapshot as Program.Main does, on default settings; gives the report and the log lines it added.</summary>
    static (string[] Report, string Log) Snapshot(string name, params string[] flags)
    {
        var dir = Path.Combine(TestSetup.Home, name);
        long logAt = TestSetup.LogLength();
        // The settings path names a file the test never writes, and seed 3 fixes the scene. The
        // caller's flags come last.
        var o = Options.Parse(["/snapshot", "--out", Path.Combine(dir, "reef.png"), "--settings", Path.Combine(dir, "none.json"), "--seed", "3", .. flags]);
        using (var host = new Host(o)) host.Run();
        // The report sits beside the picture, named after it with ".txt" added.
        return (File.ReadAllLines(Path.Combine(dir, "reef.png.txt")), TestSetup.LogSince(logAt));
    }

    static (int W, int H) SizeOf(string path)
    {
        using var f = File.OpenRead(path);
        var img = RawImage.Decode(f);
        return (img.W, img.H);
    }

    [Fact]
    public void SnapshotWritesThePictureAndItsReport()
    {
        var (report, log) = Snapshot("snap", "--size", "320x180", "--hour", "22", "--quality", "ultra", "--scale", "0.5",
            "--text", "hi", "--text-modes", "glass,clock", "--event", "whale", "--warm", "0.5");
        Assert.Equal((320, 180), SizeOf(Path.Combine(TestSetup.Home, "snap", "reef.png")));
        // "--quality ultra" must report as "Ultra Max", with msaa 8 and the requested scale 0.5.
        Assert.Contains("quality=Ultra Max scale=0.5 msaa=8", report);
        Assert.Contains("hour=3", report);
        Assert.Contains(report, l => Regex.IsMatch(l, @"^gpu=\S"));
        Assert.Contains(report, l => Regex.IsMatch(l, @"^total_ms=\d+$"));
        // The first number on a report line is the fish count, and the number just before " reef
        // batches" is the batch count. Both must be positive.
        var stats = Regex.Match(string.Join("\n", report), @"^(\d+) fish, .* (\d+) reef batches", RegexOptions.Multiline);
        Assert.True(stats.Success && int.Parse(stats.Groups[1].Value) > 0 && int.Parse(stats.Groups[2].Value) > 0, string.Join("\n", report));
        // Only the log lines added during this run are checked, so earlier tests' failures do not
        // count.
        Assert.DoesNotContain("failed", log);
    }

    [Fact]
    public void SeveralFramesOfAWallWithBenchFigures()
    {
        // Screens 200x100 and 100x200 give a 300x200 canvas. Three frames are named after
        // "reef.png" with a three-digit index, and "--bench 2" must put a frames=2 line first in
        // the report.
        var (report, _) = Snapshot("frames", "--layout", "200x100,100x200", "--frames", "3", "--bench", "2", "--quality", "3", "--warm", "0");
        var dir = Path.Combine(TestSetup.Home, "frames");
        Assert.Equal(new[] { "reef_000.png", "reef_001.png", "reef_002.png" },
            Directory.GetFiles(dir, "*.png").Select(Path.GetFileName).OrderBy(n => n));
        Assert.Equal((300, 200), SizeOf(Path.Combine(dir, "reef_002.png")));
        Assert.Matches(@"^bench_ms=[\d.]+ fps=[\d.]+ frames=2$", report[0]);
        Assert.Contains(report, l => Regex.IsMatch(l, @"^gpu_total=[\d.]+$"));
        // Quality level 3 must report as "Low", with scale 1 and msaa 1.
        Assert.Contains("quality=Low scale=1 msaa=1", report);
    }

    [Fact]
    public void ShaderIncludesAreExpandedInPlace()
    {
        // Dropping carriage returns and trailing newlines keeps the comparisons free of
        // line-ending differences.
        string Norm(string s) => s.Replace("\r", "").TrimEnd('\n');
        var raw = Norm(Resources.Text("Shaders/fish.hlsl"));
        int at = raw.IndexOf("#include \"common.hlsl\"");
        var expanded = Norm(Gpu.ShaderSource("fish.hlsl"));
        Assert.DoesNotContain("#include", expanded);
        Assert.StartsWith(raw.Substring(0, at), expanded);
        // raw.IndexOf('\n', at) is the end of the include line. Everything from there on must end
        // the expanded text, so only that one line is replaced.
        Assert.EndsWith(raw.Substring(raw.IndexOf('\n', at)), expanded);
        Assert.Contains(Norm(Resources.Text("Shaders/common.hlsl")), expanded);
    }

    [Fact]
    public void TheShaderCacheKeysOnTheDefines()
    {
        var cache = Path.Combine(ReefSettings.Folder, "shadercache");
        // A fresh define name gives a cache key that no earlier run can have produced.
        string tag = Guid.NewGuid().ToString("N");
        string[] Files() => Directory.Exists(cache) ? Directory.GetFiles(cache) : [];
        byte[] Build(string value) => Gpu.Compile("world.hlsl", "PSMain", "ps_5_0", ("MATERIAL", "1"), ("TEST_" + tag, value));

        var before = Files();
        var a = Build("1");
        // The first compile must add exactly one cache file, holding the same bytes it returned.
        var file = Assert.Single(Files().Except(before));
        Assert.Equal(a, File.ReadAllBytes(file));
        Assert.Equal(a, Build("1"));
        // The same defines must be served from that file, with no new file added.
        Assert.Single(Files().Except(before));
        // a changed define: a new cache file with other code
        var b = Build("2");
        Assert.Equal(2, Files().Except(before).Count());
        // a damaged cache file is compiled again and replaced
        File.WriteAllBytes(file, new byte[] { (byte)'D', (byte)'X' });
        Assert.Equal(a, Build("1"));
        Assert.Equal(a, File.ReadAllBytes(file));
        // a missing entry point fails with the file and entry named
        var e = Assert.Throws<InvalidOperationException>(() => Gpu.Compile("world.hlsl", "PSNowhere", "ps_5_0"));
        // The error message must name the file and entry point as "world.hlsl:PSNowhere".
        Assert.Contains("world.hlsl:PSNowhere", e.Message);
    }
}
