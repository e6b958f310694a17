// Stand-in for the maker's update and check-in site, which can't be reached here. An HTTP server
// on 127.0.0.1 answering Online from the files in one folder: note.txt, latest.txt, notes.txt
// and update.zip; every request (and a check-in's body) is appended to checkins.log there.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Reef.Stubs;

public sealed class UpdateServer : IDisposable
{
    private readonly HttpListener _http = new();
    private readonly string _folder;

    /// <summary>The base address to give REEF_UPDATE_URL.</summary>
    public readonly string Url;

    /// <summary>Serves the folder on the port.</summary>
    public UpdateServer(string folder, int port)
    {
        _folder = folder;
        Url = $"http://127.0.0.1:{port}/";
        _http.Prefixes.Add(Url);
        _http.Start();
        Task.Run(Serve);
    }

    /// <summary>Serves the folder (first argument) on the port (second, 8777 if none) until stopped.</summary>
    public static void Main(string[] args)
    {
        using var s = new UpdateServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 8777);
        Console.WriteLine("update server on " + s.Url + " serving " + Path.GetFullPath(args[0]));
        Thread.Sleep(Timeout.Infinite);
    }

    private void Serve()
    {
        while (_http.IsListening)
        {
            HttpListenerContext c;
            try { c = _http.GetContext(); } catch { return; }
            using var res = c.Response;
            try
            {
                string body = new StreamReader(c.Request.InputStream).ReadToEnd();
                File.AppendAllText(Path.Combine(_folder, "checkins.log"), $"{c.Request.HttpMethod} {c.Request.RawUrl} {body}{Environment.NewLine}");
                string zip = Path.Combine(_folder, "update.zip");
                byte[] data = c.Request.Url!.AbsolutePath switch
                {
                    "/check" => Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
                    {
                        note = Read("note.txt"), latestVersion = Read("latest.txt").Trim(), releaseNotes = Read("notes.txt"),
                        url = File.Exists(zip) ? "update.zip" : "",
                        sha256 = File.Exists(zip) ? Convert.ToHexString(SHA256.Create().ComputeHash(File.ReadAllBytes(zip))) : "",
                    })),
                    "/update.zip" when File.Exists(zip) => File.ReadAllBytes(zip),
                    "/checkin" => [],
                    _ => null!,
                };
                if (data == null) { res.StatusCode = 404; continue; }
                res.ContentLength64 = data.Length;
                res.OutputStream.Write(data, 0, data.Length);
            }
            catch (Exception e) { res.StatusCode = 500; Console.WriteLine(e.Message); }
        }
    }

    private string Read(string name) => File.Exists(Path.Combine(_folder, name)) ? File.ReadAllText(Path.Combine(_folder, name)) : "";

    public void Dispose() => _http.Close();
}
