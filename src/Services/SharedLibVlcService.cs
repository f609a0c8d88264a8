using LibVLCSharp.Shared;

namespace SELVEZO.MediaStudio.Services;

/// <summary>
/// One LibVLC for every playback window. A rotated or flipped picture needs an instance of its
/// own, since LibVLC 3 reads the transform filter only from instance options, never from media
/// options; those instances are shared as well.
/// </summary>
public sealed class SharedLibVlcService : IDisposable
{
    private readonly Dictionary<string, LibVLC> _transformed = new(StringComparer.Ordinal);

    public SharedLibVlcService(bool hardwareDecodingPreferred)
    {
        Core.Initialize();
        HardwareDecodingPreferred = hardwareDecodingPreferred;
        LibVLC = new LibVLC();
    }

    public LibVLC LibVLC { get; }

    /// <summary>Read by every open, so a change applies from the next media on.</summary>
    public bool HardwareDecodingPreferred { get; set; }

    /// <summary>Rebuilds LibVLC's plugin cache by starting one instance that rescans the plugins.</summary>
    public static void BuildPluginCache()
    {
        Core.Initialize();
        using var libVlc = new LibVLC("--reset-plugins-cache");
    }

    /// <summary>The instance whose players show the picture with this transform ("0" is none).</summary>
    internal LibVLC ForTransform(string transform)
    {
        if (transform == "0") return LibVLC;
        lock (_transformed)
        {
            if (!_transformed.TryGetValue(transform, out var libVlc))
                _transformed[transform] = libVlc = new LibVLC("--video-filter=transform", "--transform-type=" + transform);
            return libVlc;
        }
    }

    public void Dispose()
    {
        lock (_transformed)
        {
            foreach (var libVlc in _transformed.Values) libVlc.Dispose();
            _transformed.Clear();
        }
        LibVLC.Dispose();
    }
}
