using System;
using System.Windows;
using System.Windows.Media;

namespace SELVEZO.MediaStudio.Controls;

/// <summary>
/// Non-interactive visualizer surface that delegates its rendering to <see cref="Draw"/>.
/// </summary>
public sealed class VisualizerLayer : FrameworkElement
{
    /// <summary>
    /// Draw callback. Invoked on the WPF UI thread during <see cref="OnRender"/>.
    /// Receives the live <see cref="DrawingContext"/> and the current layer size.
    /// </summary>
    public Action<DrawingContext, Size>? Draw { get; set; }

    public VisualizerLayer()
    {
        // Purely a drawing surface: it never takes mouse input, so clicks reach whatever sits
        // beneath it.
        IsHitTestVisible = false;
        SnapsToDevicePixels = false;
    }

    protected override void OnRender(DrawingContext dc)
    {
        // WPF can render before layout has given the element a size; skipping keeps Draw from ever
        // seeing a zero or negative size.
        if (ActualWidth <= 0 || ActualHeight <= 0)
            return;
        Draw?.Invoke(dc, new Size(ActualWidth, ActualHeight));
    }
}
