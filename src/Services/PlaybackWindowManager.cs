/*
 * Opens and tracks the application's playback windows, one per session, and keeps this registry in
 * step with PlaybackSessionManager. OpenFilesAsync builds a media plan on a thread-pool thread,
 * then hands it to the UI dispatcher, where OpenPlanCore sends files, network streams and
 * subtitles to an existing window or to new secondary windows depending on the new-window setting
 * and the forceNewWindow flag. ArrangeWindows tiles visible windows across the work area of an
 * anchor window, adding placeholder windows to fill the grid, and RestoreArrangement undoes the
 * tiling from saved snapshots. Opening or unregistering a window refreshes every window's
 * visualizer budget, and Dispose restores the layout and closes every window except the main
 * session's.
 */
using System.Windows;
using SELVEZO.MediaStudio.Models;
using SELVEZO.MediaStudio.Windows;

namespace SELVEZO.MediaStudio.Services;

/// <summary>Quản lý vòng đời cửa sổ playback phụ và dispose nhóm khi đóng app.</summary>
public sealed class PlaybackWindowManager : IDisposable
{
    private readonly SharedLibVlcService _libVlc;
    private readonly PlaybackSessionManager _sessions;
    private readonly AppSettingsService _settingsService;
    /// <summary>
    /// The window that acts as main; Unregister replaces it when that window's session goes away.
    /// </summary>
    private MainWindow? _main;
    private bool _disposed;
    private readonly MonitorService _monitor = new();
    private readonly DesktopWindowTilingService _tiling = new();
    /// <summary>
    /// Maps each session id to its window, including the main window added by RegisterMain.
    /// </summary>
    private readonly Dictionary<Guid, IPlaybackWindowShell> _windows = new();
    /// <summary>
    /// Each tiled window with the snapshot taken before tiling; _arrangePlaceholders marks windows
    /// created only to fill the grid so they can be closed on restore.
    /// </summary>
    private readonly Dictionary<Guid, (IPlaybackWindowShell Window, ArrangedWindowSnapshot Snapshot)> _arranged = new();
    private readonly HashSet<Guid> _arrangePlaceholders = new();

    public PlaybackWindowManager(SharedLibVlcService libVlc, PlaybackSessionManager sessions, AppSettingsService settingsService)
    {
        _libVlc = libVlc;
        _sessions = sessions;
        _settingsService = settingsService;
    }

    /// <summary>
    /// Returns a new list, so callers can iterate it while windows open or close.
    /// </summary>
    public IReadOnlyList<IPlaybackWindowShell> OpenWindows => _windows.Values.ToList();

    public void RegisterMain(MainWindow main) { _main = main; _windows[main.Session.Id] = main; }

    public async Task<bool> OpenFilesAsync(
        IEnumerable<string> files,
        bool forceNewWindow = false,
        MainWindow? target = null,
        bool keepUnknownFiles = true)
    {
        // The input is materialized once so the background planner works on a fixed array.
        var inputs = files.ToArray();
        var dispatcher = System.Windows.Application.Current.Dispatcher;

        MediaOpenPlan plan;
        try
        {
            // After ConfigureAwait(false) the method goes on off the UI thread, so all window work
            // is marshalled through the dispatcher captured above.
            plan = await Task.Run(() => MediaOpenPlanner.Plan(inputs, keepUnknownFiles)).ConfigureAwait(false);
            if (plan.IsEmpty) return false;

            await dispatcher.InvokeAsync(() => OpenPlanCore(plan, forceNewWindow, target));
            return true;
        }
        catch (ObjectDisposedException)
        {
            // An ObjectDisposedException, such as OpenFilesCore throws after Dispose, returns
            // false without showing a message.
            return false;
        }
        catch (Exception ex)
        {
            // The warning box is queued on the dispatcher without being awaited, so false is
            // returned at once.
            dispatcher.InvokeAsync(() => System.Windows.MessageBox.Show(
                "Không mở được media: " + ex.Message,
                "SELVEZO Media Player",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning));
            return false;
        }
    }

