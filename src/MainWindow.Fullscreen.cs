/*
 * Switches the main window between its normal layout and two alternate layouts: a borderless,
 * topmost full-screen video view, and a chrome-free tile placed at bounds supplied by the window
 * manager. Entering either layout saves the window chrome, grid row and column sizes and margins
 * into fields, then collapses everything except the video host. Leaving restores those fields, or,
 * for the tile, applies an ArrangedWindowSnapshot handed back by the manager. Each entry first
 * leaves the other modes. One shared timer is restarted whenever an overlay is shown or the
 * pointer leaves it, so HideVideoOnlyOverlayIfIdle can fade overlays and the cursor after
 * inactivity. Keyboard input reaches the existing click handlers through a preview handler and
 * Window_KeyDown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SELVEZO.MediaStudio.Models;
using SELVEZO.MediaStudio.Windows;

namespace SELVEZO.MediaStudio;

public partial class MainWindow
{
    private void VideoOnlyOverlay_MouseEnter(object sender, MouseEventArgs e)
    {
        // HideVideoOnlyOverlayIfIdle reads this flag and keeps the overlay visible while the
        // pointer rests on it.
        _videoOverlayPointerInside = true;
        ShowVideoOnlyOverlay();
    }

    private void VideoOnlyOverlay_MouseLeave(object sender, MouseEventArgs e)
    {
        _videoOverlayPointerInside = false;
        // Stop followed by Start restarts the countdown, so the idle delay is measured from the
        // moment the pointer left.
        if (OverlayControlsActive)
        {
            _videoOverlayTimer.Stop();
            _videoOverlayTimer.Start();
        }
    }

    private void ShowVideoOnlyOverlay()
    {
        // Nothing is shown when overlay controls are inactive, which also keeps the timer from
        // being restarted.
        if (!OverlayControlsActive)
            return;

        SetPlayingVisual(ActiveIsPlaying);
        // Assigning this value fires VideoOnlyVolumeSlider_ValueChanged, which writes the same
        // value back to VolumeSlider, so the two sliders stay in step without a loop.
        VideoOnlyVolumeSlider.Value = VolumeSlider.Value;
        UpdateMuteIcons();
        // Falls back from the track title to the network URL and then to an empty string.
        VideoOnlyTitleText.Text = _currentTrack?.DisplayTitle ?? _currentNetworkUrl ?? string.Empty;
        VideoOnlyOverlay.Visibility = Visibility.Visible;
        // No time event comes while paused, so the overlay's time is brought up to date here.
        UpdateTimelineUi(ActiveTime, ActiveLength);
        VideoOnlyExitButton.ToolTip = _frameOnly ? "Hiện lại giao diện đầy đủ (Esc / Ctrl+1)" : "Thoát toàn màn hình (Esc)";

        // In frame-only mode the window's Title is mirrored into FrameTitleOverlay, which is
        // hidden again together with the main overlay.
        if (_frameOnly)
        {
            FrameTitleText.Text = Title;
            FrameTitleOverlay.Visibility = Visibility.Visible;
        }

        // Setting the cursor to null clears the Cursors.None set by HideVideoOnlyOverlayIfIdle, so
        // the inherited cursor shows again.
        VideoOverlayRoot.Cursor = null;
        _videoOverlayTimer.Stop();
        _videoOverlayTimer.Start();
    }

    private void HideVideoOnlyOverlayIfIdle()
    {
        // The timer is stopped first and restarted only while the visualizer controls are hovered,
        // so the hover check repeats one interval later.
        _videoOverlayTimer.Stop();

        if (!VisualizerControls.IsMouseOver)
            VisualizerControls.Visibility = Visibility.Collapsed;
        else
            _videoOverlayTimer.Start();

        // In the arranged tile only ArrangeOverlay is managed, and the method returns before it
        // touches the full-screen overlay.
        if (_arrangedMinimal)
        {
            if (!_arrangeOverlayPointerInside)
                ArrangeOverlay.Visibility = Visibility.Collapsed;

            return;
        }

        // The overlay stays while the pointer is inside it or a seek drag is in progress. The
        // timer is not restarted here, so a later show or leave must hide it.
        if (OverlayControlsActive && !_videoOverlayPointerInside && !_overlaySeeking)
        {
            VideoOnlyOverlay.Visibility = Visibility.Collapsed;
            FrameTitleOverlay.Visibility = Visibility.Collapsed;
            VideoOverlayRoot.Cursor = Cursors.None;
        }
    }

    private void VideoOnlyPlayPause_Click(object sender, RoutedEventArgs e)
    {
        // Showing the overlay again refreshes the play icon and restarts the idle countdown after
        // the click.
        PlayPause_Click(sender, e);
        ShowVideoOnlyOverlay();
    }

    private void VideoOnlyMute_Click(object sender, RoutedEventArgs e)
    {
        SetMuted(!_mainSession.IsMuted);
        ShowVideoOnlyOverlay();
    }

    private void VideoOnlyVolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Changes that arrive before the window has loaded, or while the overlay is inactive, are
        // ignored.
        if (!IsLoaded || !OverlayControlsActive)
            return;

        // VolumeSlider remains the single source of the volume, and the overlay slider only
        // forwards to it.
        VolumeSlider.Value = e.NewValue;
    }

    private void VideoOnlyVolumeSlider_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Only the sign of Delta counts, and each notch moves the volume by 5 within 0..150. For
        // example, 148 plus one upward notch gives 150. The new Value then flows through
        // ValueChanged to VolumeSlider.
        VideoOnlyVolumeSlider.Value = Math.Clamp(
            VideoOnlyVolumeSlider.Value + (e.Delta > 0 ? 5 : -5),
            0,
            150);

        // Marking the event handled stops the wheel from also reaching the slider's default
        // handling or a scrolling parent.
        e.Handled = true;
    }

    private void ExitVideoOnly_Click(object sender, RoutedEventArgs e)
    {
        // The same exit button serves frame-only mode, which matches the tooltip chosen in
        // ShowVideoOnlyOverlay.
        if (_frameOnly)
        {
            ExitFrameOnly();
            return;
        }

        ExitVideoOnly();
    }

    private void ToggleVideoOnly()
    {
        if (_isClosing)
            return;

        if (_videoOnly)
            ExitVideoOnly();
        else
            EnterVideoOnly();
    }

    private void EnterVideoOnly()
    {
        if (_isClosing)
            return;

        if (_videoOnly)
            return;

        // The arrangement is left through the window manager rather than directly. _isClosing is
        // checked again afterwards because it may have changed during that call.
        if (_arrangedMinimal)
            _windowManager.ExitArrangementFor(Session.Id);

        if (_isClosing)
            return;

        if (_miniPlayer) ExitMiniPlayer();
        if (_frameOnly) ExitFrameOnly();

        // Saves everything that the next block changes, so that ExitVideoOnly can put it back.
        _oldStyle = WindowStyle;
        _oldState = WindowState;
        _oldResizeMode = ResizeMode;
        _oldTopmost = Topmost;
        // In the Normal state the live position and size are used, falling back to Width and
        // Height when the window has not been measured yet (ActualWidth 0). In any other state
        // RestoreBounds supplies the normal-state rectangle.
        _oldWindowBounds = WindowState == WindowState.Normal
            ? new Rect(Left, Top, ActualWidth > 0 ? ActualWidth : Width, ActualHeight > 0 ? ActualHeight : Height)
            : RestoreBounds;
        _oldPlaylistWidth = PlaylistColumn.Width;
        _oldEditorVisibility = EditorPanel.Visibility;
        _oldMainContentMargin = MainContentGrid.Margin;
        _oldVideoHostMargin = VideoHost.Margin;
        _oldVideoCornerRadius = VideoHost.CornerRadius;
        _oldMenuHeight = MenuRow.Height;
        _oldTopBarHeight = TopBarRow.Height;
        _oldControlsHeight = ControlsRow.Height;
        _oldEditorHeight = EditorRow.Height;

        // The monitor is read before the window is moved, so the window fills the monitor it
        // currently sits on.
        var monitorBounds = _monitor.GetMonitorBounds(this);

        // Switching to Normal first makes the explicit bounds below apply to the visible window
        // instead of to the restore rectangle of a maximized window.
        WindowState = WindowState.Normal;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        Left = monitorBounds.Left;
        Top = monitorBounds.Top;
        Width = monitorBounds.Width;
        Height = monitorBounds.Height;

        // With the chrome collapsed and every non-video row and column at zero, the video host
        // fills the whole monitor.
        MainMenuBar.Visibility = PlaylistPanel.Visibility = TopBar.Visibility = ControlsPanel.Visibility = Visibility.Collapsed;
        PlaylistColumn.Width = new GridLength(0);
        EditorPanel.Visibility = Visibility.Collapsed;
        MenuRow.Height = new GridLength(0);
        TopBarRow.Height = new GridLength(0);
        ControlsRow.Height = new GridLength(0);
        EditorRow.Height = new GridLength(0);

        MainContentGrid.Margin = VideoHost.Margin = new Thickness(0);
        VideoHost.CornerRadius = new CornerRadius(0);
        Background = Brushes.Black;
        // The flag is set before the sizing and overlay calls so that they see the new mode.
        _videoOnly = true;
        ApplyVideoSizingMode();
        ShowVideoOnlyOverlay();

        // The call is deferred to Loaded priority so that layout has run and
        // UpdateDirectShowVideoBounds sees the final full-screen size.
        Dispatcher.BeginInvoke(new Action(UpdateDirectShowVideoBounds), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void ExitVideoOnly()
    {
        // A second call does nothing, and the saved fields are only read while the flag is set.
        if (!_videoOnly) return;
        _videoOverlayTimer.Stop();
        VideoOnlyOverlay.Visibility = Visibility.Collapsed;

        MainMenuBar.Visibility = PlaylistPanel.Visibility = TopBar.Visibility = ControlsPanel.Visibility = Visibility.Visible;
        PlaylistColumn.Width = _oldPlaylistWidth;
        EditorPanel.Visibility = _oldEditorVisibility;
        MenuRow.Height = _oldMenuHeight;
        TopBarRow.Height = _oldTopBarHeight;
        ControlsRow.Height = _oldControlsHeight;
        EditorRow.Height = _oldEditorHeight;
        MainContentGrid.Margin = _oldMainContentMargin;
        VideoHost.Margin = _oldVideoHostMargin;
        VideoHost.CornerRadius = _oldVideoCornerRadius;
        WindowStyle = _oldStyle;
        ResizeMode = _oldResizeMode;
        // Topmost stays on when the AlwaysOnTop setting is enabled, even if the window was not
        // topmost before.
        Topmost = _settings.AlwaysOnTop || _oldTopmost;
        // Bounds are applied in the Normal state, and the saved state is reapplied afterwards. A
        // previously maximized window therefore maximizes again with the correct restore
        // rectangle.
        WindowState = WindowState.Normal;
        Left = _oldWindowBounds.Left;
        Top = _oldWindowBounds.Top;
        Width = _oldWindowBounds.Width;
        Height = _oldWindowBounds.Height;
        WindowState = _oldState;
        // The normal background comes back from the BgBrush resource. FindResource throws if that
        // key cannot be found.
        Background = (Brush)FindResource("BgBrush");
        VideoOverlayRoot.Cursor = null;
        _videoOnly = false;
        ApplyVideoSizingMode();
        Dispatcher.BeginInvoke(new Action(UpdateDirectShowVideoBounds), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void ArrangeOverlay_MouseEnter(object sender, MouseEventArgs e)
    {
        _arrangeOverlayPointerInside = true;
        ShowArrangeOverlay();
    }

    private void ArrangeOverlay_MouseLeave(object sender, MouseEventArgs e)
    {
        // Leaving the tile overlay restarts the shared idle timer, which collapses ArrangeOverlay
        // unless the pointer returns.
        _arrangeOverlayPointerInside = false;

        if (_arrangedMinimal)
        {
            _videoOverlayTimer.Stop();
            _videoOverlayTimer.Start();
        }
    }

    private void ShowArrangeOverlay()
    {
        // Only the arranged tile uses this overlay.
        if (!_arrangedMinimal)
            return;

        SetPlayingVisual(ActiveIsPlaying);
        ArrangeOverlay.Visibility = Visibility.Visible;
        _videoOverlayTimer.Stop();
        _videoOverlayTimer.Start();
    }

    private void ArrangePlayPause_Click(object sender, RoutedEventArgs e)
    {
        PlayPause_Click(sender, e);
        ShowArrangeOverlay();
    }

    private void ArrangePrevious_Click(object sender, RoutedEventArgs e)
    {
        Previous_Click(sender, e);
        ShowArrangeOverlay();
    }

    private void ArrangeNext_Click(object sender, RoutedEventArgs e)
    {
        Next_Click(sender, e);
        ShowArrangeOverlay();
    }

    private void VideoSurface_MouseLeave(object sender, MouseEventArgs e)
    {
        // The visualizer controls hide immediately once the pointer leaves the surface.
        // ArrangeOverlay is kept if the pointer has moved onto it.
        VisualizerControls.Visibility = Visibility.Collapsed;

        if (_arrangedMinimal && !_arrangeOverlayPointerInside)
            ArrangeOverlay.Visibility = Visibility.Collapsed;
    }

    private void ArrangeEmpty_Click(object sender, RoutedEventArgs e)
    {
        // The click is marked handled so it does not also reach handlers on the surface beneath
        // the button.
        e.Handled = true;
        PickAndOpen();
    }

    private void ArrangeExit_Click(object sender, RoutedEventArgs e)
    {
        _windowManager.ExitArrangementFor(Session.Id);
    }

    /// <summary>
    /// Records the window's restorable state for the manager. In full-screen mode the live window
    /// covers the whole monitor, so the saved pre-full-screen values are returned with the flag set
    /// to true.
    /// </summary>
    public ArrangedWindowSnapshot CaptureArrangeSnapshot()
    {
        if (_videoOnly)
        {
            return new ArrangedWindowSnapshot(
                _oldWindowBounds.Left,
                _oldWindowBounds.Top,
                _oldWindowBounds.Width,
                _oldWindowBounds.Height,
                _oldState,
                _oldTopmost,
                _oldStyle,
                _oldResizeMode,
                true,
                MinWidth,
                MinHeight);
        }

        Rect currentBounds = WindowState == WindowState.Normal
            ? new Rect(Left, Top, ActualWidth > 0 ? ActualWidth : Width, ActualHeight > 0 ? ActualHeight : Height)
            : RestoreBounds;

        return new ArrangedWindowSnapshot(
            currentBounds.Left,
            currentBounds.Top,
            currentBounds.Width,
            currentBounds.Height,
            WindowState,
            Topmost,
            WindowStyle,
            ResizeMode,
            false,
            MinWidth,
            MinHeight);
    }

    /// <summary>
    /// The layout is saved into the separate _arrangeOld fields, because ExitVideoOnly, called just
    /// below, restores and relies on the _old fields. Window chrome and position are not saved
    /// here. ExitArrangedMinimal takes them from a snapshot, so CaptureArrangeSnapshot must be
    /// taken before this call.
    /// </summary>
    public void EnterArrangedMinimal(Rect bounds)
    {
        if (_arrangedMinimal)
            return;

        if (_videoOnly) ExitVideoOnly();
        if (_miniPlayer) ExitMiniPlayer();
        if (_frameOnly) ExitFrameOnly();

        _arrangeOldPlaylistWidth = PlaylistColumn.Width;
        _arrangeOldEditorVisibility = EditorPanel.Visibility;
        _arrangeOldMainContentMargin = MainContentGrid.Margin;
        _arrangeOldVideoHostMargin = VideoHost.Margin;
        _arrangeOldVideoCornerRadius = VideoHost.CornerRadius;
        _arrangeOldMenuHeight = MenuRow.Height;
        _arrangeOldTopBarHeight = TopBarRow.Height;
        _arrangeOldControlsHeight = ControlsRow.Height;
        _arrangeOldEditorHeight = EditorRow.Height;

        // Both popups are closed so that they do not stay open over the shrunken tile.
        ThemePalettePopup.IsOpen = false;
        SubtitlePopup.IsOpen = false;

        _arrangedMinimal = true;
        _arrangeOverlayPointerInside = false;
        WindowState = WindowState.Normal;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        Topmost = false;
        // The minimum sizes are cleared so that small tiles are allowed. Math.Max below keeps each
        // side at least 1, so a width of 0 becomes 1.
        MinWidth = 0;
        MinHeight = 0;
        Left = bounds.Left;
        Top = bounds.Top;
        Width = Math.Max(1, bounds.Width);
        Height = Math.Max(1, bounds.Height);

        MainMenuBar.Visibility = PlaylistPanel.Visibility = TopBar.Visibility = ControlsPanel.Visibility = Visibility.Collapsed;
        PlaylistColumn.Width = new GridLength(0);
        EditorPanel.Visibility = Visibility.Collapsed;
        MenuRow.Height = new GridLength(0);
        TopBarRow.Height = new GridLength(0);
        ControlsRow.Height = new GridLength(0);
        EditorRow.Height = new GridLength(0);
        MainContentGrid.Margin = VideoHost.Margin = new Thickness(0);
        VideoHost.CornerRadius = new CornerRadius(0);
        VideoHost.Visibility = Visibility.Visible;
        VideoOnlyOverlay.Visibility = Visibility.Collapsed;
        ArrangeOverlay.Visibility = Visibility.Collapsed;
        VisualizerControls.Visibility = Visibility.Collapsed;
        DropHint.Visibility = Visibility.Collapsed;
        // With no media loaded, the tile shows a button for picking a file instead of the drop
        // hint.
        ArrangeEmptyButton.Visibility = HasMedia ? Visibility.Collapsed : Visibility.Visible;
        Background = Brushes.Black;
        // The visualizer drops to 15 frames per second while tiled. ExitArrangedMinimal restores
        // the rate through ApplyVisualizerBudget.
        AudioVisualizer.TargetFps = 15;
        ApplyVideoSizingMode();

        Dispatcher.BeginInvoke(new Action(UpdateDirectShowVideoBounds), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    public void ExitArrangedMinimal(ArrangedWindowSnapshot snapshot)
    {
        if (!_arrangedMinimal)
            return;

        // The flag is cleared before ApplyVisualizerBudget and ApplyVideoSizingMode run, so they
        // see the normal layout.
        _arrangedMinimal = false;
        ArrangeEmptyButton.Visibility = Visibility.Collapsed;
        DropHint.Visibility = HasMedia ? Visibility.Collapsed : Visibility.Visible;
        ApplyVisualizerBudget();
        _videoOverlayTimer.Stop();
        ArrangeOverlay.Visibility = Visibility.Collapsed;

        MainMenuBar.Visibility = PlaylistPanel.Visibility = TopBar.Visibility = ControlsPanel.Visibility = Visibility.Visible;
        PlaylistColumn.Width = _arrangeOldPlaylistWidth;
        EditorPanel.Visibility = _arrangeOldEditorVisibility;
        MenuRow.Height = _arrangeOldMenuHeight;
        TopBarRow.Height = _arrangeOldTopBarHeight;
        ControlsRow.Height = _arrangeOldControlsHeight;
        EditorRow.Height = _arrangeOldEditorHeight;
        MainContentGrid.Margin = _arrangeOldMainContentMargin;
        VideoHost.Margin = _arrangeOldVideoHostMargin;
        VideoHost.CornerRadius = _arrangeOldVideoCornerRadius;

        WindowStyle = snapshot.WindowStyle;
        ResizeMode = snapshot.ResizeMode;
        Topmost = snapshot.Topmost;
        WindowState = WindowState.Normal;
        Left = snapshot.Left;
        Top = snapshot.Top;
        // The minimums are restored before the size, so Math.Max enforces them. A snapshot width
        // of 300 with MinWidth 480 yields 480.
        MinWidth = snapshot.MinWidth;
        MinHeight = snapshot.MinHeight;
        Width = Math.Max(MinWidth, snapshot.Width);
        Height = Math.Max(MinHeight, snapshot.Height);
        // The state is applied last, as in ExitVideoOnly, so the bounds land in the normal-state
        // rectangle first.
        WindowState = snapshot.WindowState;
        Background = (Brush)FindResource("BgBrush");
        ApplyVideoSizingMode();
        AudioVisualizer.SetPlaybackActive(ActiveIsPlaying);

        Dispatcher.BeginInvoke(new Action(UpdateDirectShowVideoBounds), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    public void ActivateWindow()
    {
        // A minimized window is restored before Activate brings it to the front.
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;

        Activate();
    }

    private void ArrangeSurface_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape leaves the first active mode in the order arrangement, full-screen, mini player,
        // frame-only. If no mode is active, the event stays unhandled and keeps routing.
        if (e.Key == Key.Escape)
        {
            if (_arrangedMinimal)
            {
                _windowManager.RestoreArrangement();
                e.Handled = true;
            }
            else if (_videoOnly)
            {
                ExitVideoOnly();
                e.Handled = true;
            }
            else if (_miniPlayer)
            {
                ExitMiniPlayer();
                e.Handled = true;
            }
            else if (_frameOnly)
            {
                ExitFrameOnly();
                e.Handled = true;
            }

            return;
        }

        // When attached to an element other than the window, this handler forwards every other key
        // to Window_KeyDown. Whether Window_KeyDown sets Handled depends on whether it recognizes
        // the key.
        if (sender != this)
        {
            Window_KeyDown(sender, e);
            return;
        }

        // On the window itself only a plain Space is taken in the preview phase, so it toggles
        // playback before a focused control can consume it. TextBox sources are excluded so that
        // typing still works.
        if (e.Key == Key.Space &&
            Keyboard.Modifiers == ModifierKeys.None &&
            e.OriginalSource is not TextBox)
        {
            PlayPause_Click(sender, e);
            e.Handled = true;
        }
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Keys are ignored when already handled, when typed into a TextBox or ComboBoxItem, or
        // while a ComboBox drop-down is open.
        if (e.Handled || e.OriginalSource is TextBox or ComboBoxItem ||
            (e.OriginalSource is ComboBox comboBox && comboBox.IsDropDownOpen))
            return;

        if (e.Key == Key.Escape && _arrangedMinimal)
        {
            _windowManager.RestoreArrangement();
            e.Handled = true;
            return;
        }

        // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var modifiers = Keyboard.Modifiers;
        bool ctrl = modifiers.HasFlag(ModifierKeys.Control);
        bool shift = modifiers.HasFlag(ModifierKeys.Shift);
        bool alt = modifiers.HasFlag(ModifierKeys.Alt);
        bool handled = true;
        // The seek step in seconds is clamped to 1..60 and converted to milliseconds. A setting of
        // 10 gives 10000, and a setting of 0 gives 1000.
        long step = Math.Clamp(_settings.SeekStepSeconds, 1, 60) * 1000;

        // Ctrl is checked before Alt, so Ctrl+Alt combinations go to the Ctrl branch.
        if (ctrl)
        {
            switch (key)
            {
                case Key.O:
                case Key.Q:
                    PickAndOpen();
                    break;
                case Key.N:
                    OpenFileOrUrl_Click(sender, e);
                    break;
                case Key.D:
                    OpenDirectory_Click(sender, e);
                    break;
                case Key.C:
                    CloseMedia_Click(sender, e);
                    break;
                case Key.S:
                    Snapshot_Click(sender, e);
                    break;
                case Key.I:
                    MediaProperties_Click(sender, e);
                    break;
                case Key.E:
                    Effects_Click(sender, e);
                    break;
                case Key.L:
                    TogglePlaylist_Click(sender, e);
                    break;
                case Key.T:
                    ToggleEditor_Click(sender, e);
                    break;
                case Key.M:
                    MiniPlayer_Click(sender, e);
                    break;
                case Key.D1:
                case Key.NumPad1:
                    FrameOnly_Click(sender, e);
                    break;
                case Key.R:
                    RotateClockwise();
                    break;
                case Key.H:
                    // Ctrl+H passes true and Ctrl+Shift+H passes false.
                    ToggleFlip(!shift);
                    break;
                case Key.G:
                    GoToTime_Click(sender, e);
                    break;
                case Key.Left:
                    SeekRelative(-60_000);
                    break;
                case Key.Right:
                    SeekRelative(60_000);
                    break;
                case Key.Up:
                    ChangeSpeed(0.1);
                    break;
                case Key.Down:
                    ChangeSpeed(-0.1);
                    break;
                // F10 is matched only together with Shift.
                case Key.F10 when shift:
                    CurrentFileLocation_Click(sender, e);
                    break;
                default:
                    handled = false;
                    break;
            }
        }
        else if (alt)
        {
            if (key == Key.X)
                Close();
            else if (key == Key.Enter)
                ToggleVideoOnly();
            else
                handled = false;
        }
        else
        {
            switch (key)
            {
                case Key.Space:
                case Key.MediaPlayPause:
                case Key.Play:
                    PlayPause_Click(sender, e);
                    break;
                case Key.M:
                case Key.VolumeMute:
                    Mute_Click(sender, e);
                    break;
                case Key.S:
                case Key.MediaStop:
                    Stop_Click(sender, e);
                    break;
                case Key.N:
                case Key.MediaNextTrack:
                    Next_Click(sender, e);
                    break;
                case Key.P:
                case Key.MediaPreviousTrack:
                    Previous_Click(sender, e);
                    break;
                case Key.Left:
                    // With Shift held, the step becomes a fixed 1 second instead of the configured
                    // step.
                    SeekRelative(shift ? -1000 : -step);
                    break;
                case Key.Right:
                    SeekRelative(shift ? 1000 : step);
                    break;
                case Key.Up:
                    // Arrow keys change the volume by 5 within 0..150, the same range used by the
                    // overlay wheel.
                    VolumeSlider.Value = Math.Min(150, VolumeSlider.Value + 5);
                    break;
                case Key.Down:
                    VolumeSlider.Value = Math.Max(0, VolumeSlider.Value - 5);
                    break;
                case Key.Back:
                    SetSpeed(1, true);
                    break;
                case Key.PageUp:
                    PreviousChapter_Click(sender, e);
                    break;
                case Key.PageDown:
                    NextChapter_Click(sender, e);
                    break;
                case Key.Escape:
                    // Escape reaches this point only when no arrangement is active, because that
                    // case was handled above.
                    if (_videoOnly)
                        ExitVideoOnly();
                    else if (_miniPlayer)
                        ExitMiniPlayer();
                    else if (_frameOnly)
                        ExitFrameOnly();
                    else
                        handled = false;
                    break;
                case Key.E:
                case Key.OemPeriod:
                    FrameStep_Click(sender, e);
                    break;
                case Key.Add:
                case Key.OemPlus:
                    ChangeSpeed(0.1);
                    break;
                case Key.Subtract:
                case Key.OemMinus:
                    ChangeSpeed(-0.1);
                    break;
                case Key.OemOpenBrackets:
                    SetA_Click(sender, e);
                    break;
                case Key.OemCloseBrackets:
                    SetB_Click(sender, e);
                    break;
                case Key.L:
                    Loop_Click(sender, e);
                    break;
                case Key.V:
                    CycleVisualizer(shift ? -1 : 1);
                    break;
                case Key.G:
                    AdjustSubtitleDelay(-100);
                    break;
                case Key.H:
                    AdjustSubtitleDelay(100);
                    break;
                case Key.F1:
                    Shortcuts_Click(sender, e);
                    break;
                case Key.F5:
                    Options_Click(sender, e);
                    break;
                case Key.F:
                case Key.F11:
                    // Pressing F while tiled leaves the arrangement and then toggles into
                    // full-screen mode.
                    if (_arrangedMinimal)
                        _windowManager.ExitArrangementFor(Session.Id);

                    ToggleVideoOnly();
                    break;
                // Digit keys seek to tenths of the length, so D3 gives 30 percent. The top row is
                // skipped when Shift is held, but the numeric keypad is not.
                case >= Key.D0 and <= Key.D9 when !shift:
                    SeekToPercent((key - Key.D0) * 10);
                    break;
                case >= Key.NumPad0 and <= Key.NumPad9:
                    SeekToPercent((key - Key.NumPad0) * 10);
                    break;
                default:
                    handled = false;
                    break;
            }
        }

        // Handled is set only for recognized keys, so unrecognized keys continue routing to other
        // handlers.
        if (handled)
            e.Handled = true;
    }

    private void SeekToPercent(int percent)
    {
        // Nothing happens without loaded media or a known positive length.
        if (!HasMedia || ActiveLength <= 0)
            return;

        // The position is computed in milliseconds. With a length of 600000 and 30 percent,
        // ActiveTime becomes 180000.
        ActiveTime = (long)(ActiveLength * Math.Clamp(percent, 0, 100) / 100.0);
        ShowOsd($"Tua tới {percent}%  ({FormatTime(ActiveTime)})");
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // Only file drops are accepted, and they are offered as a copy. Any other data shows the
        // no-drop effect.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }
}
