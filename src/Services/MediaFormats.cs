/*
 * Builds the open-dialog filter strings and answers path checks from the same extension lists, so
 * a type added to a list shows up in both; matching looks only at a path's last extension,
 * ignoring case.
 */
namespace SELVEZO.MediaStudio.Services;

/// <summary>
/// The file types the player opens, by extension with the leading dot.
/// </summary>
public static class MediaFormats
{
    public static IReadOnlyList<string> Video { get; } =
    [
        ".mp4", ".m4v", ".mkv", ".avi", ".mov", ".wmv", ".flv", ".webm", ".mpg", ".mpeg",
        ".ts", ".m2ts", ".mts", ".vob", ".3gp", ".ogv", ".asf", ".rm", ".rmvb", ".divx", ".iso"
    ];

    public static IReadOnlyList<string> Audio { get; } =
    [
        ".mp3", ".flac", ".wav", ".m4a", ".aac", ".ogg", ".oga", ".opus", ".wma", ".ape",
        ".alac", ".aiff", ".aif", ".mka", ".ac3", ".dts", ".amr", ".mid", ".midi"
    ];

    public static IReadOnlyList<string> Playlists { get; } = [".m3u", ".m3u8", ".pls"];

    public static IReadOnlyList<string> Subtitles { get; } = [".srt", ".ass", ".ssa", ".sub", ".idx", ".vtt", ".smi"];

    /// <summary>
    /// Label and pattern alternate around "|", and the first entry puts video, audio and playlist
    /// patterns together under one label.
    /// </summary>
    public static string OpenDialogFilter { get; } = string.Join("|",
        "Tất cả media|" + Pattern(Video.Concat(Audio).Concat(Playlists)),
        "Video|" + Pattern(Video),
        "Âm thanh|" + Pattern(Audio),
        "Danh sách phát|" + Pattern(Playlists),
        "Tất cả file|*.*");

    public static string SubtitleDialogFilter { get; } = "Phụ đề|" + Pattern(Subtitles) + "|Tất cả file|*.*";

    public static bool IsVideo(string path) => Has(Video, path);
    public static bool IsAudio(string path) => Has(Audio, path);
    public static bool IsPlaylist(string path) => Has(Playlists, path);
    public static bool IsSubtitle(string path) => Has(Subtitles, path);

    /// <summary>Video or audio; playlists and subtitles are not media themselves.</summary>
    public static bool IsMedia(string path) => IsVideo(path) || IsAudio(path);

    /// <summary>
    /// "Clip.MP4" matches ".mp4"; a path without an extension gives an empty string and matches no
    /// list.
    /// </summary>
    private static bool Has(IReadOnlyList<string> extensions, string path) =>
        extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// [".srt", ".vtt"] becomes "*.srt;*.vtt".
    /// </summary>
    private static string Pattern(IEnumerable<string> extensions) => string.Join(";", extensions.Select(e => "*" + e));
}