    private void OpenPlanCore(MediaOpenPlan plan, bool forceNewWindow, MainWindow? target)
    {
        if (_disposed) return;

        // With no explicit target the active window is preferred, then the main window; target can
        // still be null when neither exists.
        target ??= _windows.Values.OfType<MainWindow>().FirstOrDefault(w => w.IsActive) ?? _main;
        MainWindow? lastWindow = null;

        if (plan.Files.Count > 0)
        {
            // Files take priority: network streams in the same plan are skipped, and the user is
            // only told how many.
            lastWindow = OpenFilesCore(plan.Files, forceNewWindow, target, plan.FromCollection);
            if (plan.Streams.Count > 0)
            {
                RunWhenLoaded(lastWindow, window =>
                    window.NotifyFromWindowManager($"Bỏ qua {plan.Streams.Count} luồng mạng trong playlist (mở bằng Ctrl+N)"));
            }
        }
        else if (plan.Streams.Count > 0)
        {
            // A plan with only streams opens just the first one, in a new secondary window when
            // forced or when there is no target; with several streams the user sees that stream 1
            // of N is playing.
            lastWindow = forceNewWindow || target is null
                ? OpenSecondary(createdForArrangement: false)
                : target;
            RunWhenLoaded(lastWindow, window =>
            {
                window.OpenStreamFromWindowManager(plan.Streams[0]);
                if (plan.Streams.Count > 1)
                {
                    window.NotifyFromWindowManager($"Đang mở luồng 1/{plan.Streams.Count}");
                }
            });
            lastWindow.ActivateWindow();
        }
        else
        {
            // A plan with only subtitles reuses the target, so the subtitle goes to the current
            // window.
            lastWindow = target;
        }

        // Only the first subtitle is applied, and only if the window has media by the time it has
        // loaded.
        if (plan.Subtitles.Count > 0 && lastWindow is not null)
        {
            RunWhenLoaded(lastWindow, window =>
            {
                if (window.HasMedia)
                {
                    window.LoadSubtitleFromWindowManager(plan.Subtitles[0]);
                }
            });
        }
    }

    /// <summary>
    /// Runs the action at once for a loaded window, otherwise defers it to the Loaded event.
    /// </summary>
    private static void RunWhenLoaded(MainWindow window, Action<MainWindow> action)
    {
        if (window is null) return;
        if (window.IsLoaded) { action(window); return; }
        window.Loaded += (_, _) => action(window);
    }

    private MainWindow OpenFilesCore(IReadOnlyList<string> files, bool forceNewWindow, MainWindow? target, bool fromCollection)
    {
        ThrowIfDisposed();
        // The OpenMediaInNewWindow setting is read again on every call.
        var setting = _settingsService.Load().OpenMediaInNewWindow;

        target ??= _windows.Values.OfType<MainWindow>().FirstOrDefault(w => w.IsActive) ?? _main;

        // Trong trạng thái tile minimal, mở file mới phải thay item đang chiếm cửa sổ đó.
        // Không thay vị trí bằng cửa sổ mới để tránh phá bố cục rồi bắt user sắp lại.
        if (!forceNewWindow && target?.IsArrangedMinimal == true)
        {
            target.AddFilesToQueueFromManager(files);
            target.OpenMediaFromWindowManager(files[0], restart: false);
            return target;
        }

        // Yêu cầu đặc biệt: mở Playlist phải bắt đầu bài đầu và tạo cửa sổ mới nếu được.
        if (fromCollection && (forceNewWindow || (setting && target?.HasMedia == true)))
        {
            // A playlist goes to one new window when forced, or when the setting is on and the
            // target is already playing media.
            return OpenQueueInNewWindow(files);
        }

        if (forceNewWindow)
        {
            // A forced open gives each file its own secondary window and returns the first of
            // them.
            MainWindow? first = null;
            foreach (var file in files)
            {
                var w = OpenSecondary(file);
                first ??= w;
            }
            return first!;
        }

        // Mặc định: thay bài trong cửa sổ hiện tại. Multi-select vẫn giữ thuật toán cũ.
        if (!setting && target is not null)
        {
            target.AddFilesToQueueFromManager(files);
            target.OpenMediaFromWindowManager(files[0], restart: false);
            target.ActivateWindow();
            return target;
        }

        // With the setting on, an idle target takes the first file and every other file gets a new
        // window; e.g. three files with an idle target put file 1 in the target and files 2 and 3
        // in new windows, and the target is returned.
        var index = 0;
        MainWindow? last = null;
        if (target is not null && !target.HasMedia)
        {
            target.AddFilesToQueueFromManager([files[0]]);
            target.OpenMediaFromWindowManager(files[0], restart: false);
            target.ActivateWindow();
            last = target;
            index = 1;
        }

        for (; index < files.Count; index++)
        {
            var w = OpenSecondary(files[index]);
            last ??= w;
        }
        return last!;
    }

