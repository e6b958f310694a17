// Stand-in for the Windows sound output (winmm waveOut), which isn't here. A thread asks for
// buffers at the playback rate, paced by the clock, and writes what it is given to sound.wav
// (16-bit mono PCM) in the settings folder, rewritten each run, so a run can be measured.
using System.Diagnostics;

namespace Reef.Audio;

public sealed class SoundDevice : IDisposable
{
    private readonly int _rate;
    private readonly Action<short[]> _fill;
    private readonly BinaryWriter _wav;
    private readonly Thread _thread;
    private volatile bool _stop;

    /// <summary>Starts playing: fill is called with each buffer to fill with the next samples.</summary>
    public SoundDevice(int rate, Action<short[]> fill)
    {
        _rate = rate; _fill = fill;
        _wav = new BinaryWriter(new FileStream(Path.Combine(ReefSettings.Folder, "sound.wav"), FileMode.Create, FileAccess.Write, FileShare.Read));
        Header(0);
        _thread = new Thread(Play) { IsBackground = true, Name = "sound" };
        _thread.Start();
    }

    private void Header(int dataBytes)
    {
        _wav.Seek(0, SeekOrigin.Begin);
        _wav.Write("RIFF".ToCharArray()); _wav.Write(36 + dataBytes); _wav.Write("WAVEfmt ".ToCharArray());
        _wav.Write(16); _wav.Write((short)1); _wav.Write((short)1); _wav.Write(_rate); _wav.Write(_rate * 2);
        _wav.Write((short)2); _wav.Write((short)16);
        _wav.Write("data".ToCharArray()); _wav.Write(dataBytes);
    }

    private void Play()
    {
        // 50 ms buffers, one kept queued ahead of the clock.
        var buf = new short[_rate / 20];
        var clock = Stopwatch.StartNew();
        long played = 0;
        while (!_stop)
        {
            if (played - _rate / 20 > clock.Elapsed.TotalSeconds * _rate) { Thread.Sleep(5); continue; }
            _fill(buf);
            foreach (var v in buf) _wav.Write(v);
            played += buf.Length;
        }
    }

    public void Dispose()
    {
        _stop = true;
        _thread.Join();
        Header((int)_wav.BaseStream.Length - 44);
        _wav.Dispose();
    }
}
