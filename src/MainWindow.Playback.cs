/*
 * Routes playback through either the LibVLC player or an optional DirectShow engine. The
 * _usingDirectShow flag picks the engine, and the Active* members and most handlers branch on it.
 * OpenWithPreferredEngine decides the engine when a file opens, and TryDirectShowFallback switches
 * a failed VLC open to DirectShow only in Auto mode. The rest handles dropped files, external
 * subtitles, repeat and shuffle modes, visualizer and theme choices, and subtitle delay and style.
 * Settings handlers first change the shared _settings object, then push the value to the UI or
 * engine, then save it through _settingsService.
 */
using System;
using System.Buffers;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using Microsoft.Win32;
using SELVEZO.MediaStudio.Controls;
using SELVEZO.MediaStudio.Dialogs;
using SELVEZO.MediaStudio.Models;
using SELVEZO.MediaStudio.Services;
using SELVEZO.MediaStudio.Windows;
using VisualizerStyle = SELVEZO.MediaStudio.Models.VisualizerStyle;

namespace SELVEZO.MediaStudio;

public partial class MainWindow : Window, IPlaybackWindowShell
{

    private void Window_Drop(object sender, DragEventArgs e)
    {
        // Drops with no file list, or an empty one, are ignored.
        if (e.Data.GetData(System.Windows.DataFormats.FileDrop) is not string[] paths || paths.Length == 0)
        {
            return;
        }

        // A drop is treated as a subtitle only when media is loaded and every path is an existing
        // subtitle that is not also a media file. Dropping movie.srt together with clip.mp4 fails
        // this test, so both files go to the window manager. Only the first subtitle is loaded
        // when several are dropped.
        if (HasMedia && paths.All(f => File.Exists(f) && MediaFormats.IsSubtitle(f) && !MediaFormats.IsMedia(f)))
        {
            LoadSubtitleFromWindowManager(paths[0]);
            return;
        }

        _windowManager.OpenFilesAsync(paths, false, this, false);
    }

    public void OpenStreamFromWindowManager(string url)
    {
        OpenNetworkUrl(url, null);
    }

    public void NotifyFromWindowManager(string message)
    {
        ShowOsd(message);
    }

    public void LoadSubtitleFromWindowManager(string path)
    {
        // A missing file is ignored with no message.
        if (!File.Exists(path))
        {
            return;
        }

        // The stored track would hide the added one at the next reopen.
        _mainSession.SubtitleTrackId = null;
        // The path is stored before the engine check, so with DirectShow active it is still
        // attached as a slave the next time OpenWithPreferredEngine opens media through VLC.
        _currentSubtitlePath = path;
        SubtitleFileText.Text = Path.GetFileName(path);
        if (_usingDirectShow)
        {
            ShowOsd("Phụ đề ngoài cần engine VLC");
            return;
        }

        if (_subtitleService.LoadExternalSubtitle(_player, path))
        {
            // After a successful load, the configured delay is reapplied to the player.
            _subtitleService.ApplyDelay(_player, _settings.Subtitle);
            ShowOsd($"Đã nạp phụ đề: {Path.GetFileName(path)}");
            return;
        }

        ShowOsd("Không nạp được phụ đề");
    }

    /// <summary>
    /// On the DirectShow branch a null _directShow reads as not playing, with a length of 0.
    /// </summary>
    private bool ActiveIsPlaying => !_usingDirectShow ? _player.IsPlaying : _directShow?.IsPlaying == true;
    private long ActiveLength => !_usingDirectShow ? _player.Length : _directShow?.Length ?? 0;

    private long ActiveTime
    {
        // Reads fall back to 0 when DirectShow is selected but no instance exists. Writes go to
        // the VLC player in that case.
        get => !_usingDirectShow ? _player.Time : _directShow?.Time ?? 0;
        set
        {
            if (_usingDirectShow && _directShow is not null)
            {
                _directShow.Time = value;
            }
            else
            {
                _player.Time = value;
            }
        }
    }

