/*
 * Checks that Options.Parse turns command-line arguments into a Mode and the matching fields. Each
 * Windows-style switch picks its mode, preview mode reads the parent window handle, and the
 * snapshot flags fill every option they name.
 */
using Reef.Engine;

namespace Reef.Tests;

public class OptionsTests
{
    /// <summary>
    /// Both an empty argument list and "/c" are expected to give Settings, and the uppercase "/S"
    /// is expected to give Full.
    /// </summary>
    [Theory]
    [InlineData(new string[0], Mode.Settings)]
    [InlineData(new[] { "/c" }, Mode.Settings)]
    [InlineData(new[] { "/S" }, Mode.Full)]
    [InlineData(new[] { "/w" }, Mode.Window)]
    [InlineData(new[] { "/wallpaper" }, Mode.Wallpaper)]
    [InlineData(new[] { "/snapshot" }, Mode.Snapshot)]
    public void EachSwitchPicksItsMode(string[] args, Mode mode) => Assert.Equal(mode, Options.Parse(args).Mode);

    [Theory]
    [InlineData("/p", "4242")]
    [InlineData("/p:4242", null)]
    public void PreviewTakesTheParentWindow(string a, string? b)
    {
        // The handle arrives either as its own argument ("/p 4242") or joined by a colon
        // ("/p:4242"); b is null for the joined form, so a one-element array is passed.
        var o = Options.Parse(b == null ? [a] : [a, b]);
        Assert.Equal(Mode.Preview, o.Mode);
        Assert.Equal((nint)4242, o.PreviewHwnd);
    }

    [Fact]
    public void SnapshotFlagsFillEveryField()
    {
        var o = Options.Parse(["/snapshot", "--out", "a.png", "--size", "800x600", "--layout", "100x50", "--hour", "19.5",
            "--quality", "ultra", "--scale", "0.5", "--text", "hi", "--text-modes", "glass,clock", "--event", "whale",
            "--frames", "3", "--fps", "24", "--warm", "2", "--bench", "20", "--seed", "7"]);
        Assert.Equal(("a.png", 800, 600, "100x50", 19.5f, "ultra", 0.5f), (o.OutPath, o.Width, o.Height, o.Layout, o.Hour, o.Quality, o.Scale));
        Assert.Equal(("hi", "glass,clock", "whale", 3, 24, 2f, 20, 7), (o.Text, o.TextModes, o.Event, o.Frames, o.Fps, o.Warm, o.Bench, o.Seed));
        // With "--width 1 --height 600", Height still comes out as 600, so --height sets the
        // height by itself rather than being tied to --width.
        Assert.Equal(600, Options.Parse(["/snapshot", "--width", "1", "--height", "600"]).Height);
    }
}
