using System.Diagnostics;
using Microsoft.Win32;
using Reef.Engine;

namespace Reef
{
    /// <summary>
    /// The screensaver install: the program and its files copied into a per-user folder with the
    /// program as UltraAquarium.scr, and the current user's desktop settings pointed at it.
    /// </summary>
    public static class Installer
    {
        private const string DesktopKey = @"Control Panel\Desktop";

        public static string ScrPath => Path.Combine(ReefSettings.Folder, "Screensaver", "UltraAquarium.scr");

        public static bool IsInstalled() => File.Exists(ScrPath) && CurrentScreensaver().Contains("UltraAquarium", StringComparison.OrdinalIgnoreCase);

        public static string CurrentScreensaver()
        {
            using var k = Registry.CurrentUser.OpenSubKey(DesktopKey);
            return k?.GetValue("SCRNSAVE.EXE")?.ToString() ?? "";
        }

        /// <summary>Copies this build, makes it the screensaver and turns screensaving on. Unless
        /// quiet, Windows' screen saver settings open afterwards so the choice can be seen.</summary>
        public static void Install(bool quiet)
        {
            string from = AppContext.BaseDirectory, to = Path.GetDirectoryName(ScrPath)!;
            string exe = Path.GetFullPath(typeof(Installer).Assembly.Location);
            // Run from the installed copy itself, the files are already in place.
            if (exe != Path.GetFullPath(ScrPath))
            {
                foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
                {
                    if (Path.GetFullPath(f) == exe) continue;
                    var dest = Path.Combine(to, f.Substring(from.Length).TrimStart(Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    File.Copy(f, dest, true);
                }
                File.Copy(exe, ScrPath, true);
            }
            using (var k = Registry.CurrentUser.CreateSubKey(DesktopKey)!)
            {
                k.SetValue("SCRNSAVE.EXE", ScrPath);
                k.SetValue("ScreenSaveActive", "1");
            }
            Log.Write("screensaver installed at " + ScrPath);
            if (!quiet)
                try { Process.Start(new ProcessStartInfo("control.exe", "desk.cpl,,@screensaver") { UseShellExecute = true }); } catch { }
        }

        public static void Uninstall()
        {
            using (var k = Registry.CurrentUser.CreateSubKey(DesktopKey)!)
            {
                k.DeleteValue("SCRNSAVE.EXE", false);
                k.SetValue("ScreenSaveActive", "0");
            }
            try { Directory.Delete(Path.GetDirectoryName(ScrPath)!, true); }
            catch (Exception e) { Log.Write("screensaver files: " + e.Message); }
        }

        /// <summary>The wait before the screensaver starts; Windows keeps it in seconds.</summary>
        public static int TimeoutMinutes
        {
            get
            {
                using var k = Registry.CurrentUser.OpenSubKey(DesktopKey);
                return int.TryParse(k?.GetValue("ScreenSaveTimeOut")?.ToString(), out int s) && s > 0 ? Math.Max(1, s / 60) : 10;
            }
            set
            {
                using var k = Registry.CurrentUser.CreateSubKey(DesktopKey)!;
                k.SetValue("ScreenSaveTimeOut", (value * 60).ToString());
            }
        }
    }
}
