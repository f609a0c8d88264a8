/*
 * Implements the video-side commands of the main window. These cover playback speed, frame
 * stepping, seeking to a typed time, chapter and video-track menus, aspect, rotation and
 * deinterlace choices, the effects window, theme mode, the sleep timer, and a borderless
 * frame-only mode with its own window dragging. Most commands check `_usingDirectShow` and then
 * either call `_directShow`, call the VLC `_player`, or show an OSD notice that the feature needs
 * VLC. Frame-only mode saves the window bounds, state, playlist width and editor visibility on
 * entry and restores them on exit. Dragging works through mouse capture on VideoOverlayRoot:
 * WindowDragMouseDown picks a mode, BeginWindowDrag records the start cursor and bounds,
 * ApplyWindowDrag derives new bounds from them, and EndWindowDrag releases the capture.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using Microsoft.Win32;
using SELVEZO.MediaStudio.Dialogs;
using SELVEZO.MediaStudio.Services;
using SELVEZO.MediaStudio.Windows;
using WPoint = System.Windows.Point;
using System.Windows.Interop;
using System.Globalization;
namespace SELVEZO.MediaStudio;

public partial class MainWindow : Window, IPlaybackWindowShell
{
    /// <summary>
    /// Clamps the rate and stores it in the session. If a preset combo item matches and is not yet
    /// selected, the method selects it and returns early, so on that path this method does not set
    /// the engine rate or show the OSD itself. When announce is false, `_suppressSpeedOsd` is
    /// raised only while the selection changes.
    /// </summary>
    private void SetSpeed(double rate, bool announce = true)
    {
        // The allowed range is 0.25 to 4, so a requested 5 becomes 4 and 0.1 becomes 0.25.
        rate = Math.Clamp(rate, 0.25, 4);
        _mainSession.Speed = rate;
        // Preset Tags are parsed with the invariant culture, so "1.5" parses under any UI locale.
        // A tolerance of 0.001 absorbs floating-point drift such as 1.4999999.
        var match = SpeedCombo.Items.OfType<ComboBoxItem>().FirstOrDefault(i =>
            double.TryParse(i.Tag?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            && Math.Abs(value - rate) < 0.001);
        if (match != null && SpeedCombo.SelectedItem != match)
        {
            _suppressSpeedOsd = !announce;
            // The finally block resets the flag even if the selection change throws, so later
            // speed changes are not left silent.
            try { SpeedCombo.SelectedItem = match; }
            finally { _suppressSpeedOsd = false; }
            return;
        }
        // A rate with no preset, such as 1.1, clears the combo selection instead of leaving a
        // stale preset shown.
        if (match == null) SpeedCombo.SelectedIndex = -1;
        if (_usingDirectShow && _directShow != null) _directShow.SetRate((float)rate);
        else _player.SetRate((float)rate);
        // The format 0.## prints 1.5 as "1.5", 1.25 as "1.25" and 2 as "2".
        if (announce) ShowOsd($"Tốc độ {rate:0.##}×");
        UpdateStatusBar();
    }

    private void FrameStep_Click(object sender, RoutedEventArgs e)
    {
        // Frame stepping is done only by the VLC engine. On the DirectShow path the method shows a
        // notice and leaves playback untouched.
        if (!HasMedia) return;
        if (_usingDirectShow)
        {
            ShowOsd("Bước khung hình cần engine VLC");
            return;
        }
        _player.NextFrame();
        ShowOsd("Khung hình  " + FormatTime(_player.Time));
    }

    private void GoToTime_Click(object sender, RoutedEventArgs e)
    {
        // Needs media with a known positive length. The dialog is prefilled with the current time
        // as a starting value.
        if (!HasMedia || ActiveLength <= 0) return;
        var dialog = new TextEntryDialog(
            "Đi tới thời điểm",
            "Nhập thời điểm (độ dài " + FormatTime(ActiveLength) + ")",
            FormatTime(ActiveTime),
            "Ví dụ: 90  •  1:30  •  01:02:03  •  1h2m3s",
            "Đi tới",
            "Hãy nhập thời điểm.") { Owner = this };
        if (dialog.ShowDialog() != true) return;
        if (!TimeInputParser.TryParse(dialog.Value, out var time))
        {
            System.Windows.MessageBox.Show(this, "Thời điểm không hợp lệ.", "Đi tới thời điểm");
            return;
        }
        // The target is clamped to the range from 0 to half a second before the end. For example,
        // with a length of 60000 ms an input of 2:00 becomes 59500. If the length is 300 ms, the
        // upper bound becomes max(0, -200), which is 0.
        ActiveTime = Math.Clamp((long)time.TotalMilliseconds, 0, Math.Max(0, ActiveLength - 500));
        ShowOsd("Tới " + FormatTime(ActiveTime));
    }

    private void AdjustSubtitleDelay(long deltaMs)
    {
        // The delay is stored in microseconds, so it is converted to milliseconds before the delta
        // is added. For example, 250000 µs plus 50 gives 300 ms. Integer division drops any
        // sub-millisecond part.
        ApplySubtitleDelayMs(_settings.Subtitle.DelayMicroseconds / 1000 + deltaMs);
    }

    private void PreviousChapter_Click(object sender, RoutedEventArgs e)
    {
        // Works only with VLC and loaded media. With more than one chapter it steps chapters.
        // Otherwise it falls back to the playlist's previous-item command.
        if (_usingDirectShow || !HasMedia) return;
        if (_player.ChapterCount > 1)
        {
            _player.PreviousChapter();
            ShowOsd($"Chương {Math.Max(1, _player.Chapter)}");
            return;
        }
        Previous_Click(sender, e);
    }

    private void NextChapter_Click(object sender, RoutedEventArgs e)
    {
        // Mirrors PreviousChapter_Click: it steps chapters when there are at least two, and
        // otherwise moves to the next playlist item.
        if (_usingDirectShow || !HasMedia) return;
        if (_player.ChapterCount > 1)
        {
            _player.NextChapter();
            ShowOsd($"Chương {_player.Chapter + 2}");
            return;
        }
        Next_Click(sender, e);
    }

    private void ChaptersMenu_SubmenuOpened(object sender, RoutedEventArgs e)
    {
        // SubmenuOpened also bubbles up from nested items, so only opening of this menu itself
        // rebuilds the list. The list is rebuilt on every open so it reflects the current media.
        if (e.OriginalSource != ChaptersMenu) return;
        ChaptersMenu.Items.Clear();
        if (!_usingDirectShow && HasMedia)
        {
            try
            {
                var chapters = _player.FullChapterDescriptions(-1);
                for (var i = 0; i < chapters.Length; i++)
                {
                    // Chapters with blank names get a numbered label. The Tag holds the zero-based
                    // index that the Click handler writes back to `_player.Chapter`.
                    var name = string.IsNullOrWhiteSpace(chapters[i].Name) ? $"Chương {i + 1}" : chapters[i].Name;
                    var item = new MenuItem
                    {
                        Header = name,
                        InputGestureText = FormatTime(chapters[i].TimeOffset),
                        Tag = i,
                        IsCheckable = true,
                        IsChecked = i == _player.Chapter
                    };
                    item.Click += (_, _) =>
                    {
                        _player.Chapter = (int)item.Tag;
                        ShowOsd(name);
                    };
                    ChaptersMenu.Items.Add(item);
                }
            }
            catch
            {
                // Không đọc được danh sách chương: để menu trống.
            }
        }
        // Reached when there is no media, DirectShow is active, no chapters exist or reading them
        // failed. The disabled item keeps the submenu from opening empty.
        if (ChaptersMenu.Items.Count == 0)
            ChaptersMenu.Items.Add(new MenuItem { Header = "(không có chương)", IsEnabled = false });
    }

    private void VideoTracksMenu_SubmenuOpened(object sender, RoutedEventArgs e)
    {
        // Same rebuild-on-open rule as the chapter menu. Under DirectShow the menu holds only a
        // disabled hint.
        if (e.OriginalSource != VideoTracksMenu) return;
        VideoTracksMenu.Items.Clear();
        if (_usingDirectShow)
        {
            VideoTracksMenu.Items.Add(new MenuItem { Header = "Chuyển sang VLC để chọn track", IsEnabled = false });
            return;
        }
        foreach (var track in _player.VideoTrackDescription)
        {
            var item = new MenuItem
            {
                Header = track.Name,
                Tag = track.Id,
                IsCheckable = true,
                IsChecked = track.Id == _player.VideoTrack
            };
            item.Click += (_, _) =>
            {
                // The Tag holds the track Id, and the pattern check guards against a non-int Tag
                // before the track is switched.
                if (item.Tag is int id)
                {
                    _player.SetVideoTrack(id);
                    ShowOsd("Video track: " + item.Header?.ToString());
                }
            };
            VideoTracksMenu.Items.Add(item);
        }
        if (VideoTracksMenu.Items.Count == 0)
            VideoTracksMenu.Items.Add(new MenuItem { Header = "(không có track)", IsEnabled = false });
    }

    private void AspectRatio_Click(object sender, RoutedEventArgs e)
    {
        // An empty Tag means no override, so it is stored as null. UpdateVideoMenuChecks treats
        // null and empty as equal, which keeps that item checked.
        if (sender is not MenuItem { Tag: string tag } item) return;
        _aspectOverride = string.IsNullOrEmpty(tag) ? null : tag;
        ApplyVideoSizingMode();
        UpdateVideoMenuChecks();
        ShowOsd("Tỷ lệ khung hình: " + item.Header?.ToString());
    }

    private void Rotate_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: string tag } item) return;
        // The item's header becomes the OSD label, with a fixed fallback when the header is null.
        SetRotation(tag, item.Header?.ToString() ?? "Xoay");
    }

    private void Deinterlace_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: string tag } item) return;
        // The choice is stored both on the host and in `_deinterlace`, so the menu checks and the
        // next media open agree.
        _mainHost.Deinterlace = _deinterlace = tag;
        UpdateVideoMenuChecks();
        ShowOsd("Deinterlace: " + item.Header?.ToString());
        if (_usingDirectShow)
        {
            ShowOsd("Deinterlace cần engine VLC");
            return;
        }
        // The host applies the choice when the media opens, so the current file or stream is
        // reopened to apply it.
        if (_currentFile != null)
        {
            // A local file is reopened through ReloadCurrentVlcForSubtitleStyle; otherwise a
            // network stream is reopened. With neither, nothing is reopened.
            ReloadCurrentVlcForSubtitleStyle();
            return;
        }
        if (_currentNetworkUrl != null)
            OpenNetworkUrl(_currentNetworkUrl, null);
    }

    private void UpdateVideoMenuChecks()
    {
        // Tags are compared ordinally. For aspect, a missing Tag and a null override both count as
        // empty, so they match each other.
        foreach (var item in AspectRatioMenu.Items.OfType<MenuItem>())
            item.IsChecked = string.Equals(item.Tag as string ?? string.Empty, _aspectOverride ?? string.Empty, StringComparison.Ordinal);
        // For rotation and deinterlace, an item without a string Tag counts as matching when the
        // field is null.
        foreach (var item in RotateMenu.Items.OfType<MenuItem>())
            item.IsChecked = string.Equals(item.Tag as string, _rotation, StringComparison.Ordinal);
        foreach (var item in DeinterlaceMenu.Items.OfType<MenuItem>())
            item.IsChecked = string.Equals(item.Tag as string, _deinterlace, StringComparison.Ordinal);
    }

    private void StereoMode_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: string tag } item) return;
        _effects.SetStereoMode(tag);
        // Only the clicked item stays checked, which gives the menu radio-button behaviour.
        foreach (var other in StereoModeMenu.Items.OfType<MenuItem>())
            other.IsChecked = other == item;
        ShowOsd("Âm thanh: " + item.Header?.ToString());
    }

    /// <summary>
    /// Tab indices 0, 1 and 2 are passed through to EffectsWindow.ShowTab by OpenEffects.
    /// </summary>
    private void Effects_Click(object sender, RoutedEventArgs e) => OpenEffects(0);

    private void EffectsVideo_Click(object sender, RoutedEventArgs e) => OpenEffects(1);

    private void EffectsSync_Click(object sender, RoutedEventArgs e) => OpenEffects(2);

    private void OpenEffects(int tab)
    {
        // Keeps a single effects window. The Closed handler clears the field so the next call
        // creates a fresh window. The window reads the subtitle delay in milliseconds and writes
        // it back through ApplySubtitleDelayMs.
        if (_effectsWindow == null)
        {
            _effectsWindow = new EffectsWindow(
                _effects,
                () => _settings.Subtitle.DelayMicroseconds / 1000,
                ApplySubtitleDelayMs) { Owner = this };
            _effectsWindow.Closed += (_, _) => _effectsWindow = null;
            _effectsWindow.Show();
        }
        // The engine notice and tab are refreshed on every call, including when the window is
        // already open.
        _effectsWindow.SetEngineNotice(_usingDirectShow);
        _effectsWindow.ShowTab(tab);
        _effectsWindow.Activate();
    }

    private void StatusBarMenu_Click(object sender, RoutedEventArgs e)
    {
        // Reads the menu item's IsChecked state, applies the visibility and saves the setting at
        // once.
        _settings.ShowStatusBar = StatusBarMenuItem.IsChecked;
        StatusBar.Visibility = _settings.ShowStatusBar ? Visibility.Visible : Visibility.Collapsed;
        _settingsService.Save(_settings);
    }

    private void ThemeModeMenu_Click(object sender, RoutedEventArgs e)
    {
        SetThemeMode((sender as FrameworkElement)?.Tag as string);
    }

    private void ThemeModeChip_Click(object sender, RoutedEventArgs e)
    {
        SetThemeMode((sender as FrameworkElement)?.Tag as string);
    }

    private void ThemeModeChip_Unchecked(object sender, RoutedEventArgs e)
    {
        // Clicking the chip for the mode already in use would uncheck it, so that chip is
        // re-checked.
        if (sender is ToggleButton chip
            && string.Equals(chip.Tag as string, ThemeModes.Normalize(_settings.ThemeMode), StringComparison.Ordinal))
            chip.IsChecked = true;
    }

    private void SetThemeMode(string? mode)
    {
        var normalized = ThemeModes.Normalize(mode);
        // A real change is applied and saved only after the window has loaded. Before load, or
        // when the mode is unchanged, the requested mode is not stored.
        if (IsLoaded && normalized != ThemeModes.Normalize(_settings.ThemeMode))
        {
            _settings.ThemeMode = normalized;
            ApplyThemeEverywhere();
            _settingsService.Save(_settings);
            return;
        }
        // Syncs the menu items and chips with the stored setting. Any normalized mode other than
        // "Dark" shows as light.
        var dark = ThemeModes.Normalize(_settings.ThemeMode) == "Dark";
        DarkModeMenuItem.IsChecked = dark;
        DarkModeChip.IsChecked = dark;
        LightModeMenuItem.IsChecked = !dark;
        LightModeChip.IsChecked = !dark;
    }

    private void SleepTimer_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: string tag }) return;
        // Any earlier sleep mode is cancelled first, so only one mode is ever active.
        CancelSleepTimer();
        if (tag == "track")
        {
            _sleepAfterTrack = true;
            ShowOsd("Sẽ dừng khi hết bài hiện tại");
        }
        else if (tag == "queue")
        {
            _sleepAfterQueue = true;
            ShowOsd("Sẽ dừng khi hết danh sách");
        }
        else if (int.TryParse(tag, out var minutes) && minutes > 0)
        {
            // A positive minute count sets a deadline. For example, "30" gives now plus 30
            // minutes, checked every 15 seconds.
            _sleepDeadline = DateTime.Now.AddMinutes(minutes);
            _sleepTimer.Interval = TimeSpan.FromSeconds(15);
            _sleepTimer.Start();
            ShowOsd($"Hẹn giờ tắt sau {minutes} phút");
        }
        else
        {
            // Handles "off" and any Tag that is neither a keyword nor a positive integer, such as
            // "0".
            ShowOsd("Đã hủy hẹn giờ tắt");
        }
        foreach (var item in SleepTimerMenu.Items.OfType<MenuItem>())
            item.IsChecked = item.Tag as string == tag && tag != "off";
        UpdateStatusBar();
    }

    private void SleepTimer_Tick()
    {
        // Before the deadline the tick only refreshes the status bar. Because the interval is 15
        // s, the pause can come up to 15 s after the deadline.
        if (DateTime.Now < _sleepDeadline)
        {
            UpdateStatusBar();
            return;
        }
        CancelSleepTimer();
        // The timer is stopped before pausing, so the pause happens only once.
        if (ActiveIsPlaying) ActivePause();
        ShowOsd("Hẹn giờ tắt: đã tạm dừng");
    }

    private void CancelSleepTimer()
    {
        // Clears both end-of-track and end-of-queue flags as well as the timer, and unchecks every
        // menu item.
        _sleepTimer.Stop();
        _sleepAfterTrack = false;
        _sleepAfterQueue = false;
        foreach (var item in SleepTimerMenu.Items.OfType<MenuItem>())
            item.IsChecked = false;
        UpdateStatusBar();
    }

    private bool OverlayControlsActive => _videoOnly || _frameOnly;

    private void FrameOnly_Click(object sender, RoutedEventArgs e)
    {
        if (_frameOnly) ExitFrameOnly(); else EnterFrameOnly();
    }

    private void EnterFrameOnly()
    {
        // Any arrangement, video-only mode or mini-player mode is left first, so those modes
        // restore their own state before this one records the window's bounds.
        if (_frameOnly || _isClosing) return;
        if (_arrangedMinimal)
            _windowManager.ExitArrangementFor(Session.Id);
        if (_videoOnly) ExitVideoOnly();
        if (_miniPlayer) ExitMiniPlayer();

        // When the window is minimized or maximized, RestoreBounds supplies the normal bounds,
        // since Left, Top and the actual size would not describe them.
        _frameOldBounds = WindowState == WindowState.Normal
            ? new Rect(Left, Top, ActualWidth, ActualHeight) : RestoreBounds;
        _frameOldState = WindowState;
        _frameOldPlaylistWidth = PlaylistColumn.Width;
        _frameOldEditorVisibility = EditorPanel.Visibility;
        // The video host height is read before the panels are hidden, and it becomes the target
        // video height below.
        var content = VideoHost.ActualHeight;

        _frameOnly = true;
        ThemePalettePopup.IsOpen = false;
        SubtitlePopup.IsOpen = false;
        MainMenuBar.Visibility = Visibility.Collapsed;
        TopBar.Visibility = Visibility.Collapsed;
        PlaylistPanel.Visibility = Visibility.Collapsed;
        ControlsPanel.Visibility = Visibility.Collapsed;
        EditorPanel.Visibility = Visibility.Collapsed;
        MenuRow.Height = new GridLength(0);
        TopBarRow.Height = new GridLength(0);
        ControlsRow.Height = new GridLength(0);
        EditorRow.Height = new GridLength(0);
        PlaylistColumn.Width = new GridLength(0);
        MinWidth = MinHeight = 0;
        Background = System.Windows.Media.Brushes.Black;
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = 0, ResizeBorderThickness = new Thickness(0),
            GlassFrameThickness = new Thickness(0), CornerRadius = new CornerRadius(0),
            UseAeroCaptionButtons = false
        });
        // A maximized window could not be resized, so it is switched to Normal. UpdateLayout makes
        // the Actual sizes reflect the stripped layout before they are measured.
        if (WindowState == WindowState.Maximized) WindowState = WindowState.Normal;
        UpdateLayout();

        // Whatever is left around the video host after layout is treated as chrome, in each
        // direction.
        var chrome = Math.Max(0, ActualWidth - VideoHost.ActualWidth);
        var chromeY = Math.Max(0, ActualHeight - VideoHost.ActualHeight);
        var aspect = VideoAspect();
        var area = _monitor.GetMonitorMetrics(this).WorkArea;
        // The height is clamped between 240 and 92% of the work area minus the chrome, and the
        // width follows from the aspect ratio, capped at 95% of the work area. For example, 600 px
        // of content at 16:9 on a 1040-high work area with no chrome gives 600 by 1066.7.
        var h = Math.Clamp(content, 240, area.Height * 0.92 - chromeY);
        var w = h * aspect;
        if (w + chrome > area.Width * 0.95) { w = area.Width * 0.95 - chrome; h = w / aspect; }
        // The window keeps its old centre but is clamped to stay inside the monitor's work area.
        var centerX = Left + ActualWidth / 2;
        var centerY = Top + ActualHeight / 2;
        Width = Math.Max(200, w + chrome);
        Height = Math.Max(150, h + chromeY);
        Left = Math.Clamp(centerX - Width / 2, area.Left, Math.Max(area.Left, area.Right - Width));
        Top = Math.Clamp(centerY - Height / 2, area.Top, Math.Max(area.Top, area.Bottom - Height));

        ShowVideoOnlyOverlay();
        ShowOsd("Chỉ khung video — rê chuột để hiện điều khiển • Esc / Ctrl+1 để trở lại");
        // Runs at Loaded priority, so video sizing sees the new window size after layout.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            ApplyVideoSizingMode();
            UpdateDirectShowVideoBounds();
        }), DispatcherPriority.Loaded);
    }

    private void ExitFrameOnly()
    {
        if (!_frameOnly) return;
        _frameOnly = false;
        // Stops the overlay timer and any drag in progress before the chrome and layout are
        // restored.
        _videoOverlayTimer.Stop();
        EndWindowDrag();
        VideoOnlyOverlay.Visibility = Visibility.Collapsed;
        FrameTitleOverlay.Visibility = Visibility.Collapsed;
        VideoOverlayRoot.Cursor = null;
        WindowChrome.SetWindowChrome(this, null);
        MainMenuBar.Visibility = Visibility.Visible;
        TopBar.Visibility = Visibility.Visible;
        PlaylistPanel.Visibility = Visibility.Visible;
        ControlsPanel.Visibility = Visibility.Visible;
        EditorPanel.Visibility = _frameOldEditorVisibility;
        // Row heights and minimum sizes go back to fixed values. The saved bounds are raised to at
        // least that minimum before the saved window state is reapplied.
        MenuRow.Height = new GridLength(30);
        TopBarRow.Height = new GridLength(48);
        ControlsRow.Height = GridLength.Auto;
        EditorRow.Height = GridLength.Auto;
        PlaylistColumn.Width = _frameOldPlaylistWidth;
        MinWidth = 1040;
        MinHeight = 680;
        Background = (System.Windows.Media.Brush)FindResource("BgBrush");
        Left = _frameOldBounds.Left;
        Top = _frameOldBounds.Top;
        Width = Math.Max(MinWidth, _frameOldBounds.Width);
        Height = Math.Max(MinHeight, _frameOldBounds.Height);
        WindowState = _frameOldState;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            ApplyVideoSizingMode();
            UpdateDirectShowVideoBounds();
        }), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Custom dragging applies only to the borderless modes.
    /// </summary>
    private bool WindowDragEnabled => _frameOnly || _miniPlayer || _arrangedMinimal;

    private WPoint CursorDip()
    {
        // GetCursorPos reports physical pixels, so the values are divided by the DPI scale to
        // match Left and Top. For example, 1500 px at 150% becomes 1000.
        GetCursorPos(out var pt);
        var dpi = VisualTreeHelper.GetDpi(this);
        return new WPoint(pt.X / dpi.DpiScaleX, pt.Y / dpi.DpiScaleY);
    }

    private int FrameEdgeHitTest(WPoint p)
    {
        // Resize edges exist only in frame-only mode with a Normal window. Corners are tested
        // before sides. For example, (3, 3) in the 8-DIP band gives HTTOPLEFT.
        if (!_frameOnly || WindowState != WindowState.Normal) return HTNOWHERE;
        const double edgeBand = 8;
        var w = VideoOverlayRoot.ActualWidth;
        var h = VideoOverlayRoot.ActualHeight;
        var left = p.X < edgeBand;
        var right = p.X > w - edgeBand;
        var top = p.Y < edgeBand;
        var bottom = p.Y > h - edgeBand;
        if (top && left) return HTTOPLEFT;
        if (top && right) return HTTOPRIGHT;
        if (bottom && left) return HTBOTTOMLEFT;
        if (bottom && right) return HTBOTTOMRIGHT;
        if (left) return HTLEFT;
        if (right) return HTRIGHT;
        if (top) return HTTOP;
        if (bottom) return HTBOTTOM;
        return HTNOWHERE;
    }

    /// <summary>
    /// The fallback branch covers the top-right and bottom-left corners. BeginWindowDrag never
    /// calls this method for HTCAPTION.
    /// </summary>
    private static Cursor EdgeCursor(int edge) => edge switch
    {
        HTLEFT or HTRIGHT => Cursors.SizeWE,
        HTTOP or HTBOTTOM => Cursors.SizeNS,
        HTTOPLEFT or HTBOTTOMRIGHT => Cursors.SizeNWSE,
        _ => Cursors.SizeNESW
    };

    /// <summary>
    /// Nguồn rê được là cả khung hình (kể cả chữ/hint) — trừ khi nguồn là
    /// một điều khiển tương tác (nút, thanh trượt, ô nhập, thanh cuộn).
    /// </summary>
    private bool IsFrameDragSource(object source)
    {
        // Walks up from the clicked element. Visuals are climbed through the visual tree, and
        // other elements, such as text content, through the logical tree. Walking off the top
        // without reaching the overlay returns false.
        DependencyObject? d = source as DependencyObject;
        while (d != null)
        {
            if (d == VideoOverlayRoot) return true;
            if (d is ButtonBase or Slider or TextBoxBase or ScrollBar) return false;
            d = d is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        }
        return false;
    }

    private void BeginWindowDrag(int mode)
    {
        // Stops any pending single-click action so the press is not also treated as a click. It
        // also clears the pending start point, because this drag begins at once.
        _singleClickTimer?.Stop();
        _frameDragStart = null;
        _frameDragMode = mode;
        _frameDragStartCursor = CursorDip();
        _frameDragStartBounds = new Rect(Left, Top, ActualWidth, ActualHeight);
        // Mouse capture keeps move and release events arriving at the overlay when the cursor
        // leaves the window during the drag.
        VideoOverlayRoot.CaptureMouse();
        if (mode != HTCAPTION)
            VideoOverlayRoot.Cursor = EdgeCursor(mode);
    }

    private void EndWindowDrag()
    {
        // The pending start point is always cleared. Capture, cursor and video bounds are reset
        // only if a drag was active.
        _frameDragStart = null;
        if (_frameDragMode == HTNOWHERE) return;
        _frameDragMode = HTNOWHERE;
        if (VideoOverlayRoot.IsMouseCaptured)
            VideoOverlayRoot.ReleaseMouseCapture();
        VideoOverlayRoot.Cursor = null;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            ApplyVideoSizingMode();
            UpdateDirectShowVideoBounds();
        }), DispatcherPriority.Loaded);
    }

    /// <summary>Kéo giữa: di cửa sổ; kéo góc/cạnh: đổi kích thước cửa sổ.</summary>
    private void ApplyWindowDrag()
    {
        // Offsets are measured from the drag's start rather than accumulated, so rounding does not
        // drift the window.
        var now = CursorDip();
        var dx = now.X - _frameDragStartCursor.X;
        var dy = now.Y - _frameDragStartCursor.Y;
        var b = _frameDragStartBounds;
        if (_frameDragMode == HTCAPTION)
        {
            Left = b.Left + dx;
            Top = b.Top + dy;
            return;
        }
        var l = b.Left; var t = b.Top; var r = b.Right; var btm = b.Bottom;
        // Only the dragged edges move, and the opposite edges stay fixed. Width stays at least 160
        // and height at least 160 × 0.56 = 89.6. For example, dragging the left edge of a 400-wide
        // window by +300 moves it only 240.
        if (_frameDragMode is HTLEFT or HTTOPLEFT or HTBOTTOMLEFT)
            l = Math.Min(b.Left + dx, r - 160);
        if (_frameDragMode is HTRIGHT or HTTOPRIGHT or HTBOTTOMRIGHT)
            r = Math.Max(b.Right + dx, l + 160);
        if (_frameDragMode is HTTOP or HTTOPLEFT or HTTOPRIGHT)
            t = Math.Min(b.Top + dy, btm - 160 * 0.56);
        if (_frameDragMode is HTBOTTOM or HTBOTTOMLEFT or HTBOTTOMRIGHT)
            btm = Math.Max(b.Bottom + dy, t + 160 * 0.56);
        Left = l; Top = t; Width = r - l; Height = btm - t;
    }

    /// <summary>
    /// Bắt đầu rê cửa sổ ở chế độ toàn khung. Trả về true nếu rê ngay (nguồn là viền/góc).
    /// Nguồn là khung hình: chỉ ghi lại điểm bắt đầu, chưa rê.
    /// </summary>
    private bool WindowDragMouseDown(MouseButtonEventArgs e)
    {
        // Only a single left press in a drag-enabled mode counts. Double clicks return false
        // without recording a start point.
        if (!WindowDragEnabled || e.ChangedButton != MouseButton.Left || e.ClickCount != 1)
            return false;
        if (!IsFrameDragSource(e.OriginalSource)) return false;
        // A point in the edge band starts resizing at once. A point elsewhere in the frame records
        // the start position and returns false.
        var mode = FrameEdgeHitTest(e.GetPosition(VideoOverlayRoot));
        if (mode != HTNOWHERE)
        {
            BeginWindowDrag(mode);
            return true;
        }
        _frameDragStart = e.GetPosition(VideoOverlayRoot);
        return false;
    }
}
