using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Reef.Engine;

namespace Reef;

/// <summary>
/// The maker's site: the update check (a note, the latest version and its archive), the update
/// install and, when ShareUsage is on, the anonymous usage check-in.
/// </summary>
public static class Online
{
    /// <summary>What the update check answered.</summary>
    public sealed class Answer
    {
        public string Note { get; set; } = "";
        public string LatestVersion { get; set; } = "";
        public string ReleaseNotes { get; set; } = "";
        public string Url { get; set; } = "";
        public string Sha256 { get; set; } = "";
    }

    // REEF_UPDATE_URL points the app at another server (the stand-in on 127.0.0.1).
    private static readonly string Base = (Environment.GetEnvironmentVariable("REEF_UPDATE_URL") ?? "https://aquarium.valdaro.com").TrimEnd('/') + "/";
    private static readonly HttpClient Http = new();
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    public static string Version => typeof(Online).Assembly.GetName().Version!.ToString(3);
    public static Answer Current { get; private set; } = new();
    public static bool UpdateAvailable => System.Version.TryParse(Current.LatestVersion, out var v) && v > System.Version.Parse(Version);

    /// <summary>Raised (on a worker thread) when an answer arrives.</summary>
    public static event Action? Changed;

    /// <summary>
    /// In the background: sends the usage check-in when ShareUsage is on and, when check is set,
    /// asks for the latest answer, which tells the site only the version and kind.
    /// </summary>
    public static void CheckIn(string kind, ReefSettings s, string? adapter, bool check)
    {
        Task.Run(async () =>
        {
            try
            {
                // A failed check-in doesn't keep the update answer away.
                if (s.ShareUsage)
                    try { (await Http.PostAsync(Base + "checkin", new StringContent(Usage(kind, s, adapter), Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode(); }
                    catch (Exception e) { Log.Write("online check-in: " + e.Message); }
                if (!check) return;
                string json = await Http.GetStringAsync($"{Base}check?v={Uri.EscapeDataString(Version)}&kind={Uri.EscapeDataString(kind)}");
                Current = JsonSerializer.Deserialize<Answer>(json, Json) ?? new();
                Changed?.Invoke();
            }
            catch (Exception e) { Log.Write("online: " + e.Message); }
        });
    }

    private static string Usage(string kind, ReefSettings s, string? adapter)
    {
        string idFile = Path.Combine(ReefSettings.Folder, "install.id");
        if (!File.Exists(idFile)) File.WriteAllText(idFile, Guid.NewGuid().ToString("N"));
        // The settings sent are the plain values (switches, levels, choices): no text, no fish designs.
        var settings = typeof(ReefSettings).GetProperties().Where(p => p.PropertyType.IsValueType)
            .ToDictionary(p => p.Name, p => p.GetValue(s));
        return JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["version"] = Version, ["kind"] = kind, ["install"] = File.ReadAllText(idFile).Trim(),
            ["windows"] = Environment.OSVersion.VersionString, ["gpu"] = adapter,
            ["screens"] = Monitors.Enumerate(false).Select(m => $"{m.Bounds.Width}x{m.Bounds.Height}").ToArray(),
            ["settings"] = settings,
        });
    }

    /// <summary>Downloads the offered archive to the temp folder and checks its hash; returns its path.</summary>
    public static async Task<string> DownloadUpdate(IProgress<double> progress)
    {
        string path = Path.Combine(Path.GetTempPath(), "UltraAquarium-update.zip");
        using (var resp = await Http.GetAsync(new Uri(new Uri(Base), Current.Url), HttpCompletionOption.ResponseHeadersRead))
        {
            resp.EnsureSuccessStatusCode();
            long total = resp.Content.Headers.ContentLength ?? 0, done = 0;
            using var from = await resp.Content.ReadAsStreamAsync();
            using var to = File.Create(path);
            var buf = new byte[81920];
            for (int n; (n = await from.ReadAsync(buf, 0, buf.Length)) > 0; done += n)
            {
                await to.WriteAsync(buf, 0, n);
                if (total > 0) progress.Report((double)(done + n) / total);
            }
        }
        if (Current.Sha256.Length > 0)
        {
            using var sha = SHA256.Create();
            using var f = File.OpenRead(path);
            if (!Convert.ToHexString(sha.ComputeHash(f)).Equals(Current.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("the downloaded update is damaged");
        }
        return path;
    }

    /// <summary>Extracts an archive over a folder, replacing the files it holds.</summary>
    public static void Unpack(string zip, string folder)
    {
        using var a = ZipFile.OpenRead(zip);
        foreach (var e in a.Entries)
        {
            string dest = Path.Combine(folder, e.FullName);
            if (e.Name.Length == 0) { Directory.CreateDirectory(dest); continue; }
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            e.ExtractToFile(dest, true);
        }
    }

    /// <summary>
    /// Unpacks the archive beside the temp file, then leaves a second process that waits for this
    /// one to exit, copies the new files over the program's folder and starts the program again:
    /// the wallpaper if it was running, and the settings window when reopenSettings is set.
    /// </summary>
    public static void ApplyUpdateAndRestart(string zip, bool wasRunning, bool reopenSettings)
    {
        string staged = Path.Combine(Path.GetTempPath(), "UltraAquarium-update");
        if (Directory.Exists(staged)) Directory.Delete(staged, true);
        Unpack(zip, staged);
        string dir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar), exe = Environment.ProcessPath!;
        int pid = Environment.ProcessId;
        ProcessStartInfo psi;
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
            string script = $"Wait-Process -Id {pid} -ErrorAction SilentlyContinue; Copy-Item -Path '{staged}\\*' -Destination '{dir}' -Recurse -Force";
            if (wasRunning) script += $"; Start-Process '{exe}' '/wallpaper'";
            if (reopenSettings) script += $"; Start-Process '{exe}'";
            psi = new ProcessStartInfo("powershell.exe", $"-NoProfile -WindowStyle Hidden -Command \"{script}\"") { CreateNoWindow = true };
        }
        else
        {
            // Under Mono the program is started through the runtime that runs this one.
            string run = $"'{Process.GetCurrentProcess().MainModule!.FileName}' '{exe}'";
            string script = $"while kill -0 {pid} 2>/dev/null; do sleep 0.2; done; cp -R '{staged}/.' '{dir}/'";
            if (wasRunning) script += $"; {run} /wallpaper &";
            if (reopenSettings) script += $"; {run} &";
            psi = new ProcessStartInfo("/bin/sh", $"-c \"{script}\"");
        }
        psi.UseShellExecute = false;
        Process.Start(psi);
        Log.Write($"update: {zip} staged in {staged}, installing into {dir} after exit");
    }
}
