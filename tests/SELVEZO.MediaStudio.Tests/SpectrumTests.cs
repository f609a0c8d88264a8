/*
 * Feeds SpectrumEngine.AnalyzeBands a pure tone and checks that the level peaks in the band its
 * frequency falls in, while bands far from it stay low.
 */
using SELVEZO.MediaStudio.Audio;

namespace SELVEZO.MediaStudio.Tests;

public class SpectrumTests
{
    [Fact]
    public void A_sine_lights_the_band_of_its_frequency()
    {
        const int rate = 48_000, bands = 32;
        var samples = Enumerable.Range(0, 4096).Select(i => (float)(0.5 * Math.Sin(2 * Math.PI * 1000 * i / rate))).ToArray();

        var levels = SpectrumEngine.AnalyzeBands(samples, rate, bands);

        // Bands are log-spaced from 30 Hz to 16 kHz.
        var expected = (int)(bands * Math.Log(1000 / 30.0) / Math.Log(16000 / 30.0));
        Assert.InRange(Array.IndexOf(levels, levels.Max()), expected - 1, expected + 1);
        Assert.True(levels[expected] > 0.5f);
        Assert.True(levels[2] < 0.1f && levels[bands - 2] < 0.1f);
    }
}