    /// <summary>
    /// Each of Play, Pause and Stop tells the visualizer whether to animate, whichever engine
    /// handled the call.
    /// </summary>
    private void ActivePlay()
    {
        if (_usingDirectShow)
        {
            _directShow?.Play();
        }
        else
        {
            _player.Play();
        }

        AudioVisualizer.SetPlaybackActive(true);
    }

    private void ActivePause()
    {
        if (_usingDirectShow)
        {
            _directShow?.Pause();
        }
        else
        {
            _player.Pause();
        }

        AudioVisualizer.SetPlaybackActive(false);
    }

    private void ActiveStop()
    {
        if (_usingDirectShow)
        {
            _directShow?.Stop();
        }
        else
        {
            _player.Stop();
        }

        AudioVisualizer.SetPlaybackActive(false);
    }

    /// <summary>
    /// DirectShow is used only when it is the explicit preference and _kLiteStatus reports it
    /// usable. startPositionMs and startPaused take effect only on the VLC path, through the
    /// session snapshot.
    /// </summary>
    private void OpenWithPreferredEngine(string file, long startPositionMs = -1, bool startPaused = false)
    {
        _usingDirectShow = _settings.PreferredPlaybackEngine == PlaybackEnginePreference.DirectShow && _kLiteStatus.IsUsable;
        if (_usingDirectShow)
        {
            // VLC is stopped and its view hidden so the native DirectShow video can show in the
            // same area.
            _player.Stop();
            VideoView.Visibility = Visibility.Hidden;
            if (_directShow?.Open(file) == true)
            {
                UpdateDirectShowVideoBounds();
                _directShow.Play();
                _directShowTimer.Start();
                return;
            }

            // A failed DirectShow open falls through to the VLC path below.
            _usingDirectShow = false;
        }

        // Any DirectShow instance is disposed and its poll timer stopped before VLC takes over, so
        // it does not keep rendering or polling alongside VLC.
        _directShow?.Dispose();
        _directShowTimer.Stop();
        _usingDirectShow = false;
        VideoView.Visibility = Visibility.Visible;
        _mainSession.Source = file;
        // An explicit start position wins. Otherwise the pending resume position is used, floored
        // at 0. With startPositionMs -1 and a pending value of 42000, playback starts at 42000. A
        // pending value of -1 starts at 0.
        _mainSession.PositionMs = startPositionMs >= 0 ? startPositionMs : Math.Max(0, _pendingResumePosition);
        _mainSession.RunState = startPaused ? PlaybackRunState.Paused : PlaybackRunState.Playing;
        _mainSession.Volume = (int)VolumeSlider.Value;
        // The callback adds subtitle style options to the media and attaches the remembered
        // external subtitle, if it still exists, before the host plays it.
        _mainHost.Open(file, _mainSession.CaptureSnapshot(), media =>
        {
            _subtitleService.AddStyleOptions(media, _settings.Subtitle);
            if (!string.IsNullOrWhiteSpace(_currentSubtitlePath) && File.Exists(_currentSubtitlePath))
            {
                media.AddSlave(MediaSlaveType.Subtitle, 4, new Uri(_currentSubtitlePath));
            }
        });
        // The delay is applied again once Open returns.
        _subtitleService.ApplyDelay(_player, _settings.Subtitle);
        UpdateStatusBar();
    }

    private void TryDirectShowFallback()
    {
        // The fallback runs only for a current file, while VLC is active, under the Auto
        // preference, and with DirectShow usable.
        if (_currentFile is null || _usingDirectShow || _settings.PreferredPlaybackEngine != PlaybackEnginePreference.Auto || !_kLiteStatus.IsUsable)
        {
            return;
        }

        // The VLC position is read before Stop so the same point can be restored in DirectShow.
        var resumeTime = _player.Time;
        _player.Stop();
        if (_directShow?.Open(_currentFile) == true)
        {
            _usingDirectShow = true;
            VideoView.Visibility = Visibility.Hidden;
            UpdateDirectShowVideoBounds();
            _directShow.Play();
            // The resume position is set after Play, and only when it is positive. A zero or
            // negative VLC time leaves DirectShow starting from the beginning.
            if (resumeTime > 0)
            {
                _directShow.Time = resumeTime;
            }

            _directShowTimer.Start();
            ShowOsd("VLC không đọc được — chuyển sang LAV / DirectShow");
            UpdateStatusBar();
        }
    }

