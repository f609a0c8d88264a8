/*
 * Drives the settings-facing parts of the main window: info dialogs, mouse-wheel routing, the
 * on-screen message, resume positions, the remembered queue, visualizer budget, theme, video
 * sizing, engine choice and window bounds. Many methods read the shared _settings object and push
 * its values into controls or the player, and those that change it write it out at once through
 * _settingsService.Save. Resume positions flow two ways: SaveCurrentResumePosition stores the
 * current time on leaving a file, and ApplyPendingResumePosition consumes _pendingResumePosition
 * once the media length can be known. Window bounds are applied at startup by
 * ApplyInitialWindowBounds and captured by SaveWindowSettings only in the normal window layout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using DirectShowLib;
using Microsoft.Win32;
using LibVLCSharp.Shared;
using SELVEZO.MediaStudio.Dialogs;
using SELVEZO.MediaStudio.Models;
using SELVEZO.MediaStudio.Services;
using SELVEZO.MediaStudio.Windows;

namespace SELVEZO.MediaStudio;

public partial class MainWindow : Window, IPlaybackWindowShell
{
    /// <summary>
    /// Builds the shortcut reference from three sections of key and description pairs and opens it
    /// modeless with Show, so the player stays usable while it is open; the seek row embeds
    /// SeekStepSeconds as it is at the moment of opening.
    /// </summary>
    private void Shortcuts_Click(object sender, RoutedEventArgs e)
    {
        var sections = new[]
        {
            new InfoSection("Phát", new[] {
                ("Space","Phát / tạm dừng"), ("S","Dừng"), ("N  /  P","Bài tiếp / bài trước"),
                ("← / →",$"Tua {_settings.SeekStepSeconds} giây (Shift: 1 giây, Ctrl: 1 phút)"), ("0 … 9","Tua tới 0% … 90%"),
                ("E  hoặc  .","Bước 1 khung hình"), ("+  /  −  /  Backspace","Nhanh hơn / chậm hơn / tốc độ thường"),
                ("Ctrl+↑ / Ctrl+↓","Tăng / giảm tốc độ"), ("Ctrl+G","Đi tới thời điểm"), ("PgUp / PgDn","Chương trước / sau"),
                ("[  /  ]  /  L","Điểm A / điểm B / Loop A–B") }),
            new InfoSection("Âm thanh & phụ đề", new[] {
                ("↑ / ↓  hoặc cuộn chuột","Âm lượng"), ("M","Tắt / bật tiếng"), ("G / H","Phụ đề sớm / muộn 100 ms"),
                ("V / Shift+V","Đổi kiểu visualizer khi nghe nhạc"), ("Ctrl+E","Equalizer, chỉnh hình, đồng bộ") }),
            new InfoSection("Cửa sổ & file", new[] {
                ("F  /  F11  /  Alt+Enter  /  nhấp đúp","Toàn màn hình"), ("Esc","Thoát toàn màn hình / thu nhỏ / sắp xếp"),
                ("Ctrl+1","Chỉ khung video (ẩn menu, thanh công cụ, playlist)"), ("Ctrl+M","Trình phát thu nhỏ"),
                ("Ctrl+R","Xoay hình 90°"), ("Ctrl+H / Ctrl+Shift+H","Lật ngang / lật dọc"), ("Ctrl+L","Danh sách phát"),
                ("Ctrl+T","Editor cắt / ghép / chuyển đổi"), ("Ctrl+O / Ctrl+Q","Mở file"), ("Ctrl+N","Mở URL / luồng mạng"),
                ("Ctrl+D","Mở thư mục"), ("Ctrl+S","Chụp khung hình"), ("Ctrl+I","Thuộc tính media"), ("Ctrl+C","Đóng media"),
                ("F1 / F5","Phím tắt / Tùy chọn"), ("Alt+X","Thoát") })
        };
        new InfoWindow("Phím tắt", "Phím tắt", "Tương tự VLC / MPC-HC. Kéo thả file phụ đề vào video để nạp ngay.", sections, 230) { Owner = this }.Show();
    }

    /// <summary>
    /// Shows the terms and privacy sections as a modal dialog via ShowDialog, unlike the shortcuts
    /// window; its content is fixed text and reads nothing from settings.
    /// </summary>
    private void Terms_Click(object sender, RoutedEventArgs e)
    {
        var sections = new[]
        {
            new InfoSection("Phạm vi", new[] {
                ("Phần mềm","SELVEZO Media Player: trình phát, cắt / ghép và chuyển đổi video, âm thanh trên Windows 10/11 (64-bit)."),
                ("Mục đích","Dùng cá nhân, miễn phí. Phần mềm không cung cấp, bán hay phân phối nội dung media.") }),
            new InfoSection("Miễn trừ trách nhiệm", new[] {
                ("Nguyên trạng","Phần mềm được cung cấp nguyên trạng, không kèm bảo đảm. Tác giả không chịu trách nhiệm về thiệt hại hay mất dữ liệu phát sinh khi sử dụng."),
                ("File xuất","Cắt, ghép, chuyển đổi luôn tạo file mới; hãy giữ bản gốc của bạn.") }),
            new InfoSection("Độ tuổi", new[] {
                ("Người dùng","Không giới hạn độ tuổi. Phần mềm không thu thập dữ liệu của bất kỳ ai, kể cả trẻ em; nội dung phát do người dùng tự chọn.") }),
            new InfoSection("Dữ liệu & quyền riêng tư", new[] {
                ("Không thu thập","Không thu thập, không gửi dữ liệu cá nhân. Không lưu lịch sử, đường dẫn file, vị trí phát hay nhật ký lỗi."),
                ("Lưu trên máy","Chỉ lưu thiết lập giao diện không nhạy cảm (màu, âm lượng mặc định, cửa sổ…) trong %AppData%\\SELVEZO Media Studio\\settings.json. Xóa file này hoặc gỡ cài đặt để xóa."),
                ("Internet","Chỉ kết nối khi bạn mở URL / luồng mạng, hoặc chọn cài K-Lite Codec Pack từ nguồn chính thức qua winget. Không tra cứu metadata hay ảnh bìa trên mạng.") }),
            new InfoSection("Bản quyền & nhãn hiệu", new[] {
                ("Nội dung","Bạn chịu trách nhiệm có quyền sử dụng các file mình phát, cắt hay chuyển đổi. Phần mềm không gỡ bỏ bảo vệ bản quyền (DRM)."),
                ("Thành phần","Dùng LibVLC (LGPL 2.1), FFmpeg (LGPL/GPL, xem Tools\\ffmpeg\\LICENSE.txt), NAudio (MIT), DirectShowLib (LGPL). Chi tiết trong THIRD_PARTY_NOTICES.txt cạnh file chạy."),
                ("Nhãn hiệu","VLC, MPC-HC, Windows Media Player, K-Lite Codec Pack, LAV Filters là nhãn hiệu của chủ sở hữu tương ứng, chỉ được nhắc để mô tả tính tương thích. SELVEZO Media Player không liên kết, không được tài trợ hay chứng nhận bởi các bên này.") }),
            new InfoSection("Điều kiện sử dụng", new[] {
                ("Được phép","Cài đặt và sử dụng trên máy của bạn."),
                ("Không được","Dùng để vi phạm pháp luật hoặc bản quyền; phân phối lại như sản phẩm của người khác.") }),
            new InfoSection("Thông tin", new[] { ("Cập nhật","14/10/2026"), ("Bản quyền","© 2026 · Tác giả phần mềm: Trần Minh An") })
        };
        new InfoWindow("Điều khoản & quyền riêng tư", "Điều khoản & quyền riêng tư", "SELVEZO Media Player", sections, 150) { Owner = this }.ShowDialog();
    }

    private void About_Click(object sender, RoutedEventArgs e)
    {
        // ToString(3) gives major.minor.build of the assembly version; when the assembly carries
        // no version the fixed fallback string is shown.
        var version = typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "1.6";
        // The engine, fallback engine and FFmpeg rows are worked out when the dialog opens from
        // _libVlcService, _kLiteStatus and _ffmpeg, and the formats row counts the entries of each
        // MediaFormats list.
        var sections = new[]
        {
            new InfoSection("Thông tin", new[] { ("Phiên bản", version),
                ("Tác giả phần mềm", "© 2026 · Trần Minh An"),
                ("Engine phát", $"LibVLC {_libVlcService.LibVLC.Version} (tích hợp sẵn)"),
                ("Engine dự phòng", _kLiteStatus.IsUsable ? "DirectShow + LAV Filters (đã có)" : "DirectShow + LAV Filters (cài K-Lite để bật)"),
                ("Xử lý media", _ffmpeg.IsAvailable ? "FFmpeg (đi kèm)" : "FFmpeg (chưa có)"),
                ("Định dạng", $"{MediaFormats.Video.Count} video • {MediaFormats.Audio.Count} âm thanh • {MediaFormats.Playlists.Count} playlist • {MediaFormats.Subtitles.Count} phụ đề") }),
            new InfoSection("Quyền riêng tư", new[] { ("Lịch sử", "Không lưu lịch sử, vị trí phát hay đường dẫn media"),
                ("Mạng", "Không tra cứu metadata/ảnh bìa trên Internet") })
        };
        new InfoWindow("About SELVEZO Media Player", $"SELVEZO Media Player {version}", "Player • Playlist • Subtitle • Editor • Converter", sections, 170) { Owner = this }.ShowDialog();
    }

    private void Window_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        // Wheel events from inside scrollable controls are left alone so lists, trees and scroll
        // panes keep their own scrolling; only the rest of the window maps the wheel to seek or
        // volume. The full-screen volume slider has its own wheel handler.
        if (VideoOnlyVolumeSlider.IsMouseOver
            || FindAncestor<ScrollViewer>(e.OriginalSource as DependencyObject) is not null
            || FindAncestor<ListBox>(e.OriginalSource as DependencyObject) is not null
            || FindAncestor<TreeView>(e.OriginalSource as DependencyObject) is not null)
        {
            return;
        }

        // MouseWheelAction is compared ignoring case; any value other than Seek, including an
        // empty one, falls through to volume.
        if (_settings.MouseWheelAction.Equals("Seek", StringComparison.OrdinalIgnoreCase))
        {
            // Only the sign of the delta counts, so each notch seeks a fixed 5000 ms whatever its
            // size; this step does not use SeekStepSeconds.
            SeekRelative(e.Delta > 0 ? 5000 : -5000);
        }
        else
        {
            // Volume moves by 5 per notch and is clamped to 0–150, so from 148 one notch up gives
            // 150, not 153.
            VolumeSlider.Value = Math.Clamp(VolumeSlider.Value + (e.Delta > 0 ? 5 : -5), 0, 150);
        }
        // Marking the preview event handled keeps it from tunnelling on to the element under the
        // pointer, so the wheel is not acted on twice.
        e.Handled = true;
    }

    /// <summary>
    /// Runs after the window-level preview handler, which skips anything inside a ScrollViewer, and
    /// moves the offset by the raw delta: a positive delta (wheel up) lowers the offset, so the
    /// content scrolls up.
    /// </summary>
    private void ScrollHost_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        if (sender is not ScrollViewer sv) return;
        sv.ScrollToVerticalOffset(sv.VerticalOffset - e.Delta); e.Handled = true;
    }

    private void List_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        if (sender is not DependencyObject dep) return;
        // The list's ScrollViewer is found in its visual tree; a list without one yet, such as
        // before its template is applied, keeps its default wheel handling.
        var sv = FindVisualChild<ScrollViewer>(dep);
        if (sv is null) return;
        sv.ScrollToVerticalOffset(sv.VerticalOffset - e.Delta); e.Handled = true;
    }

    private void ShowOsd(string text)
    {
        // Nothing is shown when the OSD setting is off or before the window is loaded.
        if (!_settings.ShowOsd || !IsLoaded) return;
        OsdText.Text = text;
        // The fade-in and slide-down only start when the overlay is hidden or partly faded, so
        // repeated calls while it is fully visible just swap the text without flicker.
        if (OsdOverlay.Visibility != Visibility.Visible || OsdOverlay.Opacity < 1)
        {
            OsdOverlay.Visibility = Visibility.Visible;
            OsdOverlay.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(140)));
            // The slide runs only when the overlay's RenderTransform is a TranslateTransform;
            // otherwise only the opacity fades in.
            if (OsdOverlay.RenderTransform is System.Windows.Media.TranslateTransform tt)
                tt.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, new DoubleAnimation(-10, 0, TimeSpan.FromMilliseconds(180)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        }
        // Stopping and restarting resets the interval, so the countdown always runs from the
        // latest message.
        _osdTimer.Stop();
        _osdTimer.Start();
    }

    private void SaveCurrentResumePosition()
    {
        // Only a current path that exists on disk gets a resume entry, so streams and files
        // removed since opening are skipped.
        if (_currentFile is null || !File.Exists(_currentFile))
        {
            return;
        }

        // Negative times clamp to 0, and the last 8 seconds count as finished: a 600000 ms file
        // stopped at 595000 ms is past 592000, so the position becomes 0 and the stored entry is
        // removed rather than saved.
        var position = Math.Max(0, ActiveTime);
        if (ActiveLength > 0 && position > ActiveLength - 8_000)
        {
            position = 0;
        }
        if (position <= 0) _settings.ResumePositions.Remove(_currentFile);
        else _history.SaveResumePosition(_settings, _currentFile, position);
        // Settings are written on each call, even when the entry was only removed or nothing
        // changed.
        _settingsService.Save(_settings);
    }

    private void ApplyPendingResumePosition()
    {
        // Zero or less means no resume position is waiting.
        if (_pendingResumePosition <= 0)
        {
            return;
        }

        var target = _pendingResumePosition;
        // The pending value is cleared before dispatch, so a second call cannot apply it again.
        _pendingResumePosition = 0;
        // The seek is queued at Background priority, after higher-priority dispatcher work; if the
        // length is still 0 or the target is within 3 seconds of the end (300000 ms length, target
        // 298000 > 297000) it is dropped, and as it was already cleared it is not retried.
        _ = Dispatcher.InvokeAsync(() =>
        {
            if (ActiveLength > 0 && target < ActiveLength - 3_000)
            {
                ActiveTime = target;
                ShowOsd($"Tiếp tục từ {FormatTime(target)}");
            }
        }, DispatcherPriority.Background);
    }

    private void SaveMainQueue()
    {
        // With the option off the stored list is emptied and saved, so a queue remembered earlier
        // is forgotten too.
        if (!_settings.RememberMainPlaylist)
        {
            _settings.MainPlaylist.Clear();
            _settingsService.Save(_settings);
            return;
        }
        // Only paths that still exist are kept, and duplicates differing just in letter case are
        // stored once.
        _settings.MainPlaylist = _queue.Select(t => t.FilePath).Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        _settingsService.Save(_settings);
    }

    private void RestoreMainQueue()
    {
        // Saved paths are re-added through AddToQueue, skipping files that no longer exist; the
        // stored list is not changed here.
        if (!_settings.RememberMainPlaylist) return;
        foreach (var file in _settings.MainPlaylist.Where(File.Exists))
            AddToQueue(file);
    }

    //  Helpers

    public void ApplyVisualizerBudget()
    {
        // Effects are reduced in the arranged minimal layout, or when that option is on and more
        // than one media window is open.
        var reduce = _arrangedMinimal || (_settings.ReduceEffectsWhenMultipleMedia && _windowManager.OpenWindows.Count > 1);
        var configuredFps = _settings.VisualizerFps;
        // A VisualizerFps of 0 is passed on as 0 unless the battery is low, when 30 is used
        // instead; a reduced budget overrides any configured rate with 15.
        if (configuredFps == 0 && PowerSaving.IsLowBattery()) configuredFps = 30;
        AudioVisualizer.TargetFps = reduce ? 15 : configuredFps;
        AudioVisualizer.BackgroundEffectsEnabled = _settings.VisualizerBackgroundEffects && !reduce;
    }
    private void ApplyRuntimeSettings()
    {
        // The window is kept on top in video-only or mini-player mode even with AlwaysOnTop off,
        // and never while arranged minimal; the menu check shows the setting, not the effective
        // Topmost.
        Topmost = !_arrangedMinimal && (_settings.AlwaysOnTop || _videoOnly || _miniPlayer);
        AlwaysOnTopMenuItem.IsChecked = _settings.AlwaysOnTop;
        // Setting the process priority can throw; the failure is swallowed so the remaining
        // settings still apply.
        try { Process.GetCurrentProcess().PriorityClass = _settings.ProcessPriorityAboveNormal ? ProcessPriorityClass.AboveNormal : ProcessPriorityClass.Normal; } catch { }
        ApplyVisualizerBudget();
        ApplyThemeEverywhere();
        // Any sizing mode other than Fit, compared ignoring case, shows Fill as checked.
        FitMenuItem.IsChecked = _settings.VideoSizingMode.Equals("Fit", StringComparison.OrdinalIgnoreCase);
        FillMenuItem.IsChecked = !FitMenuItem.IsChecked;
    }

    private void ApplyThemeEverywhere()
    {
        // Theme resources are replaced in the application dictionary first, so the refresh calls
        // below and the BgBrush lookup see the new values.
        _themeService.ApplyTheme(_settings.ThemeId, _settings.CustomAccentHex, _settings.ThemeMode, Application.Current.Resources);
        // Whatever ThemeModes.Normalize does not turn into Dark is shown as light on both the menu
        // item and the chip.
        var dark = ThemeModes.Normalize(_settings.ThemeMode) == "Dark";
        DarkModeMenuItem.IsChecked = dark;
        DarkModeChip.IsChecked = dark;
        LightModeMenuItem.IsChecked = !dark;
        LightModeChip.IsChecked = !dark;
        UpdateModeButtonVisuals();
        UpdateAB();
        UpdateCurrentHeart(_currentTrack?.IsLiked ?? false);
        // The window background is left as it is in video-only and arranged minimal modes.
        if (!_videoOnly && !_arrangedMinimal)
            Background = (Brush)FindResource("BgBrush");
    }

    private void ApplyVideoSizingMode()
    {
        if (_usingDirectShow) return; // LAV is the video owner.
        try
        {
            // Scale 0 lets LibVLC size the picture to the output; the branches below only choose
            // the aspect ratio.
            _player.Scale = 0;
            // A chosen aspect override wins over both Fit and Fill.
            if (!string.IsNullOrEmpty(_aspectOverride))
            {
                _player.AspectRatio = _aspectOverride;
            }
            else if (_settings.VideoSizingMode.Equals("Fill", StringComparison.OrdinalIgnoreCase)
                && VideoHost.ActualWidth > 10 && VideoHost.ActualHeight > 10)
            {
                // Fill forces the host's own pixel shape so the picture stretches over the whole
                // area: a 1280.4 by 720 host gives 1280:720. A host of 10 pixels or less on either
                // side, as before layout, falls to the Fit branch.
                _player.AspectRatio = $"{Math.Max(1, (int)Math.Round(VideoHost.ActualWidth))}:{Math.Max(1, (int)Math.Round(VideoHost.ActualHeight))}";
            }
            else
            {
                // LibVLC keeps a picture turned by 90 or 270 degrees in the source's frame, so Fit
                // gives it the turned shape once the player knows the size.
                uint w = 0, h = 0;
                // A 1920x1080 source turned 90 degrees yields 1080:1920; in every other case null
                // clears any forced ratio.
                _player.AspectRatio = _rotation is "90" or "270" && _player.Size(0, ref w, ref h) && w > 0 && h > 0 ? $"{h}:{w}" : null;
            }
            FitMenuItem.IsChecked = _settings.VideoSizingMode.Equals("Fit", StringComparison.OrdinalIgnoreCase);
            FillMenuItem.IsChecked = !FitMenuItem.IsChecked;
        }
        catch { }
    }

    private async void Compatibility_Click(object sender, RoutedEventArgs e)
    {
        // The setup flow starts from a fresh detection, its result replaces _kLiteStatus, and
        // RefreshCodecEngine then acts on the new status.
        _kLiteStatus = await KLiteSetupFlow.RunAsync(this, _kLiteDetector.Detect());
        RefreshCodecEngine();
    }

    private void EngineCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Events raised before the window is loaded, and items whose Tag does not parse as a
        // PlaybackEnginePreference, are ignored.
        if (!IsLoaded || EngineCombo.SelectedItem is not ComboBoxItem { Tag: string tag } || !Enum.TryParse(tag, out PlaybackEnginePreference selected)) return;
        // Picking DirectShow while it is unusable puts the combo back on the first item, which
        // raises this handler again for that item, and opens the setup flow instead of saving
        // DirectShow.
        if (selected == PlaybackEnginePreference.DirectShow && !_kLiteStatus.IsUsable)
        {
            EngineCombo.SelectedIndex = 0;
            Compatibility_Click(sender, e);
            return;
        }
        // The preference is saved at once; for DirectShow the message notes it takes effect from
        // the next file.
        _settings.PreferredPlaybackEngine = selected;
        _settingsService.Save(_settings);
        var label = selected == PlaybackEnginePreference.LibVLC ? "VLC" : selected == PlaybackEnginePreference.DirectShow
            ? "LAV / DirectShow (áp dụng từ file tiếp theo)" : "Auto";
        ShowOsd($"Engine: {label}");
    }

    /// <summary>
    /// Pushes the persisted settings into controls, visualizer and menus in one pass; it reads
    /// _kLiteStatus, so the engine combo and DirectShow item reflect the status known at the time
    /// of the call.
    /// </summary>
    private void ApplySettingsToUi()
    {
        UpdateModeButtonVisuals();
        AudioVisualizer.StyleMode = _settings.VisualizerStyle;
        VisualizerStyleNameText.Text = Controls.AudioVisualizer.DisplayName(_settings.VisualizerStyle);
        AudioVisualizer.BackgroundEffectsEnabled = _settings.VisualizerBackgroundEffects;
        AudioVisualizer.FollowCoverColors = _settings.VisualizerFollowCover;
        UpdateArtLayoutForVisualizer();
        VisualizerCoverColorsButton.Opacity = _settings.VisualizerFollowCover ? 1.0 : 0.5;
        // Runs after the raw assignment above so the budget can switch background effects off
        // again when effects are reduced.
        ApplyVisualizerBudget();
        VisualizerBackgroundButton.Opacity = _settings.VisualizerBackgroundEffects ? 1.0 : 0.5;
        ApplySubtitleSettingsToUi();
        AlwaysOnTopMenuItem.IsChecked = _settings.AlwaysOnTop;
        FitMenuItem.IsChecked = _settings.VideoSizingMode.Equals("Fit", StringComparison.OrdinalIgnoreCase);
        FillMenuItem.IsChecked = !FitMenuItem.IsChecked;
        // Index 1 is LibVLC and 2 DirectShow; a stored DirectShow preference shows index 0 while
        // DirectShow is unusable, without changing the stored value.
        EngineCombo.SelectedIndex = _settings.PreferredPlaybackEngine switch { PlaybackEnginePreference.LibVLC => 1, PlaybackEnginePreference.DirectShow when _kLiteStatus.IsUsable => 2, _ => 0 };
        // The DirectShow item is dimmed and retitled rather than disabled, so picking it still
        // reaches the setup path in EngineCombo_SelectionChanged.
        if (EngineCombo.Items.Count > 2 && EngineCombo.Items[2] is ComboBoxItem directShow)
        {
            directShow.Opacity = _kLiteStatus.IsUsable ? 1.0 : 0.55;
            directShow.ToolTip = _kLiteStatus.IsUsable ? "DirectShow với LAV/K-Lite" : "Chưa có LAV Filters — chọn để cài K-Lite Codec Pack";
        }
        StatusBarMenuItem.IsChecked = _settings.ShowStatusBar;
        // The status bar stays hidden in mini-player mode even with the setting on.
        StatusBar.Visibility = _settings.ShowStatusBar && !_miniPlayer ? Visibility.Visible : Visibility.Collapsed;
        // Stereo items are matched by their string Tag ignoring case; none is checked when nothing
        // matches.
        foreach (var item in StereoModeMenu.Items.OfType<MenuItem>())
            item.IsChecked = string.Equals(item.Tag as string, _settings.AudioStereoMode, StringComparison.OrdinalIgnoreCase);
        UpdateVideoMenuChecks();
        UpdateStatusBar();
    }

    private void ApplySubtitleSettingsToUi()
    {
        // The delay is stored in microseconds and divided by 1000 for display in milliseconds.
        SubtitleDelayBox.Text = (_settings.Subtitle.DelayMicroseconds / 1000).ToString(CultureInfo.InvariantCulture);
        SubtitleSizeSlider.Value = _settings.Subtitle.FontSize;
        SubtitleOffsetSlider.Value = _settings.Subtitle.VerticalOffsetPercent;
        // Both values are taken first: the outline box's handler writes both from the boxes.
        var (outline, shadow) = (_settings.Subtitle.OutlineEnabled, _settings.Subtitle.ShadowEnabled);
        SubtitleOutlineCheck.IsChecked = outline;
        SubtitleShadowCheck.IsChecked = shadow;
        // A colour string ColorConverter cannot parse leaves the swatch as it was.
        try { SubtitleColorSwatch.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(_settings.Subtitle.ColorHex)); } catch { }
        ApplySubtitleButtonStates();
        // Fonts are matched by the item's displayed text ignoring case; with no match the earlier
        // selection stays.
        foreach (var obj in SubtitleFontCombo.Items)
        {
            if (obj is ComboBoxItem item && string.Equals(item.Content?.ToString(), _settings.Subtitle.FontFamily, StringComparison.OrdinalIgnoreCase))
            {
                SubtitleFontCombo.SelectedItem = item; break;
            }
        }
    }

    private void ApplyInitialWindowBounds()
    {
        var screen = SystemParameters.WorkArea;
        var bounds = _windowLayout.CalculateInitial(screen);
        // Saved bounds are only used when both width and height are stored and positive; the size
        // (and maximized state) follows RememberWindowSize and the position RememberWindowPosition,
        // a missing or unremembered part falls back to the computed default, and the result is
        // kept within the current work area.
        var position = _settings.RememberWindowPosition;
        var size = _settings.RememberWindowSize;
        // For example, with size remembered but not position and 1200x800 stored, the window gets
        // the default Left and Top with 1200x800, then SanitizeSaved fits it to the work area.
        if ((position || size) && _settings.WindowWidth is > 0 && _settings.WindowHeight is > 0)
        {
            bounds = _windowLayout.SanitizeSaved(new WindowBounds(
                position ? _settings.WindowLeft ?? bounds.Left : bounds.Left,
                position ? _settings.WindowTop ?? bounds.Top : bounds.Top,
                size ? _settings.WindowWidth.Value : bounds.Width,
                size ? _settings.WindowHeight.Value : bounds.Height,
                _settings.WindowMaximized), new[] { screen });
        }
        Left = bounds.Left; Top = bounds.Top; Width = bounds.Width; Height = bounds.Height;
        // Maximizing comes after the bounds are set, so those bounds are the size it restores to;
        // it needs RememberWindowSize even though the flag also goes into SanitizeSaved.
        if (size && _settings.WindowMaximized) WindowState = WindowState.Maximized;
    }

    private void SaveWindowSettings()
    {
        // Bounds are skipped in video-only, arranged minimal, mini-player and frame-only modes so
        // those layouts are never stored as the normal window; settings are saved on every call
        // either way.
        if (!_videoOnly && !_arrangedMinimal && !_miniPlayer && !_frameOnly && (_settings.RememberWindowPosition || _settings.RememberWindowSize))
        {
            // RestoreBounds gives the normal-state rectangle even while maximized, so a maximized
            // window stores its restored size and the flag separately.
            var bounds = RestoreBounds;
            _settings.WindowLeft = bounds.Left;
            _settings.WindowTop = bounds.Top;
            _settings.WindowWidth = bounds.Width;
            _settings.WindowHeight = bounds.Height;
            _settings.WindowMaximized = WindowState == WindowState.Maximized;
        }
        _settingsService.Save(_settings);
    }

    private void SpeedStep_Click(object sender, RoutedEventArgs e)
    {
        // The Tag holds a speed delta parsed with the invariant culture; a missing or unparsable
        // Tag does nothing.
        if (sender is not FrameworkElement { Tag: string tag } || !double.TryParse(tag, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) return;
        // A Tag of 0 resets to normal speed rather than adding nothing.
        if (value == 0) SetSpeed(1, true); else ChangeSpeed(value);
    }

    private void ChangeSpeed(double delta)
    {
        // A current speed of zero or less counts as 1 before adding, and the sum is rounded to two
        // decimals, so 1.1 plus 0.1 gives 1.2 and not 1.2000000000000002.
        var next = Math.Round((_mainSession.Speed <= 0 ? 1 : _mainSession.Speed) + delta, 2);
        SetSpeed(next, announce: true);
    }
}
