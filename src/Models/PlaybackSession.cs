/*
 * Models a playback session as a mutable class that can be copied to and restored from an
 * immutable snapshot record. CaptureSnapshot and ApplySnapshot apply the same bounds: position is
 * at least zero, volume is clamped to 0–150, and a non-positive speed becomes 1.0. A round trip
 * therefore yields bounded values. EndAction pairs an action kind with an index.
 */
namespace SELVEZO.MediaStudio.Models;

/// <summary>
/// Index stays -1 unless PlayIndex supplies one.
/// </summary>
public readonly record struct EndAction(EndActionKind Kind, int Index = -1)
{
    public static EndAction Stop() => new(EndActionKind.Stop);
    public static EndAction ReplayCurrent() => new(EndActionKind.ReplayCurrent);
    public static EndAction PlayIndex(int index) => new(EndActionKind.PlayIndex, index);
}

public readonly record struct SessionWindowPlacement(
    double Left,
    double Top,
    double Width,
    double Height,
    bool Maximized,
    bool Topmost);

public sealed record PlaybackSessionSnapshot(
    Guid Id,
    string Source,
    long PositionMs,
    PlaybackRunState RunState,
    int Volume,
    bool IsMuted,
    double Speed,
    int? AudioTrackId,
    int? SubtitleTrackId,
    string VideoSizingMode,
    PlaybackHostKind Host,
    PlaybackHostKind OriginHost,
    SessionWindowPlacement? SecondaryPlacement,
    string? ErrorMessage,
    string? PlaylistContext,
    int PlaylistIndex);

public sealed class PlaybackSession
{
    public PlaybackSession(Guid id, string source, PlaybackHostKind host)
    {
        Id = id;
        Source = source;
        Host = host;
        // Host and OriginHost begin equal. Afterwards only their internal setters or ApplySnapshot
        // change them.
        OriginHost = host;
    }

    public Guid Id { get; }

    public string Source { get; set; }

    public long PositionMs { get; set; }

    public PlaybackRunState RunState { get; set; }

    public int Volume { get; set; } = 100;

    public bool IsMuted { get; set; }

    public double Speed { get; set; } = 1.0;

    public int? AudioTrackId { get; set; }

    public int? SubtitleTrackId { get; set; }

    public string VideoSizingMode { get; set; } = "Fit";

    public PlaybackHostKind Host { get; internal set; }

    public PlaybackHostKind OriginHost { get; internal set; }

    public SessionWindowPlacement? SecondaryPlacement { get; set; }

    public string? ErrorMessage { get; set; }

    public string? PlaylistContext { get; set; }

    /// <summary>
    /// Starts at -1, outside any valid list index.
    /// </summary>
    public int PlaylistIndex { get; set; } = -1;

    /// <summary>
    /// Values are bounded on the way out, so a PositionMs of -50, a Volume of 200 and a Speed of 0
    /// are captured as 0, 150 and 1.0.
    /// </summary>
    public PlaybackSessionSnapshot CaptureSnapshot() => new(
        Id,
        Source,
        Math.Max(0, PositionMs),
        RunState,
        Math.Clamp(Volume, 0, 150),
        IsMuted,
        Speed <= 0 ? 1.0 : Speed,
        AudioTrackId,
        SubtitleTrackId,
        VideoSizingMode,
        Host,
        OriginHost,
        SecondaryPlacement,
        ErrorMessage,
        PlaylistContext,
        PlaylistIndex);

    /// <summary>
    /// Id is not taken from the snapshot and keeps its constructor value. The same bounds as
    /// CaptureSnapshot keep out-of-range snapshot values from loading.
    /// </summary>
    public void ApplySnapshot(PlaybackSessionSnapshot snapshot)
    {
        Source = snapshot.Source;
        PositionMs = Math.Max(0, snapshot.PositionMs);
        RunState = snapshot.RunState;
        Volume = Math.Clamp(snapshot.Volume, 0, 150);
        IsMuted = snapshot.IsMuted;
        Speed = snapshot.Speed <= 0 ? 1.0 : snapshot.Speed;
        AudioTrackId = snapshot.AudioTrackId;
        SubtitleTrackId = snapshot.SubtitleTrackId;
        VideoSizingMode = snapshot.VideoSizingMode;
        Host = snapshot.Host;
        OriginHost = snapshot.OriginHost;
        SecondaryPlacement = snapshot.SecondaryPlacement;
        ErrorMessage = snapshot.ErrorMessage;
        PlaylistContext = snapshot.PlaylistContext;
        PlaylistIndex = snapshot.PlaylistIndex;
    }
}
