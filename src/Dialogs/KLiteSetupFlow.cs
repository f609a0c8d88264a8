/*
 * Walks the user through setting up the fallback codec pack, starting from the status last
 * detected. A usable status is only reported. Without automatic install, the user can open the
 * download page. Otherwise a Yes/No/Cancel prompt can run the winget install, after which the
 * status is detected again. Only that install path returns a new status object; every other branch
 * returns the one passed in, so callers can always replace their cached status with the result.
 */
using System.Windows;
using SELVEZO.MediaStudio.Services;

namespace SELVEZO.MediaStudio.Dialogs;

/// <summary>Quy trình cài K-Lite dùng chung cho Settings và lỗi phát: hỏi xác nhận → winget → nhận diện lại → thủ công.</summary>
public static class KLiteSetupFlow
{
    /// <summary>
    /// Two lines: whether the pack is installed, then OK or missing for each of the three LAV
    /// components.
    /// </summary>
    public static string Describe(KLiteStatus s) =>
        $"K-Lite Codec Pack: {(s.IsKLiteInstalled ? "đã cài" : "chưa cài")}\n"
        + $"LAV Splitter: {(s.HasLavSplitter ? "OK" : "thiếu")}   •   LAV Video: {(s.HasLavVideo ? "OK" : "thiếu")}   •   LAV Audio: {(s.HasLavAudio ? "OK" : "thiếu")}";

    /// <summary>Quy trình cài K-Lite chính thức (winget). VLC là engine mặc định — K-Lite chỉ là engine dự phòng.</summary>
    public static async Task<KLiteStatus> RunAsync(Window owner, KLiteStatus current)
    {
        // Used only after an install attempt, to read the status again.
        var detector = new KLiteDetectorService();
        var installer = new KLiteInstallService();
        // Nothing is installed or opened when the current status is already usable.
        if (current.IsUsable)
        {
            System.Windows.MessageBox.Show(owner, Describe(current) + "\n\nEngine dự phòng DirectShow/LAV đã sẵn sàng.", "Codec & tương thích", MessageBoxButton.OK, MessageBoxImage.Information);
            return current;
        }
        if (!installer.CanInstallAutomatically)
        {
            if (System.Windows.MessageBox.Show(
                    owner,
                    Describe(current) + "\n\nVLC tích hợp sẵn đã đọc được hầu hết định dạng. K-Lite (LAV Filters) là engine dự phòng cho file hiếm/khó.\n\nMáy chưa có winget nên không cài tự động được. Mở trang tải K-Lite Basic chính thức?",
                    "Cài codec K-Lite", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                installer.OpenOfficialDownloadPage();
            }
            return current;
        }
        var confirm = System.Windows.MessageBox.Show(
            owner,
            Describe(current) + "\n\nCài K-Lite Codec Pack Basic (LAV Splitter/Video/Audio) từ gói chính thức của CodecGuide qua winget?\n• Cần Internet (~25 MB), Windows sẽ hỏi quyền quản trị.\n• Bản Basic không cài thêm trình phát và không đổi liên kết file.\n\nYes: cài ngay   •   No: mở trang tải   •   Cancel: để sau",
            "Cài codec K-Lite", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        // No opens the download page. Cancel, or closing the box, is caught by the next check and
        // returns the status unchanged.
        if (confirm == MessageBoxResult.No)
        {
            installer.OpenOfficialDownloadPage();
            return current;
        }
        if (confirm != MessageBoxResult.Yes) return current;

        // The cursor is saved first so that the finally block restores it whether the install
        // succeeds or throws.
        var previous = owner.Cursor;
        int code;
        try
        {
            owner.Cursor = System.Windows.Input.Cursors.AppStarting;
            // The exit code is kept only for the message shown when detection still fails
            // afterwards.
            code = await installer.InstallWithWingetAsync();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(owner, "Không chạy được winget: " + ex.Message, "Cài codec K-Lite", MessageBoxButton.OK, MessageBoxImage.Warning);
            return current;
        }
        finally { owner.Cursor = previous; }
        // Success is judged by detecting again rather than by the exit code, so a finished run
        // that leaves filters missing still ends in a warning.
        var after = detector.Detect();
        System.Windows.MessageBox.Show(
            owner,
            (after.IsUsable
                ? "Đã cài xong codec. Engine LAV sẵn sàng (chọn Auto để tự dùng khi VLC không phát được)."
                : $"winget kết thúc (mã {code}) nhưng chưa phát hiện đủ LAV Filters. Bạn có thể cài thủ công từ trang chính thức.") + "\n\n" + Describe(after),
            "Cài codec K-Lite", MessageBoxButton.OK,
            after.IsUsable ? MessageBoxImage.Information : MessageBoxImage.Warning);
        return after;
    }
}
