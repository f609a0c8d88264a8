/*
 * Keeps saved playlists, the Liked playlist and edited tags inside the shared settings object's
 * Library. Each change edits that data in place and then writes the whole settings through the
 * settings service, so other holders of the same settings object see it at once. The Liked getter
 * recreates that playlist whenever it is missing.
 */
using SELVEZO.MediaStudio.Models;

namespace SELVEZO.MediaStudio.Services;

/// <summary>
/// Saved playlists, the built-in Liked playlist and edited tags, kept in the settings and saved
/// after every change. Names and paths compare without case.
/// </summary>
public sealed class MediaLibraryService
{
    private const string LikedName = "Liked";
    private readonly AppSettings _settings;
    private readonly AppSettingsService _settingsService;

    public MediaLibraryService(AppSettings settings, AppSettingsService settingsService)
    {
        _settings = settings;
        _settingsService = settingsService;
        // Reading Liked here puts it into the library before any caller lists the playlists.
        _ = Liked;
    }

    public MediaLibrary Data => _settings.Library;

    /// <summary>Liked always exists: it is put first in the list when missing.</summary>
    private MediaPlaylist Liked
    {
        get
        {
            var liked = Find(LikedName);
            if (liked is null) Data.Playlists.Insert(0, liked = new MediaPlaylist { Name = LikedName });
            return liked;
        }
    }

    /// <summary>
    /// Files without edited tags get a new empty TrackMetadata, which is not stored.
    /// </summary>
    public TrackMetadata GetMetadata(string file) => Data.TrackMetadata.GetValueOrDefault(file) ?? new TrackMetadata();

    public void UpdateMetadata(string file, TrackMetadata metadata)
    {
        Data.TrackMetadata[file] = metadata;
        Save();
    }

    public bool IsLiked(string file) => Liked.Files.Contains(file, StringComparer.OrdinalIgnoreCase);

    /// <summary>Adds the file to Liked or takes it out; returns whether it is liked now.</summary>
    public bool ToggleLiked(string file)
    {
        var files = Liked.Files;
        // RemoveAll counts the removed entries, so zero means the file was not liked yet. For
        // example, toggling "a.mp3" while "A.mp3" is liked removes it and returns false.
        bool liked = files.RemoveAll(f => string.Equals(f, file, StringComparison.OrdinalIgnoreCase)) == 0;
        if (liked) files.Add(file);
        Save();
        return liked;
    }

    public MediaPlaylist CreatePlaylist(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException("Hãy nhập tên Playlist.");
        // Find ignores case, so "liked" also clashes with the built-in Liked playlist.
        if (Find(name) is not null) throw new InvalidOperationException("Đã có Playlist tên “" + name + "”.");
        var playlist = new MediaPlaylist { Name = name };
        Data.Playlists.Add(playlist);
        Save();
        return playlist;
    }

    public void DeletePlaylist(string name)
    {
        // If Liked is removed, the next use of the Liked getter inserts a new empty Liked at the
        // front.
        Data.Playlists.RemoveAll(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        Save();
    }

    /// <summary>
    /// Returns a copy of the list, or an empty one for an unknown name.
    /// </summary>
    public IReadOnlyList<string> GetPlaylistFiles(string name) => Find(name)?.Files.ToList() ?? [];

    public void AddToPlaylist(string name, string file)
    {
        var playlist = Find(name);
        // An unknown playlist or a path already present returns without saving.
        if (playlist is null || playlist.Files.Contains(file, StringComparer.OrdinalIgnoreCase)) return;
        playlist.Files.Add(file);
        Save();
    }

    private MediaPlaylist? Find(string name) =>
        Data.Playlists.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    private void Save() => _settingsService.Save(_settings);
}
