/*
 * Turns Windows logon autostart on or off for the wallpaper mode by editing the current user's Run
 * registry key, and defines CustomFish, a settings object for one user-designed fish whose
 * properties all start with default values. The two types do not call each other here.
 */
using Microsoft.Win32;

namespace Reef
{
    public static class Autostart
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public static void Set(bool on)
        {
            // CreateSubKey opens the Run key if it exists or creates it, so writing works on a
            // fresh profile; the using disposes the handle.
            using var k = Registry.CurrentUser.CreateSubKey(RunKey)!;
            // The Reef-named entry is removed on every call, whether enabling or disabling; false
            // means a missing value raises no exception.
            k.DeleteValue("ReefAquariumWallpaper", false);
            if (on)
            {
                // Quotes keep a path with spaces as one argument before the /wallpaper switch.
                k.SetValue("UltraAquariumWallpaper", "\"" + Installer.ScrPath + "\" /wallpaper");
            }
            else
            {
                k.DeleteValue("UltraAquariumWallpaper", false);
            }
        }
    }

    /// <summary>
    /// Every property is freely settable and nothing here checks ranges, colour formats or counts.
    /// </summary>
    public sealed class CustomFish
    {
        public string Name { get; set; } = "My Fish";
        public bool Enabled { get; set; } = true;
        public int Count { get; set; } = 6;
        // Shape
        public float Length { get; set; } = 0.22f;
        public float BodyDepth { get; set; } = 0.45f;
        public float Girth { get; set; } = 0.35f;
        public float Snout { get; set; } = 0.5f;
        public int TailShape { get; set; } = 1;
        public float TailSize { get; set; } = 0.5f;
        public float DorsalHeight { get; set; } = 0.5f;
        public float DorsalLength { get; set; } = 0.5f;
        public float AnalSize { get; set; } = 0.5f;
        public float PectoralSize { get; set; } = 0.5f;
        // Colors
        public string BaseColor { get; set; } = "#2F7BD6";
        public string BellyColor { get; set; } = "#DDEBF5";
        public string FinColor { get; set; } = "#F2C230";
        public string PatternColor { get; set; } = "#101820";
        public int Pattern { get; set; } = 1;
        public int PatternCount { get; set; } = 3;
        public float PatternScale { get; set; } = 0.5f;
        public float Iridescence { get; set; } = 0.2f;
        public int Seed { get; set; } = 1234;
        public string SecondColor { get; set; } = "#FFC926";
        public bool Schooling { get; set; }
        public bool GlowAtNight { get; set; }
        public int Special { get; set; }
    }
}
