using System.Numerics;

namespace SELVEZO.MediaStudio.Audio;

/// <summary>
/// Turns audio into animated spectrum bars:
/// - Log-spaced bands from a Hann-windowed FFT.
/// - dB normalization against an absolute -78..-18 dB range rather than per-frame auto-gain.
/// - Attack/release smoothing, neighbour spread, held peak caps with accelerating fall,
///   and a bass-driven beat detector.
/// </summary>
public sealed class SpectrumEngine
{
    public const float MinDb = -78f;
    public const float MaxDb = -18f;
    private readonly float[] _levels;
    private readonly int _bands;
    private readonly float[] _peaks;

    // Peak caps: a new peak is held briefly, then falls under acceleration.
    private readonly float[] _peakHold;
    private readonly float[] _peakVelocity;

    private readonly Queue<float> _bassHistory = new();
    private float _beat, _bass;
    private long _beatCount;

    // Smoothed maximum of the incoming band values with a slow 0.995 release; weak spectra are
    // boosted by clamp(0.92/max(envelope,0.22),1,3.2) to use the full height.
    private float _gainEnvelope = 0.35f;

    // Seconds since the last detected beat.
    private float _sinceBeat = 10f;
    public int BandCount => _bands;

    public SpectrumEngine(int bands = 64)
    {
        // At least 8 bands; frames passed to Process need arrays of this length.
        _bands = Math.Max(8, bands);
        _levels = new float[_bands];
        _peaks = new float[_bands];
        _peakHold = new float[_bands];
        _peakVelocity = new float[_bands];
    }

    /// <summary>
    /// Log-spaced, dB-calibrated band analysis of the newest power-of-two window (up to 4096
    /// samples) of <paramref name="samples"/>. Bands span <paramref name="fMin"/> to
    /// <paramref name="fMax"/>, the top clamped one bin below Nyquist. Narrow bands interpolate
    /// between bins, wider bands take the maximum bin magnitude. A tilt of 1.5 dB per octave
    /// above 1 kHz (at most 5 dB) is added before mapping MinDb..MaxDb to 0-1.
    /// </summary>
    public static float[] AnalyzeBands(ReadOnlySpan<float> samples, int sampleRate, int bands, float fMin = 30f, float fMax = 16000f)
    {
        float[] result = new float[bands];

        int n = 1;
        while (n * 2 <= samples.Length && n * 2 <= 4096) n *= 2; // pow2 <= 4096
        // Below 256 samples or with an invalid rate, returns all-zero bands.
        if (n < 256 || sampleRate <= 0) return result;
        Complex[] data = new Complex[n];
        int windowStart = samples.Length - n; // newest samples
        for (int i = 0; i < n; i++)
        {
            double w = 0.5 * (1 - Math.Cos(2 * Math.PI * i / (n - 1))); // Hann
            data[i] = new Complex(samples[windowStart + i] * w, 0);
        }
        FFT(data);

        // Hz per FFT bin, e.g. 48000 / 4096 is about 11.7 Hz.
        double bin = (double)sampleRate / n;
        fMax = (float)Math.Min(fMax, sampleRate / 2d - bin); // at most one bin below Nyquist
        // Hann halves the coherent gain, so a full-scale sine maps near 0 dB.
        double gain = 2d / (n * 0.5); // Hann-window amplitude normalization

        for (int b = 0; b < bands; b++)
        {
            // Geometric band edges, e.g. 30..16000 Hz over 64 bands multiplies each edge by about
            // 1.103.
            double fLo = fMin * Math.Pow(fMax / fMin, (double)b / bands);
            double fHi = fMin * Math.Pow(fMax / fMin, (double)(b + 1) / bands);
            double iLo = fLo / bin, iHi = fHi / bin;
            double mag;
            if (iHi - iLo < 1)
            {
                // Narrower than one bin: interpolate between the two nearest bins.
                double f = (iLo + iHi) * 0.5;
                // Clamped so both i and i+1 are real bins below Nyquist and the DC bin is skipped.
                int i = Math.Clamp((int)Math.Floor(f), 1, n / 2 - 2);
                double t = f - i;
                mag = data[i].Magnitude * (1 - t) + data[i + 1].Magnitude * t;
            }
            else
            {
                // Max over the covered bins - nothing inside a bar is dropped.
                mag = 0;
                int s = Math.Max(1, (int)Math.Floor(iLo)), e = Math.Min(n / 2 - 1, (int)Math.Ceiling(iHi));
                for (int i = s; i <= e; i++) mag = Math.Max(mag, data[i].Magnitude);
            }
            // Tilt: 0 below 1 kHz, 1.5 dB at 2 kHz, capped at 5 dB near 10 kHz and above.
            double h = Math.Min(5.0, 1.5 * Math.Log2(Math.Max(1.0, (fLo + fHi) * 0.5 / 1000)));
            // The 1e-9 keeps log10 finite on silence.
            double db = 20 * Math.Log10(mag * gain + 1e-9) + h;
            // calibrated 0-1
            result[b] = (float)Math.Clamp((db - MinDb) / (MaxDb - MinDb), 0, 1);
        }

        return result;
    }

