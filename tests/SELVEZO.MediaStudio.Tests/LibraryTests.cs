/*
 * Exercises the media library, playback history and queue services against a settings folder that
 * each test instance creates under the temp directory and deletes on dispose. One AppSettings
 * object is loaded in the constructor and shared by MediaLibraryService, PlaybackHistoryService
 * and the tests, so a change made through a service shows directly on _settings. Persistence is
 * checked by loading a second AppSettingsService over the same folder. The assertions pin down
 * that paths and playlist names match without regard to case, and that history lists only fill
 * while their setting is on.
 */
using SELVEZO.MediaStudio.Models;
using SELVEZO.MediaStudio.Services;

namespace SELVEZO.MediaStudio.Tests;

public sealed class LibraryTests : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens; xUnit builds a new instance for each
    /// test, so every test gets its own folder and parallel tests share no files.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "selvezo-library-" + Guid.NewGuid().ToString("N"));
    private readonly AppSettingsService _settingsService;
    private readonly AppSettings _settings;
    private readonly MediaLibraryService _library;
    /// <summary>
    /// Built with no arguments: it holds no settings of its own, and each call is handed the
    /// AppSettings to read or change.
    /// </summary>
    private readonly PlaybackHistoryService _history = new();

    public LibraryTests()
    {
        // Created before the settings service is built over it, so MakeFile and saves have a
        // folder to write into.
        Directory.CreateDirectory(_folder);
        _settingsService = new AppSettingsService(_folder);
        _settings = _settingsService.Load();
        // The library gets the same settings object the test holds, plus the service that writes
        // it back to the folder.
        _library = new MediaLibraryService(_settings, _settingsService);
    }

    /// <summary>
    /// The recursive delete also removes any media files MakeFile wrote.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Writes a one-character file so the path really exists; PruneMissing later tells kept files
    /// from deleted ones by this.
    /// </summary>
    private string MakeFile(string name)
    {
        var path = Path.Combine(_folder, name);
        File.WriteAllText(path, "x");
        return path;
    }

    /// <summary>
    /// A fresh service reads the folder from disk, so whatever it returns was saved and is not just
    /// held in memory.
    /// </summary>
    private AppSettings Reloaded() => new AppSettingsService(_folder).Load();

    [Fact]
    public void Liking_toggles_the_file_in_the_Liked_playlist_and_is_saved()
    {
        // A new library starts with exactly one playlist, "Liked".
        Assert.Equal("Liked", Assert.Single(_library.Data.Playlists).Name);

        // ToggleLiked returns the new state, true when the file is added.
        Assert.True(_library.ToggleLiked(@"C:\Media\Song.mp3"));
        Assert.True(_library.IsLiked(@"c:\media\SONG.mp3"));
        // The playlist name also matches in any case, and the stored path keeps the spelling it
        // was liked under.
        Assert.Equal([@"C:\Media\Song.mp3"], _library.GetPlaylistFiles("liked"));
        // A library built over the reloaded settings still has the like, so ToggleLiked saved it.
        Assert.Equal([@"C:\Media\Song.mp3"], new MediaLibraryService(Reloaded(), _settingsService).GetPlaylistFiles("Liked"));

        // Toggling a case variant of the same path removes the entry and returns false.
        Assert.False(_library.ToggleLiked(@"c:\media\song.MP3"));
        Assert.False(_library.IsLiked(@"C:\Media\Song.mp3"));
        Assert.Empty(_library.GetPlaylistFiles("Liked"));
    }

    [Fact]
    public void Playlists_are_created_filled_listed_and_deleted()
    {
        var created = _library.CreatePlaylist("Road trip");
        Assert.Equal("Road trip", created.Name);
        // A blank name and a case-only clash with an existing playlist are both refused with a
        // non-empty message.
        Assert.NotEmpty(Assert.Throws<InvalidOperationException>(() => _library.CreatePlaylist(" ")).Message);
        Assert.NotEmpty(Assert.Throws<InvalidOperationException>(() => _library.CreatePlaylist("ROAD TRIP")).Message);
        // "Liked" is reserved: it always exists and cannot be created again.
        Assert.Throws<InvalidOperationException>(() => _library.CreatePlaylist("Liked"));

        // The name matches without case; the third add is a case variant of the first path, is
        // ignored, and the first spelling and insertion order stay.
        _library.AddToPlaylist("road trip", @"C:\a.mp3");
        _library.AddToPlaylist("Road trip", @"C:\b.mp3");
        _library.AddToPlaylist("Road trip", @"c:\A.MP3");
        Assert.Equal([@"C:\a.mp3", @"C:\b.mp3"], _library.GetPlaylistFiles("Road trip"));
        // Adding to "Liked" by name is the same as liking the file.
        _library.AddToPlaylist("Liked", @"C:\b.mp3");
        Assert.True(_library.IsLiked(@"C:\b.mp3"));

        // Deleting also matches without case, and asking afterwards for the deleted playlist's
        // files gives an empty list, not an error.
        _library.DeletePlaylist("Road Trip");
        Assert.Equal(["Liked"], _library.Data.Playlists.Select(p => p.Name));
        Assert.Empty(_library.GetPlaylistFiles("Road trip"));
        Assert.Equal(["Liked"], Reloaded().Library.Playlists.Select(p => p.Name));
    }

    [Fact]
    public void Edited_tags_are_kept_and_survive_a_reload_without_case()
    {
        // The file is never written, so metadata can only come from tags stored in the library;
        // with none, the title falls back to the file name without extension and the secondary
        // text is empty.
        var file = Path.Combine(_folder, "01 track.flac");
        var track = new TrackItem(file, _library.GetMetadata(file), _library.IsLiked(file));
        Assert.Equal("01 track", track.DisplayTitle);
        Assert.Equal("", track.SecondaryText);

        var changed = new List<string?>();
        // Collects the change notifications raised while ApplyMetadata swaps the tags in.
        track.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        var meta = new TrackMetadata { Title = "Intro", Artist = "Band", Album = "First" };
        _library.UpdateMetadata(file, meta);
        track.ApplyMetadata(_library.GetMetadata(file));
        Assert.Equal("Intro", track.DisplayTitle);
        // Artist and album are joined with " • ".
        Assert.Equal("Band • First", track.SecondaryText);
        Assert.Contains(nameof(TrackItem.DisplayTitle), changed);
        Assert.Contains(nameof(TrackItem.SecondaryText), changed);

        // Looking up under the upper-case path on a reloaded library shows the tags were saved and
        // are keyed without case.
        var loaded = new MediaLibraryService(Reloaded(), _settingsService).GetMetadata(file.ToUpperInvariant());
        Assert.Equal(("Intro", "Band", "First"), (loaded.Title, loaded.Artist, loaded.Album));
    }

    [Fact]
    public void Recent_files_are_most_recent_first_once_each_capped_and_only_while_kept()
    {
        // KeepRecentFiles starts off, so this open is not recorded.
        _history.RecordOpened(_settings, @"C:\a.mp4");
        Assert.Empty(_settings.RecentFiles);

        _settings.KeepRecentFiles = true;
        _settings.MaxRecentFiles = 3;
        // Trace with a cap of 3: [a], [b,a], [c,b,a]; "A.MP4" moves a to the front under its new
        // spelling, giving [A.MP4,c,b]; d gives [d,A.MP4,c].
        foreach (var file in new[] { @"C:\a.mp4", @"C:\b.mp4", @"C:\c.mp4", @"C:\A.MP4", @"C:\d.mp4" })
            _history.RecordOpened(_settings, file);
        Assert.Equal([@"C:\d.mp4", @"C:\A.MP4", @"C:\c.mp4"], _settings.RecentFiles);
    }

    [Fact]
    public void Resume_positions_are_kept_only_while_remembered()
    {
        // RememberFilePosition starts off, so nothing is stored.
        _history.SaveResumePosition(_settings, @"C:\a.mp4", 5_000);
        Assert.Empty(_settings.ResumePositions);

        _settings.RememberFilePosition = true;
        _history.SaveResumePosition(_settings, @"C:\a.mp4", 5_000);
        // The lookup ignores case; a file with no stored position reads as 0.
        Assert.Equal(5_000, _history.GetResumePosition(_settings, @"c:\A.mp4"));
        Assert.Equal(0, _history.GetResumePosition(_settings, @"C:\b.mp4"));

        _settings.RememberFilePosition = false;
        // Once the setting is off, reads give 0 even for a file saved while it was on.
        Assert.Equal(0, _history.GetResumePosition(_settings, @"C:\a.mp4"));
    }

    [Fact]
    public void Favourites_toggle_and_missing_files_are_pruned()
    {
        var kept = MakeFile("kept.mp3");
        var gone = MakeFile("gone.mp3");
        // kept is added, gone is added, kept is removed through its upper-case spelling, then kept
        // is added again at the end, giving [gone, kept].
        Assert.True(_history.ToggleFavorite(_settings, kept));
        Assert.True(_history.ToggleFavorite(_settings, gone));
        Assert.False(_history.ToggleFavorite(_settings, kept.ToUpperInvariant()));
        Assert.True(_history.ToggleFavorite(_settings, kept));
        Assert.Equal([gone, kept], _settings.FavoriteFiles);

        // The chained assignment turns both settings on, so the loop fills recent files and resume
        // positions for both files.
        _settings.KeepRecentFiles = _settings.RememberFilePosition = true;
        foreach (var file in new[] { kept, gone })
        {
            _history.RecordOpened(_settings, file);
            _history.SaveResumePosition(_settings, file, 1_000);
        }
        File.Delete(gone);
        // After gone is deleted from disk, pruning removes it from recent files, favourites and
        // resume positions alike.
        _history.PruneMissing(_settings);

        Assert.Equal([kept], _settings.RecentFiles);
        Assert.Equal([kept], _settings.FavoriteFiles);
        Assert.Equal([kept], _settings.ResumePositions.Keys);
    }

    [Fact]
    public void A_cleared_queue_is_restored_with_its_index_and_current_hearts()
    {
        var service = new PlaylistQueueService();
        // The factory reads the library each time it runs, so tracks that Restore rebuilds show
        // likes made after Capture.
        TrackItem Create(string file) => new(file, _library.GetMetadata(file), _library.IsLiked(file));
        var queue = new System.Collections.ObjectModel.ObservableCollection<TrackItem>
            { Create(@"C:\a.mp3"), Create(@"C:\b.mp3"), Create(@"C:\c.mp3") };

        // Captures the three tracks with index 1 as the current one.
        var snapshot = service.Capture(queue, 1);
        queue.Clear();
        // Liked only after the queue was cleared, so b shows as liked only if Restore builds new
        // items through Create.
        _library.ToggleLiked(@"C:\b.mp3");
        service.Restore(snapshot, queue, Create, out int index);

        Assert.Equal(1, index);
        Assert.Equal([@"C:\a.mp3", @"C:\b.mp3", @"C:\c.mp3"], queue.Select(t => t.FilePath));
        Assert.True(queue[1].IsLiked);
    }
}