    private void UpdateDirectShowUi()
    {
        if (!_usingDirectShow || _directShow is null)
        {
            return;
        }

        // Checks for end of stream first, then refreshes the timeline and re-places the video on
        // each call, so the native video follows layout changes.
        _directShow.PollEnd();
        UpdateTimelineUi(_directShow.Time, _directShow.Length);
        UpdateDirectShowVideoBounds();
    }

    private void UpdateTimelineUi(long time, long length)
    {
        // The sliders use a 0–1000 scale. For example, time 30000 of length 120000 gives 250. The
        // update is skipped while the user drags, and for a zero length, which would divide by
        // zero.
        if (!_userSeeking && length > 0)
        {
            TimelineSlider.Value = Math.Clamp(time / (double)length * 1000.0, 0, 1000);
        }

        CurrentTimeText.Text = FormatTime(time);
        DurationText.Text = FormatTime(length);
        // The overlay controls are updated only while they are active and visible.
        if (OverlayControlsActive && VideoOnlyOverlay.Visibility == Visibility.Visible)
        {
            if (!_overlaySeeking && length > 0)
            {
                VideoOnlySeekSlider.Value = Math.Clamp(time / (double)length * 1000.0, 0, 1000);
            }

            VideoOnlyTimeText.Text = FormatTime(time);
            VideoOnlyDurationText.Text = FormatTime(length);
        }

        // The A-B loop jumps back to A once time reaches B. The check runs only when this method
        // runs, so playback can pass B by up to one update interval.
        if (_loopAB && _pointA.HasValue && _pointB.HasValue && time >= _pointB.Value)
        {
            ActiveTime = _pointA.Value;
        }
    }

    private void UpdateDirectShowVideoBounds()
    {
        if (!_usingDirectShow || _directShow is null || !IsLoaded)
        {
            return;
        }

        try
        {
            // The host's top-left is mapped into window coordinates, and size and position are cut
            // to whole units for the native video window.
            var point = VideoHost.TransformToAncestor(this).Transform(new Point(0, 0));
            _directShow.SetVideoBounds((int)point.X, (int)point.Y, (int)VideoHost.ActualWidth, (int)VideoHost.ActualHeight);
        }
        catch
        {
            // Lúc cửa sổ chưa hiển thị xong thì chưa có kích thước; bỏ qua.
        }
    }

    private void Shuffle_Click(object sender, RoutedEventArgs e)
    {
        // Turning shuffle on reconfigures it from the current queue size. Turning it off leaves
        // the shuffle state untouched.
        _playbackState.ShuffleEnabled = !_playbackState.ShuffleEnabled;
        if (_playbackState.ShuffleEnabled)
        {
            _playbackState.ConfigureShuffle(_queue.Count, null);
        }

        UpdateModeButtonVisuals();
        ShowOsd(_playbackState.ShuffleEnabled ? "Shuffle: ON" : "Shuffle: OFF");
    }

    // Chuột trái BẤM = đổi chế độ ngay (bỏ qua menu); chuột phải = menu chọn rõ (có gạch phân chia).
    private enum RepeatChoice
    {
        /// <summary>
        /// Declaration order is the menu order. FillRepeatItems puts a separator before TrackOnce,
        /// so the forever choices come first and the once choices follow.
        /// </summary>
        Off,
        PlaylistForever,
        TrackForever,
        TrackOnce,
        PlaylistOnce,
    }

