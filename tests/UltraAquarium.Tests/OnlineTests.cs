/*
 * Tests the online check and the update download against a local UpdateServer that serves files
 * from a fresh site folder. Site writes the note, latest version, release notes and update
 * archive. Check runs a check-in and waits for Online.Changed together with the expected latest
 * version, and the tests then read Online.Current, the server's request log and the downloaded
 * archive. Online keeps its answer in static state across tests, so Dispose runs one more check
 * against an empty site to clear it.
 */
using System.IO.Compression;
using Reef.Stubs;

namespace Reef.Tests;

/// <summary>Online against the stand-in site on the port REEF_UPDATE_URL names (TestSetup).</summary>
public class OnlineTests : IDisposable
{
    /// <summary>
    /// Each test instance gets a new folder under the test home, so sites never mix.
    /// </summary>
    internal readonly string _site = Path.Combine(TestSetup.Home, "site-" + Guid.NewGuid().ToString("N"));
    private readonly UpdateServer _server;
    /// <summary>
    /// The download's fixed path in the temp folder, deleted in Dispose.
    /// </summary>
    private static readonly string Downloaded = Path.Combine(Path.GetTempPath(), "UltraAquarium-update.zip");

    public OnlineTests()
    {
        Directory.CreateDirectory(_site);
        _server = new UpdateServer(_site, TestSetup.ServerPort);
    }

    /// <summary>Leaves Online with an empty answer (as with no server) for the tests that follow.</summary>
    public void Dispose()
    {
        _server.Dispose();
        foreach (var f in new[] { "note.txt", "latest.txt", "notes.txt", "update.zip" }) File.Delete(Path.Combine(_site, f));
        // With the files deleted latest.txt is absent, so Check waits for an empty latest version.
        using (new UpdateServer(_site, TestSetup.ServerPort)) Check(new ReefSettings());
        File.Delete(Downloaded);
    }

    internal void Site(string latest, params (string Name, string Text)[] zip)
    {
        File.WriteAllText(Path.Combine(_site, "note.txt"), "Hello from the maker");
        File.WriteAllText(Path.Combine(_site, "latest.txt"), latest);
        File.WriteAllText(Path.Combine(_site, "notes.txt"), "Faster fish");
        // The archive entries are given as name and text pairs; a name ending in a slash, such as
        // "Shaders/", is a directory entry with no content.
        using var a = ZipFile.Open(Path.Combine(_site, "update.zip"), ZipArchiveMode.Create);
        foreach (var (name, text) in zip)
            using (var w = new StreamWriter(a.CreateEntry(name).Open())) w.Write(text);
    }

    internal void Check(ReefSettings s, string kind = "settings")
    {
        // The expected latest version is whatever latest.txt holds, or an empty string when the
        // file is absent.
        string file = Path.Combine(_site, "latest.txt"), latest = File.Exists(file) ? File.ReadAllText(file) : "";
        using var got = new ManualResetEventSlim();
        // Kept in a variable so the same delegate can be removed in finally.
        Action h = got.Set;
        Online.Changed += h;
        try
        {
            Online.CheckIn(kind, s, "Test GPU", true);
            // Both conditions must hold: the event fired and the answer names this site's version.
            Assert.True(SpinWait.SpinUntil(() => got.IsSet && Online.Current.LatestVersion == latest, 15000), "no answer from the update server");
        }
        finally { Online.Changed -= h; }
    }

    private string Requests => File.ReadAllText(Path.Combine(_site, "checkins.log"));

    /// <summary>
    /// Keeps only the last reported fraction, which must reach 1.0 when the download ends.
    /// </summary>
    private sealed class LastProgress : IProgress<double> { public double Value; public void Report(double v) => Value = v; }

