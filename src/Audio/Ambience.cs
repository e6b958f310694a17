namespace Reef.Audio;

/// <summary>
/// Underwater ambience generated live: a slow surge of filtered noise, bubbles as short rising
/// blips at random, and a whale song of slow gliding low calls when the whale visits.
/// </summary>
public sealed class Ambience : IDisposable
{
    public const int Rate = 44100;
    private const double Dt = 1.0 / Rate;

    private readonly float _volume;
    private readonly Random _rnd = new();
    private readonly object _gate = new();
    private SoundDevice? _device;
    private double _t, _lp1, _lp2;
    // Active bubbles: start time, length, start pitch, phase.
    private readonly List<double[]> _bubbles = new();
    // Whale calls still to sing: start time, length, start and end pitch.
    private readonly List<double[]> _calls = new();
    private double _whalePhase;

    public Ambience(float volume) { _volume = volume; }

    public void Start() => _device = new SoundDevice(Rate, Render);

    /// <summary>A visitor arrived; the whale sings three or four slow calls.</summary>
    public void OnEvent(string id)
    {
        if (id != "whale") return;
        lock (_gate)
        {
            double at = _t + 0.2;
            for (int i = 0, n = _rnd.Next(3, 5); i < n; i++)
            {
                double len = 1.2 + _rnd.NextDouble();
                _calls.Add([at, len, 110 + _rnd.NextDouble() * 150, 160 + _rnd.NextDouble() * 250]);
                at += len + 0.2 + _rnd.NextDouble() * 0.4;
            }
        }
    }

    /// <summary>The next samples (16-bit mono at Rate), scaled by the volume.</summary>
    public void Render(short[] buf)
    {
        lock (_gate)
            for (int i = 0; i < buf.Length; i++, _t += Dt)
            {
                // Surge: noise through two low-pass stages, swelling on a slow, uneven period.
                _lp1 += (_rnd.NextDouble() * 2 - 1 - _lp1) * 0.02;
                _lp2 += (_lp1 - _lp2) * 0.02;
                double swell = 0.55 + 0.3 * Math.Sin(_t * 2 * Math.PI / 9) + 0.15 * Math.Sin(_t * 2 * Math.PI / 3.7);
                double v = _lp2 * 4.5 * swell;

                // Bubbles: about three a second, each a blip rising an octave as it fades.
                if (_rnd.NextDouble() < 3 * Dt) _bubbles.Add([_t, 0.03 + _rnd.NextDouble() * 0.05, 500 + _rnd.NextDouble() * 1100, 0]);
                for (int b = _bubbles.Count - 1; b >= 0; b--)
                {
                    var s = _bubbles[b];
                    double u = (_t - s[0]) / s[1];
                    if (u >= 1) { _bubbles.RemoveAt(b); continue; }
                    s[3] += 2 * Math.PI * s[2] * (1 + u) * Dt;
                    v += 0.12 * Math.Sin(s[3]) * (1 - u) * (1 - u);
                }

                // Whale: each call glides between its pitches, fading in and out, with a soft overtone.
                if (_calls.Count > 0 && _t >= _calls[0][0])
                {
                    var c = _calls[0];
                    double u = (_t - c[0]) / c[1];
                    if (u >= 1) _calls.RemoveAt(0);
                    else
                    {
                        _whalePhase += 2 * Math.PI * (c[2] + (c[3] - c[2]) * (0.5 - 0.5 * Math.Cos(Math.PI * u))) * Dt;
                        v += 0.3 * Math.Sin(Math.PI * u) * (Math.Sin(_whalePhase) + 0.3 * Math.Sin(2 * _whalePhase));
                    }
                }
                buf[i] = (short)(Math.Max(-1, Math.Min(1, v * _volume)) * 32767);
            }
    }

    public void Dispose() => _device?.Dispose();
}