    private RepeatChoice CurrentRepeat
    {
        get
        {
            // Track repeat is checked before playlist repeat, so if both are set the track mode is
            // reported. SetRepeat keeps at most one of them on.
            if (_playbackState.TrackRepeat == SELVEZO.MediaStudio.Models.TrackRepeatMode.Forever)
            {
                return RepeatChoice.TrackForever;
            }

            if (_playbackState.TrackRepeat == SELVEZO.MediaStudio.Models.TrackRepeatMode.Once)
            {
                return RepeatChoice.TrackOnce;
            }

            if (_playbackState.PlaylistRepeat == SELVEZO.MediaStudio.Models.PlaylistRepeatMode.Forever)
            {
                return RepeatChoice.PlaylistForever;
            }

            return _playbackState.PlaylistRepeat == SELVEZO.MediaStudio.Models.PlaylistRepeatMode.Once ? RepeatChoice.PlaylistOnce : RepeatChoice.Off;
        }
    }

    private static string RepeatLabel(RepeatChoice c) => c switch
    {
        RepeatChoice.PlaylistForever => "Lặp danh sách",
        RepeatChoice.TrackForever => "Lặp 1 bài",
        RepeatChoice.TrackOnce => "Phát lại bài này thêm 1 lần",
        RepeatChoice.PlaylistOnce => "Lặp danh sách thêm 1 vòng",
        _ => "Không lặp",
    };

    private void SetRepeat(RepeatChoice c)
    {
        // Both modes are written on every call, so choosing a track mode turns playlist repeat off
        // and the other way round.
        _playbackState.TrackRepeat = c switch
        {
            RepeatChoice.TrackForever => SELVEZO.MediaStudio.Models.TrackRepeatMode.Forever,
            RepeatChoice.TrackOnce => SELVEZO.MediaStudio.Models.TrackRepeatMode.Once,
            _ => SELVEZO.MediaStudio.Models.TrackRepeatMode.Off,
        };
        _playbackState.PlaylistRepeat = c switch
        {
            RepeatChoice.PlaylistForever => SELVEZO.MediaStudio.Models.PlaylistRepeatMode.Forever,
            RepeatChoice.PlaylistOnce => SELVEZO.MediaStudio.Models.PlaylistRepeatMode.Once,
            _ => SELVEZO.MediaStudio.Models.PlaylistRepeatMode.Off,
        };
        UpdateModeButtonVisuals();
        ShowOsd(RepeatLabel(c));
    }

    private void RepeatMode_Click(object sender, RoutedEventArgs e)
    {
        // Chuột trái: bấm xoay vòng nhanh (tắt → lặp danh sách → lặp 1 bài → tắt) — không chặn bằng menu mỗi lần.
        SetRepeat(CurrentRepeat switch
        {
            RepeatChoice.Off => RepeatChoice.PlaylistForever,
            RepeatChoice.PlaylistForever => RepeatChoice.TrackForever,
            _ => RepeatChoice.Off,
        });
    }

    // Chuột phải: nạp danh sách mỗi lần mở menu — kèm gạch phân chia.
    private ContextMenu BuildRepeatMenu()
    {
        var menu = new ContextMenu();
        // The items are rebuilt on each open so the check marks match the current mode.
        menu.Opened += (_, _) => FillRepeatItems(menu.Items);
        return menu;
    }

    private void FillRepeatItems(ItemCollection items)
    {
        // Clears before refilling, so repeated opens do not duplicate entries. Each lambda
        // captures its own loop choice.
        items.Clear();
        foreach (RepeatChoice choice in Enum.GetValues<RepeatChoice>())
        {
            if (choice == RepeatChoice.TrackOnce)
            {
                items.Add(new Separator());
            }

            var item = new MenuItem { Header = RepeatLabel(choice), IsCheckable = true, IsChecked = choice == CurrentRepeat };
            item.Click += (_, _) => SetRepeat(choice);
            items.Add(item);
        }
    }

    private void RepeatMenu_SubmenuOpened(object sender, RoutedEventArgs e)
    {
        // SubmenuOpened bubbles up from nested items, so only the event raised by RepeatMenu
        // itself rebuilds the list.
        if (!ReferenceEquals(e.OriginalSource, RepeatMenu))
        {
            return;
        }

        FillRepeatItems(RepeatMenu.Items);
    }