    /// <summary>
    /// Per-frame engine step: turns calibrated band values into smoothed levels, spread,
    /// peaks, bass, beat, energy and centroid in <paramref name="frame"/>.
    /// </summary>
    public void Process(ReadOnlySpan<float> raw, float dt, bool playing, SpectrumFrame frame)
    {
        // Clamping dt stops a stalled frame (over 0.25 s) or an oversized frame rate from jolting
        // the envelopes.
        dt = Math.Clamp(dt, 1f / 240, 0.25f);

        // ---- Per-frame gain: the smoothed maximum of the incoming bands.
        float peak = 0;
        for (int i = 0; i < _bands && i < raw.Length; i++) if (raw[i] > peak) peak = raw[i];
        // The envelope jumps up to a new peak instantly and decays 0.995 per 1/60 s otherwise.
        _gainEnvelope = Math.Max(peak, _gainEnvelope * (float)Math.Pow(0.995, dt * 60f));
        // Gain is 1 for loud input and up to 3.2 for weak; e.g. envelope 0.46 gives 2.
        float gainScale = Math.Clamp(0.92f / Math.Max(_gainEnvelope, 0.22f), 1f, 3.2f);

        // Per-60-Hz-frame coefficients rescaled to dt so speed is frame-rate independent; attack
        // is faster than release.
        float attack = 1f - (float)Math.Pow(0.28, dt * 60f);
        float release = 1f - (float)Math.Pow(0.84, dt * 60f);

        double totalEnergy = 0, centroidNum = 0;
        for (int i = 0; i < _bands; i++)
        {
            // While not playing, or for bands beyond raw, targets are 0 so bars fall via release.
            float target = playing && i < raw.Length
                ? Math.Clamp(raw[i] * gainScale, 0f, 1f)
                : 0f;
            float k = target > _levels[i] ? attack : release;
            _levels[i] += (target - _levels[i]) * k;
            if (_levels[i] < 0.002f) _levels[i] = 0f; // -54 dB floor
            totalEnergy += _levels[i];
            centroidNum += _levels[i] * i;
        }

        for (int i = 0; i < _bands; i++)
        {
            float prev = _levels[Math.Max(0, i - 1)];
            float current = _levels[i];
            float next = _levels[Math.Min(_bands - 1, i + 1)];
            // 1-2-1 smoothing; edge bands reuse themselves as the missing neighbour.
            frame.Levels[i] = 0.25f * prev + 0.5f * current + 0.25f * next;
        }

        for (int i = 0; i < _bands; i++)
        {
            float wide = frame.Levels[i];
            for (int k = Math.Max(0, i - 8); k < Math.Min(_bands, i + 9); k++)
            {
                // Neighbours up to 8 bands away contribute, shrinking by 1.5x per step, e.g. 2
                // away divides by 2.25.
                if (k != i) wide = Math.Max(wide, frame.Levels[k] / (float)Math.Pow(1.5, Math.Abs(k - i)));
            }
            frame.Spread[i] = wide;
        }

        for (int i = 0; i < _bands; i++)
        {
            float level = frame.Spread[i];
            // A new or equal peak resets the 0.45 s hold and the fall speed.
            if (level >= _peaks[i])
            {
                _peaks[i] = level;
                _peakHold[i] = 0.45f;
                _peakVelocity[i] = 0f;
            }
            else if ((_peakHold[i] -= dt) <= 0f)
            {
                _peakVelocity[i] += 3.6f * dt;
                // Fall speed grows 3.6/s each second, and the cap never drops below the current
                // level.
                _peaks[i] = Math.Max(level, _peaks[i] - _peakVelocity[i] * dt);
            }
            frame.Peaks[i] = _peaks[i];
        }

        // About the lowest tenth of the bands, never fewer than 2, e.g. 64 bands gives 6.
        int bassCount = Math.Max(2, _bands / 10);
        float bassNow = 0f;
        for (int i = 0; i < bassCount; i++) bassNow += frame.Levels[i];
        bassNow /= bassCount;
        _bass += (bassNow - _bass) * (bassNow > _bass ? attack : release);
        // History spans about one second of frames, e.g. 60 entries at 60 fps, within 10..120.
        int history = Math.Clamp((int)Math.Round(1f / dt), 10, 120);
        float average = _bassHistory.Count == 0 ? bassNow : _bassHistory.Average();
        float variance = _bassHistory.Count == 0
            ? 0f
            : _bassHistory.Average(h => (h - average) * (h - average));
        // Steadier bass needs a bigger jump over average: threshold 1.45x at zero variance, within
        // 1.15..1.6.
        float multiplier = Math.Clamp(-15f * variance + 1.45f, 1.15f, 1.6f);
        _sinceBeat += dt;
        // Beats need audible bass, a jump over the recent average, and at least 0.25 s since the
        // last.
        if (playing && bassNow > 0.18f && bassNow > average * multiplier && _sinceBeat > 0.25f)
        {
            _beat = 1f;
            _sinceBeat = 0f;
            _beatCount++;
        }
        else
        {
            _beat *= (float)Math.Pow(0.86, dt * 60f);
        }
        // Enqueued after the test, so the current value never raises its own threshold.
        _bassHistory.Enqueue(bassNow);
        while (_bassHistory.Count > history) _bassHistory.Dequeue();
        frame.Beat = _beat;
        frame.Bass = Math.Clamp(_bass, 0f, 1f);
        frame.Energy = (float)Math.Clamp(totalEnergy / _bands * 1.6, 0, 1);
        // Mean band index over the top index, 0 at lowest and 1 at highest band; 0 on silence.
        frame.Centroid = totalEnergy > 1e-6 ? (float)(centroidNum / totalEnergy / (_bands - 1)) : 0;
        frame.BeatCount = _beatCount;
    }

    // In-place Cooley-Tukey, n is a power of two by construction.
    private static void FFT(Complex[] a)
    {
        int n = a.Length;
        // Input length must be a power of two, or the reversal and butterflies break.
        for (int i = 1, j = 0; i < n; i++)
        {
            int bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j) (a[i], a[j]) = (a[j], a[i]);
        }
        for (int len = 2; len <= n; len <<= 1)
        {
            double ang = -2 * Math.PI / len;
            Complex wlen = new(Math.Cos(ang), Math.Sin(ang));
            for (int i = 0; i < n; i += len)
            {
                Complex w = Complex.One;
                for (int k = 0; k < len / 2; k++)
                {
                    Complex u = a[i + k];
                    Complex v = a[i + k + len / 2] * w;
                    a[i + k] = u + v;
                    a[i + k + len / 2] = u - v;
                    w *= wlen;
                }
            }
        }
    }
}
