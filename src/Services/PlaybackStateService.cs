/*
 * Decides which queue index plays next from the current index, the track and playlist repeat modes
 * and an optional shuffle order, without driving any player. ResolveEnd handles a track finishing
 * on its own, while ResolveManualNext and ResolveManualPrevious handle user skips; each updates
 * CurrentIndex when it picks a new track. The shuffle position is shared by GetNextIndex,
 * ResetForNewPlaylistPass and the manual methods. The order is rebuilt whenever its length no
 * longer matches the queue count, and OnQueueSessionStarted clears it along with both one-shot
 * repeat flags.
 */
using SELVEZO.MediaStudio.Models;

namespace SELVEZO.MediaStudio.Services;

/// <summary>
/// Logic thuần quyết định play-next, không phụ thuộc LibVLC hoặc WPF.
/// </summary>
public sealed class PlaybackStateService
{
    /// <summary>
    /// _shuffleOrder is a permutation of queue indexes that begins with the track current when it
    /// was built; _shufflePosition is the slot of the current track in it.
    /// </summary>
    private int _shufflePosition;
    private readonly List<int> _shuffleOrder = [];

    public int CurrentIndex { get; set; } = -1;
    public TrackRepeatMode TrackRepeat { get; set; } = TrackRepeatMode.Off;
    public PlaylistRepeatMode PlaylistRepeat { get; set; } = PlaylistRepeatMode.Off;
    public bool ShuffleEnabled { get; set; }

    /// <summary>
    /// One-shot flags, set once the Once track replay or the extra Once playlist pass has been
    /// used, so the next end moves on instead.
    /// </summary>
    public bool TrackOnceReplayConsumed { get; private set; }
    public bool PlaylistOncePassConsumed { get; private set; }

    public void OnTrackManuallyChanged(int index)
    {
        CurrentIndex = index;
        TrackOnceReplayConsumed = false;

        if (ShuffleEnabled && _shuffleOrder.Count > 0)
        {
            // An index missing from the order makes IndexOf return -1, and the position falls back
            // to slot 0.
            _shufflePosition = Math.Max(0, _shuffleOrder.IndexOf(index));
        }
    }

    public void OnQueueSessionStarted()
    {
        TrackOnceReplayConsumed = false;
        PlaylistOncePassConsumed = false;
        _shuffleOrder.Clear();
        _shufflePosition = 0;
    }

    public void ConfigureShuffle(int queueCount, Random? random = null)
    {
        _shuffleOrder.Clear();
        if (queueCount <= 0)
        {
            return;
        }

        // Clamping gives a valid first shuffle slot even while CurrentIndex is still -1; for
        // example CurrentIndex -1 with 5 items starts the order at index 0.
        var current = Math.Clamp(CurrentIndex, 0, queueCount - 1);
        var order = BuildShuffleOrder(queueCount, current, random ?? Random.Shared);
        foreach (var item in order)
        {
            _shuffleOrder.Add(item);
        }

        _shufflePosition = 0;
    }

    public IReadOnlyList<int> BuildShuffleOrder(int count, int currentIndex, Random random)
    {
        if (count <= 0)
        {
            return [];
        }

        currentIndex = Math.Clamp(currentIndex, 0, count - 1);
        // Fisher-Yates shuffle of every other index: with 4 items and current 2, remaining is
        // [0,1,3] and each step swaps slot i with a random slot from 0 to i.
        var remaining = Enumerable.Range(0, count).Where(i => i != currentIndex).ToList();
        for (var i = remaining.Count - 1; i > 0; i--)
        {
            var j = random.Next(i + 1);
            (remaining[i], remaining[j]) = (remaining[j], remaining[i]);
        }

        var result = new List<int>(count) { currentIndex };
        result.AddRange(remaining);
        return result;
    }

