/*
 * Loads embedded assembly resources by name and starts the program in the mode its arguments
 * select. Resource names match with slashes and backslashes treated alike and case ignored, and
 * Text and Image both read through Open. Main either runs a Host for the parsed options or shows
 * the settings window, reopening it for as long as it asks.
 */
using System.Drawing;
using System.Reflection;
using Reef.UI;

namespace Reef.Engine;

public static class Resources
{
    private static readonly Assembly Asm = typeof(Resources).Assembly;

    /// <summary>
    /// Tries the name as given, then with slashes turned into backslashes, and only then scans
    /// every manifest name; e.g. "Img/Fish.PNG" finds "img\fish.png" on that last scan.
    /// </summary>
    private static Stream Open(string name)
    {
        var s = Asm.GetManifestResourceStream(name) ?? Asm.GetManifestResourceStream(name.Replace('/', '\\'));
        if (s != null) return s;
        var want = name.Replace('\\', '/').ToLowerInvariant();
        foreach (var n in Asm.GetManifestResourceNames())
            if (n.Replace('\\', '/').ToLowerInvariant() == want)
                return Asm.GetManifestResourceStream(n)!;
        throw new FileNotFoundException($"Missing embedded resource {name}");
    }

    public static bool Exists(string name)
    {
        var want = name.Replace('\\', '/').ToLowerInvariant();
        return Asm.GetManifestResourceNames().Any(n => n.Replace('\\', '/').ToLowerInvariant() == want);
    }

    public static IEnumerable<string> List(string prefix)
    {
        // Manifest names arrive dir-separated however the compiler pleased; normalize.
        var p = prefix.Replace('\\', '/').ToLowerInvariant();
        // Returned names keep their original case; only the prefix comparison ignores it.
        return Asm.GetManifestResourceNames().Select(n => n.Replace('\\', '/')).Where(n => n.ToLowerInvariant().StartsWith(p));
    }

    public static string Text(string name)
    {
        using var s = Open(name);
        using var r = new StreamReader(s);
        return r.ReadToEnd();
    }

    public static Bitmap Image(string name)
    {
        using var s = Open(name);
        using var bitmap = new Bitmap(s);
        // A GDI+ bitmap made from a stream needs that stream kept open, so returning a copy lets
        // the stream and the first bitmap both be disposed here.
        return new Bitmap(bitmap);
    }
}

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        var o = Options.Parse(args);
        // Non-settings modes run the host and return without enabling visual styles.
        if (o.Mode != Mode.Settings)
        {
            using var host = new Host(o);
            host.Run();
            return;
        }
        Application.EnableVisualStyles();
        // A DPI change closes the window with Reopen set; it comes back sized for its new screen.
        do
        {
            // Cleared before each run so an ordinary close ends the loop.
            SettingsForm.Reopen = false;
            Application.Run(new SettingsForm());
        } while (SettingsForm.Reopen);
    }
}
