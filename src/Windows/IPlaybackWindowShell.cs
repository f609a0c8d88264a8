/*
 * Defines what a playback host window exposes: its WPF window and session, and entering or leaving
 * a minimal arranged layout restored from a captured snapshot.
 */
using System.Windows;
using SELVEZO.MediaStudio.Models;

namespace SELVEZO.MediaStudio.Windows;

/// <summary>
/// Host window abstraction for a playback window.
/// </summary>
public interface IPlaybackWindowShell
{
    Window Window { get; }
    PlaybackSession Session { get; }
    bool IsArrangedMinimal { get; }

    ArrangedWindowSnapshot CaptureArrangeSnapshot();
    void EnterArrangedMinimal(Rect bounds);
    void ExitArrangedMinimal(ArrangedWindowSnapshot snapshot);
    void ActivateWindow();
}
