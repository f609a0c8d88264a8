using System.ComponentModel;

namespace SELVEZO.MediaStudio.Models;

/// <summary>
/// One row of the queue and playlist lists; the heart and the playing mark follow the library and
/// the player through property changes.
/// </summary>
public sealed class TrackItem(string file, TrackMetadata meta, bool liked) : INotifyPropertyChanged
{
    private TrackMetadata _metadata = meta;
    private bool _isLiked = liked;
    private bool _isPlaying;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string FilePath { get; } = file;

    /// <summary>The tag title, else the file name without its extension.</summary>
    public string DisplayTitle => string.IsNullOrWhiteSpace(_metadata.Title) ? Path.GetFileNameWithoutExtension(FilePath) : _metadata.Title;

    public string Artist => _metadata.Artist;

    /// <summary>Artist and album, whichever are known.</summary>
    public string SecondaryText => string.Join(" • ", new[] { _metadata.Artist, _metadata.Album }.Where(text => !string.IsNullOrWhiteSpace(text)));

    public bool IsLiked
    {
        get => _isLiked;
        set { _isLiked = value; OnPropertyChanged(nameof(IsLiked)); }
    }

    public bool IsPlaying
    {
        get => _isPlaying;
        set { _isPlaying = value; OnPropertyChanged(nameof(IsPlaying)); }
    }

    public void ApplyMetadata(TrackMetadata metadata)
    {
        _metadata = metadata;
        OnPropertyChanged(nameof(DisplayTitle));
        OnPropertyChanged(nameof(Artist));
        OnPropertyChanged(nameof(SecondaryText));
    }

    private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
