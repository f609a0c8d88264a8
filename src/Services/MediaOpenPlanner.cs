namespace SELVEZO.MediaStudio.Services;

/// <summary>
/// What one open request resolves to: local media files in order, network streams and subtitles.
/// FromCollection is set when a folder or a playlist supplied the files.
/// </summary>
public sealed record MediaOpenPlan(
    IReadOnlyList<string> Files,
    IReadOnlyList<string> Streams,
    IReadOnlyList<string> Subtitles,
    bool FromCollection)
{
    public bool IsEmpty => Files.Count == 0 && Streams.Count == 0 && Subtitles.Count == 0;
}

public static class MediaOpenPlanner
{
    private static readonly string[] StreamSchemes =
        ["http", "https", "rtsp", "rtsps", "rtmp", "rtmps", "mms", "mmsh", "udp", "rtp", "srt", "ftp", "smb"];

    /// <summary>An absolute URL of a network scheme the player can stream.</summary>
    public static bool IsStreamUrl(string? text) =>
        !string.IsNullOrWhiteSpace(text)
        && Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri)
        && StreamSchemes.Contains(uri.Scheme, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Folders are scanned with their subfolders for media, playlists give their entries, subtitle
    /// files are kept apart, and a file of another type is kept only with keepUnknownFiles.
    /// Missing paths are dropped.
    /// </summary>
    public static MediaOpenPlan Plan(IEnumerable<string> inputs, bool keepUnknownFiles)
    {
        var files = new List<string>();
        var streams = new List<string>();
        var subtitles = new List<string>();
        var fromCollection = false;

        foreach (var input in inputs.Where(i => !string.IsNullOrWhiteSpace(i)).Select(i => i.Trim().Trim('"')))
        {
            if (IsStreamUrl(input))
            {
                streams.Add(input);
            }
            else if (Directory.Exists(input))
            {
                fromCollection = true;
                var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
                files.AddRange(Directory.EnumerateFiles(input, "*", options)
                    .Where(MediaFormats.IsMedia)
                    .Order(StringComparer.OrdinalIgnoreCase));
            }
            else if (!File.Exists(input))
            {
                continue;
            }
            else if (MediaFormats.IsPlaylist(input))
            {
                fromCollection = true;
                foreach (var entry in PlaylistFileService.Read(input))
                {
                    if (IsStreamUrl(entry)) streams.Add(entry);
                    else if (File.Exists(entry)) files.Add(entry);
                }
            }
            else if (MediaFormats.IsSubtitle(input))
            {
                subtitles.Add(input);
            }
            else if (keepUnknownFiles || MediaFormats.IsMedia(input))
            {
                files.Add(input);
            }
        }

        return new MediaOpenPlan(
            files.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            streams.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            subtitles,
            fromCollection);
    }
}
