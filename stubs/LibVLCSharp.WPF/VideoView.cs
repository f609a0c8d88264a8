// Stand-in for the LibVLCSharp.WPF package, which the registry does not serve. A small WPF
// control that draws its LibVLC MediaPlayer's video into a bitmap through LibVLC's video
// callbacks, so WPF elements laid over it (overlays, hints, the audio view) stay visible and
// take the mouse.
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using LibVLCSharp.Shared;
using PixelFormats = System.Windows.Media.PixelFormats;
using Stretch = System.Windows.Media.Stretch;

namespace LibVLCSharp.WPF;

public class VideoView : Image
{
    private readonly object _frameGate = new();
    private readonly MediaPlayer.LibVLCVideoFormatCb _format;
    private readonly MediaPlayer.LibVLCVideoCleanupCb _cleanup;
    private readonly MediaPlayer.LibVLCVideoLockCb _lock;
    private readonly MediaPlayer.LibVLCVideoDisplayCb _display;
    private MediaPlayer? _mediaPlayer;
    private WriteableBitmap? _bitmap;
    private byte[]? _frame;
    private GCHandle _frameHandle;
    private int _width, _height;
    private double _shapeWidth, _shapeHeight;
    private bool _renderPending;

    public VideoView()
    {
        Stretch = Stretch.Uniform;
        _format = Format;
        _cleanup = Cleanup;
        _lock = Lock;
        _display = Display;
    }

    /// <summary>The player drawing into this view; set it before the player starts a video.</summary>
    public MediaPlayer? MediaPlayer
    {
        get => _mediaPlayer;
        set
        {
            if (ReferenceEquals(_mediaPlayer, value)) return;
            _mediaPlayer = value;
            if (value is null) return;
            value.SetVideoFormatCallbacks(_format, _cleanup);
            value.SetVideoCallbacks(_lock, null, _display);
        }
    }

    // Called by LibVLC when a video starts: frames come as 32-bit BGRX at the source size.
    private uint Format(ref IntPtr opaque, IntPtr chroma, ref uint width, ref uint height, ref uint pitches, ref uint lines)
    {
        Marshal.Copy("RV32"u8.ToArray(), 0, chroma, 4);
        pitches = width * 4;
        lines = height;
        lock (_frameGate)
        {
            FreeFrame();
            _width = (int)width;
            _height = (int)height;
            _shapeWidth = 0;
            _frame = new byte[pitches * lines];
            _frameHandle = GCHandle.Alloc(_frame, GCHandleType.Pinned);
        }
        return 1;
    }

    private void Cleanup(ref IntPtr opaque)
    {
        lock (_frameGate) FreeFrame();
    }

    private IntPtr Lock(IntPtr opaque, IntPtr planes)
    {
        lock (_frameGate)
        {
            if (_frame is not null) Marshal.WriteIntPtr(planes, _frameHandle.AddrOfPinnedObject());
        }
        return IntPtr.Zero;
    }

    // Copies on the UI thread without blocking LibVLC, at most one copy waiting at a time.
    private void Display(IntPtr opaque, IntPtr picture)
    {
        lock (_frameGate)
        {
            if (_renderPending) return;
            _renderPending = true;
        }
        Dispatcher.BeginInvoke(Render);
    }

    private void Render()
    {
        // Frames may be padded, with the picture stretched to fill them, and their pixels are
        // square: the video track's display shape is what is shown. It is known once the track's
        // first picture is decoded, and kept until the next format.
        if (_shapeWidth <= 0) (_shapeWidth, _shapeHeight) = TrackShape();
        lock (_frameGate)
        {
            _renderPending = false;
            if (_frame is null) return;
            // Frames come at their decoded size; the player's aspect ratio ("16:9"), when set, or
            // else the track's shape, is shown through the pixels' width.
            var (ax, ay) = _shapeWidth > 0 ? (_shapeWidth, _shapeHeight) : (_width, _height);
            if (_mediaPlayer?.AspectRatio?.Split(':') is [var x, var y] && double.TryParse(x, CultureInfo.InvariantCulture, out var px)
                && double.TryParse(y, CultureInfo.InvariantCulture, out var py) && px > 0 && py > 0)
                (ax, ay) = (px, py);
            var dpiX = 96.0 * _width * ay / (_height * ax);
            if (_bitmap is null || _bitmap.PixelWidth != _width || _bitmap.PixelHeight != _height || _bitmap.DpiX != dpiX)
                Source = _bitmap = new WriteableBitmap(_width, _height, dpiX, 96, PixelFormats.Bgr32, null);
            _bitmap.WritePixels(new Int32Rect(0, 0, _width, _height), _frame, _width * 4, 0);
        }
    }

    private (double Width, double Height) TrackShape()
    {
        using var media = _mediaPlayer?.Media;
        var video = media?.Tracks.FirstOrDefault(t => t.TrackType == TrackType.Video).Data.Video;
        return video is { Width: > 0, Height: > 0 } v ? (v.Width * (double)Math.Max(1u, v.SarNum), v.Height * (double)Math.Max(1u, v.SarDen)) : (0, 0);
    }

    private void FreeFrame()
    {
        if (_frameHandle.IsAllocated) _frameHandle.Free();
        _frame = null;
    }
}
