/*
 * Holds a window's position, size, state, chrome and minimum size as one immutable record.
 */
using System.Windows;

namespace SELVEZO.MediaStudio.Models;

public sealed record ArrangedWindowSnapshot(
    double Left,
    double Top,
    double Width,
    double Height,
    WindowState WindowState,
    bool Topmost,
    WindowStyle WindowStyle,
    ResizeMode ResizeMode,
    bool WasVideoOnly,
    double MinWidth,
    double MinHeight);
