namespace SELVEZO.MediaStudio.Audio;

/// <summary>
/// Hue-histogram based color extraction for cover art. Operates on raw BGRA8 pixel bytes.
/// </summary>
public static class AlbumPalette
{
    /// <summary>One color.</summary>
    public readonly record struct Rgb(byte R, byte G, byte B);
 
    /// <summary>
    /// Returns up to <paramref name="count"/> vivid colors, ordered by how prominent
    /// they are in the image. null on an unusable buffer.
    /// </summary>
    /// <remarks>
    /// Only vivid pixels (saturation >= 0.22 and value >= 0.18) are counted, so black
    /// backgrounds, white covers and grays do not swamp the actual hues.
    /// Buckets sit 15 degrees apart in 24-hue space and each picked bucket suppresses its
    /// direct neighbours, so the outputs are visibly distinct rather than shades of one color.
    /// </remarks>
    public static IReadOnlyList<Rgb>? Extract(ReadOnlySpan<byte> bgra, int width, int height, int count = 4)
    {
        // Rejects buffers too short for width*height BGRA pixels, so the sampling loop never reads
        // past the end.
        if (width <= 0 || height <= 0 || bgra.Length < width * height * 4)
            return null;

        const int buckets = 24;
        double[] weight = new double[buckets];
        double[] sat = new double[buckets];
        double[] val = new double[buckets];

        // Sampling stride grows with image size, e.g. 1024x1024 gives step 16, about 64x64
        // samples; small images use every pixel.
        int step = Math.Max(1, (int)Math.Sqrt(width * height / 4096d)); // roughly 64x64 samples

        for (int y = 0; y < height; y += step)
            for (int x = 0; x < width; x += step)
            {
                int i = (y * width + x) * 4;
                // BGRA byte order: red is at offset 2, green at 1, blue at 0.
                ToHsv(bgra[i + 2], bgra[i + 1], bgra[i], out double h, out double s, out double v);
                if (v < 0.18 || s < 0.22) continue;
                // Each bucket spans 15 degrees; the modulo folds a hue that rounds to 360 back
                // into bucket 0.
                int b = (int)(h / 360d * buckets) % buckets;
                double w = s * s * v; // saturation-weighted: a vivid accent outweighs a large dull area
                // sat and val accumulate weighted sums, later divided by weight to give per-bucket
                // weighted means.
                weight[b] += w; sat[b] += s * w; val[b] += v * w;
            }

        List<int> picked = new();
        for (int k = 0; k < count; k++)
        {
            int best = -1;
            for (int b = 0; b < buckets; b++)
            {
                if (weight[b] <= 0 || picked.Contains(b)) continue;
                // Circular distance under 2 means an adjacent bucket, wrapping 23 to 0, so picked
                // hues are at least 30 degrees apart.
                if (picked.Any(p => Math.Min(Math.Abs(p - b), buckets - Math.Abs(p - b)) < 2)) continue;
                if (best < 0 || weight[b] > weight[best]) best = b;
            }
            // No eligible bucket is left, so fewer than count colors may be picked here.
            if (best < 0) break;
            picked.Add(best);
        }

        // No pixel passed the vividness filter, e.g. an all-gray or all-dark image.
        if (picked.Count == 0) return null;

        List<Rgb> result = picked.Select(b =>
        {
            // Uses the bucket centre, e.g. bucket 0 gives hue 7.5 degrees.
            double hue = (b + 0.5) * 360d / buckets;
            // Boosted and floored so even a weak bucket yields a vivid accent; saturation lands
            // within 0.55..1.0.
            double s = Math.Clamp(sat[b] / weight[b] * 1.15, 0.55, 1.0);
            double v = Math.Clamp(val[b] / weight[b] * 1.2, 0.78, 1.0);
            return FromHsv(hue, s, v);
        }).ToList();

        // Pad a sparse image (e.g. a 2-tone cover) with hue-shifted copies of its best color so
        // callers always get `count` colors.
        while (result.Count < count)
        {
            // Padding steps 28 degrees per existing color, e.g. with 2 results the next is 56
            // degrees from the best hue.
            double hue = (picked[0] + 0.5) * 360d / buckets;
            result.Add(FromHsv((hue + 28 * result.Count) % 360d, 0.75, 1.0));
        }

        return result;
    }

    /// <summary>
    /// Standard RGB-to-HSV: h in 0..360, s and v in 0..1; grays get hue 0.
    /// </summary>
    public static void ToHsv(byte r8, byte g8, byte b8, out double h, out double s, out double v)
    {
        double r = r8 / 255d, g = g8 / 255d, b = b8 / 255d;
        double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b));
        double d = max - min;
        v = max;
        s = max <= 0 ? 0 : d / max;
        if (d <= 0) { h = 0; return; }
        h = max == r ? 60 * (((g - b) / d) % 6)
          : max == g ? 60 * ((b - r) / d + 2)
          : 60 * ((r - g) / d + 4);
        // The red-max branch can yield a negative hue because C# % keeps the sign; this wraps it
        // into 0..360.
        if (h < 0) h += 360;
    }

    /// <summary>
    /// Expects s and v in 0..1; h is reduced modulo 360 for sector selection.
    /// </summary>
    public static Rgb FromHsv(double h, double s, double v)
    {
        double c = v * s;
        double x = c * (1 - Math.Abs((h / 60) % 2 - 1));
        double m = v - c;
        var (r, g, b) = (h % 360) switch
        {
            < 60 => (c, x, 0d),
            < 120 => (x, c, 0d),
            < 180 => (0d, c, x),
            < 240 => (0d, x, c),
            < 300 => (x, 0d, c),
            _ => (c, 0d, x)
        };

        return new Rgb((byte)Math.Round((r + m) * 255), (byte)Math.Round((g + m) * 255), (byte)Math.Round((b + m) * 255));
    }
}
