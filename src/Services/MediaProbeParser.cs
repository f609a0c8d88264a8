using System.Globalization;
using System.Text.RegularExpressions;

namespace SELVEZO.MediaStudio.Services;

/// <summary>One stream line of the report: Kind is ffmpeg's word (Video, Audio, Subtitle, Data ...).</summary>
public sealed record MediaProbeStream(string Kind, string Codec, string Details, bool IsAttachedPicture);

/// <summary>What ffmpeg's <c>-i</c> report says about the first input.</summary>
public sealed record MediaProbeResult(
    string? Container,
    TimeSpan? Duration,
    int? BitrateKbps,
    IReadOnlyList<MediaProbeStream> Streams,
    IReadOnlyDictionary<string, string> Tags)
{
    /// <summary>A real video stream; an attached picture (cover art) does not count.</summary>
    public bool HasVideo => Streams.Any(s => s.Kind == "Video" && !s.IsAttachedPicture);

    public bool HasCoverArt => Streams.Any(s => s.IsAttachedPicture);

    /// <summary>The first video and audio stream in short, e.g. "H264 1920x1080 • AAC 48 kHz stereo".</summary>
    public string Summary
    {
        get
        {
            var parts = new List<string>();
            if (Streams.FirstOrDefault(s => s.Kind == "Video" && !s.IsAttachedPicture) is { } video)
                parts.Add($"{Name(video)} {SizePattern.Match(video.Details).Value}".TrimEnd());
            if (Streams.FirstOrDefault(s => s.Kind == "Audio") is { } audio)
            {
                var sound = SoundPattern.Match(audio.Details);
                parts.Add(sound.Success
                    ? string.Create(CultureInfo.InvariantCulture,
                        $"{Name(audio)} {int.Parse(sound.Groups["hz"].Value, CultureInfo.InvariantCulture) / 1000d:0.#} kHz {sound.Groups["layout"].Value}").TrimEnd()
                    : Name(audio));
            }
            return string.Join(" • ", parts);
        }
    }

    private static readonly Regex SizePattern = new(@"\b\d{2,5}x\d{2,5}\b", RegexOptions.CultureInvariant);

    // "48000 Hz, stereo" gives 48000 and stereo.
    private static readonly Regex SoundPattern = new(@"(?<hz>\d+) Hz(?:, (?<layout>[^,]+))?", RegexOptions.CultureInvariant);

    // "h264 (High) (avc1 / 0x31637661)" is shown as H264.
    private static string Name(MediaProbeStream stream) => stream.Codec.Split(' ')[0].ToUpperInvariant();
}

/// <summary>
/// Reads the report ffmpeg writes to stderr for <c>ffmpeg -i input</c>:
/// <code>
/// Input #0, mov,mp4,m4a,3gp,3g2,mj2, from 'a.mp4':
///   Metadata:
///     title           : Hello
///   Duration: 00:00:01.00, start: 0.000000, bitrate: 129 kb/s
///   Stream #0:0[0x1](und): Video: h264 (High) (avc1 / 0x31637661), yuv420p, 160x90, 25 fps (default)
///   Stream #0:1[0x2](und): Audio: aac (LC) (mp4a / 0x6134706D), 44100 Hz, mono, fltp, 70 kb/s
/// </code>
/// </summary>
public static class MediaProbeParser
{
    private static readonly Regex InputLine = new(@"^Input #\d+, (?<format>.+?), from '", RegexOptions.CultureInvariant);

    private static readonly Regex DurationLine = new(
        @"^\s+Duration: (?:(?<h>\d+):(?<m>\d{2}):(?<s>\d{2}(?:\.\d+)?)|N/A)(?:.*?bitrate: (?<kbps>\d+) kb/s)?",
        RegexOptions.CultureInvariant);

    private static readonly Regex StreamLine = new(@"^\s+Stream #\d+:\d+\S*: (?<kind>\w+): (?<rest>.*)$", RegexOptions.CultureInvariant);

    public static MediaProbeResult Parse(string report)
    {
        string? container = null;
        TimeSpan? duration = null;
        int? bitrate = null;
        var streams = new List<MediaProbeStream>();
        var tags = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var seenInput = false;
        var inGlobalMetadata = false;
        string? lastKey = null;

        foreach (var raw in report.Split('\n'))
        {
            var line = raw.TrimEnd();
            var indent = line.Length - line.TrimStart().Length;

            if (InputLine.Match(line) is { Success: true } input)
            {
                // Only the first input is read; an Output section ends it too.
                if (seenInput) break;
                seenInput = true;
                container = input.Groups["format"].Value;
                continue;
            }

            if (!seenInput) continue;
            if (indent == 0) break;

            // Global metadata sits at indent 2 right under the Input line; streams and chapters
            // have their own deeper Metadata blocks, which are not the file's tags.
            if (line.Trim() == "Metadata:")
            {
                inGlobalMetadata = indent == 2 && streams.Count == 0;
                lastKey = null;
                continue;
            }

            if (inGlobalMetadata && indent > 2)
            {
                var colon = line.IndexOf(':');
                if (colon < 0) continue;
                var key = line[..colon].Trim();
                var value = line[(colon + 1)..].Trim();
                // A value with line breaks goes on as lines with an empty key.
                if (key.Length == 0 && lastKey is not null) tags[lastKey] += "\n" + value;
                else if (key.Length > 0 && tags.TryAdd(key, value)) lastKey = key;
                continue;
            }

            inGlobalMetadata = false;

            if (DurationLine.Match(line) is { Success: true } d)
            {
                if (d.Groups["h"].Success)
                {
                    duration = TimeSpan.FromHours(int.Parse(d.Groups["h"].Value, CultureInfo.InvariantCulture))
                        + TimeSpan.FromMinutes(int.Parse(d.Groups["m"].Value, CultureInfo.InvariantCulture))
                        + TimeSpan.FromSeconds(double.Parse(d.Groups["s"].Value, CultureInfo.InvariantCulture));
                }
                if (d.Groups["kbps"].Success && int.TryParse(d.Groups["kbps"].Value, CultureInfo.InvariantCulture, out var kbps))
                    bitrate = kbps;
            }
            else if (StreamLine.Match(line) is { Success: true } s)
            {
                var rest = s.Groups["rest"].Value;
                var comma = rest.IndexOf(',');
                streams.Add(new MediaProbeStream(
                    s.Groups["kind"].Value,
                    (comma < 0 ? rest : rest[..comma]).Trim(),
                    comma < 0 ? string.Empty : rest[(comma + 1)..].Trim(),
                    rest.Contains("(attached pic)", StringComparison.Ordinal)));
            }
        }

        return new MediaProbeResult(container, duration, bitrate, streams, tags);
    }
}
