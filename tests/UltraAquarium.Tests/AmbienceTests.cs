/*
 * Checks the ambient sound by rendering samples from Ambience into buffers and comparing their
 * root-mean-square loudness. It covers volume scaling, the song the whale event adds, and a live
 * start that writes a sound file which must not be silent. Render and Rms are the helpers the
 * tests share.
 */
using Reef.Audio;

namespace Reef.Tests;

public class AmbienceTests
{
    private static short[] Render(float volume, string? ev, double seconds)
    {
        var a = new Ambience(volume);
        if (ev != null) a.OnEvent(ev);
        // The buffer holds seconds times Ambience.Rate samples, with any fraction of a sample
        // dropped by the int cast.
        var buf = new short[(int)(seconds * Ambience.Rate)];
        a.Render(buf);
        return buf;
    }

    /// <summary>
    /// Root mean square of the samples from index from onward; casting each sample to double makes
    /// Average work on squares in floating point.
    /// </summary>
    private static double Rms(short[] s, int from = 0) => Math.Sqrt(s.Skip(from).Average(v => (double)v * v));

    [Fact]
    public void StartPlaysIntoTheSoundFileUntilDisposed()
    {
        // As the Sound page's "Listen" button runs it: start, the whale, stop.
        using (var a = new Ambience(.5f)) { a.Start(); a.OnEvent("whale"); Thread.Sleep(1000); }
        var wav = File.ReadAllBytes(Path.Combine(ReefSettings.Folder, "sound.wav"));
        // Skips the 44-byte header of a canonical WAV file and reads the rest as 16-bit samples,
        // two bytes each.
        int n = (wav.Length - 44) / 2;
        var samples = Enumerable.Range(0, n).Select(i => BitConverter.ToInt16(wav, 44 + 2 * i)).ToArray();
        Assert.True(Rms(samples) > 500, "the sound file is silent");
    }

    [Fact]
    public void VolumeScalesTheSamples()
    {
        double full = Rms(Render(1f, null, 3)), low = Rms(Render(.2f, null, 3));
        Assert.True(full > 1000, $"full volume is near silent ({full:0})");
        // A ratio between 0.15 and 0.25 shows the samples scale with the 0.2 volume factor.
        Assert.InRange(low / full, .15, .25);
    }

    [Fact]
    public void TheWhaleEventAddsItsSong()
    {
        // The first call starts 0.2 s after the event and lasts over a second; another visitor adds none.
        int from = (int)(.3 * Ambience.Rate);
        // Both renders skip the same opening, so only the span where the call plays is compared.
        double whale = Rms(Render(1f, "whale", 1.4), from), other = Rms(Render(1f, "turtle", 1.4), from);
        Assert.True(whale > 1.25 * other, $"whale {whale:0} vs turtle {other:0}");
    }
}