    [Fact]
    public async Task TheCheckOffersTheUpdateAndItsArchiveUnpacksOverTheInstall()
    {
        // The archive replaces the program file, adds an empty directory and adds a nested asset.
        Site("99.1.0", ("UltraAquarium.exe", "new program"), ("Shaders/", ""), ("Assets/Species/new.png", "png"));
        Check(new ReefSettings());
        Assert.Equal(("Hello from the maker", "99.1.0", "Faster fish"), (Online.Current.Note, Online.Current.LatestVersion, Online.Current.ReleaseNotes));
        Assert.True(Online.UpdateAvailable);
        Assert.Contains("GET /check?v=" + Online.Version + "&kind=settings", Requests);
        Assert.DoesNotContain("checkin", Requests); // ShareUsage is off by default

        var progress = new LastProgress();
        string zip = await Online.DownloadUpdate(progress);
        Assert.Equal(1.0, progress.Value);
        string install = Path.Combine(TestSetup.Home, "install-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(install);
        File.WriteAllText(Path.Combine(install, "UltraAquarium.exe"), "old program");
        File.WriteAllText(Path.Combine(install, "kept.txt"), "mine");
        // Unpack overwrites the files the archive carries and creates its directories, while
        // leaving files it doesn't carry, such as kept.txt, in place.
        Online.Unpack(zip, install);
        Assert.Equal("new program", File.ReadAllText(Path.Combine(install, "UltraAquarium.exe")));
        Assert.Equal("png", File.ReadAllText(Path.Combine(install, "Assets", "Species", "new.png")));
        Assert.True(Directory.Exists(Path.Combine(install, "Shaders")));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(install, "kept.txt")));
    }

    [Theory]
    [InlineData(null)] // our own version
    [InlineData("soon")]
    public void NoUpdateUnlessTheLatestIsNewer(string? latest)
    {
        // Null becomes the running version; an equal version and a non-numeric one both mean no
        // update.
        latest ??= Online.Version;
        Site(latest);
        Check(new ReefSettings());
        Assert.Equal(latest, Online.Current.LatestVersion);
        Assert.False(Online.UpdateAvailable);
    }

    [Fact]
    public void UsageGoesOnlyWithShareUsageAndCarriesNoText()
    {
        Site(Online.Version);
        var s = new ReefSettings { ShareUsage = true, QualityLevel = 4 };
        s.Text.Message = "my secret message";
        Check(s, "wallpaper");
        // Exactly one check-in POST must appear in the request log.
        string post = Requests.Split('\n').Single(l => l.StartsWith("POST /checkin"));
        foreach (var field in new[] { "\"kind\":\"wallpaper\"", "\"gpu\":\"Test GPU\"", "\"version\":\"" + Online.Version + "\"", "\"QualityLevel\":4", "\"install\":" })
            Assert.Contains(field, post);
        // The message text from the settings must not be sent.
        Assert.DoesNotContain("secret", post);
    }

    [Fact]
    public async Task ADamagedDownloadIsRefused()
    {
        Site("99.1.0", ("UltraAquarium.exe", "new program"));
        Check(new ReefSettings());
        // The archive is replaced after the check, so the download no longer matches what the
        // check announced and must throw InvalidDataException.
        File.WriteAllText(Path.Combine(_site, "update.zip"), "not the archive the check named");
        await Assert.ThrowsAsync<InvalidDataException>(() => Online.DownloadUpdate(new LastProgress()));
    }

    [Fact]
    public void WithNoServerTheAnswerStaysAndTheFailureIsLogged()
    {
        Site("99.1.0");
        Check(new ReefSettings());
        _server.Dispose();
        long before = TestSetup.LogLength();
        // The server is gone, so this check-in fails.
        Online.CheckIn("settings", new ReefSettings(), null, true);
        Assert.True(SpinWait.SpinUntil(() => TestSetup.LogSince(before).Contains("online:"), 15000), "no log line");
        // The failed check keeps the earlier answer rather than clearing it.
        Assert.Equal(("Hello from the maker", "99.1.0"), (Online.Current.Note, Online.Current.LatestVersion));
    }
}
