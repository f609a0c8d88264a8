using LibVLCSharp.Shared;

namespace SELVEZO.MediaStudio.Services;

/// <summary>
/// One LibVLC for every playback window. A rotated or flipped picture, a deinterlace choice or a
/// subtitle style needs an instance of its own, since LibVLC 3 reads the transform filter, the
/// deinterlacer and the subtitle renderer only from instance options, never from media options;
/// those instances are shared as well.
/// </summary>
public sealed class SharedLibVlcService : IDisposable
{
    private readonly Dictionary<string, LibVLC> _instances = new(StringComparer.Ordinal);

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

    /// <summary>The instance made with these options; the same options share one, and none is LibVLC.</summary>
    internal LibVLC ForOptions(IReadOnlyList<string> options)
    {
        if (options.Count == 0) return LibVLC;
        lock (_instances)
        {
            var key = string.Join("\n", options);
            if (!_instances.TryGetValue(key, out var libVlc))
                _instances[key] = libVlc = new LibVLC(options.ToArray());
            return libVlc;
        }
    }

    public void Dispose()
    {
        lock (_instances)
        {
            foreach (var libVlc in _instances.Values) libVlc.Dispose();
            _instances.Clear();
        }
        LibVLC.Dispose();
    }
}
