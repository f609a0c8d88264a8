/*
 * Starts the application in one of two ways. It can run a headless build of the VLC plugin cache
 * and exit. Otherwise it keeps a single running instance, removes legacy data, loads settings and
 * creates the shared services used by the main window and the playback windows. A second launch
 * forwards its file request to the primary instance. The primary sends both its own launch files
 * and forwarded requests to the playback window manager, and OnExit disposes the services in
 * reverse order of creation.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using SELVEZO.MediaStudio.Services;

namespace SELVEZO.MediaStudio
{
    internal static class AnimationExtensions
    {
        /// <summary>
        /// Sets the DesiredFrameRate attached property and returns the same timeline instance, so
        /// the call can be chained while building an animation.
        /// </summary>
        public static T WithFrameRate<T>(this T timeline, int fps) where T : Timeline
        {
            Timeline.SetDesiredFrameRate(timeline, fps);
            return timeline;
        }
    }

    public partial class App : System.Windows.Application
    {
        private SingleInstanceService? _singleInstance;

        public Models.AppSettings CurrentSettings { get; private set; } = new Models.AppSettings();
        public SharedLibVlcService SharedLibVlc { get; private set; } = null!;
        public PlaybackSessionManager PlaybackSessions { get; private set; } = null!;
        public PlaybackWindowManager PlaybackWindows { get; private set; } = null!;
        public AppSettingsService SettingsService { get; private set; } = null!;

        protected override void OnStartup(StartupEventArgs e)
        {
            // Both handlers are attached before anything else runs, so a failure later in start-up
            // still reaches the dispatcher handler.
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            base.OnStartup(e);

            // This headless mode exits before any window, single-instance check or settings work,
            // with exit code 0 on success and 2 if the cache build throws.
            if (e.Args.Contains("--selvezo-build-vlc-plugin-cache", StringComparer.OrdinalIgnoreCase))
            {
                int exitCode = 0;
                try { SharedLibVlcService.BuildPluginCache(); }
                catch { exitCode = 2; }
                Shutdown(exitCode);
                return;
            }

            Resources.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri("pack://application:,,,/Assets/Logo.xaml")
            });

            // The class handler fires for every Window that loads, including ones created later,
            // and themes its title bar from the dark or light state of the current resources.
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
                new RoutedEventHandler((s, _) =>
                    ThemeService.ApplyTitleBar((Window)s, ThemeService.IsDark(Resources))));

            _singleInstance = new SingleInstanceService();
            Models.LaunchRequest launch = Models.LaunchRequest.FromArgs(e.Args);
            // If another instance is primary, the launch request is forwarded with a three-second
            // timeout. If forwarding fails, the code waits 250 ms and tries once more to become
            // primary, because the earlier instance may have been exiting. If both fail, it warns
            // and exits with code 1.
            if (!_singleInstance.TryBecomePrimary())
            {
                using CancellationTokenSource cts = new(TimeSpan.FromSeconds(3));
                if (_singleInstance.ForwardAsync(launch, cts.Token).GetAwaiter().GetResult()) { Shutdown(0); return; }
                Thread.Sleep(250);
                if (!_singleInstance.TryBecomePrimary())
                {
                    MessageBox.Show("Không thể chuyển yêu cầu mở media sang SELVEZO Media Player đang chạy.",
                        "SELVEZO Media Player", MessageBoxButton.OK, MessageBoxImage.Warning);
                    Shutdown(1);
                    return;
                }
            }

            // Cleanup runs before any settings are read, and a failure stops start-up with exit
            // code 1.
            try { PrivacyCleanupService.RemoveLegacyMediaData(); }
            catch
            {
                MessageBox.Show("Không thể dọn dữ liệu SELVEZO cũ. Hãy đóng các bản SELVEZO khác và kiểm tra quyền truy cập thư mục dữ liệu ứng dụng.",
                    "SELVEZO Media Player");
                Shutdown(1);
                return;
            }

            SettingsService = new AppSettingsService();
            Models.AppSettings settings = SettingsService.Load();
            CurrentSettings = settings;
            // Saving straight after loading writes the current install generation to disk and
            // replaces a stale or deleted file with the loaded or default values.
            SettingsService.Save(settings);
            SharedLibVlc = new SharedLibVlcService(settings.HardwareDecodingPreferred);
            PlaybackSessions = new PlaybackSessionManager();
            PlaybackWindows = new PlaybackWindowManager(SharedLibVlc, PlaybackSessions, SettingsService);
            ShutdownMode = ShutdownMode.OnLastWindowClose;

            MainWindow window = new();
            MainWindow = window;
            // The main window is registered before the single-instance server starts, so forwarded
            // requests always find a manager with a window to target.
            PlaybackWindows.RegisterMain(window);
            window.Show();
            _singleInstance.StartServer(request => PlaybackWindows.OpenFilesAsync(request.Files, request.ForceNewWindow));
            // Launch files are opened through the same call that forwarded requests use, and the
            // call is started without being awaited.
            if (launch.Files.Count > 0)
                PlaybackWindows.OpenFilesAsync(launch.Files, launch.ForceNewWindow);
        }


        protected override void OnExit(ExitEventArgs e)
        {
            // Each dispose has its own try, so one failure does not skip the rest. The null checks
            // matter because early shutdown paths leave these properties unset.
            try { PlaybackWindows?.Dispose(); } catch { }
            try { PlaybackSessions?.Dispose(); } catch { }
            try { SharedLibVlc?.Dispose(); } catch { }
            try { _singleInstance?.Dispose(); } catch { }
            base.OnExit(e);
        }

        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show($"SELVEZO Media Player gặp lỗi và cần đóng.\nMã lỗi: {e.Exception.GetType().Name}\nKhông lưu nhật ký hoặc đường dẫn media.",
                "SELVEZO Media Player", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled stops the default WPF crash, and then the explicit
            // Shutdown(-1) ends the app. The message shows only the exception type name.
            e.Handled = true;
            Shutdown(-1);
        }
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) { }
    }
}
