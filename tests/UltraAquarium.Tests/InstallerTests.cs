/*
 * Checks the installer against the current user's registry: installing the program as the
 * screensaver, reading and writing the screensaver timeout, and the wallpaper autostart entry.
 * Each value listed in Touched is read when the class is constructed. Dispose writes it back, or
 * deletes it if it was absent, so each test leaves the registry as it found it.
 */
using Microsoft.Win32;

namespace Reef.Tests;

/// <summary>These use the test user's own registry (files under ~/.mono here) and put back every value they touch.</summary>
public class InstallerTests : IDisposable
{
    private const string Desktop = @"Control Panel\Desktop", Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private static readonly (string Key, string Name)[] Touched =
        { (Desktop, "SCRNSAVE.EXE"), (Desktop, "ScreenSaveActive"), (Desktop, "ScreenSaveTimeOut"), (Run, "UltraAquariumWallpaper"), (Run, "ReefAquariumWallpaper") };
    /// <summary>
    /// xUnit creates a new instance for each test, so this snapshot is taken before every test.
    /// </summary>
    private readonly object?[] _before = Touched.Select(t => Get(t.Key, t.Name)).ToArray();

    private static object? Get(string key, string name)
    {
        using var k = Registry.CurrentUser.OpenSubKey(key);
        return k?.GetValue(name);
    }

    private static void Put(string key, string name, object? value)
    {
        using var k = Registry.CurrentUser.CreateSubKey(key)!;
        // Null means the value was absent; with throwOnMissingValue set to false, deleting a value
        // that is already gone does nothing.
        if (value == null) k.DeleteValue(name, false); else k.SetValue(name, value);
    }

    public void Dispose()
    {
        for (int i = 0; i < Touched.Length; i++) Put(Touched[i].Key, Touched[i].Name, _before[i]);
    }

    [Fact]
    public void InstallMakesItTheScreensaverAndUninstallTakesItAway()
    {
        Installer.Install(true);
        string dir = Path.GetDirectoryName(Installer.ScrPath)!;
        Assert.Contains("UltraAquarium", Path.GetFileName(Installer.ScrPath));
        // The .scr is a byte-for-byte copy of the program's own assembly.
        Assert.Equal(File.ReadAllBytes(typeof(Installer).Assembly.Location), File.ReadAllBytes(Installer.ScrPath));
        Assert.True(File.Exists(Path.Combine(dir, "SkiaSharp.dll")), "the program's files are not beside the .scr");
        Assert.Equal((Installer.ScrPath, "1"), (Installer.CurrentScreensaver(), Get(Desktop, "ScreenSaveActive")));
        Assert.True(Installer.IsInstalled());

        // Pointing the screensaver setting elsewhere shows that IsInstalled checks the current
        // registry choice, not just the file.
        Put(Desktop, "SCRNSAVE.EXE", @"C:\Windows\system32\Mystify.scr");
        Assert.False(Installer.IsInstalled());

        Installer.Install(true); // reinstall over the copy
        Installer.Uninstall();
        Assert.False(Installer.IsInstalled());
        // Uninstall clears the choice to an empty string, turns the screensaver off and removes
        // the install folder.
        Assert.Equal(("", "0"), (Installer.CurrentScreensaver(), Get(Desktop, "ScreenSaveActive")));
        Assert.False(Directory.Exists(dir));
    }

    [Theory]
    [InlineData(null, 10)]
    [InlineData("30", 1)]
    [InlineData("900", 15)]
    public void TimeoutReadsWindowsSeconds(string? seconds, int minutes)
    {
        // No value reads as 10 minutes, "30" seconds reads as 1 minute and "900" as 15; setting 5
        // minutes writes "300".
        Put(Desktop, "ScreenSaveTimeOut", seconds);
        Assert.Equal(minutes, Installer.TimeoutMinutes);
        Installer.TimeoutMinutes = 5;
        Assert.Equal(("300", 5), (Get(Desktop, "ScreenSaveTimeOut"), Installer.TimeoutMinutes));
    }

    [Fact]
    public void AutostartWritesAndRemovesTheRunValue()
    {
        // A value under the older name must be removed once autostart is set.
        Put(Run, "ReefAquariumWallpaper", "old.exe /wallpaper");
        Autostart.Set(true);
        Assert.Equal("\"" + Installer.ScrPath + "\" /wallpaper", Get(Run, "UltraAquariumWallpaper"));
        Assert.Null(Get(Run, "ReefAquariumWallpaper"));
        Autostart.Set(false);
        Assert.Null(Get(Run, "UltraAquariumWallpaper"));
        // Disabling a second time, with the value already gone, must not throw.
        Autostart.Set(false);
    }
}
