using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace SELVEZO.MediaStudio.Services;

/// <summary>Bounds and work area of one monitor, in WPF units (DIPs).</summary>
public sealed record MonitorMetrics(Rect Bounds, Rect WorkArea);

/// <summary>Finds the monitor that holds a window and reports its areas in WPF units.</summary>
public sealed class MonitorService
{
    public MonitorMetrics GetMonitorMetrics(Window window)
    {
        // A window without a handle yet gets the primary monitor.
        var screen = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(window).Handle);
        // Screen reports device pixels; the window's own DPI converts them to WPF units.
        var dpi = VisualTreeHelper.GetDpi(window);
        return new MonitorMetrics(ToDips(screen.Bounds, dpi), ToDips(screen.WorkingArea, dpi));
    }

    public Rect GetMonitorBounds(Window window) => GetMonitorMetrics(window).Bounds;

    private static Rect ToDips(System.Drawing.Rectangle pixels, DpiScale dpi) =>
        new(pixels.X / dpi.DpiScaleX, pixels.Y / dpi.DpiScaleY, pixels.Width / dpi.DpiScaleX, pixels.Height / dpi.DpiScaleY);
}
