using System.Diagnostics;

namespace Reef;

/// <summary>
/// The .NET 5+ members the code uses that no package gives, for .NET Framework. ProcessPath is the
/// program's own file: under Mono the process itself is the mono binary.
/// </summary>
internal static class Compat
{
    private static readonly int s_pid = GetPid();

    private static int GetPid()
    {
        using var p = Process.GetCurrentProcess();
        return p.Id;
    }

    extension(Environment)
    {
        public static long TickCount64 => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
        public static int ProcessId => s_pid;
        public static string? ProcessPath => typeof(Compat).Assembly.Location;
    }

    extension(Math)
    {
        public static double Log2(double x) => Math.Log(x, 2);
    }

    extension(float)
    {
        public static bool IsFinite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);
    }
}
