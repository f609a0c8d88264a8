/*
 * Handles the main window's menu and subtitle-style commands. Each subtitle style control writes
 * into _settings.Subtitle, saves the settings, then restarts _subtitleStyleTimer;
 * ReloadCurrentVlcForSubtitleStyle reopens the current local file at its position so VLC uses the
 * new style. Local files and folders go to _windowManager.OpenFilesAsync, while stream URLs and
 * DVD/Blu-ray folders go through OpenNetworkUrl. OpenNetworkUrl clears the local-file state and
 * hands a snapshot of _mainSession to _mainHost. The recent, favorite, audio-track and
 * subtitle-track menus are rebuilt from scratch each time they open, and track choices are
 * recorded in _mainSession.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using Microsoft.Win32;
using SELVEZO.MediaStudio.Audio;
using SELVEZO.MediaStudio.Controls;
using SELVEZO.MediaStudio.Dialogs;
using SELVEZO.MediaStudio.Models;
using SELVEZO.MediaStudio.Services;
using SELVEZO.MediaStudio.Windows;

namespace SELVEZO.MediaStudio;

public partial class MainWindow : Window, IPlaybackWindowShell
{
    /// <summary>
    /// Shared by the outline and shadow checkboxes: each call reads both boxes, so both flags are
    /// saved together whichever one changed. The IsLoaded guard skips Checked events raised while
    /// the window is still initializing, so no save or reload happens before load.
    /// </summary>
    private void SubtitleOutline_Checked(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded)
        {
            return;
        }

        // Comparing with true turns an indeterminate (null) checkbox into false.
        _settings.Subtitle.OutlineEnabled = SubtitleOutlineCheck.IsChecked == true;
        _settings.Subtitle.ShadowEnabled = SubtitleShadowCheck.IsChecked == true;
        _settingsService.Save(_settings);
        ScheduleSubtitleStyleReload();
    }

    private void SubtitlePosition_Click(object sender, RoutedEventArgs e)
    {
        // The button Tag must be exactly two comma-separated parts. For example, "Left,Bottom"
        // stores horizontal "Left" and vertical "Bottom". A sender that is not a Button, "Center"
        // or "a,b,c" returns with nothing changed. The parts are stored as written, without
        // checking them.
        if (sender is not Button { Tag: string preset } || preset.Split(',') is not [{ } horizontal, { } vertical])
        {
            return;
        }

        _settings.Subtitle.HorizontalAlignment = horizontal;
        _settings.Subtitle.VerticalAlignment = vertical;
        _settingsService.Save(_settings);
        ScheduleSubtitleStyleReload();
    }

    private void SubtitleOffset_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Skips the ValueChanged raised when the slider gets its initial value before load, which
        // would otherwise save and schedule a reload.
        if (!IsLoaded)
        {
            return;
        }

        _settings.Subtitle.VerticalOffsetPercent = e.NewValue;
        _settingsService.Save(_settings);
        ScheduleSubtitleStyleReload();
    }

    private void ApplySubtitleButtonStates()
    {
        // SetResourceReference keeps a dynamic link to the named brush, so the background follows
        // if that resource is later replaced, for example by a theme switch.
        SubtitleBoldButton.SetResourceReference(BackgroundProperty, _settings.Subtitle.Bold ? "AccentSoftBrush" : "Panel2Brush");
        SubtitleItalicButton.SetResourceReference(BackgroundProperty, _settings.Subtitle.Italic ? "AccentSoftBrush" : "Panel2Brush");
    }

    private void SubtitleReset_Click(object sender, RoutedEventArgs e)
    {
        // Replaces the whole subtitle settings object, then refreshes the controls. The delay is
        // pushed to the live VLC player right away, while the style part waits for the scheduled
        // reload.
        _settings.Subtitle = SubtitleService.Defaults();
        ApplySubtitleSettingsToUi();
        if (!_usingDirectShow)
        {
            _subtitleService.ApplyDelay(_player, _settings.Subtitle);
        }

        _settingsService.Save(_settings);
        ScheduleSubtitleStyleReload();
    }

    private void ScheduleSubtitleStyleReload()
    {
        // Styles only matter for a local file on VLC, so this returns before load, under
        // DirectShow and for network streams (whose _currentFile is null).
        if (!IsLoaded || _usingDirectShow || _currentFile is null)
        {
            return;
        }

        // Stop followed by Start restarts the interval, so a burst of changes (such as dragging
        // the offset slider) ends in one tick after the last change instead of one reopen per
        // change.
        _subtitleStyleTimer.Stop();
        _subtitleStyleTimer.Start();
    }

    private void ReloadCurrentVlcForSubtitleStyle()
    {
        if (_usingDirectShow || _currentFile is null || !File.Exists(_currentFile))
        {
            return;
        }

        // A negative player time is clamped to 0 so the reopen never seeks before the start.
        var resumeAt = Math.Max(0, _player.Time);
        var wasPlaying = _player.IsPlaying;
        // Reopens paused when playback was paused, so a style change does not start playback by
        // itself.
        OpenWithPreferredEngine(_currentFile, resumeAt, startPaused: !wasPlaying);
    }

    private void QuickOpen_Click(object sender, RoutedEventArgs e) => PickAndOpen();

    private void OpenFileOrUrl_Click(object sender, RoutedEventArgs e)
    {
        // Pre-fills the dialog with the clipboard text only when it already looks like a stream
        // URL.
        var suggested = string.Empty;
        try
        {
            // Clipboard access can throw when another process holds the clipboard, hence the
            // catch-all around this block.
            if (Clipboard.ContainsText() && MediaOpenPlanner.IsStreamUrl(Clipboard.GetText().Trim()))
            {
                suggested = Clipboard.GetText().Trim();
            }
        }
        catch
        {
            // clipboard may be unavailable; ignore
        }

        var dialog = new TextEntryDialog(
            "Mở File / URL / luồng mạng",
            "Nhập đường dẫn file, thư mục hoặc URL",
            suggested,
            "Hỗ trợ http(s), rtsp, rtmp, mms, udp, rtp, srt, ftp, smb… và playlist .m3u/.pls trên mạng.",
            "Mở",
            "Hãy nhập đường dẫn hoặc URL.")
        {
            Owner = this
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // Strips surrounding quotes, so a path pasted as "C:\a b.mkv" still resolves.
        var value = dialog.Value.Trim().Trim('"');
        // Existing files and folders are tested before the URL check, so a local path is never
        // opened as a stream.
        if (File.Exists(value) || Directory.Exists(value))
        {
            // The returned task is discarded, so unlike OpenDirectory_Click no message appears
            // here when nothing opens.
            _ = _windowManager.OpenFilesAsync(new[] { value }, forceNewWindow: false, target: this);
            return;
        }

        if (MediaOpenPlanner.IsStreamUrl(value))
        {
            OpenNetworkUrl(value);
            return;
        }

        // Reached only when the value is neither an existing path nor a recognised stream URL.
        MessageBox.Show(this, "Không tìm thấy file hoặc URL không hợp lệ.", "Mở File / URL", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void OpenNetworkUrl(string url, string? displayTitle = null)
    {
        // The resume position is saved before ActiveStop and before _currentFile is cleared, so it
        // is stored for the old source.
        SaveCurrentResumePosition();
        ActiveStop();
        // Streams and discs always go through VLC, so DirectShow is switched off and its timer
        // stopped.
        _usingDirectShow = false;
        _directShowTimer.Stop();
        // With _currentFile null, actions that need a local file (style reload, save copy,
        // thumbnails, file location, favorites) do nothing for this source.
        _currentFile = null;
        _currentNetworkUrl = url;
        _currentTrack = null;
        _lastProbe = null;
        ErrorOverlay.Visibility = Visibility.Collapsed;
        // The chosen tracks and the A-B loop belong to the old source; a reopen of the same one
        // keeps them.
        if (_mainSession.Source != url)
        {
            _mainSession.AudioTrackId = _mainSession.SubtitleTrackId = null;
            ResetAB();
        }
        // The session fields are set before CaptureSnapshot, so the snapshot carries the new
        // source, position 0 and the Playing state.
        _mainSession.Source = url;
        _mainSession.PositionMs = 0;
        _mainSession.RunState = PlaybackRunState.Playing;
        _currentSubtitlePath = null;
        SubtitleFileText.Text = "Chưa chọn file";

        _mainHost.Open(url, _mainSession.CaptureSnapshot(), null);

        VideoView.Visibility = Visibility.Visible;
        AudioPlaceholder.Visibility = Visibility.Collapsed;
        DropHint.Visibility = Visibility.Collapsed;
        ArrangeEmptyButton.Visibility = Visibility.Collapsed;

        var label = displayTitle ?? url;
        CurrentTitleText.Text = label;
        CurrentArtistText.Text = url.StartsWith("dvd:", StringComparison.OrdinalIgnoreCase)
            ? "DVD"
            : url.StartsWith("bluray:", StringComparison.OrdinalIgnoreCase)
                ? "Blu-ray"
                : "Luồng mạng";
        VideoOnlyTitleText.Text = label;
        Title = label + " — SELVEZO Media Player";
        // The on-screen message reuses the lowercased source label.
        ShowOsd("Đang mở " + CurrentArtistText.Text.ToLowerInvariant());
        UpdateStatusBar();
    }

    private async void OpenDirectory_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Mở thư mục media (quét cả thư mục con)" };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        ShowOsd("Đang quét thư mục...");
        // Awaited, unlike OpenFileOrUrl_Click, so an empty scan can be reported. The _isClosing
        // check avoids a message box on a window that closed during the scan.
        var opened = await _windowManager.OpenFilesAsync(new[] { dialog.FolderName }, forceNewWindow: false, target: this);
        if (!opened && !_isClosing)
        {
            MessageBox.Show(this, "Không tìm thấy media được hỗ trợ trong thư mục này.", "Mở thư mục", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void OpenDisc_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Chọn ổ đĩa hoặc thư mục DVD (VIDEO_TS) / Blu-ray (BDMV)"
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // Trailing separators are removed so GetFileName returns the last folder name rather than
        // an empty string.
        var selected = dialog.FolderName.TrimEnd('\\', '/');
        var leaf = Path.GetFileName(selected);
        // Often users select the VIDEO_TS / BDMV child; climb back to the disc root.
        var path = leaf.Equals("VIDEO_TS", StringComparison.OrdinalIgnoreCase) || leaf.Equals("BDMV", StringComparison.OrdinalIgnoreCase)
            ? Path.GetDirectoryName(selected) ?? selected
            : selected;
        // BDMV is tested first, so a folder holding both BDMV and VIDEO_TS opens as Blu-ray.
        // Example: picking D:\Movie\VIDEO_TS climbs to D:\Movie, finds VIDEO_TS and picks "dvd".
        var scheme = Directory.Exists(Path.Combine(path, "BDMV"))
            ? "bluray"
            : Directory.Exists(Path.Combine(path, "VIDEO_TS"))
                ? "dvd"
                : string.Empty;
        if (scheme.Length == 0)
        {
            MessageBox.Show(
                this,
                "Không thấy cấu trúc DVD (VIDEO_TS) hoặc Blu-ray (BDMV) trong thư mục này.\nFile ảnh đĩa .iso có thể mở trực tiếp bằng Mở file.",
                "Mở đĩa",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var url = scheme + ":///" + path.Replace('\\', '/') + "/";
        // The title trims ':' and separators, so a drive root such as D:\ is labelled just "D",
        // while D:\Movie gives "DVD — Movie".
        OpenNetworkUrl(url, (scheme == "dvd" ? "DVD — " : "Blu-ray — ") + Path.GetFileName(path.TrimEnd(':', '\\', '/')));
    }

    private void SavePlaylistFile_Click(object sender, RoutedEventArgs e)
    {
        // An empty queue is refused before the dialog opens, so no empty playlist file is written.
        if (_queue.Count == 0)
        {
            MessageBox.Show(this, "Danh sách đang phát trống.", "Lưu danh sách phát");
            return;
        }

        var dialog = new SaveFileDialog
        {
            Filter = "M3U8 playlist|*.m3u8|M3U playlist|*.m3u",
            FileName = (string.IsNullOrEmpty(ActivePlaylistTitle.Text) ? "playlist" : ActivePlaylistTitle.Text) + ".m3u8",
            Title = "Lưu danh sách phát"
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // Each entry is written as its file path paired with its display title. A write
            // failure is shown as a warning, not thrown.
            _playlistFiles.WriteM3u8(dialog.FileName, _queue.Select(q => (q.FilePath, q.DisplayTitle)));
            ShowOsd("Đã lưu danh sách phát");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Lưu danh sách phát", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void RecentFilesMenu_SubmenuOpened(object sender, RoutedEventArgs e)
    {
        // Items are rebuilt on every open from fresh MenuItems, so click handlers never pile up on
        // reused items.
        RecentFilesMenu.Items.Clear();
        _history.PruneMissing(_settings);
        // MaxRecentFiles is clamped to 1..200: a setting of 0 still lists one file, and 500 lists
        // at most 200.
        foreach (var file in _settings.RecentFiles.Take(Math.Clamp(_settings.MaxRecentFiles, 1, 200)))
        {
            var item = new MenuItem
            {
                Header = Path.GetFileName(file),
                ToolTip = file,
                Tag = file
            };
            item.Click += OpenRecent_Click;
            RecentFilesMenu.Items.Add(item);
        }

        if (RecentFilesMenu.Items.Count == 0)
        {
            // A disabled placeholder keeps the submenu from opening empty.
            RecentFilesMenu.Items.Add(new MenuItem { Header = "(trống)", IsEnabled = false });
        }
    }

    private void OpenRecent_Click(object sender, RoutedEventArgs e)
    {
        // Shared by the recent and favorite menus. A file deleted since the menu was built is
        // skipped silently.
        if (sender is MenuItem { Tag: string file } && File.Exists(file))
        {
            OpenMediaAccordingToPreference(file);
        }
    }

    private void CloseMedia_Click(object sender, RoutedEventArgs e)
    {
        SaveCurrentResumePosition();
        ActiveStop();
        _currentFile = null;
        _currentNetworkUrl = null;
        _currentTrack = null;
        // -1 marks that no queue entry is current.
        _playlistIndex = -1;
        _mainSession.Source = null;
        _mainSession.PositionMs = 0;
        // Clears the player state so nothing refers to the closed source.
        ResetPlayerUi();
    }

    private void SaveCopy_Click(object sender, RoutedEventArgs e)
    {
        // Only local files can be copied, so streams and discs are refused here.
        if (_currentFile is null || !File.Exists(_currentFile))
        {
            MessageBox.Show(this, "Chức năng này cần một file local đang phát.");
            return;
        }

        // The extension drives both the name and the filter: movie.mkv suggests movie_copy.mkv
        // with the filter ".mkv file|*.mkv|All files|*.*".
        var extension = Path.GetExtension(_currentFile);
        var dialog = new SaveFileDialog
        {
            FileName = Path.GetFileNameWithoutExtension(_currentFile) + "_copy" + extension,
            Filter = extension + " file|*" + extension + "|All files|*.*"
        };
        if (dialog.ShowDialog(this) == true)
        {
            // overwrite is true because the save dialog already asked before replacing an existing
            // file; a locked target, a full disk or the playing file itself is reported.
            try { File.Copy(_currentFile, dialog.FileName, overwrite: true); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Lưu bản sao", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }
    }

    private async void SaveThumbnails_Click(object sender, RoutedEventArgs e)
    {
        if (_currentFile is null || !File.Exists(_currentFile))
        {
            MessageBox.Show(this, "Hãy mở video local trước.");
            return;
        }

        if (!_ffmpeg.IsAvailable)
        {
            MessageBox.Show(this, "Không tìm thấy FFmpeg đi kèm ứng dụng.");
            return;
        }

        var dialog = new SaveFileDialog
        {
            Filter = "JPEG image|*.jpg",
            FileName = Path.GetFileNameWithoutExtension(_currentFile) + "_thumbnails.jpg"
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // RunBusyAsync wraps the FFmpeg call under a busy message and passes its log callback
        // through. The output path comes from the dialog.
        await RunBusyAsync("Đang tạo thumbnails...", async log =>
            await _ffmpeg.SaveThumbnailsAsync(_currentFile, dialog.FileName, 4, 3, log));
    }

    private async void MediaProperties_Click(object sender, RoutedEventArgs e)
    {
        if (_currentFile is null && _currentNetworkUrl is null)
        {
            return;
        }

        // Local files take precedence over the stream URL as the shown source.
        var source = _currentFile ?? _currentNetworkUrl!;
        // A cached probe is reused. Otherwise only a local file is probed, and a failed probe
        // leaves the window to show file-system and player data only.
        var probe = _lastProbe;
        if (probe is null && _currentFile is not null)
        {
            try
            {
                probe = await _ffmpeg.ProbeAsync(_currentFile);
            }
            catch
            {
                probe = null;
            }
        }

        var overview = new List<(string Name, string Value)>
        {
            ("Nguồn", source)
        };

        if (_currentFile is not null && File.Exists(_currentFile))
        {
            var info = new FileInfo(_currentFile);
            // Example: 1,572,864 bytes shows as "1.5 MB (1,572,864 byte)" in an English culture.
            // Number formatting follows the current culture.
            overview.Add(("Dung lượng", $"{info.Length / 1024d / 1024d:0.##} MB ({info.Length:N0} byte)"));
            overview.Add(("Sửa đổi", info.LastWriteTime.ToString("g", CultureInfo.CurrentCulture)));
        }

        var container = probe?.Container;
        if (!string.IsNullOrEmpty(container))
        {
            overview.Add(("Định dạng", container));
        }

        // The probed duration is preferred, with the engine's length as a fallback for streams or
        // a failed probe.
        overview.Add(("Thời lượng", FormatTime(probe?.Duration is { } d ? (long)d.TotalMilliseconds : ActiveLength)));
        // The total bitrate is listed only when the probe reports a positive value.
        if (probe?.BitrateKbps is > 0)
        {
            overview.Add(("Bitrate tổng", $"{probe.BitrateKbps} kb/s"));
        }

        overview.Add(("Engine", _usingDirectShow ? "DirectShow / LAV Filters" : "LibVLC " + _libVlcService.LibVLC.Version + (_settings.HardwareDecodingPreferred ? " (ưu tiên giải mã phần cứng)" : string.Empty)));
        if (!_usingDirectShow && HasMedia)
        {
            try
            {
                // SpuCount and ChapterCount are clamped because LibVLC reports -1 when they are
                // unknown.
                overview.Add(("Track", $"{_player.VideoTrackCount} video • {_player.AudioTrackCount} audio • {Math.Max(0, _player.SpuCount)} phụ đề • {Math.Max(0, _player.ChapterCount)} chương"));
            }
            catch
            {
                // track info unavailable until playback starts
            }
        }

        var sections = new List<InfoSection> { new("Tổng quan", overview) };

        if (probe is not null)
        {
            // Streams are numbered from 1 in probe order.
            var index = 0;
            foreach (var stream in probe.Streams)
            {
                index++;
                // A video stream flagged as an attached picture is labelled cover art. Unknown
                // kinds keep their raw name.
                var kind = stream.Kind switch
                {
                    "Video" when !stream.IsAttachedPicture => "Video",
                    "Video" => "Ảnh bìa",
                    "Audio" => "Âm thanh",
                    "Subtitle" => "Phụ đề",
                    _ => stream.Kind
                };
                sections.Add(new InfoSection($"#{index}  {kind}", new[]
                {
                    ("Codec", stream.Codec),
                    ("Chi tiết", string.IsNullOrWhiteSpace(stream.Details) ? "—" : stream.Details)
                }));
            }

            if (probe.Tags.Count > 0)
            {
                // Only the first 30 tags are listed.
                sections.Add(new InfoSection("Thẻ (tags)", probe.Tags.Take(30).Select(t => (t.Key, t.Value)).ToList()));
            }
        }

        // Show rather than ShowDialog, so the properties window stays open alongside playback.
        new InfoWindow("Thuộc tính media", _currentTrack?.DisplayTitle ?? Path.GetFileName(source), probe?.Summary ?? string.Empty, sections, 170)
        {
            Owner = this
        }.Show();
    }

    private void CurrentFileLocation_Click(object sender, RoutedEventArgs e)
    {
        if (_currentFile is null || !File.Exists(_currentFile))
        {
            return;
        }

        // Explorer's /select opens the containing folder with the file highlighted. The quotes
        // keep paths with spaces intact.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = "explorer.exe",
            Arguments = $"/select,\"{_currentFile}\"",
            UseShellExecute = true
        });
    }

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    private void AlwaysOnTop_Click(object sender, RoutedEventArgs e)
    {
        _settings.AlwaysOnTop = AlwaysOnTopMenuItem.IsChecked;
        // Video-only mode keeps the window topmost even when the setting is turned off.
        Topmost = _settings.AlwaysOnTop || _videoOnly;
        _settingsService.Save(_settings);
        ShowOsd(_settings.AlwaysOnTop ? "Always on Top: ON" : "Always on Top: OFF");
    }

    private void VideoFit_Click(object sender, RoutedEventArgs e)
    {
        _settings.VideoSizingMode = "Fit";
        // The mode is applied before saving, so the view changes even if the save is slow.
        ApplyVideoSizingMode();
        _settingsService.Save(_settings);
        ShowOsd("Video: Fit");
    }

    private void VideoFill_Click(object sender, RoutedEventArgs e)
    {
        _settings.VideoSizingMode = "Fill";
        ApplyVideoSizingMode();
        _settingsService.Save(_settings);
        ShowOsd("Video: Fill");
    }

    private void Options_Click(object sender, RoutedEventArgs e)
    {
        // Detection runs before the dialog opens so the dialog shows the current codec status.
        _kLiteStatus = _kLiteDetector.Detect();
        var dialog = new OptionsWindow(_settings, _kLiteStatus)
        {
            Owner = this
        };
        var accepted = dialog.ShowDialog() == true;
        if (dialog.KLiteStatusChanged)
        {
            // A second detection after the dialog picks up an install or removal done from inside
            // it, whether the dialog ends with OK or not.
            _kLiteStatus = _kLiteDetector.Detect();
            RefreshCodecEngine();
        }
        // On cancel, none of the dialog's preferences are applied, though any codec change above
        // has already been picked up.
        if (!accepted)
        {
            return;
        }

        _settings.ApplyPreferencesFrom(dialog.Settings);
        if (dialog.ClearHistoryRequested)
        {
            _settings.RecentFiles.Clear();
            _settings.ResumePositions.Clear();
        }
        // The hardware-decoding flag reaches the LibVLC service before the settings are saved and
        // reapplied.
        _libVlcService.HardwareDecodingPreferred = _settings.HardwareDecodingPreferred;
        _settingsService.Save(_settings);
        ApplySettingsToUi();
        ApplyRuntimeSettings();
        ApplyVideoSizingMode();
        // Runs last so a reopen of the current file uses all the newly applied settings.
        ScheduleSubtitleStyleReload();
    }

    private void AddCurrentFavorite_Click(object sender, RoutedEventArgs e)
    {
        if (_currentFile is null)
        {
            return;
        }

        // ToggleFavorite returns the new state, which picks the message.
        var nowFavorite = _history.ToggleFavorite(_settings, _currentFile);
        _settingsService.Save(_settings);
        ShowOsd(nowFavorite ? "Đã thêm Yêu thích" : "Đã bỏ khỏi Yêu thích");
    }

    private void FavoriteFilesMenu_SubmenuOpened(object sender, RoutedEventArgs e)
    {
        FavoriteFilesMenu.Items.Clear();
        _history.PruneMissing(_settings);
        // Unlike the recent list, favorites are listed without a count limit. They share
        // OpenRecent_Click for opening.
        foreach (var file in _settings.FavoriteFiles)
        {
            var item = new MenuItem { Header = Path.GetFileName(file), ToolTip = file, Tag = file };
            item.Click += OpenRecent_Click;
            FavoriteFilesMenu.Items.Add(item);
        }

        if (FavoriteFilesMenu.Items.Count == 0)
        {
            FavoriteFilesMenu.Items.Add(new MenuItem { Header = "(trống)", IsEnabled = false });
        }
    }

    private void AudioTracksMenu_SubmenuOpened(object sender, RoutedEventArgs e)
    {
        AudioTracksMenu.Items.Clear();
        if (_usingDirectShow)
        {
            // Track selection needs the VLC player, so DirectShow shows only a disabled hint.
            AudioTracksMenu.Items.Add(new MenuItem { Header = "Chuyển sang VLC để chọn track", IsEnabled = false });
            return;
        }

        foreach (var track in _player.AudioTrackDescription)
        {
            // An item is checked when its id equals the player's current audio track.
            var item = new MenuItem { Header = track.Name, Tag = track.Id, IsCheckable = true, IsChecked = track.Id == _player.AudioTrack };
            item.Click += AudioTrack_Click;
            AudioTracksMenu.Items.Add(item);
        }

        if (AudioTracksMenu.Items.Count == 0)
        {
            AudioTracksMenu.Items.Add(new MenuItem { Header = "(không có track)", IsEnabled = false });
        }
    }

    private void AudioTrack_Click(object sender, RoutedEventArgs e)
    {
        // The id is stored in the session only when SetAudioTrack succeeds, so a failed switch is
        // not remembered.
        if (sender is MenuItem { Tag: int id } && _player.SetAudioTrack(id))
        {
            _mainSession.AudioTrackId = id;
            ShowOsd("Audio track changed");
        }
    }

    private void SubtitleTracksMenu_SubmenuOpened(object sender, RoutedEventArgs e)
    {
        SubtitleTracksMenu.Items.Clear();
        if (_usingDirectShow)
        {
            SubtitleTracksMenu.Items.Add(new MenuItem { Header = "Chuyển sang VLC để chọn subtitle", IsEnabled = false });
            return;
        }

        // Tag -1 stands for subtitles off, checked while the player's Spu is negative.
        var off = new MenuItem { Header = "Tắt phụ đề", Tag = -1, IsCheckable = true, IsChecked = _player.Spu < 0 };
        off.Click += SubtitleTrack_Click;
        SubtitleTracksMenu.Items.Add(off);

        foreach (var track in _player.SpuDescription)
        {
            var item = new MenuItem { Header = track.Name, Tag = track.Id, IsCheckable = true, IsChecked = track.Id == _player.Spu };
            item.Click += SubtitleTrack_Click;
            SubtitleTracksMenu.Items.Add(item);
        }
    }

    private void SubtitleTrack_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: int id })
        {
            // Unlike the audio handler, the id is stored in the session whatever SetSpu returns. A
            // negative id shows the "OFF" message.
            _player.SetSpu(id);
            _mainSession.SubtitleTrackId = id;
            ShowOsd(id < 0 ? "Subtitle: OFF" : "Subtitle track changed");
        }
    }
}