    private static void SetToggleLook(Button button, bool on)
    {
        if (on)
        {
            // Resource references let a theme switch recolor an active button without calling this
            // again.
            button.SetResourceReference(Control.BackgroundProperty, "AccentSoftBrush");
            button.SetResourceReference(Control.ForegroundProperty, "AccentHoverBrush");
        }
        else
        {
            button.Background = Brushes.Transparent;
            button.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        }

        button.BorderBrush = Brushes.Transparent;
    }

    private void UpdateModeButtonVisuals()
    {
        void Set(Button b, bool on)
        {
            SetToggleLook(b, on);
            // Inactive mode buttons are also dimmed to 70% opacity.
            b.Opacity = on ? 1.0 : 0.70;
        }
        Set(ShuffleButton, _playbackState.ShuffleEnabled);
        RepeatChoice repeat = CurrentRepeat;

        // TrackForever uses the repeat-once icon, TrackOnce the replay icon, and both playlist
        // modes the plain repeat icon. FindResource throws if a key is absent.
        Geometry repeatGeom = (Geometry)FindResource(repeat == RepeatChoice.TrackForever
            ? "IconRepeatOnce"
            : repeat == RepeatChoice.TrackOnce ? "IconReplay" : "IconRepeat");
        string repeatTip = "Lặp: " + RepeatLabel(repeat) + "  (bấm để đổi · chuột phải để chọn)";
        foreach (var (btn, path, badge) in new[]
        {
            (RepeatModeButton, RepeatModeButtonIcon, RepeatModeButtonBadge),
            (PlaylistRepeatModeButton, PlaylistRepeatModeButtonIcon, PlaylistRepeatModeButtonBadge),
        })
        {
            Set(btn, repeat != RepeatChoice.Off);
            path.Data = repeatGeom;
            // The badge is the only visual difference between PlaylistOnce and PlaylistForever.
            badge.Visibility = repeat == RepeatChoice.PlaylistOnce ? Visibility.Visible : Visibility.Collapsed;
            btn.ToolTip = repeatTip;
            // The context menu is built once per button. It refreshes itself on each open.
            btn.ContextMenu ??= BuildRepeatMenu();
        }
    }

    private void ThemeButton_Click(object sender, RoutedEventArgs e)
    {
        ThemePalettePopup.IsOpen = !ThemePalettePopup.IsOpen;
    }

    private void ThemeCircle_Click(object sender, RoutedEventArgs e)
    {
        // Each palette circle carries its theme id in Tag. Other senders are ignored.
        if (sender is not Button { Tag: string id })
        {
            return;
        }

        string? customHex = null;
        if (id.Equals("custom", StringComparison.OrdinalIgnoreCase))
        {
            var picker = new ColorPickerWindow(_settings.CustomAccentHex) { Owner = this };
            // Cancelling the picker leaves the theme unchanged and the palette open.
            if (picker.ShowDialog() != true)
            {
                return;
            }

            customHex = picker.SelectedColorHex;
        }

        ApplyAndPersistTheme(id, customHex);
        ThemePalettePopup.IsOpen = false;
    }

    private void ApplyAndPersistTheme(string id, string? customHex = null)
    {
        _settings.ThemeId = id;
        // A custom color is stored only when one is given, so picking a preset keeps the last
        // custom color for later.
        if (!string.IsNullOrWhiteSpace(customHex))
        {
            _settings.CustomAccentHex = customHex;
        }

        ApplyThemeEverywhere();
        _settingsService.Save(_settings);
    }

    private void VisualizerPrev_Click(object sender, RoutedEventArgs e) => CycleVisualizer(-1);
    private void VisualizerNext_Click(object sender, RoutedEventArgs e) => CycleVisualizer(1);

