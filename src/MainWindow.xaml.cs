/*
 * Opens media into the main window, keeps the Now Playing queue, and routes playback events onto
 * the UI. Picker and drop actions hand file names to the window manager, which calls back through
 * the IPlaybackWindowShell members, mostly OpenMediaFromWindowManager, into OpenMedia. OpenMedia
 * saves the old resume point, records history, updates queue flags and the display, then starts
 * the engine. It also starts a background probe whose result is applied only if the same file is
 * still current. Events from the VLC session host and the DirectShow fallback pass through PostUi,
 * which drops them once the window is closing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SELVEZO.MediaStudio.Dialogs;
using SELVEZO.MediaStudio.Models;
using SELVEZO.MediaStudio.Playback;
using SELVEZO.MediaStudio.Services;
using SELVEZO.MediaStudio.Windows;
using Microsoft.Win32;
using LibVLCSharp.Shared;

namespace SELVEZO.MediaStudio;

public partial class MainWindow : Window, IPlaybackWindowShell
{
    /// <summary>
    /// Stays null until CreateDirectShowEngine runs, and is replaced by a new instance each time
    /// that method is called again.
    /// </summary>
    DirectShowPlaybackEngine? _directShow;

    void CreateDirectShowEngine()
    {
        // The old engine is disposed before a new one is built, so only one DirectShow instance
        // stays subscribed to these handlers.
        _directShow?.Dispose();
        // The window handle is passed as a delegate, so it is read when the engine needs it rather
        // than now. The usability flag is read once at this point, so a later change to
        // _kLiteStatus needs a new engine, which RefreshCodecEngine builds.
        _directShow = new DirectShowPlaybackEngine(
            () => new System.Windows.Interop.WindowInteropHelper(this).Handle,
            _kLiteStatus.IsUsable);
        _directShow.Playing += (_, _) => PostUi(() =>
        {
            SetPlayingVisual(true);
            AudioVisualizer.SetPlaybackActive(true);
            // The saved resume seek waits for the Playing event, because it is only applied once
            // playback has started.
            ApplyPendingResumePosition();
        });
        _directShow.Paused += (_, _) => PostUi(() =>
        {
            SetPlayingVisual(false);
            AudioVisualizer.SetPlaybackActive(false);
        });
        _directShow.Stopped += (_, _) => PostUi(() =>
        {
            SetPlayingVisual(false);
            AudioVisualizer.SetPlaybackActive(false);
        });
        // End of media moves on through NextFromEnd, the same way as on the VLC path.
        _directShow.EndReached += (_, _) => PostUi(NextFromEnd);
    }

    void SetPlayingVisual(bool playing)
    {
        // One geometry resource goes to the main, video-only and arrange play/pause icons, so all
        // three always show the same state.
        var icon = (System.Windows.Media.Geometry)FindResource(playing ? "IconPause" : "IconPlay");
        PlayPauseIcon.Data = icon;
        UpdatePlayHalo(playing);
        VideoOnlyPlayPauseIcon.Data = icon;
        ArrangePlayPauseIcon.Data = icon;
        UpdateStatusBar();
    }

    // ---------------- Open/Queue ----------------
    void Open_Click(object sender, RoutedEventArgs e) => PickAndOpen();

    void OpenDropPicker_Click(object sender, RoutedEventArgs e)
    {
        // Marks the routed click as handled so elements further up the tree do not also respond to
        // it.
        e.Handled = true;
        PickAndOpen();
    }

    void DropHint_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Không có media → mở cửa sổ chọn file
        if (e.ChangedButton != System.Windows.Input.MouseButton.Left)
            return;
        PickAndOpen();
    }

    async void PickAndOpen()
    {
        var dlg = new OpenFileDialog
        {
            Filter = MediaFilter,
            Multiselect = true,
            Title = "Mở media"
        };
        // Cancelling the dialog returns with nothing opened and the queue unchanged.
        if (dlg.ShowDialog(this) != true) return;
        // Hands the chosen files to the window manager with this window as the target and no
        // forced new window.
        await _windowManager.OpenFilesAsync(dlg.FileNames, forceNewWindow: false, this, true);
    }

    void OpenMediaAccordingToPreference(string file)
    {
        // A missing path is ignored without any message, unlike OpenMedia, which warns. The
        // returned task is discarded and not awaited.
        if (!File.Exists(file)) return;
        _ = _windowManager.OpenFilesAsync(new[] { file }, forceNewWindow: false, this, true);
    }

    async void OpenInNewWindow_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Filter = MediaFilter,
            Multiselect = true,
            Title = "Mở trong cửa sổ mới"
        };
        if (dlg.ShowDialog(this) != true) return;
        // Here a new window is forced and no target window is passed, so none of the picked files
        // play in this window.
        await _windowManager.OpenFilesAsync(dlg.FileNames, forceNewWindow: true, null, true);
    }

    void OpenTrackInNewWindow_Click(object sender, RoutedEventArgs e)
    {
        // Only works for a sender whose DataContext is a TrackItem, such as a queue row. Any other
        // sender is ignored.
        if (sender is FrameworkElement { DataContext: TrackItem track })
            _ = _windowManager.OpenFilesAsync(new[] { track.FilePath }, forceNewWindow: true, null, true);
    }

    // ---------------- Nối với WindowManager (IPlaybackWindowShell) ---------

    /// <summary>Phiên chính — phiên VLC duy nhất được quản lý.</summary>
    public PlaybackSession Session => _mainSession;

    public Window Window => this;

    public bool IsArrangedMinimal => _arrangedMinimal;

    /// <summary>
    /// True when either a local file or a network URL is set. A string that is only whitespace
    /// counts as no media.
    /// </summary>
    public bool HasMedia => !string.IsNullOrWhiteSpace(_currentFile) || !string.IsNullOrWhiteSpace(_currentNetworkUrl);

    public void AddFilesToQueueFromManager(IEnumerable<string> files)
    {
        // The set is seeded with the queue paths and ignores case, so Add rejects files already
        // queued and repeats within the incoming list. For example, with C:\a.mp3 queued, the
        // input c:\A.MP3, b.mp4, b.mp4 adds b.mp4 only once, provided it exists.
        var existing = new HashSet<string>(_queue.Select(track => track.FilePath), StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            if (existing.Add(file) && File.Exists(file))
                _queue.Add(CreateTrackItem(file));
        }
    }

    /// <summary>A restart opens the file from its beginning rather than its resume position.</summary>
    public void OpenMediaFromWindowManager(string file, bool restart = false) => OpenMedia(file, restart: restart);

    public bool TryGetQueueIndex(string file, out int index)
    {
        // Copies the queue to a list to use FindIndex. Paths are matched ignoring case, and -1
        // with false is the not-found result.
        index = _queue.ToList().FindIndex(track => string.Equals(track.FilePath, file, StringComparison.OrdinalIgnoreCase));
        return index >= 0;
    }

    public void NavigateSecondarySession(PlaybackSession session, int delta, Action<string> openSource) =>
        NavigateSession(session, delta, openSource);

    /// <summary>
    /// Chuyển callback từ luồng VLC sang dispatcher UI; bỏ qua khi cửa sổ đang đóng.
    /// </summary>
    void PostUi(Action action)
    {
        // Callbacks are refused once closing starts, and _isClosing is checked again inside the
        // queued delegate. This covers a window that begins closing after the post but before the
        // dispatcher runs it.
        if (_isClosing || Dispatcher.HasShutdownStarted) return;
        _ = Dispatcher.BeginInvoke(() =>
        {
            if (!_isClosing) action();
        });
    }

    void Retry_Click(object sender, RoutedEventArgs e)
    {
        // Only a local file can be retried. A network-only session has a null _currentFile, so
        // this does nothing.
        if (_currentFile is not null)
            OpenMedia(_currentFile);
    }

    void ChooseReplacement_Click(object sender, RoutedEventArgs e) => PickAndOpen();

    void HookMainHostEvents(SessionPlayerHost host)
    {
        // Handled directly rather than through PostUi, with only the closing check. It rebinds
        // VideoView to the host's new player and reapplies sizing.
        host.MediaPlayerReplaced += (_, _) =>
        {
            if (_isClosing) return;
            VideoView.MediaPlayer = host.MediaPlayer;
            ApplyVideoSizingMode();
        };
        // Time and length updates go straight to their handlers, not through PostUi.
        host.TimeChanged += Player_TimeChanged;
        host.LengthChanged += Player_LengthChanged;
        host.Playing += (_, _) => PostUi(() =>
        {
            SetPlayingVisual(true);
            AudioVisualizer.SetPlaybackActive(true);
            ApplyPendingResumePosition();
            // Effects are reapplied on every Playing event, after the resume seek has been
            // requested.
            _effects.ApplyAll();
            // A Play after Stop starts a new input, with no subtitle delay of its own.
            _subtitleService.ApplyDelay(_player, _settings.Subtitle);
            // The size is known now, for a turned picture's shape.
            ApplyVideoSizingMode();
        });
        host.Paused += (_, _) => PostUi(() =>
        {
            SetPlayingVisual(false);
            AudioVisualizer.SetPlaybackActive(false);
        });
        host.ExternalMuteChanged += (_, _) => PostUi(() =>
        {
            UpdateMuteIcons();
            // Shows either the external-mute text or the slider volume cut to a whole number, so
            // 37.8 is shown as "Volume 37%".
            ShowOsd(_mainSession.IsMuted
                ? "Tắt tiếng (từ Windows)"
                : $"Âm lượng {(int)VolumeSlider.Value}%");
        });
        host.Stopped += (_, _) => PostUi(() =>
        {
            SetPlayingVisual(false);
            AudioVisualizer.SetPlaybackActive(false);
        });
        host.EndReached += (_, _) => PostUi(NextFromEnd);
        host.Failed += (_, _) => PostUi(() =>
        {
            // The fallback gets the first chance. The error overlay appears only if
            // _usingDirectShow is still false afterwards.
            TryDirectShowFallback();
            if (!_usingDirectShow)
                ShowPlaybackError();
        });
    }

    void ShowPlaybackError()
    {
        // Chooses one of three messages. With no local file it is the network or format text. With
        // a usable codec engine and a file it suggests the LAV button. Otherwise it suggests
        // installing the codec pack.
        var canTryLav = _kLiteStatus.IsUsable && _currentFile is not null;
        if (_currentFile is null)
            ErrorDetailText.Text = "Không kết nối được luồng mạng hoặc định dạng không được hỗ trợ.";
        else if (canTryLav)
            ErrorDetailText.Text = "VLC không giải mã được file này. Thử engine LAV (K-Lite) hoặc kiểm tra file có bị hỏng.";
        else
            ErrorDetailText.Text = "File có thể hỏng hoặc dùng codec hiếm. Cài K-Lite Codec Pack để có engine dự phòng LAV.";
        TryLavButton.Visibility = canTryLav ? Visibility.Visible : Visibility.Collapsed;
        // The install button shows only when the codec engine is unusable and a local file exists,
        // so network streams never show either button.
        InstallCodecButton.Visibility = (!_kLiteStatus.IsUsable && _currentFile is not null)
            ? Visibility.Visible
            : Visibility.Collapsed;
        ErrorOverlay.Visibility = Visibility.Visible;
        StatusStateText.Text = "Lỗi phát";
    }

    void TryLavEngine_Click(object sender, RoutedEventArgs e)
    {
        // Needs a local file and a usable codec engine. Otherwise the click does nothing and the
        // overlay stays.
        if (_currentFile is null || !_kLiteStatus.IsUsable)
            return;

        ErrorOverlay.Visibility = Visibility.Collapsed;
        // The VLC player is stopped first, so both engines never play at the same time.
        _player.Stop();
        // A null engine makes this comparison false, so that case falls through to the error
        // overlay just like a failed open.
        if (_directShow?.Open(_currentFile) == true)
        {
            _usingDirectShow = true;
            // Hidden rather than Collapsed, so the VideoView keeps its place in the layout while
            // DirectShow draws into the window bounds set on the next line.
            VideoView.Visibility = Visibility.Hidden;
            UpdateDirectShowVideoBounds();
            _directShow.Play();
            _directShowTimer.Start();
            ShowOsd("Engine: LAV / DirectShow");
        }
        else
        {
            ShowPlaybackError();
        }

        UpdateStatusBar();
    }

    async void InstallKLiteFromError_Click(object sender, RoutedEventArgs e)
    {
        // The setup flow returns a new status, which replaces the old one before the engine is
        // rebuilt.
        _kLiteStatus = await KLiteSetupFlow.RunAsync(this, _kLiteStatus);
        RefreshCodecEngine();
        if (_kLiteStatus.IsUsable && _currentFile is not null)
            TryLavEngine_Click(sender, e);
    }

    void RefreshCodecEngine()
    {
        // The engine is rebuilt only when it is not the active one, so playback already running
        // through DirectShow is never disposed here. Settings are reapplied to the UI in both
        // cases.
        if (!_usingDirectShow)
            CreateDirectShowEngine();
        ApplySettingsToUi();
    }

    // ---------------- Chuyển bài trong một phiên ---------------------------

    void NavigateSession(PlaybackSession session, int delta, Action<string> openSource)
    {
        // An empty queue makes navigation a no-op.
        if (_queue.Count == 0) return;
        var idx = session.PlaylistIndex;
        if (idx < 0 || idx >= _queue.Count)
            idx = _queue.ToList().FindIndex(t => string.Equals(t.FilePath, session.Source, StringComparison.OrdinalIgnoreCase));
        if (idx < 0) return;
        // Adding Count before the modulo keeps the result from going negative for any delta of at
        // least -Count. For example, index 0, delta -1 and 5 tracks give (0 - 1 + 5) % 5 = 4, the
        // last track.
        var next = (idx + delta + _queue.Count) % _queue.Count;
        session.PlaylistContext = "MainQueue";
        session.PlaylistIndex = next;
        openSource(_queue[next].FilePath);
    }

    // ---------------- Sắp xếp cửa sổ (main) ---------------------------------

    void ArrangeWindowsButton_Click(object sender, RoutedEventArgs e)
    {
        if (ArrangeWindowsButton.ContextMenu is null) return;
        // Setting the placement target anchors the menu to the button. A button with no context
        // menu does nothing.
        ArrangeWindowsButton.ContextMenu.PlacementTarget = ArrangeWindowsButton;
        ArrangeWindowsButton.ContextMenu.IsOpen = true;
    }

    void ArrangeWindowsMenu_Click(object sender, RoutedEventArgs e)
    {
        // Each menu item's Tag holds the arrangement mode as text. A tag that is not an integer is
        // ignored.
        if (sender is MenuItem { Tag: string tag } && int.TryParse(tag, out var mode))
            _windowManager.ArrangeWindows(mode);
    }

    void RestoreArrangement_Click(object sender, RoutedEventArgs e) => _windowManager.RestoreArrangement();

    void AddFilesToQueue_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = MediaFilter, Multiselect = true, Title = "Thêm vào Đang phát" };
        // This dialog is shown without an owner window, unlike the other pickers here.
        if (dlg.ShowDialog() != true) return;
        foreach (var file in dlg.FileNames)
            AddToQueue(file);
        // When nothing is playing, the first picked file starts playing. Otherwise the files are
        // only queued.
        if (_currentFile is null && dlg.FileNames.Length > 0)
            OpenMedia(dlg.FileNames[0]);
    }

    TrackItem AddToQueue(string file)
    {
        // An existing entry is returned as it is, so callers always get the single queue instance
        // for a path, matched ignoring case. No File.Exists check is made here.
        var existing = FindQueueTrack(file);
        if (existing is not null) return existing;
        var track = CreateTrackItem(file);
        _queue.Add(track);
        return track;
    }

    TrackItem CreateTrackItem(string file)
    {
        // Title, artist and the liked flag come from the library when the item is created.
        var meta = _library.GetMetadata(file);
        return new TrackItem(file, meta, _library.IsLiked(file));
    }

    TrackItem? FindQueueTrack(string file) =>
        _queue.FirstOrDefault(t => string.Equals(t.FilePath, file, StringComparison.OrdinalIgnoreCase));

    void OpenMedia(string file, bool manualChange = true, bool restart = false)
    {
        // A missing file gets a warning box and returns before any state, history or queue change.
        if (!File.Exists(file))
        {
            MessageBox.Show(this, "File không còn tồn tại ở vị trí cũ.", "SELVEZO Media Player", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Lưu vị trí + thông số xem dở của bài trước
        if (!string.Equals(_currentFile, file, StringComparison.OrdinalIgnoreCase))
        {
            // Runs only when switching to a different file, ignoring case. It saves the old file's
            // position before _currentFile is overwritten below.
            SaveCurrentResumePosition();
            _currentSubtitlePath = null;
            // The chosen tracks belong to the old source; a reopen of the same one keeps them.
            _mainSession.AudioTrackId = _mainSession.SubtitleTrackId = null;
            SubtitleFileText.Text = "Chưa chọn file";
        }

        // Lịch sử mở file (Media Database) + ngữ cảnh resume
        _history.RecordOpened(_settings, file);
        // History is recorded, pruned and saved to disk on every open, including a reopen of the
        // same file.
        _history.PruneMissing(_settings);
        _settingsService.Save(_settings);

        // With restart set, position 0 replaces any stored resume point. Either value waits in
        // _pendingResumePosition until the Playing event applies it.
        _pendingResumePosition = restart ? 0 : _history.GetResumePosition(_settings, file);

        var track = AddToQueue(file);
        _currentNetworkUrl = null;
        ErrorOverlay.Visibility = Visibility.Collapsed;

        _currentFile = file;
        _mainSession.Source = file;
        _currentTrack = track;
        // IndexOf works because AddToQueue returned the very instance stored in the queue.
        _playlistIndex = _queue.IndexOf(track);
        _playbackState.CurrentIndex = _playlistIndex;
        if (manualChange)
            _playbackState.OnTrackManuallyChanged(_playlistIndex);

        foreach (var item in _queue)
            item.IsPlaying = ReferenceEquals(item, track);

        foreach (var item in _savedPlaylistTracks)
            item.IsPlaying = string.Equals(item.FilePath, file, StringComparison.OrdinalIgnoreCase);

        NowPlayingList.SelectedItem = track;
        NowPlayingList.ScrollIntoView(track);
        EnsureSidePanelVisible();
        SideTabs.SelectedIndex = 0;
        DropHint.Visibility = Visibility.Collapsed;
        ArrangeEmptyButton.Visibility = Visibility.Collapsed;
        CutSourceText.Text = "Nguồn: " + Path.GetFileName(file);
        ConvertSourceText.Text = "Nguồn: " + Path.GetFileName(file);
        ResetAB();
        UpdateCurrentDisplay();
        // The old probe result and cover are cleared now, so nothing from the previous file shows
        // while the new probe runs.
        _lastProbe = null;
        SetCoverArt(null);

        OpenWithPreferredEngine(file, -1L, false);
        ApplyVideoSizingMode();
        Title = $"{track.DisplayTitle} — SELVEZO Media Player";
        UpdateStatusBar();
        // The probe runs in the background and is not awaited, so the engine starts without
        // waiting for it.
        _ = UpdateMediaPresentationAsync(file);
    }

    async Task UpdateMediaPresentationAsync(string file)
    {
        // Giả định ban đầu theo đuôi — bị ghi đè ngay khi FFprobe có số liệu thật
        var hasVideo = !MediaFormats.IsAudio(file);
        // hasVideo starts as a guess from the file extension. A probe with no streams leaves that
        // guess in place.
        MediaProbeResult? probe = null;
        byte[]? cover = null;
        try
        {
            probe = await _ffmpeg.ProbeAsync(file);
            if (probe is { Streams.Count: > 0 })
                hasVideo = probe.HasVideo;
            // Cover art is read only for audio-only media that the probe says has a cover.
            if (probe is { HasCoverArt: true } && !hasVideo)
                cover = await _ffmpeg.ReadCoverArtAsync(file);
        }
        catch { /* probe/cover tùy chọn — phát tiếp */ }
        // Checked after the awaits and again inside the dispatched delegate. If another file was
        // opened meanwhile, for example A and then B, A's late result is dropped.
        if (_isClosing || !string.Equals(_currentFile, file, StringComparison.OrdinalIgnoreCase))
            return;

        await Dispatcher.InvokeAsync(() =>
        {
            // Both checks are needed because the window can close or the track can change between
            // queuing and running this delegate.
            if (_isClosing || !string.Equals(_currentFile, file, StringComparison.OrdinalIgnoreCase))
                return;

            _lastProbe = probe;
            ApplyEmbeddedTags(file, probe);

            if (hasVideo)
            {
                VideoView.Visibility = Visibility.Visible;
                AudioPlaceholder.Visibility = Visibility.Collapsed;
                AudioVisualizer.Detach();
                _visualizer.Stop();
            }
            else
            {
                // Giữ VideoView trong cây visual để _player.Play() (audio-only) không
                // tự tạo HWND mới đè lên placeholder.
                VideoView.Visibility = Visibility.Visible;
                // For audio the placeholder, cover, visualizer style and budget are set before the
                // visualizer is attached and told the play state.
                AudioPlaceholder.Visibility = Visibility.Visible;
                SetCoverArt(cover);
                AudioVisualizer.StyleMode = _settings.VisualizerStyle;
                VisualizerStyleNameText.Text = Controls.AudioVisualizer.DisplayName(_settings.VisualizerStyle);
                ApplyVisualizerBudget();
                AudioVisualizer.Attach(_visualizer);
                AudioVisualizer.SetPlaybackActive(ActiveIsPlaying);
                UpdateCurrentDisplay();
                Dispatcher.BeginInvoke(UpdateVisualizerFocus, System.Windows.Threading.DispatcherPriority.Loaded);
            }

            UpdateStatusBar();
        });
    }

    void ApplyEmbeddedTags(string file, MediaProbeResult? probe)
    {
        // Needs a probe, and the current track must still be this file.
        if (probe is null || _currentTrack is null || !string.Equals(_currentTrack.FilePath, file, StringComparison.OrdinalIgnoreCase))
            return;

        var existing = _library.GetMetadata(file);
        // Library metadata wins. Embedded tags are used only when both the stored title and artist
        // are empty.
        if (!string.IsNullOrWhiteSpace(existing.Title) || !string.IsNullOrWhiteSpace(existing.Artist))
            return;

        var title = probe.Tags.GetValueOrDefault("title") ?? string.Empty;
        // Artist falls back to album_artist, then to an empty string. If title, artist and album
        // are all empty, nothing changes.
        var artist = probe.Tags.GetValueOrDefault("artist") ?? probe.Tags.GetValueOrDefault("album_artist") ?? string.Empty;
        var album = probe.Tags.GetValueOrDefault("album") ?? string.Empty;
        if (string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(artist) && string.IsNullOrWhiteSpace(album))
            return;

        var meta = new TrackMetadata { Title = title, Artist = artist, Album = album };
        // Updates every queue and saved-playlist entry for the path, then the current track. The
        // library itself is not written here.
        foreach (var track in _queue.Concat(_savedPlaylistTracks).Where(t => string.Equals(t.FilePath, file, StringComparison.OrdinalIgnoreCase)))
            track.ApplyMetadata(meta);
        _currentTrack.ApplyMetadata(meta);

        UpdateCurrentDisplay();
        Title = $"{_currentTrack.DisplayTitle} — SELVEZO Media Player";
    }

    void SetCoverArt(byte[]? png)
    {
        System.Windows.Media.Imaging.BitmapImage? image = null;
        if (png is { Length: > 0 })
        {
            try
            {
                image = new System.Windows.Media.Imaging.BitmapImage();
                image.BeginInit();
                // OnLoad decodes the whole image at EndInit, so the MemoryStream is not needed
                // afterwards. Freeze makes the bitmap immutable so it can be shared.
                image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                image.StreamSource = new MemoryStream(png);
                image.EndInit();
                image.Freeze();
            }
            catch
            {
                // Any decode failure is treated like having no cover, which shows the fallback
                // icon and clears the album colours.
                image = null;
            }
        }

        CoverArtImage.Source = image;
        CoverBackdrop.Source = image;  // cùng bitmap đó — không giải mã từ stream lần hai
        CoverFallbackIcon.Visibility = image is null ? Visibility.Visible : Visibility.Collapsed;
        // Album colours come from the same bitmap, and are null whenever no image is shown.
        _albumColors = image is null ? null : ExtractAlbumColors(image);
        AudioVisualizer.SetAlbumColors(_albumColors);
    }

    void StartWelcomeAnimations()
    {
        // Removing the handler before adding it means repeated calls never attach it twice. The
        // current visibility then sets the starting state.
        DropHint.IsVisibleChanged -= DropHint_IsVisibleChanged;
        DropHint.IsVisibleChanged += DropHint_IsVisibleChanged;
        SetWelcomeAnimations(DropHint.IsVisible);
    }

    void DropHint_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) =>
        SetWelcomeAnimations(DropHint.IsVisible);

    // ---------------- Welcome aurora + logo ripple ----------------
    void SetWelcomeAnimations(bool run)
    {
        // The _welcomeAnimating flag turns a repeat request for the current state into a no-op.
        if (run == _welcomeAnimating) return;
        _welcomeAnimating = run;

        if (!run)
        {
            if (AuroraA.RenderTransform is System.Windows.Media.TranslateTransform ta)
                ta.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, null);
            if (AuroraB.RenderTransform is System.Windows.Media.TranslateTransform tb)
                tb.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, null);
            foreach (var ring in new[] { LogoRing1, LogoRing2 })
            {
                ring.BeginAnimation(OpacityProperty, null);
                if (ring.RenderTransform is System.Windows.Media.ScaleTransform tx)
                {
                    tx.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, null);
                    tx.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, null);
                }
            }
            return;
        }

        // Auroras
        if (AuroraA.RenderTransform is System.Windows.Media.TranslateTransform trA)
        {
            // Aurora A's X offset moves between -160 and 160 over 14 seconds, and aurora B's Y
            // offset between 90 and -90 over 11 seconds.
            trA.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty,
                CreateLoopingAnimation(-160, 160, 14.0, true, 0.0));
        }
        if (AuroraB.RenderTransform is System.Windows.Media.TranslateTransform trB)
        {
            trB.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
                CreateLoopingAnimation(90, -90, 11.0, true, 0.0));
        }

        // Logo ripple — 2 vòng lệch pha 1.3s
        foreach (var (ring, delay) in new[] { (LogoRing1, 0.0), (LogoRing2, 1.3) })
        {
            // Each ring fades from 0.55 to 0 opacity while growing from 1.0 to 1.55 scale over 2.6
            // seconds. The second ring's 1.3-second delay is half that period, so one ring starts
            // as the other is halfway out.
            ring.BeginAnimation(OpacityProperty, CreateLoopingAnimation(0.55, 0.0, 2.6, false, delay));
            if (ring.RenderTransform is System.Windows.Media.ScaleTransform tx)
            {
                tx.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty,
                    CreateLoopingAnimation(1.0, 1.55, 2.6, false, delay));
                tx.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty,
                    CreateLoopingAnimation(1.0, 1.55, 2.6, false, delay));
            }
        }
    }

    static System.Collections.Generic.IReadOnlyList<System.Windows.Media.Color>? ExtractAlbumColors(System.Windows.Media.Imaging.BitmapSource image)
    {
        try
        {
            // Converting to Bgra32 gives 4 bytes per pixel for any source format. A 300×300 cover
            // gives a stride of 1200 and a buffer of 360000 bytes.
            var src = new System.Windows.Media.Imaging.FormatConvertedBitmap(image, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            var w = src.PixelWidth;
            var h = src.PixelHeight;
            var stride = w * 4;
            var pixels = new byte[stride * h];
            src.CopyPixels(pixels, stride, 0);
            // Colours are turned into opaque WPF colours, and a null palette stays null through
            // the conditional access.
            return Audio.AlbumPalette.Extract(pixels, w, h, 4)
                ?.Select(c => System.Windows.Media.Color.FromRgb(c.R, c.G, c.B)).ToList();
        }
        catch
        {
            // Any failure in conversion or extraction yields null, the same as having no cover.
            return null;
        }
    }
}
