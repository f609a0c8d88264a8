/*
 * Computes normalized band levels from the newest samples: ComputeBands takes the largest
 * power-of-two tail window up to 2048 samples, applies a Hann window, runs the private in-place
 * FFT, averages bin magnitudes into log-spaced bands and scales them against the loudest band.
 */
using System.Numerics;

namespace SELVEZO.MediaStudio.Audio;

/// <summary>
/// Small Hann-windowed FFT that groups magnitudes into log-spaced bands, normalized
/// against the loudest band of the frame.
/// </summary>
public sealed class FftAnalyzer
{
    public float[] ComputeBands(ReadOnlySpan<float> samples, int bandCount = 32)
    {
        if (bandCount < 1)
            return Array.Empty<float>();
        int n = 1;
        while (n * 2 <= samples.Length && n * 2 <= 2048) n *= 2;
        // Under 64 samples there is too little to analyse, so every band is returned as zero.
        if (n < 64)
            return new float[bandCount];

        Complex[] data = new Complex[n];
        for (int i = 0; i < n; i++)
        {
            double w = 0.5 * (1 - Math.Cos(2 * Math.PI * i / (n - 1))); // Hann
            data[i] = new Complex(samples[samples.Length - n + i] * w, 0);
        }

        FFT(data);

        float[] result = new float[bandCount];
        // Starting at 1e-9 keeps the division below finite, so a silent frame yields all zeros.
        double max = 1e-9;
        // Log-spaced bands: lower frequencies grouped tighter.
        for (int b = 0; b < bandCount; b++)
        {
            double t0 = (double)b / bandCount;
            double t1 = (double)(b + 1) / bandCount;
            // Band edges are powers of n/2, so bands widen with frequency; for n = 1024 and 32
            // bands, band 0 covers only bin 1. A band whose start reaches its end sums nothing and
            // stays 0.
            int start = Math.Max(1, (int)Math.Pow(n / 2, t0));
            int end = Math.Min(n / 2, (int)Math.Pow(n / 2, t1) + 1);
            double sum = 0;
            for (int k = start; k < end; k++) sum += data[k].Magnitude;
            double mag = sum / Math.Max(1, end - start);
            result[b] = (float)mag;
            max = Math.Max(max, mag);
        }

        for (int i = 0; i < result.Length; i++)
            result[i] = (float)Math.Clamp(Math.Sqrt(result[i] / max), 0, 1);

        return result;
    }

    private static void FFT(Complex[] a)
    {
        int n = a.Length;
        // Reorders the array into bit-reversed index order, which the butterfly passes below need;
        // both steps assume n is a power of two.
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