    // Menu chọn hiệu ứng: nhóm "Cổ điển" trước, rồi "Hiện đại", có gạch phân cách.
    private void VisualizerStyleName_Click(object sender, RoutedEventArgs e)
    {
        // A new menu is built on each click, with check marks taken from the saved style.
        var menu = new ContextMenu
        {
            PlacementTarget = VisualizerStyleNameButton,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
        };
        var all = System.Enum.GetValues<VisualizerStyle>();

        // A group header is a Separator carrying its label only in Tag.
        void AddGroupHeader(string header) => menu.Items.Add(new Separator { Tag = header });
        void AddStyle(VisualizerStyle st)
        {
            var item = new MenuItem
            {
                Header = AudioVisualizer.DisplayName(st),
                IsCheckable = true,
                IsChecked = st == _settings.VisualizerStyle,
                Tag = st,
            };
            item.Click += (_, _) => SetVisualizerStyle(st);
            menu.Items.Add(item);
        }

        AddGroupHeader("Cổ điển");
        foreach (VisualizerStyle st in all.Where(AudioVisualizer.IsClassic))
        {
            AddStyle(st);
        }

        // A plain separator divides the classic group from the modern group.
        menu.Items.Add(new Separator());
        AddGroupHeader("Hiện đại");
        foreach (VisualizerStyle st in all.Where(st => !AudioVisualizer.IsClassic(st)))
        {
            AddStyle(st);
        }

        menu.IsOpen = true;
    }

    private void SetVisualizerStyle(VisualizerStyle style)
    {
        // The setting is changed before the layout update and the save, so both see the new style.
        _settings.VisualizerStyle = style;
        AudioVisualizer.StyleMode = style;
        VisualizerStyleNameText.Text = AudioVisualizer.DisplayName(style);
        UpdateArtLayoutForVisualizer();
        _settingsService.Save(_settings);
        ShowOsd("Visualizer: " + AudioVisualizer.DisplayName(style));
    }

    private void CycleVisualizer(int step)
    {
        VisualizerStyle[] all = Enum.GetValues<VisualizerStyle>();
        int index = Array.IndexOf(all, _settings.VisualizerStyle);
        // The double modulo wraps negative steps. With 5 styles, index 0 and step -1, the result
        // is (-1 % 5 + 5) % 5 = 4. If the saved style is not found, IndexOf gives -1, so step 1
        // selects index 0.
        SetVisualizerStyle(all[((index + step) % all.Length + all.Length) % all.Length]);
    }

    private void VisualizerMenu_SubmenuOpened(object sender, RoutedEventArgs e)
    {
        // As with RepeatMenu, only the menu's own open event rebuilds it.
        if (!ReferenceEquals(e.OriginalSource, VisualizerMenu))
        {
            return;
        }

        VisualizerMenu.Items.Clear();
        foreach (VisualizerStyle style in Enum.GetValues<VisualizerStyle>())
        {
            var item = new MenuItem
            {
                Header = AudioVisualizer.DisplayName(style),
                IsCheckable = true,
                IsChecked = style == _settings.VisualizerStyle,
                Tag = style,
            };
            // Unlike the button menu, this list is flat and reads the style back from Tag.
            item.Click += (_, _) => SetVisualizerStyle((VisualizerStyle)item.Tag);
            VisualizerMenu.Items.Add(item);
        }

        VisualizerMenu.Items.Add(new Separator());
        var coverColors = new MenuItem
        {
            Header = "Màu theo ảnh bìa album",
            IsCheckable = true,
            IsChecked = _settings.VisualizerFollowCover,
        };
        coverColors.Click += VisualizerCoverColors_Click;
        VisualizerMenu.Items.Add(coverColors);

        var bg = new MenuItem
        {
            Header = "Hạt sáng nền",
            IsCheckable = true,
            IsChecked = _settings.VisualizerBackgroundEffects,
        };
        bg.Click += VisualizerBackground_Click;
        VisualizerMenu.Items.Add(bg);
    }

