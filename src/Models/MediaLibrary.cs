namespace SELVEZO.MediaStudio.Models;

public sealed class MediaLibrary
{
    private Dictionary<string, TrackMetadata> _trackMetadata = new(StringComparer.OrdinalIgnoreCase);

    public List<MediaPlaylist> Playlists { get; set; } = new();

    /// <summary>
    /// Keys compare case-insensitively, so paths differing only in case share one entry, also
    /// after loading from JSON.
    /// </summary>
    public Dictionary<string, TrackMetadata> TrackMetadata
    {
        get => _trackMetadata;
        set => _trackMetadata = new(value ?? new(), StringComparer.OrdinalIgnoreCase);
    }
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
