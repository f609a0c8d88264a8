// Stand-in for the DirectShowLib package, which the registry does not serve. DirectShow is a
// Windows host that is not rebuilt here: this holds only the members that
// Playback/DirectShowPlaybackEngine.cs calls, and the filter graph renders nothing. RenderFile
// reports failure, so the engine's Open returns false and playback stays on LibVLC.
using System.Runtime.InteropServices;

namespace DirectShowLib;

public enum AMSeekingSeekingFlags
{
    NoPositioning = 0x00,
    AbsolutePositioning = 0x01,
}

[Flags]
public enum WindowStyle
{
    ClipChildren = 0x02000000,
    ClipSiblings = 0x04000000,
    Child = 0x40000000,
}

public enum OABool
{
    False = 0,
    True = -1,
}

public sealed class DsLong
{
    private readonly long _value;

    public DsLong(long value) => _value = value;

    public static DsLong FromInt64(long value) => new(value);

    public long ToInt64() => _value;
}

public static class DsError
{
    public static void ThrowExceptionForHR(int hr)
    {
        if (hr < 0) Marshal.ThrowExceptionForHR(hr);
    }
}

public interface IGraphBuilder
{
    int RenderFile(string file, string? playList);
}

public interface IMediaControl
{
    int Run();
    int Pause();
    int Stop();
}

public interface IMediaSeeking
{
    int GetCurrentPosition(out long current);
    int SetPositions(DsLong? current, AMSeekingSeekingFlags currentFlags, DsLong? stop, AMSeekingSeekingFlags stopFlags);
    int GetDuration(out long duration);
    int SetRate(double rate);
}

public interface IBasicAudio
{
    int get_Volume(out int volume);
    int put_Volume(int volume);
}

public interface IVideoWindow
{
    int put_Owner(IntPtr owner);
    int put_MessageDrain(IntPtr drain);
    int put_WindowStyle(WindowStyle style);
    int SetWindowPosition(int left, int top, int width, int height);
    int put_Visible(OABool visible);
}

/// <summary>
/// A filter graph with no DirectShow behind it: it holds no media, so every call answers with
/// E_NOTIMPL (0x80004001) or an empty value.
/// </summary>
public sealed class FilterGraph : IGraphBuilder, IMediaControl, IMediaSeeking, IBasicAudio, IVideoWindow
{
    private const int NotImplemented = unchecked((int)0x80004001);

    public int RenderFile(string file, string? playList) => NotImplemented;
    public int Run() => NotImplemented;
    public int Pause() => NotImplemented;
    public int Stop() => NotImplemented;

    public int GetCurrentPosition(out long current)
    {
        current = 0;
        return NotImplemented;
    }

    public int SetPositions(DsLong? current, AMSeekingSeekingFlags currentFlags, DsLong? stop, AMSeekingSeekingFlags stopFlags) => NotImplemented;

    public int GetDuration(out long duration)
    {
        duration = 0;
        return NotImplemented;
    }

    public int SetRate(double rate) => NotImplemented;

    public int get_Volume(out int volume)
    {
        volume = 0;
        return NotImplemented;
    }

    public int put_Volume(int volume) => NotImplemented;
    public int put_Owner(IntPtr owner) => NotImplemented;
    public int put_MessageDrain(IntPtr drain) => NotImplemented;
    public int put_WindowStyle(WindowStyle style) => NotImplemented;
    public int SetWindowPosition(int left, int top, int width, int height) => NotImplemented;
    public int put_Visible(OABool visible) => NotImplemented;
}
