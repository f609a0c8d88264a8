/*
 * Holds one video's picture adjustments, with a neutral test and a copy clamped to fixed ranges.
 */
using System;

namespace SELVEZO.MediaStudio.Playback
{
    /// <summary>
    /// Canonical per-video picture controls. Neutral defaults preserve stock
    /// rendering.
    /// </summary>
    public sealed record VideoAdjustState(
        float Brightness = 1f,
        float Contrast = 1f,
        float Saturation = 1f,
        float Hue = 0f,
        float Gamma = 1f)
    {
        /// <summary>
        /// This is an exact float comparison, so any value moved off its default counts as
        /// adjusted.
        /// </summary>
        public bool IsNeutral =>
            Brightness == 1f && Contrast == 1f && Saturation == 1f &&
            Hue == 0f && Gamma == 1f;

        /// <summary>
        /// Returns a new record and leaves this one unchanged.
        /// </summary>
        public VideoAdjustState Clamp() => new(
            Math.Clamp(Brightness, 0f, 2f),
            Math.Clamp(Contrast, 0f, 2f),
            Math.Clamp(Saturation, 0f, 3f),
            Math.Clamp(Hue, -180f, 180f),
            Math.Clamp(Gamma, 0.01f, 10f));
    }
}
