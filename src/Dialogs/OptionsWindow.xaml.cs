/*
 * Edits a copy of the application settings in a modal dialog and writes control values into that
 * copy only when OK is pressed. The constructor records the current theme, clones the settings,
 * fills the controls from the clone and shows one category panel at a time. Theme changes are
 * applied to the application's resources at once as a preview, so Cancel, and any close that ends
 * without a true DialogResult, puts the recorded theme back. K-Lite status is kept apart from the
 * settings and refreshed after an install or a rescan. Callers read Settings,
 * ClearHistoryRequested and KLiteStatusChanged after the dialog closes.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using SELVEZO.MediaStudio.Controls;
using SELVEZO.MediaStudio.Models;
using SELVEZO.MediaStudio.Services;
using WpfApplication = System.Windows.Application;

namespace SELVEZO.MediaStudio.Dialogs;

public partial class OptionsWindow : Window
{
    /// <summary>
    /// Theme id, custom accent and mode as they were before any live preview; only the restore
    /// calls on Cancel or close use them.
    /// </summary>
    private readonly string _originalTheme;
    private readonly string _originalCustom;
    private readonly string _originalMode;
    private readonly ThemeService _themeService = new();
    private readonly KLiteDetectorService _detector = new();
    private readonly KLiteInstallService _installer = new();
    /// <summary>
    /// Current K-Lite status, replaced by the install flow or a rescan.
    /// </summary>
    private KLiteStatus _kLiteStatus;
    private readonly KLiteStatus _initialKLiteStatus;

    public AppSettings Settings { get; }
    public bool ClearHistoryRequested { get; private set; }
    /// <summary>
    /// Compares the latest status with the one passed to the constructor, so it is false until an
    /// install or rescan yields a different status.
    /// </summary>
    public bool KLiteStatusChanged => _kLiteStatus != _initialKLiteStatus;

    public OptionsWindow(AppSettings source, KLiteStatus kLiteStatus)
    {
        InitializeComponent();
        _originalTheme = source.ThemeId;
        _originalCustom = source.CustomAccentHex;
        _originalMode = source.ThemeMode;
        _kLiteStatus = kLiteStatus;
        _initialKLiteStatus = kLiteStatus;
        // The dialog works on a clone, so edits, including the clears done by ClearHistory_Click,
        // leave the caller's object alone.
        Settings = Clone(source);
        LoadControls();
        ShowPanel("Player");
        // Selecting the first tree item raises CategoryTree_SelectedItemChanged, which shows that
        // item's panel; the ShowPanel call above still covers an empty tree.
        if (CategoryTree.Items.Count > 0 && CategoryTree.Items[0] is TreeViewItem first) first.IsSelected = true;
        // Handles closes that skip Cancel_Click, such as the title bar button. After OK the
        // DialogResult is true, so the previewed theme stays in place.
        Closing += (_, _) => { if (DialogResult != true) _themeService.ApplyTheme(_originalTheme, _originalCustom, _originalMode, WpfApplication.Current.Resources); };
    }

    /// <summary>
    /// Lists and the dictionary are rebuilt as new collections so clearing them here cannot empty
    /// the caller's copies; ResumePositions keeps case-insensitive keys.
    /// </summary>
    private static AppSettings Clone(AppSettings s)
    {
        AppSettings copy = s.ClonePreferences();
        copy.RecentFiles = new(s.RecentFiles);
        copy.FavoriteFiles = new(s.FavoriteFiles);
        copy.MainPlaylist = new(s.MainPlaylist);
        copy.ResumePositions = new(s.ResumePositions, StringComparer.OrdinalIgnoreCase);
        copy.SelectedPlaylistName = s.SelectedPlaylistName;
        return copy;
    }

    private void LoadControls()
    {
        KeepRecentCheck.IsChecked = Settings.KeepRecentFiles;
        MaxRecentBox.Text = Settings.MaxRecentFiles.ToString();
        RememberPositionCheck.IsChecked = Settings.RememberFilePosition;
        RememberPlaylistCheck.IsChecked = Settings.RememberMainPlaylist;
        RememberWindowCheck.IsChecked = Settings.RememberWindowPosition;
        RememberWindowSizeCheck.IsChecked = Settings.RememberWindowSize;
        AlwaysOnTopCheck.IsChecked = Settings.AlwaysOnTop;
        ShowOsdCheck.IsChecked = Settings.ShowOsd;
        ShowStatusBarCheck.IsChecked = Settings.ShowStatusBar;
        DoubleClickFullscreenCheck.IsChecked = Settings.DoubleClickFullscreen;
        ClickToPauseCheck.IsChecked = Settings.ClickVideoToPause;
        AutoplayNextCheck.IsChecked = Settings.AutoplayNext;
        PriorityCheck.IsChecked = Settings.ProcessPriorityAboveNormal;
        HardwareDecodingCheck.IsChecked = Settings.HardwareDecodingPreferred;
        VisualizerBackgroundCheck.IsChecked = Settings.VisualizerBackgroundEffects;
        ReduceEffectsMultiMediaCheck.IsChecked = Settings.ReduceEffectsWhenMultipleMedia;
        foreach (VisualizerStyle style in Enum.GetValues<VisualizerStyle>()) VisualizerStyleCombo.Items.Add(new ComboBoxItem { Content = AudioVisualizer.DisplayName(style), Tag = style.ToString() });
        SelectByTag(ThemeCombo, Settings.ThemeId);
        SelectByTag(ThemeModeCombo, ThemeModes.Normalize(Settings.ThemeMode));
        SelectByTag(MouseWheelCombo, Settings.MouseWheelAction);
        SelectByTag(OpenModeCombo, Settings.OpenMediaInNewWindow ? "NewWindow" : "Current");
        SelectByTag(VideoSizingCombo, Settings.VideoSizingMode);
        SelectByTag(EngineOptionsCombo, Settings.PreferredPlaybackEngine.ToString());
        SelectByTag(VisualizerFpsCombo, Settings.VisualizerFps.ToString());
        SelectByTag(VisualizerStyleCombo, Settings.VisualizerStyle.ToString());
        // Invariant culture makes 1.5 render as "1.5" in every locale, so it matches the tag;
        // Ok_Click parses it back with the same culture.
        SelectByTag(DefaultSpeedCombo, Settings.DefaultSpeed.ToString(CultureInfo.InvariantCulture));
        SelectByTag(SubtitleVerticalCombo, Settings.Subtitle.VerticalAlignment);
        SelectByTag(SeekStepCombo, Settings.SeekStepSeconds.ToString());
        // Fonts match on displayed text, ignoring case; with no match SelectedIndex stays -1 and
        // the next line moves it to 0.
        foreach (ComboBoxItem item in SubtitleFontOption.Items) { if (string.Equals(item.Content?.ToString(), Settings.Subtitle.FontFamily, StringComparison.OrdinalIgnoreCase)) { SubtitleFontOption.SelectedItem = item; break; } }
        SubtitleFontOption.SelectedIndex = Math.Max(0, SubtitleFontOption.SelectedIndex);
        SubtitleSizeOption.Text = Settings.Subtitle.FontSize.ToString();
        // Delay is stored in microseconds but shown in milliseconds; integer division truncates,
        // so 1500 shows as 1.
        SubtitleDelayOption.Text = (Settings.Subtitle.DelayMicroseconds / 1000).ToString();
        SubtitleBoldCheck.IsChecked = Settings.Subtitle.Bold;
        SubtitleItalicCheck.IsChecked = Settings.Subtitle.Italic;
        SubtitleOutlineCheck.IsChecked = Settings.Subtitle.OutlineEnabled;
        VideoFormatsText.Text = FormatList(MediaFormats.Video);
        AudioFormatsText.Text = FormatList(MediaFormats.Audio);
        PlaylistFormatsText.Text = FormatList(MediaFormats.Playlists) + "  •  DVD (VIDEO_TS) / Blu-ray (BDMV) / ISO  •  http, rtsp, rtmp, mms, udp, srt…";
        SubtitleFormatsText.Text = FormatList(MediaFormats.Subtitles);
        UpdateKLiteStatus();
    }

    /// <summary>
    /// Turns ".mkv" into "MKV" and joins the entries with two spaces.
    /// </summary>
    private static string FormatList(IEnumerable<string> extensions) => string.Join("  ", extensions.Select(e => e.TrimStart('.').ToUpperInvariant()));

    private void UpdateKLiteStatus()
    {
        KLiteStatusText.Text = KLiteSetupFlow.Describe(_kLiteStatus) + (_kLiteStatus.IsUsable ? "\nEngine dự phòng LAV: sẵn sàng" : "\nEngine dự phòng LAV: chưa có");
        // The item at index 2 can only be chosen while K-Lite is usable; the count check avoids an
        // index error on a shorter list.
        if (EngineOptionsCombo.Items.Count > 2 && EngineOptionsCombo.Items[2] is ComboBoxItem engine) engine.IsEnabled = _kLiteStatus.IsUsable;
        // The label takes one of three states: ready, automatic install available, or manual
        // download.
        InstallKLiteButton.Content = _kLiteStatus.IsUsable ? "K-Lite đã sẵn sàng" : _installer.CanInstallAutomatically ? "Cài K-Lite Basic (winget)" : "Tải K-Lite Basic";
        InstallKLiteButton.IsEnabled = !_kLiteStatus.IsUsable;
    }

    /// <summary>
    /// Tags match without regard to case; when nothing matches, the first item is selected, and an
    /// empty combo is left unchanged.
    /// </summary>
    private static void SelectByTag(ComboBox combo, string value) { foreach (ComboBoxItem item in combo.Items) { if (string.Equals(item.Tag?.ToString(), value, StringComparison.OrdinalIgnoreCase)) { combo.SelectedItem = item; return; } } if (combo.Items.Count > 0) combo.SelectedIndex = 0; }
    /// <summary>
    /// Returns the fallback when no item is selected or the selected item has no Tag.
    /// </summary>
    private static string SelectedTag(ComboBox combo, string fallback) => ((combo.SelectedItem as ComboBoxItem)?.Tag?.ToString()) ?? fallback;

    private void CategoryTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object?> e) { if (e.NewValue is TreeViewItem item) ShowPanel(item.Tag?.ToString() ?? "Player"); }

    private void ShowPanel(string key)
    {
        // Every panel is hidden, then only the target is shown; an unknown key falls back to the
        // Player panel.
        foreach (StackPanel panel in new[] { PlayerPanel, FormatsPanel, KeysPanel, MousePanel, InterfacePanel, WindowSizePanel, PlaybackPanel, VideoPanel, AudioPanel, SubtitlesPanel, FiltersPanel, PerformancePanel, HistoryPanel, MiscellaneousPanel }) panel.Visibility = Visibility.Collapsed;
        StackPanel target = key switch { "Formats" => FormatsPanel, "Keys" => KeysPanel, "Mouse" => MousePanel, "Interface" => InterfacePanel, "WindowSize" => WindowSizePanel, "Playback" => PlaybackPanel, "Video" => VideoPanel, "Audio" => AudioPanel, "Subtitles" => SubtitlesPanel, "Filters" => FiltersPanel, "Performance" => PerformancePanel, "History" => HistoryPanel, "Miscellaneous" => MiscellaneousPanel, _ => PlayerPanel };
        target.Visibility = Visibility.Visible;
        OptionsScroll.ScrollToTop();
    }

    private void ScrollHost_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not ScrollViewer viewer) return;
        // Scrolls by the raw wheel delta, so one notch of 120 moves 120 units. Marking the event
        // handled keeps the later wheel handlers from also acting on it.
        viewer.ScrollToVerticalOffset(viewer.VerticalOffset - e.Delta);
        e.Handled = true;
    }

    private void ThemeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectByTag in the constructor raises this event before the window loads; without the
        // guard, loading would apply the theme and overwrite Settings.
        if (!IsLoaded) return;
        Settings.ThemeId = SelectedTag(ThemeCombo, "orange");
        Settings.ThemeMode = SelectedTag(ThemeModeCombo, "Dark");
        _themeService.ApplyTheme(Settings.ThemeId, Settings.CustomAccentHex, Settings.ThemeMode, WpfApplication.Current.Resources);
    }

    private void CustomAccent_Click(object sender, RoutedEventArgs e)
    {
        ColorPickerWindow picker = new(Settings.CustomAccentHex) { Owner = this };
        if (picker.ShowDialog() != true) return;
        // A confirmed pick forces the custom theme and moves the combo to it; the explicit apply
        // also covers the case where the combo already showed custom and no selection change
        // fires.
        Settings.CustomAccentHex = picker.SelectedColorHex;
        Settings.ThemeId = "custom";
        SelectByTag(ThemeCombo, "custom");
        _themeService.ApplyTheme("custom", Settings.CustomAccentHex, Settings.ThemeMode, WpfApplication.Current.Resources);
    }

    private void SubtitleOptionColor_Click(object sender, RoutedEventArgs e)
    {
        ColorPickerWindow picker = new(Settings.Subtitle.ColorHex) { Owner = this };
        // Only the dialog's copy changes; a cancelled picker leaves the color as it was.
        if (picker.ShowDialog() == true) Settings.Subtitle.ColorHex = picker.SelectedColorHex;
    }

    private void OpenDefaultApps_Click(object sender, RoutedEventArgs e) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:defaultapps") { UseShellExecute = true });
    /// <summary>
    /// The flow returns a new status, and the label and button are refreshed from it.
    /// </summary>
    private async void InstallKLite_Click(object sender, RoutedEventArgs e) { _kLiteStatus = await KLiteSetupFlow.RunAsync(this, _kLiteStatus); UpdateKLiteStatus(); }
    private void OpenKLitePage_Click(object sender, RoutedEventArgs e) => _installer.OpenOfficialDownloadPage();
    /// <summary>
    /// The installer launches only after a file is chosen and the user answers Yes.
    /// </summary>
    private void ChooseKLiteInstaller_Click(object sender, RoutedEventArgs e) { OpenFileDialog dialog = new() { Filter = "K-Lite installer|*.exe|Executable|*.exe" }; if (dialog.ShowDialog() == true && MessageBox.Show(this, "Chạy bộ cài này?\n" + dialog.FileName, "K-Lite", MessageBoxButton.YesNo) == MessageBoxResult.Yes) _installer.LaunchInstaller(dialog.FileName); }
    private void RescanKLite_Click(object sender, RoutedEventArgs e) { _kLiteStatus = _detector.Detect(); UpdateKLiteStatus(); }
    /// <summary>
    /// Clears the copy's recent files and resume positions at once, and sets the flag the caller
    /// reads after OK.
    /// </summary>
    private void ClearHistory_Click(object sender, RoutedEventArgs e) { ClearHistoryRequested = true; Settings.RecentFiles.Clear(); Settings.ResumePositions.Clear(); HistoryStatusText.Text = "Sẽ xóa khi bấm OK."; }
    /// <summary>
    /// CreateDirectory does nothing if the folder exists; otherwise it creates it so Explorer has a
    /// folder to open.
    /// </summary>
    private void OpenAppData_Click(object sender, RoutedEventArgs e) { string folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SELVEZO Media Studio"); System.IO.Directory.CreateDirectory(folder); System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", folder) { UseShellExecute = true }); }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        Settings.KeepRecentFiles = KeepRecentCheck.IsChecked == true;
        // Out-of-range counts are clamped and text that is not a number falls back: "500" gives
        // 200, "0" gives 1, "abc" gives 20.
        Settings.MaxRecentFiles = int.TryParse(MaxRecentBox.Text, out int max) ? Math.Clamp(max, 1, 200) : 20;
        Settings.RememberFilePosition = RememberPositionCheck.IsChecked == true;
        Settings.RememberMainPlaylist = RememberPlaylistCheck.IsChecked == true;
        Settings.RememberWindowPosition = RememberWindowCheck.IsChecked == true;
        Settings.RememberWindowSize = RememberWindowSizeCheck.IsChecked == true;
        Settings.AlwaysOnTop = AlwaysOnTopCheck.IsChecked == true;
        Settings.ShowOsd = ShowOsdCheck.IsChecked == true;
        Settings.ShowStatusBar = ShowStatusBarCheck.IsChecked == true;
        Settings.DoubleClickFullscreen = DoubleClickFullscreenCheck.IsChecked == true;
        Settings.ClickVideoToPause = ClickToPauseCheck.IsChecked == true;
        Settings.AutoplayNext = AutoplayNextCheck.IsChecked == true;
        Settings.ProcessPriorityAboveNormal = PriorityCheck.IsChecked == true;
        Settings.HardwareDecodingPreferred = HardwareDecodingCheck.IsChecked == true;
        Settings.VisualizerBackgroundEffects = VisualizerBackgroundCheck.IsChecked == true;
        Settings.OpenMediaInNewWindow = SelectedTag(OpenModeCombo, "Current") == "NewWindow";
        Settings.ReduceEffectsWhenMultipleMedia = ReduceEffectsMultiMediaCheck.IsChecked == true;
        Settings.ThemeId = SelectedTag(ThemeCombo, "orange");
        Settings.ThemeMode = SelectedTag(ThemeModeCombo, "Dark");
        Settings.MouseWheelAction = SelectedTag(MouseWheelCombo, "Volume");
        Settings.VideoSizingMode = SelectedTag(VideoSizingCombo, "Fit");
        // When the parse fails, the previous engine preference is kept; the same holds for the
        // visualizer style below.
        if (Enum.TryParse(SelectedTag(EngineOptionsCombo, "Auto"), out PlaybackEnginePreference engine)) Settings.PreferredPlaybackEngine = engine;
        if (Enum.TryParse(SelectedTag(VisualizerStyleCombo, "ClassicSpectrum"), out VisualizerStyle vizStyle)) Settings.VisualizerStyle = vizStyle;
        // Zero or negative means 0, and other values are clamped: "10" gives 15, "120" gives 60.
        Settings.VisualizerFps = int.TryParse(SelectedTag(VisualizerFpsCombo, "0"), out int fps) ? (fps <= 0 ? 0 : Math.Clamp(fps, 15, 60)) : 0;
        Settings.DefaultSpeed = double.TryParse(SelectedTag(DefaultSpeedCombo, "1"), NumberStyles.Float, CultureInfo.InvariantCulture, out double speed) ? speed : 1;
        Settings.SeekStepSeconds = int.TryParse(SelectedTag(SeekStepCombo, "5"), out int step) ? Math.Clamp(step, 1, 60) : 5;
        Settings.Subtitle.FontFamily = (SubtitleFontOption.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Times New Roman";
        // The size is clamped to 16–60: "10" gives 16, and text that is not a number gives 28.
        Settings.Subtitle.FontSize = int.TryParse(SubtitleSizeOption.Text, out int subSize) ? Math.Clamp(subSize, 16, 60) : 28;
        // Milliseconds are clamped to ±60000, then stored as microseconds: "-90000" gives
        // -60000000, and text that is not a number gives 0.
        Settings.Subtitle.DelayMicroseconds = long.TryParse(SubtitleDelayOption.Text, out long delay) ? Math.Clamp(delay, -60000, 60000) * 1000 : 0;
        Settings.Subtitle.Bold = SubtitleBoldCheck.IsChecked == true;
        Settings.Subtitle.Italic = SubtitleItalicCheck.IsChecked == true;
        Settings.Subtitle.OutlineEnabled = SubtitleOutlineCheck.IsChecked == true;
        Settings.Subtitle.VerticalAlignment = SelectedTag(SubtitleVerticalCombo, "Bottom");
        // Closes the dialog with true, so the Closing handler keeps the previewed theme.
        DialogResult = true;
    }

    /// <summary>
    /// Restores the recorded theme before closing; the Closing handler applies it again because the
    /// result is not true.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) { _themeService.ApplyTheme(_originalTheme, _originalCustom, _originalMode, WpfApplication.Current.Resources); DialogResult = false; }
}
