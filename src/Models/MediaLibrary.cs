namespace SELVEZO.MediaStudio.Models;

public sealed class MediaLibrary
{
    public List<MediaPlaylist> Playlists { get; set; } = new();

    /// <summary>
    /// Keys compare case-insensitively, so paths differing only in case share one entry.
    /// </summary>
    public Dictionary<string, TrackMetadata> TrackMetadata { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class MediaPlaylist
{
    public string Name { get; set; } = string.Empty;

    public List<string> Files { get; set; } = new();

    public override string ToString() => Name;
}

public sealed class TrackMetadata
{
    public string Title { get; set; } = string.Empty;
    public string Artist { get; set; } = string.Empty;
    public string Album { get; set; } = string.Empty;
}
