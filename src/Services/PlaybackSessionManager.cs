/*
 * Keeps the registry of playback sessions: a main session with no source created in the
 * constructor, plus secondary-window sessions added on demand and removed by id. Callers move a
 * session to another host, record an error on it, or ask for the sessions that have a source.
 * Dispose empties the list, after which creating or moving sessions throws
 * ObjectDisposedException.
 */
using SELVEZO.MediaStudio.Models;

namespace SELVEZO.MediaStudio.Services;

/// <summary>Registry application playback sessions. Không quyết định volume/mute hay persistence.</summary>
public sealed class PlaybackSessionManager : IDisposable
{
    private bool _disposed;
    private readonly List<PlaybackSession> _sessions = new();

    public PlaybackSessionManager()
    {
        MainSession = new PlaybackSession(Guid.NewGuid(), null, PlaybackHostKind.Main) { OriginHost = PlaybackHostKind.Main };
        _sessions.Add(MainSession);
    }

    public PlaybackSession MainSession { get; }

    public IReadOnlyList<PlaybackSession> Sessions => _sessions;

    /// <summary>
    /// A forced new window or the user setting is enough on its own to open in a secondary window.
    /// </summary>
    public static bool ShouldOpenInSecondary(bool setting, bool forceNewWindow) => forceNewWindow || setting;

    public PlaybackSession CreateSecondary(string? source)
    {
        ThrowIfDisposed();

        var session = new PlaybackSession(Guid.NewGuid(), source, PlaybackHostKind.SecondaryWindow)
        {
            OriginHost = PlaybackHostKind.SecondaryWindow
        };
        _sessions.Add(session);
        return session;
    }
    /// <summary>
    /// Returns false when no session has that id; after Dispose the list is empty, so it always
    /// returns false.
    /// </summary>
    public bool Remove(Guid id) => _sessions.RemoveAll(s => s.Id == id) > 0;

    public void MoveHost(PlaybackSession session, PlaybackHostKind host)
    {
        ThrowIfDisposed();
        session.Host = host;
    }

    /// <summary>
    /// Sessions whose source is null, empty or whitespace are left out, so the main session is
    /// excluded until it gets a source.
    /// </summary>
    public IReadOnlyList<PlaybackSession> GetVisibleCandidates()
        => _sessions.Where(s => !string.IsNullOrWhiteSpace(s.Source)).ToList();

    /// <summary>
    /// An unknown id is ignored without any error.
    /// </summary>
    public void MarkFailed(Guid id, string message)
    {
        var s = _sessions.FirstOrDefault(x => x.Id == id);
        if (s is not null) s.ErrorMessage = message;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _sessions.Clear();
    }
    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }
}