    private MainWindow OpenQueueInNewWindow(IReadOnlyList<string> files)
    {
        // The playlist is queued once the window has loaded, so playback starts at its first file.
        var window = OpenSecondary();
        window.Loaded += (_, _) =>
        {
            window.AddFilesToQueueFromManager(files);
            window.OpenMediaFromWindowManager(files[0], restart: false);
        };
        return window;
    }
    /// <summary>
    /// Registers the new session and window before showing it; a given file is opened with restart
    /// set only after the window has loaded.
    /// </summary>
    public MainWindow OpenSecondary(string? file = null, bool createdForArrangement = false)
    {
        ThrowIfDisposed();
        var session = _sessions.CreateSecondary(file);
        var window = new MainWindow(session);
        _windows[session.Id] = window;
        if (createdForArrangement) _arrangePlaceholders.Add(session.Id);

        if (file is not null)
        {
            window.Loaded += (_, _) => window.OpenMediaFromWindowManager(file, restart: true);
        }
        window.Show();
        RefreshVisualizerBudgets();
        return window;
    }

    public void Unregister(Guid sessionId)
    {
        _arrangePlaceholders.Remove(sessionId);
        _arranged.Remove(sessionId);
        _windows.Remove(sessionId);
        // When the main window goes, the first remaining MainWindow becomes main, both here and as
        // the WPF application's MainWindow; with none left, _main becomes null.
        if (_main is not null && _main.Session.Id == sessionId)
        {
            _main = _windows.Values.OfType<MainWindow>().FirstOrDefault();
            if (_main is not null)
            {
                System.Windows.Application.Current.MainWindow = _main;
            }
        }

        // The session is removed as well, so the session list matches the window registry.
        _sessions.Remove(sessionId);
        RefreshVisualizerBudgets();
    }

    private void RefreshVisualizerBudgets()
    {
        foreach (var window in _windows.Values.OfType<MainWindow>())
        {
            window.ApplyVisualizerBudget();
        }
    }

    public void ArrangeWindows(int capacity)
    {
        // Only 2, 4, 6 or 8 tiles are accepted; any other value does nothing.
        if (capacity is not 2 and not 4 and not 6 and not 8) return;
        // Any earlier layout is undone first, so each snapshot captures the window's untiled
        // bounds.
        RestoreArrangement();
        // Windows with a source come first and, among equals, the main session; e.g. capacity 4
        // with three visible windows takes all three and opens one placeholder window.
        var windows = _windows.Values.Where(w => w.Window.IsVisible)
            .OrderBy(w => string.IsNullOrWhiteSpace(w.Session.Source) ? 1 : 0)
            .ThenBy(w => w.Session.Id == _sessions.MainSession.Id ? 0 : 1)
            .Take(capacity).ToList();
        while (windows.Count < capacity) windows.Add(OpenSecondary(createdForArrangement: true));
        // The tiling area comes from the main window when it is visible, otherwise from the first
        // chosen window.
        var anchor = _main?.IsVisible == true ? _main : windows[0].Window;
        var area = _monitor.GetMonitorMetrics(anchor).WorkArea;
        var rects = _tiling.Calculate(area, capacity);
        for (var i = 0; i < windows.Count; i++)
        {
            var window = windows[i];
            // The snapshot is taken before EnterArrangedMinimal changes the window's bounds.
            var snap = window.CaptureArrangeSnapshot();
            _arranged[window.Session.Id] = (window, snap);
            var rect = rects[i];
            window.EnterArrangedMinimal(new Rect(rect.Left, rect.Top, rect.Width, rect.Height));
        }
    }

    public void RestoreArrangement()
    {
        // The entries are copied and the dictionary cleared before the loop, so closing a
        // placeholder, which may unregister it, does not change the collection being iterated.
        var snapshot = _arranged.Values.ToList();
        _arranged.Clear();
        foreach (var item in snapshot)
        {
            if (item.Window.Window.IsVisible) item.Window.ExitArrangedMinimal(item.Snapshot);
            // A placeholder is closed only while it still has no media; one the user has filled
            // stays open.
            if (_arrangePlaceholders.Remove(item.Window.Session.Id)
                && item.Window is MainWindow { HasMedia: false } main)
            {
                main.Close();
            }
        }
    }
    public void ExitArrangementFor(Guid sessionId) => RestoreArrangement();

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        RestoreArrangement();

        // The main session's window is left open, and an exception from Close is swallowed so the
        // remaining windows still get closed.
        foreach (var w in _windows.Values.Where(w => w.Session.Id != _sessions.MainSession.Id).ToList())
        {
            try { w.Window.Close(); } catch { }
        }
        _windows.Clear();
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }
}
