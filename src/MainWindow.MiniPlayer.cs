/*
 * Adds the video-area interactions of the main window. Mouse moves drive window dragging and edge
 * resizing. Rotation and flip are kept in one `_rotation` value, and a compact always-on-top mini
 * player can be entered and left. The timeline gets a hover time tooltip, the overlay slider
 * supports click-to-seek, and the video surface has a right-click menu. Rotation is stored,
 * mirrored to the host's Transform and applied by reloading the current file or reopening the
 * network URL; with DirectShow only a notice is shown. Entering the mini player saves bounds,
 * state, topmost, playlist width and editor visibility, which exiting restores, and `_miniPlayer`
 * turns repeat calls of either into no-ops.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using SELVEZO.MediaStudio.Models;
using SELVEZO.MediaStudio.Playback;
using SELVEZO.MediaStudio.Services;
using SELVEZO.MediaStudio.Windows;

namespace SELVEZO.MediaStudio;

public partial class MainWindow : Window, IPlaybackWindowShell
{
    /// <summary>
    /// Returns true when the move was consumed. An active drag is handled first, then a pending
    /// press that may become a move-drag, then a hover hit-test that only sets the edge cursor.
    /// When `WindowDragEnabled` is false, only an already running drag is serviced.
    /// </summary>
    private bool WindowDragMouseMove(MouseEventArgs e)
    {
        if (_frameDragMode != HTNOWHERE)
        {
            // The button state is checked on every move, so a release this code never saw as an up
            // event still ends the drag.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                EndWindowDrag();
                return true;
            }

            ApplyWindowDrag();
            return true;
        }

        if (!WindowDragEnabled)
            return false;

        // A press stored in `_frameDragStart` that has not yet moved past the threshold returns
        // false, letting the event continue.
        if (e.LeftButton == MouseButtonState.Pressed &&
            _frameDragStart is { } start)
        {
            var p1 = e.GetPosition(VideoOverlayRoot);
            // A press only becomes a move-drag (HTCAPTION) after the pointer travels more than 4
            // pixels (Manhattan distance), so plain clicks still reach the video.
            if (Math.Abs(p1.X - start.X) + Math.Abs(p1.Y - start.Y) > 4)
            {
                // Example: start (100,100) and pointer (103,102) give 3+2=5 > 4, so the move-drag
                // begins.
                BeginWindowDrag(HTCAPTION);
                return true;
            }

            return false;
        }

        // Clears a start point left from an earlier press once the button is up, so the press-move
        // check above cannot reuse it.
        if (e.LeftButton != MouseButtonState.Pressed)
            _frameDragStart = null;

        if (!IsFrameDragSource(e.OriginalSource))
            return false;

        // `HTNOWHERE` means the pointer is not over a resizable edge, so no cursor is set and the
        // event is not consumed.
        var mode = FrameEdgeHitTest(e.GetPosition(VideoOverlayRoot));
        if (mode == HTNOWHERE)
            return false;

        VideoOverlayRoot.Cursor = EdgeCursor(mode);
        return true;
    }

    private void FrameMinimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void FrameClose_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Reads the size of VLC video track 0 and inverts the ratio for 90/270 rotation, e.g.
    /// 1920x1080 gives 1.778, or 0.5625 when sideways. Falls back to 16:9 under DirectShow, when
    /// the size is zero or unavailable, or when the call throws.
    /// </summary>
    private double VideoAspect()
    {
        try
        {
            uint w = 0;
            uint h = 0;
            var sideways = _rotation == "90" || _rotation == "270";
            if (!_usingDirectShow && _player.Size(0, ref w, ref h) && w > 0 && h > 0)
            {
                var aspect = (double)w / h;
                return sideways ? 1d / aspect : aspect;
            }
        }
        catch
        {
        }
        return 16.0 / 9.0;
    }

    /// <summary>
    /// `mode` is one of "0", "90", "180", "270", "hflip" or "vflip" as passed by the callers here.
    /// State, menu checks and OSD are updated before the engine check, so the choice is remembered
    /// even under DirectShow where it has no effect yet. With neither a file nor a URL open it is
    /// only stored.
    /// </summary>
    private void SetRotation(string mode, string label)
    {
        _rotation = mode;
        _mainHost.Transform = mode;
        UpdateVideoMenuChecks();
        ShowOsd(label);

        if (_usingDirectShow)
        {
            ShowOsd("Xoay/lật hình cần engine VLC");
            return;
        }

        if (_currentFile != null)
            ReloadCurrentVlcForSubtitleStyle();
        else if (_currentNetworkUrl != null)
            OpenNetworkUrl(_currentNetworkUrl, null);
    }

    /// <summary>
    /// Cycles 0→90→180→270→0. Any other value, including a flip mode, goes to 90, so rotating while
    /// flipped drops the flip.
    /// </summary>
    private void RotateClockwise()
    {
        var next = _rotation switch
        {
            "90" => "180",
            "180" => "270",
            "270" => "0",
            _ => "90"
        };
        SetRotation(next, next == "0" ? "Không xoay" : $"Xoay {next}°");
    }

    /// <summary>
    /// Flip and rotation share `_rotation`, so a flip replaces any rotation, and choosing the
    /// active flip again resets to "0".
    /// </summary>
    private void ToggleFlip(bool horizontal)
    {
        var mode = horizontal ? "hflip" : "vflip";
        var nextMode = _rotation == mode ? "0" : mode;
        var label = nextMode == "0"
            ? "Bỏ lật hình"
            : horizontal
                ? "Lật ngang (gương)"
                : "Lật dọc";
        SetRotation(nextMode, label);
    }

    /// <summary>
    /// Opens the button's own context menu anchored to it on a left click; does nothing when no
    /// menu is attached.
    /// </summary>
    private void RotateButton_Click(object sender, RoutedEventArgs e)
    {
        if (RotateButton.ContextMenu == null)
            return;

        RotateButton.ContextMenu.PlacementTarget = RotateButton;
        RotateButton.ContextMenu.IsOpen = true;
    }

    private void RotateCw_Click(object sender, RoutedEventArgs e) => RotateClockwise();

    private void FlipHorizontal_Click(object sender, RoutedEventArgs e) => ToggleFlip(horizontal: true);

    private void FlipVertical_Click(object sender, RoutedEventArgs e) => ToggleFlip(horizontal: false);

    private void MiniPlayer_Click(object sender, RoutedEventArgs e)
    {
        if (_miniPlayer)
            ExitMiniPlayer();
        else
            EnterMiniPlayer();
    }

    /// <summary>
    /// Arranged, video-only and frame-only modes are left before the snapshot below, so the saved
    /// values come from the regular layout.
    /// </summary>
    private void EnterMiniPlayer()
    {
        if (_miniPlayer || _isClosing)
            return;

        if (_arrangedMinimal)
            _windowManager.ExitArrangementFor(Session.Id);

        if (_videoOnly)
            ExitVideoOnly();
        if (_frameOnly)
            ExitFrameOnly();

        // While maximized or minimized, Left/Top/ActualWidth describe that state, so
        // `RestoreBounds` supplies the normal rectangle to return to.
        _miniOldBounds = WindowState == WindowState.Normal
            ? new Rect(Left, Top, ActualWidth, ActualHeight)
            : RestoreBounds;
        _miniOldState = WindowState;
        _miniOldTopmost = Topmost;
        _miniOldPlaylistWidth = PlaylistColumn.Width;
        _miniOldEditorVisibility = EditorPanel.Visibility;

        _miniPlayer = true;
        ThemePalettePopup.IsOpen = false;
        SubtitlePopup.IsOpen = false;

        // Forced to Normal so the explicit size and position set below take effect.
        WindowState = WindowState.Normal;

        MainMenuBar.Visibility = Visibility.Collapsed;
        TopBar.Visibility = Visibility.Collapsed;
        MenuRow.Height = new GridLength(0);
        TopBarRow.Height = new GridLength(0);

        PlaylistPanel.Visibility = Visibility.Collapsed;
        PlaylistColumn.Width = new GridLength(0);
        EditorPanel.Visibility = Visibility.Collapsed;

        ABGroup.Visibility = Visibility.Collapsed;
        RepeatModeButton.Visibility = Visibility.Collapsed;
        SpeedCombo.Visibility = Visibility.Collapsed;
        SnapshotButton.Visibility = Visibility.Collapsed;
        NowPlayingInfo.Visibility = Visibility.Collapsed;
        StatusBar.Visibility = Visibility.Collapsed;

        // Minimums are cleared so the 640x470 size fits; `ExitMiniPlayer` sets them back to
        // 1040x680.
        MinWidth = 0;
        MinHeight = 0;

        var work = _monitor.GetMonitorMetrics(this).WorkArea;

        Width = 640;
        Height = 470;
        // Example: work area right 1920 and bottom 1040 give Left 1920-640-24=1256 and Top
        // 1040-470-24=546, the bottom-right corner with a 24 px margin.
        Left = work.Right - Width - 24;
        Top = work.Bottom - Height - 24;
        Topmost = true;

        MiniPlayerMenuItem.IsChecked = true;
        ShowOsd("Trình phát thu nhỏ — Esc hoặc Ctrl+M để trở lại");
    }

    /// <summary>
    /// Menu and top bar rows return to fixed 30 and 48 px rather than saved heights, and the
    /// playlist panel is always made visible. The status bar follows the setting.
    /// </summary>
    private void ExitMiniPlayer()
    {
        if (!_miniPlayer)
            return;

        _miniPlayer = false;

        MainMenuBar.Visibility = Visibility.Visible;
        TopBar.Visibility = Visibility.Visible;
        MenuRow.Height = new GridLength(30);
        TopBarRow.Height = new GridLength(48);

        PlaylistPanel.Visibility = Visibility.Visible;
        PlaylistColumn.Width = _miniOldPlaylistWidth;
        EditorPanel.Visibility = _miniOldEditorVisibility;

        ABGroup.Visibility = Visibility.Visible;
        RepeatModeButton.Visibility = Visibility.Visible;
        SpeedCombo.Visibility = Visibility.Visible;
        SnapshotButton.Visibility = Visibility.Visible;
        NowPlayingInfo.Visibility = Visibility.Visible;
        StatusBar.Visibility = _settings.ShowStatusBar ? Visibility.Visible : Visibility.Collapsed;

        MinWidth = 1040;
        MinHeight = 680;

        // Stays topmost if either the setting asks for it or the window was topmost before.
        Topmost = _settings.AlwaysOnTop || _miniOldTopmost;
        Left = _miniOldBounds.Left;
        Top = _miniOldBounds.Top;
        // Saved sizes are raised to the new minimums, e.g. a saved width of 800 becomes 1040. The
        // window state is applied after the bounds.
        Width = Math.Max(MinWidth, _miniOldBounds.Width);
        Height = Math.Max(MinHeight, _miniOldBounds.Height);
        WindowState = _miniOldState;

        MiniPlayerMenuItem.IsChecked = false;
    }

    /// <summary>
    /// Maps the pointer x to a media time for the tooltip, insetting 7 px at each end for the
    /// slider thumb. Example: width 514, x 257 gives 250/500=0.5, so 600000 ms shows 00:05:00. The
    /// tooltip is hidden with no length or a track narrower than 20 px.
    /// </summary>
    private void TimelineHost_MouseMove(object sender, MouseEventArgs e)
    {
        var length = ActiveLength;
        if (length <= 0 || TimelineHost.ActualWidth < 20)
        {
            TimelinePreviewPopup.IsOpen = false;
            return;
        }

        const double thumbHalf = 7d;
        var x = e.GetPosition(TimelineHost).X;
        var ratio = Math.Clamp(
            (x - thumbHalf) / Math.Max(1d, TimelineHost.ActualWidth - thumbHalf * 2),
            0d,
            1d);
        TimelinePreviewText.Text = FormatTime((long)(length * ratio));
        TimelinePreviewPopup.HorizontalOffset = x - 30;
        TimelinePreviewPopup.VerticalOffset = -30;
        TimelinePreviewPopup.IsOpen = true;
    }

    private void TimelineHost_MouseLeave(object sender, MouseEventArgs e)
    {
        TimelinePreviewPopup.IsOpen = false;
    }

    /// <summary>
    /// Adds transparent and no-activate extended styles to the popup's own HWND, so it passes mouse
    /// hit-testing through and does not take activation when shown.
    /// </summary>
    private void TimelinePreviewPopup_Opened(object? sender, EventArgs e)
    {
        if (TimelinePreviewPopup.Child is not Visual visual
            || PresentationSource.FromVisual(visual) is not HwndSource source)
            return;

        // GWL_EXSTYLE = -20; WS_EX_TRANSPARENT = 0x20; WS_EX_NOACTIVATE = 0x08000000
        var ex = GetWindowLongPtr(source.Handle, -20).ToInt64();
        _ = SetWindowLongPtr(source.Handle, -20, new IntPtr(ex | 0x20L | 0x08000000L));
    }

    /// <summary>
    /// Jumps the overlay slider to the clicked spot on its 0–1000 scale. Clicks on the thumb are
    /// left to the slider's own drag. Example: width 400, click at 100 gives 0.25, value 250, and
    /// 50000 ms of a 200000 ms file. `_overlaySeeking` is set before any early return and stays set
    /// until button-up clears it.
    /// </summary>
    private void VideoOnlySeek_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _overlaySeeking = true;
        if (VideoOnlySeekSlider.ActualWidth <= 0)
            return;
        if (FindAncestor<System.Windows.Controls.Primitives.Thumb>(e.OriginalSource as DependencyObject) != null)
            return;

        var ratio = Math.Clamp(e.GetPosition(VideoOnlySeekSlider).X / VideoOnlySeekSlider.ActualWidth, 0d, 1d);
        VideoOnlySeekSlider.Value = ratio * 1000d;
        if (ActiveLength > 0)
            ActiveTime = (long)(ActiveLength * ratio);
        // Remembers the value just sought, so button-up seeks again only if the thumb moved since.
        _overlaySeekValue = VideoOnlySeekSlider.Value;
    }

    private void VideoOnlySeek_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Example: clicked to 250 then dragged to 600, so it seeks to 60% of the length. -1 then
        // marks no click-seek pending.
        if (ActiveLength > 0 && Math.Abs(VideoOnlySeekSlider.Value - _overlaySeekValue) > 0.01d)
            ActiveTime = (long)(ActiveLength * (VideoOnlySeekSlider.Value / 1000d));
        _overlaySeekValue = -1d;
        _overlaySeeking = false;
        ShowVideoOnlyOverlay();
    }

    /// <summary>
    /// Builds a fresh menu on each right-click so labels reflect the current play and layout state.
    /// Media-specific entries and the rotation submenu appear only with media loaded. Nothing opens
    /// in arranged-minimal mode.
    /// </summary>
    private void VideoSurface_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_arrangedMinimal)
            return;

        var menu = new ContextMenu();

        if (!HasMedia)
        {
            // Forwards the original sender and right-click args to `OpenFile_Click` rather than
            // the menu item's.
            AddVideoItem(menu, "Mở file...", (_, _) => OpenFile_Click(sender, e), "Ctrl+O");
        }
        else
        {
            AddVideoItem(menu, ActiveIsPlaying ? "Tạm dừng" : "Phát", PlayPause_Click, "Space");
            AddVideoItem(menu, "Dừng", Stop_Click, "S");
            AddVideoItem(menu, "Bài trước", Previous_Click, "P");
            AddVideoItem(menu, "Bài tiếp", Next_Click, "N");
        }

        menu.Items.Add(new Separator());
        AddVideoItem(menu, _videoOnly ? "Thoát toàn màn hình" : "Toàn màn hình", Fullscreen_Click, "F");
        AddVideoItem(menu, _frameOnly ? "Hiện lại giao diện đầy đủ" : "Chỉ khung video", FrameOnly_Click, "Ctrl+1");
        AddVideoItem(menu, _miniPlayer ? "Thoát trình phát thu nhỏ" : "Trình phát thu nhỏ", MiniPlayer_Click, "Ctrl+M");

        if (HasMedia)
        {
            menu.Items.Add(new Separator());
            var rotateItem = new MenuItem { Header = "Xoay / lật hình" };
            var rotateEntries = new (string Header, string Gesture, Action Action)[]
            {
                ("Xoay 90° theo chiều kim đồng hồ", "Ctrl+R", RotateClockwise),
                ("Lật ngang (gương)", "Ctrl+H", () => ToggleFlip(horizontal: true)),
                ("Lật dọc", "Ctrl+Shift+H", () => ToggleFlip(horizontal: false)),
                ("Bỏ xoay / lật", "", () => SetRotation("0", "Không xoay"))
            };
            // Each tuple becomes one submenu item; the empty gesture string shows no shortcut
            // text.
            foreach (var (header, gesture, action) in rotateEntries)
            {
                var item = new MenuItem { Header = header, InputGestureText = gesture };
                item.Click += (_, _) => action();
                rotateItem.Items.Add(item);
            }
            menu.Items.Add(rotateItem);
            AddVideoItem(menu, "Hiệu ứng & bộ lọc...", Effects_Click, "Ctrl+E");
            AddVideoItem(menu, "Thêm phụ đề...", AddSubtitle_Click, null);
            AddVideoItem(menu, "Chụp khung hình", Snapshot_Click, "Ctrl+S");
            AddVideoItem(menu, "Đi tới thời điểm...", GoToTime_Click, "Ctrl+G");
            AddVideoItem(menu, "Thuộc tính media", MediaProperties_Click, "Ctrl+I");
        }

        menu.Items.Add(new Separator());
        AddVideoItem(menu, "Mở URL / luồng mạng...", OpenFileOrUrl_Click, "Ctrl+N");
        AddVideoItem(menu, "Tùy chọn...", Options_Click, "F5");

        menu.PlacementTarget = sender as UIElement;
        menu.IsOpen = true;
        e.Handled = true;
    }

    /// <summary>
    /// Negative input clamps to zero and hours do not wrap at 24, e.g. 90061000 ms gives 25:01:01.
    /// </summary>
    private static string FormatTime(long milliseconds)
    {
        if (milliseconds < 0)
            milliseconds = 0;

        var time = TimeSpan.FromMilliseconds(milliseconds);
        return $"{(int)time.TotalHours:00}:{time.Minutes:00}:{time.Seconds:00}";
    }
}
