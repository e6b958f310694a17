namespace Reef.Engine;

/// <summary>The diagnostics log in the settings folder: one timestamped line per call.</summary>
public static class Log
{
    private static readonly object Gate = new();

    public static string PathName => Path.Combine(ReefSettings.Folder, "reef.log");

    public static void Write(string text)
    {
        try
        {
            lock (Gate) File.AppendAllText(PathName, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Environment.ProcessId}] {text}{Environment.NewLine}");
        }
        catch { }
    }
}
