using Reef.Engine;

namespace Reef.UI;

/// <summary>
/// The settings window's live preview: a Host in preview mode drawing inside the given panel with
/// a copy of the form's working settings, on its own thread, holding the preview mutex so other
/// copies can see the reef is already on screen.
/// </summary>
public sealed class PreviewHost : IDisposable
{
    private readonly Control _panel;
    private Host? _host;
    private Thread? _thread;
    private readonly System.Windows.Forms.Timer _restart = new() { Interval = 250 };
    private ReefSettings? _pending;

    public PreviewHost(Control panel)
    {
        _panel = panel;
        _restart.Tick += (_, _) => { Stop(); Start(_pending!); };
    }

    public void Start(ReefSettings s)
    {
        if (_thread != null) return;   // already running
        var host = new Host(new Options { Mode = Mode.Preview, Embedded = true, PreviewHwnd = _panel.Handle, SettingsObj = s.Clone() });
        _host = host;
        _thread = new Thread(() =>
        {
            try
            {
                using var mutex = new Mutex(false, Wallpaper.PreviewMutexName);
                using (host) host.Run();
            }
            catch (Exception e) { Log.Write("preview: " + e); }
        })
        { IsBackground = true, Name = "Reef preview" };
        _thread.Start();
    }

    public void Stop()
    {
        _restart.Stop();
        _host?.Stop();
        _thread?.Join();
        _host = null;
        _thread = null;
    }

    /// <summary>A burst of changes (a slider being dragged) restarts the preview once, when it settles.</summary>
    public void Restart(ReefSettings s)
    {
        _pending = s;
        _restart.Stop();
        _restart.Start();
    }

    public void Dispose()
    {
        Stop();
        _restart.Dispose();
    }
}
