// Stand-in for the LibVLCSharp.WPF package, which the registry does not serve. A small WPF
// control that gives its LibVLC MediaPlayer a native child window to draw the video into.
using System.Windows.Forms.Integration;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WPF;

public class VideoView : WindowsFormsHost
{
    private readonly System.Windows.Forms.Panel _surface = new() { BackColor = System.Drawing.Color.Black };
    private MediaPlayer? _mediaPlayer;

    public VideoView() => Child = _surface;

    /// <summary>The player drawing into this view; the one it replaces lets go of the window.</summary>
    public MediaPlayer? MediaPlayer
    {
        get => _mediaPlayer;
        set
        {
            if (ReferenceEquals(_mediaPlayer, value)) return;
            if (_mediaPlayer is not null) _mediaPlayer.Hwnd = IntPtr.Zero;
            _mediaPlayer = value;
            if (_mediaPlayer is not null) _mediaPlayer.Hwnd = _surface.Handle;
        }
    }
}