    private void VisualizerCoverColors_Click(object sender, RoutedEventArgs e)
    {
        _settings.VisualizerFollowCover = !_settings.VisualizerFollowCover;
        AudioVisualizer.FollowCoverColors = _settings.VisualizerFollowCover;
        UpdateArtLayoutForVisualizer();
        // The cached album colors are passed again so the toggle takes effect without waiting for
        // a new cover.
        AudioVisualizer.SetAlbumColors(_albumColors);
        VisualizerCoverColorsButton.Opacity = _settings.VisualizerFollowCover ? 1.0 : 0.5;
        _settingsService.Save(_settings);
        ShowOsd(_settings.VisualizerFollowCover ? "Màu visualizer theo ảnh bìa" : "Màu visualizer theo kiểu hiệu ứng");
    }

    private void CoverCard_LayoutChanged(object sender, SizeChangedEventArgs e) => UpdateVisualizerFocus();

    // Đưa tâm sáng + bán kính vùng lõi của visualizer khớp khung thẻ ảnh bìa.
    private void UpdateVisualizerFocus()
    {
        // The focus is cleared while the cover card is hidden or the visualizer has no width yet.
        if (!CoverCard.IsVisible || AudioVisualizer.ActualWidth <= 0)
        {
            AudioVisualizer.FocusCenter = null;
            return;
        }
        try
        {
            // Maps the card's center into visualizer coordinates. TranslatePoint throws
            // InvalidOperationException when the two share no visual ancestor, which clears the
            // focus.
            Point center = CoverCard.TranslatePoint(new Point(CoverCard.ActualWidth / 2, CoverCard.ActualHeight / 2), AudioVisualizer);
            AudioVisualizer.FocusCenter = center;
            // The core radius is 0.6 of the card width. For example, a 300-wide card gives 180.
            AudioVisualizer.FocusRadius = CoverCard.ActualWidth * 0.6;
        }
        catch (InvalidOperationException)
        {
            AudioVisualizer.FocusCenter = null;
        }
    }

    private void VisualizerBackground_Click(object sender, RoutedEventArgs e)
    {
        // Off is shown at half opacity on the toggle button.
        _settings.VisualizerBackgroundEffects = !_settings.VisualizerBackgroundEffects;
        AudioVisualizer.BackgroundEffectsEnabled = _settings.VisualizerBackgroundEffects;
        VisualizerBackgroundButton.Opacity = _settings.VisualizerBackgroundEffects ? 1.0 : 0.5;
        _settingsService.Save(_settings);
    }

    private void ToggleSubtitlePanel_Click(object sender, RoutedEventArgs e)
    {
        SubtitlePopup.IsOpen = !SubtitlePopup.IsOpen;
    }

    private void AddSubtitle_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = MediaFormats.SubtitleDialogFilter,
            Title = "Chọn phụ đề",
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The service decides support. The dialog filter alone does not.
        if (!_subtitleService.IsSupportedSubtitlePath(dialog.FileName))
        {
            System.Windows.MessageBox.Show(this, "Định dạng phụ đề này chưa được hỗ trợ.");
            return;
        }

        // The stored track would hide the added one at the next reopen.
        _mainSession.SubtitleTrackId = null;
        // As in LoadSubtitleFromWindowManager, the path is remembered before the engine check so a
        // later VLC open attaches it. Failures here are reported in message boxes, not the OSD.
        _currentSubtitlePath = dialog.FileName;
        SubtitleFileText.Text = Path.GetFileName(dialog.FileName);

        if (_usingDirectShow)
        {
            System.Windows.MessageBox.Show(this, "Phụ đề ngoài hiện được xử lý đầy đủ ở engine VLC. Hãy chọn Auto/VLC để dùng subtitle panel.");
            return;
        }

        if (!_subtitleService.LoadExternalSubtitle(_player, dialog.FileName))
        {
            System.Windows.MessageBox.Show(this, "Không thể nạp file phụ đề này bằng LibVLC.");
            return;
        }

