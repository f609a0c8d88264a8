/*
 * This part of the main window drives playback controls, the status bar, on-screen animations,
 * clearing the queue with undo, and saved playlists and likes. Transport buttons go through
 * ActivePlay, ActivePause and ActiveStop, or choose an index in _queue and open it through
 * PlayIndex and OpenMedia. When a track ends, NextFromEnd first applies the sleep options, then
 * the autoplay setting, then asks _playbackState what to do next. These methods share _queue,
 * _playlistIndex, _currentFile and _playbackState, so code that replaces the queue must also reset
 * the index and restart the playback state. While the playlist lists are rebuilt,
 * _reloadingPlaylists is raised so the selection handlers do not open a playlist and replace the
 * queue.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using SELVEZO.MediaStudio.Dialogs;
using SELVEZO.MediaStudio.Models;
using SELVEZO.MediaStudio.Services;
using SELVEZO.MediaStudio.Windows;
using WinForms = System.Windows.Forms;

namespace SELVEZO.MediaStudio;

public partial class MainWindow : Window, IPlaybackWindowShell
{
    /// <summary>
    /// Fades the OSD from its current opacity to zero over 260 ms instead of hiding it at once.
    /// </summary>
    private void HideOsdAnimated()
    {
        var anim = new DoubleAnimation(OsdOverlay.Opacity, 0.0, TimeSpan.FromMilliseconds(260));
        // Collapses the overlay only if the OSD timer is not running again, so an OSD shown during
        // the fade is not hidden when the old fade finishes.
        anim.Completed += (_, _) => { if (!_osdTimer.IsEnabled) OsdOverlay.Visibility = Visibility.Collapsed; };
        OsdOverlay.BeginAnimation(OpacityProperty, anim);
    }

    private void UpdatePlayHalo(bool playing)
    {
        // Returns early when the state is unchanged, so repeated calls with the same value do not
        // restart the halo animation.
        if (playing == _haloRunning) return;
        _haloRunning = playing;
        // If RenderTransform is not a ScaleTransform, scale is null and only the opacity is
        // animated.
        var scale = PlayHalo.RenderTransform as ScaleTransform;

        if (!playing)
        {
            PlayHalo.BeginAnimation(OpacityProperty, new DoubleAnimation(0.0, TimeSpan.FromMilliseconds(300)));
            // Passing null removes the running scale animations, so the halo falls back to its
            // base scale while it fades out over 300 ms.
            scale?.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            scale?.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            return;
        }

        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        PlayHalo.BeginAnimation(OpacityProperty,
            new DoubleAnimation(0.0, 0.60, TimeSpan.FromMilliseconds(450)) { EasingFunction = ease });
        // One animation object drives both ScaleX and ScaleY, so the halo grows evenly from 1.0 to
        // 1.22 while its opacity rises to 0.60 over the same 450 ms.
        var scaleAnim = new DoubleAnimation(1.0, 1.22, TimeSpan.FromMilliseconds(450))
        { EasingFunction = ease };
        scale?.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnim);
        scale?.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnim);
    }

    private void UpdateArtLayoutForVisualizer()
    {
        // CircleSpectrum and MeteorSky draw around the artwork, so the art and title move down (70
        // and 96 px top margin) and the art loses its 190 px bottom margin; other styles keep the
        // art above a lower band.
        bool drawsAroundArt = _settings.VisualizerStyle is VisualizerStyle.CircleSpectrum or VisualizerStyle.MeteorSky;
        AudioTitleText.Margin = new Thickness(0, drawsAroundArt ? 96 : 18, 0, 0);
        NowPlayingArt.Margin = new Thickness(40, drawsAroundArt ? 70 : 0, 40, drawsAroundArt ? 0 : 190);
        // The visualizer size depends on the layout just chosen, so it must be
        // re-applied once the new layout has actually been measured.
        _ = Dispatcher.BeginInvoke(new Action(UpdateVisualizerFocus), DispatcherPriority.Loaded);
    }

    private void UpdateQueueCount()
    {
        int count = _queue.Count;
        QueueCountText.Text = count == 1 ? "1 mục" : $"{count} mục";
    }

    private void UpdateCurrentHeart(bool liked)
    {
        // FindResource throws if the key is missing, so the IconHeart and IconHeartOutline
        // geometries must exist in the resources.
        CurrentHeartIcon.Data = (Geometry)FindResource(liked ? "IconHeart" : "IconHeartOutline");
        // SetResourceReference keeps the brush as a dynamic reference, so a theme change that
        // replaces AccentBrush or MutedBrush updates the heart button too.
        CurrentHeartButton.SetResourceReference(ForegroundProperty, liked ? "AccentBrush" : "MutedBrush");
    }

    private void UpdateStatusBar()
    {
        // Status bar is part of MainWindow.xaml; guard against being called from
        // constructors or XAML lifecycle hooks before named controls are resolved.
        if (!IsInitialized || StatusStateText == null) return;

        bool loaded = HasMedia;
        bool playing = loaded && !_isClosing && ActiveIsPlaying;

        // There are three states: nothing loaded, playing, and loaded but not playing. A closing
        // window always counts as paused.
        StatusStateText.Text = !loaded ? "Sẵn sàng" : playing ? "▶  Đang phát" : "❚❚  Tạm dừng";

        var parts = new List<string>();
        if (_lastProbe is { } probe)
        {
            if (!string.IsNullOrWhiteSpace(probe.Summary)) parts.Add(probe.Summary);
            // Only the first name in a comma-separated container list is shown, in upper case; for
            // example, "mov,mp4,m4a" becomes "MOV".
            if (!string.IsNullOrWhiteSpace(probe.Container)) parts.Add(probe.Container.Split(',').First().ToUpperInvariant());
            // The pattern fails for a null or zero bitrate, so no bitrate is shown in either case.
            if (probe.BitrateKbps is > 0) parts.Add($"{probe.BitrateKbps} kb/s");
        }
        else if (_currentNetworkUrl != null)
        {
            parts.Add("Luồng mạng");
        }

        if (_sleepTimer.IsEnabled)
        {
            // Rounds the remaining time up and never goes below zero: 90 seconds left shows 2
            // minutes, and a deadline already passed shows 0.
            int minutesLeft = Math.Max(0, (int)Math.Ceiling((_sleepDeadline - DateTime.Now).TotalMinutes));
            parts.Add($"Hẹn giờ tắt {minutesLeft} phút");
        }
        else if (_sleepAfterTrack) parts.Add("Tắt khi hết bài");
        else if (_sleepAfterQueue) parts.Add("Tắt khi hết danh sách");

        StatusInfoText.Text = string.Join("   •   ", parts);

        // The HW suffix needs both the hardware-decoding preference and a rotation of exactly "0";
        // the DirectShow label never gets it.
        string engine = _usingDirectShow ? "LAV / DirectShow" : "VLC" + (_settings.HardwareDecodingPreferred && _rotation == "0" ? " • HW" : string.Empty);
        // A speed of zero or less counts as 1×, so it does not show a rate.
        double rate = _mainSession.Speed <= 0 ? 1 : _mainSession.Speed;
        // The rate is shown only when it differs from 1 by more than 0.001, with up to two
        // decimals; 1.5 shows "1.5×" and 1.25 shows "1.25×".
        StatusEngineText.Text = Math.Abs(rate - 1.0) > 0.001 ? $"{engine}   •   {rate:0.##}×" : engine;
    }

    private void UpdateCurrentDisplay()
    {
        if (_currentTrack == null)
        {
            CurrentTitleText.Text = "Chưa có bài đang phát";
            CurrentArtistText.Text = string.Empty;
            UpdateCurrentHeart(false);
            return;
        }

        CurrentTitleText.Text = _currentTrack.DisplayTitle;
        CurrentArtistText.Text = _currentTrack.SecondaryText;
        UpdateCurrentHeart(_currentTrack.IsLiked);
        VideoOnlyTitleText.Text = _currentTrack.DisplayTitle;

        // The audio placeholder texts are updated only while the placeholder is visible.
        if (AudioPlaceholder.Visibility == Visibility.Visible)
        {
            AudioTitleText.Text = _currentTrack.DisplayTitle;
            // With no artist, the file extension is used instead; for example, "song.flac" gives
            // "FLAC audio".
            AudioDetailText.Text = string.IsNullOrWhiteSpace(_currentTrack.Artist)
                ? Path.GetExtension(_currentTrack.FilePath).TrimStart('.').ToUpperInvariant() + " audio"
                : _currentTrack.Artist;
        }
    }

    private void EnsureSidePanelVisible()
    {
        // The compact and minimal layouts keep the side panel hidden, so it is restored only in
        // the normal layout.
        if (_arrangedMinimal || _videoOnly || _miniPlayer || _frameOnly) return;
        // A zero-width column counts as collapsed and is reopened at 340 px.
        if (PlaylistColumn.Width.Value <= 0) PlaylistColumn.Width = new GridLength(340);
    }

    private void PlayPause_Click(object? sender, RoutedEventArgs? e)
    {
        // With no local file and no network URL there is nothing to toggle, so the button opens
        // the file picker instead.
        if (_currentFile == null && _currentNetworkUrl == null)
        {
            PickAndOpen();
            return;
        }

        if (ActiveIsPlaying) ActivePause();
        else ActivePlay();
    }

    private void Stop_Click(object sender, RoutedEventArgs e) => ActiveStop();
    private void Back10_Click(object sender, RoutedEventArgs e) => SeekRelative(-10_000);
    private void Forward10_Click(object sender, RoutedEventArgs e) => SeekRelative(10_000);

    private void SeekRelative(long delta)
    {
        // Seeking works only while a local file is open; a network URL on its own returns here.
        if (_currentFile == null) return;
        // The target is clamped to between 0 and one millisecond before the end. At 5 s, going
        // back 10 s gives 0, and with a length of 0 both bounds are 0.
        long max = Math.Max(0, ActiveLength - 1);
        ActiveTime = Math.Clamp(ActiveTime + delta, 0, max);
        // Shows whole seconds: -10 000 becomes "-10s", and a positive delta gets a "+" added.
        ShowOsd($"Tua {(delta >= 0 ? "+" : "")}{delta / 1000}s");
    }

    private void Previous_Click(object? sender, RoutedEventArgs? e)
    {
        // A negative index means the playback state found no previous track, and nothing is
        // played.
        int index = _playbackState.ResolveManualPrevious(_queue.Count);
        if (index >= 0) PlayIndex(index, manualChange: true);
    }

    private void Next_Click(object? sender, RoutedEventArgs? e)
    {
        int index = _playbackState.ResolveManualNext(_queue.Count);
        if (index >= 0) PlayIndex(index, manualChange: true);
    }

    private void NextFromEnd()
    {
        // The sleep options come first, so "stop after track" stops even when repeat is on. "Stop
        // after queue" stops only at the last index with repeat off.
        if (_sleepAfterTrack || (_sleepAfterQueue && _playlistIndex >= _queue.Count - 1 && CurrentRepeat == RepeatChoice.Off))
        {
            CancelSleepTimer();
            ActiveStop();
            ShowOsd("Hẹn giờ tắt: đã dừng phát");
            return;
        }

        // With autoplay off, playback stops at the end of a track unless a repeat mode is on.
        if (!_settings.AutoplayNext && CurrentRepeat == RepeatChoice.Off)
        {
            ActiveStop();
            return;
        }

        EndAction action = _playbackState.ResolveEnd(_queue.Count);
        // Replaying needs a valid current index; with restart set, the same file is opened from
        // the start again.
        if (action.Kind == EndActionKind.ReplayCurrent && _playlistIndex >= 0)
        {
            PlayIndex(_playlistIndex, manualChange: false, restart: true);
            return;
        }

        if (action.Kind == EndActionKind.PlayIndex)
        {
            PlayIndex(action.Index, manualChange: false);
            return;
        }

        // Any other end action, or a replay with no current index, stops playback.
        ActiveStop();
    }

    private void PlayIndex(int index, bool manualChange = true, bool restart = false)
    {
        // An empty queue is ignored, and any other index is clamped into range; for example, 7
        // with 5 items plays index 4.
        if (_queue.Count == 0) return;
        index = Math.Clamp(index, 0, _queue.Count - 1);
        OpenMedia(_queue[index].FilePath, manualChange, restart);
    }

    private void NowPlayingList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (NowPlayingList.SelectedItem is TrackItem track) OpenMedia(track.FilePath, true);
    }

    private void SavedPlaylistTracksList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (SavedPlaylistTracksList.SelectedItem is TrackItem track) OpenMedia(track.FilePath, true);
    }

    private void ClearQueue_Click(object? sender, RoutedEventArgs? e)
    {
        if (_queue.Count == 0) return;
        // The queue and index are captured before anything is cleared so that UndoClearQueue_Click
        // can rebuild them. Only one snapshot is kept.
        _undoQueueSnapshot = _playlistQueueService.Capture(_queue, _playlistIndex);
        _undoPlaylistName = ActivePlaylistTitle.Text;
        UndoClearButton.Visibility = Visibility.Visible;
        ClearQueueButton.Visibility = Visibility.Collapsed;
        ActiveStop();
        // The DirectShow player is disposed and its timer stopped, and the engine flag is reset,
        // so the status bar stops reporting DirectShow.
        _directShow?.Dispose(); _directShowTimer.Stop();
        _usingDirectShow = false;
        _visualizer.Stop();
        AudioVisualizer.Detach(); _playbackState.OnQueueSessionStarted();
        // Every reference to the current media is cleared before ResetPlayerUi, so later status
        // and display updates see no media.
        _currentFile = null; _currentNetworkUrl = null; _currentTrack = null; _playlistIndex = -1; _mainSession.Source = null; _mainSession.PositionMs = 0; _queue.Clear(); ResetPlayerUi(); ActivePlaylistTitle.Text = "Đang phát";
    }

    private void UndoClearQueue_Click(object? sender, RoutedEventArgs? e)
    {
        if (_undoQueueSnapshot is null) return;
        // Restore fills _queue again and sets _playlistIndex through the out parameter.
        _playlistQueueService.Restore(_undoQueueSnapshot, _queue, CreateTrackItem, out _playlistIndex);
        // The snapshot is dropped, so an undo can be used only once per clear.
        _undoQueueSnapshot = null; UndoClearButton.Visibility = Visibility.Collapsed; ClearQueueButton.Visibility = Visibility.Visible;
        // The restored playlist name is also saved as the selected playlist in the settings.
        if (!string.IsNullOrWhiteSpace(_undoPlaylistName)) { ActivePlaylistTitle.Text = _undoPlaylistName; _settings.SelectedPlaylistName = _undoPlaylistName; _settingsService.Save(_settings); }
        _undoPlaylistName = null;
        // Playback resumes only when the restored index points into the queue.
        if (_playlistIndex >= 0 && _playlistIndex < _queue.Count) OpenMedia(_queue[_playlistIndex].FilePath, manualChange: true);
        ShowOsd("Đã hoàn tác xóa danh sách");
    }

    private void ResetPlayerUi()
    {
        _visualizer.Stop();
        AudioVisualizer.Detach();
        VideoView.Visibility = Visibility.Visible;
        // Clears the playing flag in both lists, because either may show the track that was
        // playing.
        foreach (var track in _queue) track.IsPlaying = false;
        foreach (var track in _savedPlaylistTracks) track.IsPlaying = false;
        DropHint.Visibility = Visibility.Visible;
        AudioPlaceholder.Visibility = Visibility.Collapsed;
        CurrentTitleText.Text = "Chưa có bài đang phát";
        CurrentArtistText.Text = string.Empty; UpdateCurrentHeart(false);
        CurrentTimeText.Text = "00:00:00";
        DurationText.Text = "00:00:00"; TimelineSlider.Value = 0;
        CutSourceText.Text = "Nguồn: chưa có file"; ConvertSourceText.Text = "Nguồn: dùng file đang phát";
        Title = "SELVEZO Media Player";
        ErrorOverlay.Visibility = Visibility.Collapsed;
        _lastProbe = null;
        SetCoverArt(null);
        SetPlayingVisual(false);
        ResetAB();
    }

    private void CreatePlaylist_Click(object sender, RoutedEventArgs e)
    {
        // The dialog is owned by this window. If it is cancelled, nothing is created.
        var dialog = new TextEntryDialog("Tạo Playlist", "Tên Playlist mới", "", null, "Tạo Playlist", "Hãy nhập tên Playlist.") { Owner = this };
        if (dialog.ShowDialog() != true) return;
        // Errors from CreatePlaylist, such as a rejected name, are shown as a message. On success,
        // the new playlist is selected and tab 1 is shown.
        try { var created = _library.CreatePlaylist(dialog.Value); ReloadSavedPlaylists(selectName: created.Name); SideTabs.SelectedIndex = 1; }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Playlist", MessageBoxButton.OK, MessageBoxImage.Information); }
    }

    private void DeletePlaylist_Click(object? sender, RoutedEventArgs? e)
    {
        if (SavedPlaylistsList.SelectedItem is not MediaPlaylist playlist) return;
        // "Liked" is matched without regard to case and cannot be deleted.
        if (string.Equals(playlist.Name, "Liked", StringComparison.OrdinalIgnoreCase)) { MessageBox.Show(this, "Liked là Playlist mặc định nên không thể xóa.", "Playlist", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        if (MessageBox.Show(this, "Xóa Playlist “" + playlist.Name + "”?\nCác file gốc sẽ không bị xóa.", "Xóa Playlist", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // After deleting, the selection moves to Liked, which is always kept.
        _library.DeletePlaylist(playlist.Name); ReloadSavedPlaylists(selectName: "Liked");
    }

    private void ReloadSavedPlaylists(string? selectName = null)
    {
        // The name to select is taken in this order: the argument, the current selection, then
        // "Liked". If no playlist has that name, the first playlist is selected.
        var desired = selectName ?? (SavedPlaylistsList.SelectedItem as MediaPlaylist)?.Name ?? "Liked";
        // The flag stays set while the lists are cleared and filled, so the SelectionChanged
        // handlers do not open a playlist during the rebuild.
        _reloadingPlaylists = true;
        _savedPlaylists.Clear();
        foreach (var playlist in _library.Data.Playlists) _savedPlaylists.Add(playlist);
        var selection = _savedPlaylists.FirstOrDefault(p => string.Equals(p.Name, desired, StringComparison.OrdinalIgnoreCase))
            ?? _savedPlaylists.FirstOrDefault();
        SavedPlaylistsList.SelectedItem = selection;
        // The combo shows the playlist saved in the settings, or nothing if no playlist has that
        // name.
        ActivePlaylistCombo.SelectedItem = _savedPlaylists.FirstOrDefault(p => string.Equals(p.Name, _settings.SelectedPlaylistName, StringComparison.OrdinalIgnoreCase));
        _reloadingPlaylists = false;
        RefreshSavedPlaylistTracks();
    }

    private void SavedPlaylistsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RefreshSavedPlaylistTracks();
        // Selection changes fired while the window is still loading, or while the lists are
        // reloaded after a playlist is created or deleted, only refresh the track list; opening a
        // playlist then would replace the current queue.
        if (!IsLoaded || _reloadingPlaylists) return;
        if (SavedPlaylistsList.SelectedItem is not MediaPlaylist playlist) return;
        OpenSavedPlaylist(playlist);
    }

    private void ActivePlaylistCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Loads the chosen playlist into the queue and switches to tab 0, except during startup or
        // a reload.
        if (!IsLoaded || _reloadingPlaylists || ActivePlaylistCombo.SelectedItem is not MediaPlaylist playlist) return;
        LoadPlaylistIntoNowPlaying(playlist.Name);
        SideTabs.SelectedIndex = 0;
    }

    private void OpenSavedPlaylist(MediaPlaylist playlist)
    {
        LoadPlaylistIntoNowPlaying(playlist.Name);
        SideTabs.SelectedIndex = 0;
        // Setting the combo's selection can raise its own SelectionChanged handler, which loads
        // the same playlist by name.
        ActivePlaylistCombo.SelectedItem = _savedPlaylists.FirstOrDefault(p => string.Equals(p.Name, playlist.Name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Replaces the queue with the playlist's files but does not start playback. The track already
    /// playing is marked only if its file is in the new list.
    /// </summary>
    private void LoadPlaylistIntoNowPlaying(string playlistName)
    {
        var files = _library.GetPlaylistFiles(playlistName);
        _queue.Clear();
        foreach (var file in files) _queue.Add(CreateTrackItem(file));
        // The queue index and the play order's index are reset and playback state restarted,
        // because the old index does not refer to the new list.
        _playlistIndex = _playbackState.CurrentIndex = -1; _playbackState.OnQueueSessionStarted();
        _settings.SelectedPlaylistName = playlistName;
        _settingsService.Save(_settings);
        ActivePlaylistTitle.Text = playlistName;
        // File paths are compared without regard to case, so the same file with different casing
        // is still marked as playing.
        foreach (var track in _queue) track.IsPlaying = string.Equals(track.FilePath, _currentFile, StringComparison.OrdinalIgnoreCase);
    }

    private void RefreshSavedPlaylistTracks()
    {
        _savedPlaylistTracks.Clear();
        if (SavedPlaylistsList.SelectedItem is not MediaPlaylist playlist) { SelectedPlaylistTitle.Text = "Playlist"; return; }
        SelectedPlaylistTitle.Text = playlist.Name;
        // New TrackItem objects are built on every refresh, so their playing flags must be set
        // here.
        foreach (var file in playlist.Files) { var track = CreateTrackItem(file); track.IsPlaying = string.Equals(file, _currentFile, StringComparison.OrdinalIgnoreCase); _savedPlaylistTracks.Add(track); }
    }

    private void Heart_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: TrackItem track }) ToggleLiked(track.FilePath);
        // Marks the click as handled so it does not bubble up to the list row.
        e.Handled = true;
    }

    private void CurrentHeart_Click(object sender, RoutedEventArgs e)
    {
        if (_currentFile != null) ToggleLiked(_currentFile);
    }

    private void ToggleLiked(string filePath)
    {
        // The library toggles the liked state and returns the new value, which the visuals then
        // use.
        bool liked = _library.ToggleLiked(filePath);
        UpdateLikedVisuals(filePath, liked);
        var selected = SavedPlaylistsList.SelectedItem as MediaPlaylist;
        if (selected?.Name == "Liked") RefreshSavedPlaylistTracks();
    }

    private void UpdateLikedVisuals(string filePath, bool liked)
    {
        // The same file can appear in several lists, so every copy whose path matches is updated.
        foreach (var track in _queue.Where(t => string.Equals(t.FilePath, filePath, StringComparison.OrdinalIgnoreCase))) track.IsLiked = liked;
        foreach (var track in _savedPlaylistTracks.Where(t => string.Equals(t.FilePath, filePath, StringComparison.OrdinalIgnoreCase))) track.IsLiked = liked;
        // The current track is updated separately because it may not be one of the list items.
        if (_currentTrack != null && string.Equals(_currentTrack.FilePath, filePath, StringComparison.OrdinalIgnoreCase)) { _currentTrack.IsLiked = liked; UpdateCurrentHeart(liked); }
    }

    private void TrackContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu menu || menu.DataContext is not TrackItem track) return;
        // Finds the add-to-playlist submenu by its Tag and rebuilds it each time the menu opens,
        // so it lists the current playlists.
        var addMenu = menu.Items.OfType<MenuItem>().FirstOrDefault(item => string.Equals(item.Tag?.ToString(), "AddToPlaylistMenuItem", StringComparison.Ordinal));
        if (addMenu == null) return;
        addMenu.Items.Clear();
        foreach (var playlist in _savedPlaylists)
        {
            // Each item carries the playlist name in Tag and the track in DataContext;
            // AddTrackToPlaylist_Click reads both back.
            var item = new MenuItem { Header = playlist.Name, Tag = playlist.Name, DataContext = track };
            item.Click += AddTrackToPlaylist_Click;
            addMenu.Items.Add(item);
        }
    }

    private void AddTrackToPlaylist_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { DataContext: TrackItem track, Tag: string playlistName }) return;
        _library.AddToPlaylist(playlistName, track.FilePath);
        // Adding a track to Liked marks it as liked everywhere it is shown.
        if (string.Equals(playlistName, "Liked", StringComparison.OrdinalIgnoreCase)) UpdateLikedVisuals(track.FilePath, true);
        var selected = SavedPlaylistsList.SelectedItem as MediaPlaylist;
        // The visible track list is rebuilt only when it shows the playlist that received the
        // track.
        if (string.Equals(selected?.Name, playlistName, StringComparison.OrdinalIgnoreCase)) RefreshSavedPlaylistTracks();
    }

    private void PlayNow_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: TrackItem track })
        {
            OpenMedia(track.FilePath, true);
        }
    }

    private void ToggleLikedMenu_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: TrackItem track })
        {
            ToggleLiked(track.FilePath);
        }
    }

    private void OpenFileLocation_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: TrackItem track }) return;
        // A missing file gets a warning instead of opening Explorer.
        if (!File.Exists(track.FilePath))
        {
            MessageBox.Show(this, "File không còn tồn tại ở vị trí cũ.", "Mở vị trí file", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Explorer's /select switch with the quoted path opens the folder with the file
        // highlighted.
        Process.Start(new ProcessStartInfo
        {
            FileName = "explorer.exe",
            Arguments = "/select,\"" + track.FilePath + "\"",
            UseShellExecute = true
        });
    }

    private void EditTrack_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: TrackItem track }) return;
        var metadata = _library.GetMetadata(track.FilePath);
        var dialog = new EditTrackDialog(track.FilePath, metadata, track.DisplayTitle)
        {
            Owner = this
        };
        // Nothing is saved if the dialog is cancelled. Otherwise the metadata is written to the
        // library and then copied to every visible track with this path.
        if (dialog.ShowDialog() != true) return;
        _library.UpdateMetadata(track.FilePath, dialog.Result);
        ApplyMetadataToVisibleTracks(track.FilePath, dialog.Result);
    }
}
