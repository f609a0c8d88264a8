namespace SELVEZO.MediaStudio.Audio;

/// <summary>
/// Mutable per-frame result of <see cref="SpectrumEngine.Process"/>, allocated once and reused
/// every frame.
/// </summary>
public sealed class SpectrumFrame
{
    public SpectrumFrame(int bands)
    {
        // All three arrays share the band count the engine must match; Process writes into them
        // without resizing.
        Levels = new float[bands];
        Peaks = new float[bands];
        Spread = new float[bands];
    }

    /// <summary>Raw waveform points filled by <see cref="ClassicMeters.Fill"/>.</summary>
    public float[] Wave { get; set; } = Array.Empty<float>();

    /// <summary>Smoothed 0-1 band heights.</summary>
    public float[] Levels { get; }

    /// <summary>Neighbour-spread sibling of <see cref="Levels"/>.</summary>
    public float[] Spread { get; }

    /// <summary>Peak-cap levels: held, then falling with acceleration.</summary>
    public float[] Peaks { get; }

    /// <summary>Beat envelope: 1.0 at a fresh kick, decays ~0.86/frame toward 0.</summary>
    public float Beat { get; set; }

    /// <summary>Low-band level envelope.</summary>
    public float Bass { get; set; }

    /// <summary>Normalized mean band energy 0-1.</summary>
    public float Energy { get; set; }

    /// <summary>Normalized spectral centroid 0-1.</summary>
    public float Centroid { get; set; }

    /// <summary>
    /// Running total of detected beats since the engine was created.
    /// </summary>
    public long BeatCount { get; set; }

    /// <summary>Window RMS, linear amplitude (not dB).</summary>
    public float Rms { get; set; }

    /// <summary>Window max |sample|, linear amplitude 0-1.</summary>
    public float PeakLevel { get; set; }
}
