namespace SELVEZO.MediaStudio.Audio;

/// <summary>
/// Filler for the meters that do not use the log-spaced band analysis: a 256-point raw
/// waveform plus the window's RMS and peak in linear amplitude (not dBFS).
/// </summary>
public static class ClassicMeters
{
    /// <summary>Number of waveform points.</summary>
    public const int WavePoints = 256;

    /// <summary>
    /// Fills frame.Wave, frame.Rms and frame.PeakLevel from the raw window.
    /// RMS/peak use the newest 2048 samples; the waveform is zero-crossing aligned within a
    /// 512-sample search span and covers 1024 samples. A window shorter than 2048 samples
    /// yields a flat waveform and leaves Rms/PeakLevel untouched.
    /// </summary>
    public static void Fill(SpectrumFrame frame, float[] samples)
    {
        int len = samples.Length;
        float[] wave = new float[WavePoints];

        // A window under 2048 samples leaves Rms and PeakLevel at prior values and the wave all
        // zero.
        if (len >= 2048)
        {
            double ssq = 0; float peak = 0;
            for (int i = len - 2048; i < len; i++)
            {
                float v = samples[i];
                ssq += v * v;
                float a = Math.Abs(v);
                if (a > peak) peak = a;
            }
            frame.Rms = (float)Math.Sqrt(ssq / 2048);
            frame.PeakLevel = peak;

            // first rising zero crossing after the search start keeps the waveform steady
            int alignStart = len - 1024 - 512;
            // Searches at most 512 samples; with no rising crossing the fixed start is kept.
            for (int i = alignStart + 1; i < len - 1024; i++)
            {
                if (samples[i - 1] < 0f && samples[i] >= 0f) { alignStart = i; break; }
            }
            for (int n = 0; n < WavePoints; n++)
                wave[n] = samples[alignStart + n * 1024 / WavePoints];
        }

        frame.Wave = wave;
    }
}