    /// <summary>
    /// Track repeat is checked before advancing, and playlist repeat applies only after the queue
    /// or the shuffle order is used up; Forever track repeat replays without touching any flag.
    /// </summary>
    public EndAction ResolveEnd(int queueCount)
    {
        if (queueCount <= 0 || CurrentIndex < 0)
        {
            return EndAction.Stop();
        }

        if (TrackRepeat == TrackRepeatMode.Forever)
        {
            return EndAction.ReplayCurrent();
        }

        if (TrackRepeat == TrackRepeatMode.Once && !TrackOnceReplayConsumed)
        {
            TrackOnceReplayConsumed = true;
            return EndAction.ReplayCurrent();
        }

        // Moving to a new track re-arms the Once track replay for that track.
        var nextIndex = GetNextIndex(queueCount);
        if (nextIndex >= 0)
        {
            TrackOnceReplayConsumed = false;
            CurrentIndex = nextIndex;
            return EndAction.PlayIndex(nextIndex);
        }

        if (PlaylistRepeat == PlaylistRepeatMode.Forever)
        {
            ResetForNewPlaylistPass(queueCount);
            return EndAction.PlayIndex(CurrentIndex);
        }

        // Only one extra pass is allowed per queue session, because only OnQueueSessionStarted
        // clears this flag.
        if (PlaylistRepeat == PlaylistRepeatMode.Once && !PlaylistOncePassConsumed)
        {
            PlaylistOncePassConsumed = true;
            ResetForNewPlaylistPass(queueCount);
            return EndAction.PlayIndex(CurrentIndex);
        }

        return EndAction.Stop();
    }

    public int ResolveManualNext(int queueCount)
    {
        if (queueCount <= 0)
        {
            return -1;
        }

        // At the end of the queue, manual next starts a new pass at index 0 whatever the playlist
        // repeat mode.
        var next = GetNextIndex(queueCount);
        if (next < 0)
        {
            ResetForNewPlaylistPass(queueCount);
            next = 0;
        }

        OnTrackManuallyChanged(next);
        return next;
    }

    public int ResolveManualPrevious(int queueCount)
    {
        if (queueCount <= 0)
        {
            return -1;
        }

        int previous;
        // In shuffle the position steps back through the stored order and stops at slot 0 instead
        // of wrapping; otherwise index 0 or -1 wraps to the last item, e.g. current 0 in a queue
        // of 5 gives 4.
        if (ShuffleEnabled && _shuffleOrder.Count == queueCount)
        {
            _shufflePosition = Math.Max(0, _shufflePosition - 1);
            previous = _shuffleOrder[_shufflePosition];
        }
        else
        {
            previous = CurrentIndex > 0 ? CurrentIndex - 1 : queueCount - 1;
        }

        OnTrackManuallyChanged(previous);
        return previous;
    }

    private int GetNextIndex(int queueCount)
    {
        if (ShuffleEnabled)
        {
            // A changed queue length rebuilds the order around the current track and resets the
            // position to slot 0.
            if (_shuffleOrder.Count != queueCount)
            {
                ConfigureShuffle(queueCount);
            }

            // At the last slot this returns -1 instead of wrapping, leaving the end-of-pass choice
            // to the caller.
            if (_shufflePosition + 1 < _shuffleOrder.Count)
            {
                _shufflePosition++;
                return _shuffleOrder[_shufflePosition];
            }

            return -1;
        }

        if (CurrentIndex + 1 < queueCount)
        {
            return CurrentIndex + 1;
        }

        return -1;
    }

    private void ResetForNewPlaylistPass(int queueCount)
    {
        TrackOnceReplayConsumed = false;
        if (ShuffleEnabled)
        {
            // Setting CurrentIndex to 0 before rebuilding makes the new order start at index 0, so
            // every shuffled pass begins with track 0, which CurrentIndex then reads back from
            // slot 0.
            CurrentIndex = 0;
            ConfigureShuffle(queueCount);
            CurrentIndex = _shuffleOrder.Count > 0 ? _shuffleOrder[0] : 0;
        }
        else
        {
            CurrentIndex = 0;
        }
    }
}