        _subtitleService.ApplyDelay(_player, _settings.Subtitle);
    }

    private void SubtitleDelayStep_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag holds a signed millisecond step. A missing Tag or one that does not
        // parse ignores the click.
        if (sender is not Button { Tag: string text } || !long.TryParse(text, out long deltaMs))
        {
            return;
        }

        // Settings store microseconds, and dividing by 1000 truncates toward zero. For example,
        // 1500000 µs gives 1500 ms, and a "-500" step gives 1000 ms.
        long currentMs = _settings.Subtitle.DelayMicroseconds / 1000;
        ApplySubtitleDelayMs(Math.Clamp(currentMs + deltaMs, -60000, 60000));
    }

    private void SubtitleDelayBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // Parsing uses the current culture. Text that does not parse is replaced with the stored
        // value.
        if (long.TryParse(SubtitleDelayBox.Text, out long ms))
        {
            ApplySubtitleDelayMs(ms);
        }
        else
        {
            SubtitleDelayBox.Text = (_settings.Subtitle.DelayMicroseconds / 1000).ToString(CultureInfo.InvariantCulture);
        }
    }

    private void SubtitleDelayReset_Click(object sender, RoutedEventArgs e)
    {
        ApplySubtitleDelayMs(0);
    }

    private void ApplySubtitleDelayMs(long ms)
    {
        // Typed values are clamped too. Entering 90000 stores and shows 60000.
        ms = Math.Clamp(ms, -60000, 60000);
        _settings.Subtitle.DelayMicroseconds = ms * 1000;
        SubtitleDelayBox.Text = ms.ToString(CultureInfo.InvariantCulture);
        // With DirectShow active the delay is only saved. OpenWithPreferredEngine applies it when
        // media next opens through VLC.
        if (!_usingDirectShow)
        {
            _subtitleService.ApplyDelay(_player, _settings.Subtitle);
        }

        _settingsService.Save(_settings);
        // The format shows a sign on non-zero values: +250, -250 or 0.
        ShowOsd($"Subtitle delay {ms:+0;-0;0} ms");
    }

    private void SubtitleFont_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // The IsLoaded guard stops selections made while the window initializes from being saved
        // back.
        if (!IsLoaded || SubtitleFontCombo.SelectedItem is not ComboBoxItem item)
        {
            return;
        }

        // An item with no content falls back to Times New Roman.
        _settings.Subtitle.FontFamily = item.Content?.ToString() ?? "Times New Roman";
        _settingsService.Save(_settings);
        ScheduleSubtitleStyleReload();
    }

    private void SubtitleSize_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!IsLoaded)
        {
            return;
        }

        // Fractional slider values are truncated, so 23.7 becomes 23.
        _settings.Subtitle.FontSize = (int)e.NewValue;
        _settingsService.Save(_settings);
        ScheduleSubtitleStyleReload();
    }

    private void SubtitleColorSwatch_Click(object sender, RoutedEventArgs e)
    {
        var picker = new ColorPickerWindow(_settings.Subtitle.ColorHex) { Owner = this };
        if (picker.ShowDialog() != true)
        {
            return;
        }

        _settings.Subtitle.ColorHex = picker.SelectedColorHex;
        // The swatch color is parsed from the stored hex string the picker returned.
        SubtitleColorSwatch.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(_settings.Subtitle.ColorHex)!);
        _settingsService.Save(_settings);
        ScheduleSubtitleStyleReload();
    }

    private void SubtitleBold_Click(object sender, RoutedEventArgs e)
    {
        // Bold and italic both refresh the toggle buttons, save, and queue a style reload, in the
        // same order.
        _settings.Subtitle.Bold = !_settings.Subtitle.Bold;
        ApplySubtitleButtonStates();
        _settingsService.Save(_settings);
        ScheduleSubtitleStyleReload();
    }

    private void SubtitleItalic_Click(object sender, RoutedEventArgs e)
    {
        _settings.Subtitle.Italic = !_settings.Subtitle.Italic;
        ApplySubtitleButtonStates();
        _settingsService.Save(_settings);
        ScheduleSubtitleStyleReload();
    }
}
