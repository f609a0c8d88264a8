using LibVLCSharp.Shared;
using SELVEZO.MediaStudio.Models;

namespace SELVEZO.MediaStudio.Services;

/// <summary>
/// The LibVLC player of one playback session. Its events are raised on LibVLC's threads, and the
/// session's position and run state follow the player.
/// </summary>
public sealed class SessionPlayerHost : IDisposable
{
    private readonly SharedLibVlcService _libVlc;
    private readonly PlaybackSession _session;
    private readonly Func<SubtitleSettings>? _subtitleStyle;
    private readonly object _gate = new();
    private bool _disposed;
    private LibVLC _playerLibVlc;
    private Media? _media;
    // Volume and mute wait for the audio output, which starts with its own volume once the audio
    // plays.
    private PlaybackSessionSnapshot? _pendingAudio;
    // The position and tracks wait for the media to start: a :start-time option would apply again
    // whenever the stopped player plays. A Play after Stop starts a new input with its own default
    // tracks, so a Stop arms the session's tracks again, from the start.
    private PlaybackSessionSnapshot? _pendingStart;

    /// <param name="subtitleStyle">The subtitle style, read at every Open.</param>
    public SessionPlayerHost(SharedLibVlcService libVlc, PlaybackSession session, Func<SubtitleSettings>? subtitleStyle = null)
    {
        _libVlc = libVlc;
        _session = session;
        _subtitleStyle = subtitleStyle;
        _playerLibVlc = libVlc.LibVLC;
        MediaPlayer = CreatePlayer(_playerLibVlc);
    }

    public MediaPlayer MediaPlayer { get; private set; }

    /// <summary>"0", "90", "180", "270", "hflip" or "vflip"; takes effect at the next Open.</summary>
    public string Transform { get; set; } = "0";

    /// <summary>"auto" (LibVLC's own choice), "off" or a deinterlace mode; takes effect at the next Open.</summary>
    public string Deinterlace { get; set; } = "auto";

    /// <summary>Raised when a new player takes over, so the window attaches its video view to it.</summary>
    public event EventHandler? MediaPlayerReplaced;
    public event EventHandler<MediaPlayerTimeChangedEventArgs>? TimeChanged;
    public event EventHandler<MediaPlayerLengthChangedEventArgs>? LengthChanged;
    public event EventHandler? Playing;
    public event EventHandler? Paused;
    public event EventHandler? Stopped;
    public event EventHandler? EndReached;
    public event EventHandler? Failed;
    /// <summary>The player's mute changed from outside the app; the session's IsMuted already follows.</summary>
    public event EventHandler? ExternalMuteChanged;

    /// <summary>
    /// Opens a file path or a URL (dvd:/// and bluray:/// included) with the snapshot's position,
    /// volume, mute, speed, paused start and tracks, and plays it.
    /// </summary>
    public void Open(string source, PlaybackSessionSnapshot snapshot, Action<Media>? configureMedia)
    {
        MediaPlayer.Stop();
        // The transform filter, the deinterlace choice and the subtitle style live in the LibVLC
        // instance, so a different one needs a player of the matching instance.
        var options = Transform == "0" ? new List<string>() : ["--video-filter=transform", "--transform-type=" + Transform];
        if (Deinterlace != "auto")
            options.AddRange(Deinterlace == "off" ? ["--deinterlace=0"] : ["--deinterlace=1", "--deinterlace-mode=" + Deinterlace]);
        if (_subtitleStyle is not null) options.AddRange(SubtitleService.StyleOptions(_subtitleStyle()));
        var libVlc = _libVlc.ForOptions(options);
        if (!ReferenceEquals(libVlc, _playerLibVlc))
        {
            MediaPlayer old;
            lock (_gate)
            {
                old = MediaPlayer;
                _playerLibVlc = libVlc;
                MediaPlayer = CreatePlayer(libVlc);
            }
            MediaPlayerReplaced?.Invoke(this, EventArgs.Empty);
            old.Dispose();
        }
        _media?.Dispose();
        _media = null;
        try
        {
            var isUrl = Uri.TryCreate(source, UriKind.Absolute, out var uri) && !uri.IsFile;
            if (!isUrl && !File.Exists(source))
            {
                OnFailed();
                return;
            }
            _media = new Media(libVlc, source, isUrl ? FromType.FromLocation : FromType.FromPath);
            // Hardware decoding only without a transform: the filter needs the picture in memory.
            _media.AddOption(_libVlc.HardwareDecodingPreferred && Transform == "0" ? ":avcodec-hw=any" : ":avcodec-hw=none");
            if (snapshot.RunState == PlaybackRunState.Paused)
                _media.AddOption(":start-paused");
            configureMedia?.Invoke(_media);

            MediaPlayer.Media = _media;
            MediaPlayer.SetRate((float)snapshot.Speed);
            _session.IsMuted = snapshot.IsMuted;
            _pendingAudio = snapshot;
            _pendingStart = snapshot;
            if (!MediaPlayer.Play()) OnFailed();
            // The input has read :start-paused; a later option overrides it, so only this first
            // start is paused and a Play after Stop plays.
            else if (snapshot.RunState == PlaybackRunState.Paused) _media.AddOption(":no-start-paused");
        }
        catch (Exception)
        {
            OnFailed();
        }
    }

