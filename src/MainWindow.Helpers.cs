/*
 * Holds shared helpers for the main window: a looping animation factory, the format conversion
 * flow that runs FFmpeg behind a save dialog, and the constants and interop struct used elsewhere
 * in the class.
 */
using SELVEZO.MediaStudio.Services;

namespace SELVEZO.MediaStudio;

public partial class MainWindow
{
    private static readonly TimeSpan VideoOverlayIdle = TimeSpan.FromMilliseconds(2500);

    private static readonly string MediaFilter = Services.MediaFormats.OpenDialogFilter;

    internal static DoubleAnimation CreateLoopingAnimation(
        double from, double to, double seconds, bool reverse, double delay = 0)
    {
        // BeginTime delays only the first cycle. With reverse true and seconds 2, each pass from
        // `from` to `to` takes 2 s and is then played back over 2 s, without end.
        var a = new DoubleAnimation(from, to, TimeSpan.FromSeconds(seconds))
        {
            AutoReverse = reverse,
            RepeatBehavior = RepeatBehavior.Forever,
            BeginTime = TimeSpan.FromSeconds(delay),
            EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
        };
        // Capping at 30 fps keeps these endless animations from rendering at the full display
        // rate.
        return a.WithFrameRate(30);
    }

    /// <summary>
    /// The method stops with a message before showing the dialog if no file is open or FFmpeg is
    /// unavailable. The default name keeps the source stem, so "clip.mp4" with ext ".mkv" gives
    /// "clip.mkv".
    /// </summary>
    private async Task ConvertFormatAsync(string filter, string ext)
    {
        if (_currentFile == null)
        { MessageBox.Show(this, "Hãy mở file cần convert trước."); return; }
        if (!_ffmpeg.IsAvailable)
        { MessageBox.Show(this, "Chưa có FFmpeg. Chạy BUILD_SETUP.cmd."); return; }
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = filter,
            FileName = Path.GetFileNameWithoutExtension(_currentFile) + ext,
        };
        if (dlg.ShowDialog() != true) return;
        // The preset is the selected combo item's text, or "High" when nothing is selected.
        var preset = (QualityCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "High";
        await RunBusyAsync("Đang chuyển đổi...",
            log => _ffmpeg.ConvertAsync(_currentFile, dlg.FileName, preset, log));
    }

    /// <summary>
    /// Sequential layout keeps X and Y in declared order as two 32-bit ints for marshalling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CursorPoint
    {
        public int X, Y;
    }
}
