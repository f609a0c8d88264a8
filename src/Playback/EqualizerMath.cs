/*
 * Pure helpers for a 10-band equalizer: they keep band gains within ±20 dB and turn band indexes
 * into short frequency labels.
 */
using System;
using System.Collections.Generic;

namespace SELVEZO.MediaStudio.Playback
{
    /// <summary>
    /// Pure equalizer helpers, testable without a running player.
    /// </summary>
    public static class EqualizerMath
    {
        public const int BandCount = 10;
        public const float MinDb = -20f;
        public const float MaxDb = 20f;

        /// <summary>
        /// NaN becomes 0 dB instead of propagating.
        /// </summary>
        public static float ClampDb(float value) =>
            float.IsNaN(value) ? 0f : Math.Clamp(value, MinDb, MaxDb);

        /// <summary>
        /// Always returns 10 entries: missing bands stay 0 and extra ones are dropped, so 12 inputs
        /// keep only the first 10.
        /// </summary>
        public static float[] Normalize(float[]? bands)
        {
            var result = new float[BandCount];
            if (bands == null) return result;
            for (var i = 0; i < Math.Min(BandCount, bands.Length); i++)
                result[i] = ClampDb(bands[i]);
            return result;
        }

        public static string FrequencyLabel(int band)
        {
            // Out-of-range indexes clamp to the end bands. 1000 gives "1K", 14000 gives "14K" and
            // 170 gives "170".
            var frequency = Frequencies[Math.Clamp(band, 0, BandCount - 1)];
            return frequency >= 1000f
                ? $"{frequency / 1000f:0.#}K"
                : $"{frequency:0}";
        }

        // The fixed 10-band graphic EQ standard.
        public static readonly IReadOnlyList<float> Frequencies =
            new[] { 60f, 170f, 310f, 600f, 1000f, 3000f, 6000f, 12000f, 14000f, 16000f };
    }
}