    private MediaPlayer CreatePlayer(LibVLC libVlc)
    {
        var player = new MediaPlayer(libVlc);
        player.TimeChanged += (_, e) =>
        {
            _session.PositionMs = e.Time;
            ApplyAudioLater(player);
            TimeChanged?.Invoke(this, e);
        };
        player.LengthChanged += (_, e) => LengthChanged?.Invoke(this, e);
        player.Playing += (_, _) =>
        {
            _session.RunState = PlaybackRunState.Playing;
            ApplyStart(player, paused: false);
            Playing?.Invoke(this, EventArgs.Empty);
        };
        player.Paused += (_, _) =>
        {
            _session.RunState = PlaybackRunState.Paused;
            ApplyStart(player, paused: true);
            Paused?.Invoke(this, EventArgs.Empty);
        };
        player.Stopped += (_, _) =>
        {
            _session.RunState = PlaybackRunState.Stopped;
            // Open's own Stop comes first, and its snapshot then takes the place of this one.
            _pendingStart = _session.CaptureSnapshot() with { PositionMs = 0 };
            Stopped?.Invoke(this, EventArgs.Empty);
        };
        player.EndReached += (_, _) =>
        {
            _session.RunState = PlaybackRunState.Stopped;
            EndReached?.Invoke(this, EventArgs.Empty);
        };
        player.EncounteredError += (_, _) => OnFailed();
        player.VolumeChanged += (_, _) => ApplyAudioLater(player);
        player.Muted += (_, _) => OnMuteChanged(true);
        player.Unmuted += (_, _) => OnMuteChanged(false);
        return player;
    }

    /// <summary>
    /// The audio output reports its volume before the player can reach it, so the playing time
    /// tries again.
    /// </summary>
    private void ApplyAudioLater(MediaPlayer player)
    {
        if (_pendingAudio is null) return;
        Later(player, () =>
        {
            // A volume of -1 means there is no audio output yet.
            if (player.Volume < 0 || Interlocked.Exchange(ref _pendingAudio, null) is not { } audio) return;
            player.Volume = audio.Volume;
            player.Mute = _session.IsMuted;
        });
    }

    private void ApplyStart(MediaPlayer player, bool paused)
    {
        if (_pendingStart is not { } start || (start.RunState == PlaybackRunState.Paused) != paused
            || Interlocked.CompareExchange(ref _pendingStart, null, start) != start) return;
        Later(player, () =>
        {
            if (start.PositionMs > 0) player.Time = start.PositionMs;
            if (start.AudioTrackId is { } audioTrack) player.SetAudioTrack(audioTrack);
            if (start.SubtitleTrackId is { } spu) player.SetSpu(spu);
        });
    }

    /// <summary>
    /// Runs player calls made for a LibVLC event, which must not call LibVLC back from inside,
    /// unless the player has been replaced or disposed meanwhile.
    /// </summary>
    private void Later(MediaPlayer player, Action action) => ThreadPool.QueueUserWorkItem(_ =>
    {
        lock (_gate)
        {
            if (!_disposed && ReferenceEquals(player, MediaPlayer)) action();
        }
    });

    private void OnMuteChanged(bool muted)
    {
        // The window sets session.IsMuted before the player, so only a change from elsewhere
        // differs from the session.
        if (muted == _session.IsMuted) return;
        _session.IsMuted = muted;
        ExternalMuteChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnFailed()
    {
        _session.RunState = PlaybackRunState.Stopped;
        Failed?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        lock (_gate) _disposed = true;
        MediaPlayer.Stop();
        MediaPlayer.Dispose();
        _media?.Dispose();
        _media = null;
    }
}
