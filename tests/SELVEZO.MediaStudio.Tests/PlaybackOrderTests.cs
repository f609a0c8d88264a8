/*
 * Pins down how PlaybackSession clamps values in snapshots and how PlaybackStateService decides
 * what plays when a track ends or when next or previous is pressed. ResolveEnd and
 * ResolveManualNext are called repeatedly on one state object, and consecutive calls give
 * different answers, so each call moves the state on (current index, remaining repeats, shuffle
 * order). The tests therefore check sequences of results, not single answers.
 */
using SELVEZO.MediaStudio.Models;
using SELVEZO.MediaStudio.Services;

namespace SELVEZO.MediaStudio.Tests;

public class PlaybackOrderTests
{
    [Fact]
    public void Snapshot_clamps_position_volume_and_speed_both_ways()
    {
        // Out-of-range values on both ends: a negative position, a volume above the top and a
        // speed of zero.
        var session = new PlaybackSession(Guid.NewGuid(), "a.mp4", PlaybackHostKind.Main)
        {
            PositionMs = -5, Volume = 180, Speed = 0,
        };
        var snapshot = session.CaptureSnapshot();
        // Capturing clamps the position to 0, caps the volume at 150 and replaces the zero speed
        // with 1.0.
        Assert.Equal((0L, 150, 1.0), (snapshot.PositionMs, snapshot.Volume, snapshot.Speed));

        // Applying clamps again: volume -3 becomes 0, speed -2 becomes 1.0, while the new source
        // is taken as given.
        session.ApplySnapshot(snapshot with { PositionMs = -1, Volume = -3, Speed = -2, Source = "b.mp4" });
        Assert.Equal(("b.mp4", 0L, 0, 1.0), (session.Source, session.PositionMs, session.Volume, session.Speed));
    }

    [Fact]
    public void Track_repeat_once_replays_a_single_time_then_advances()
    {
        // With two tracks at index 0, the first end replays track 0 and the second moves on to
        // index 1.
        var state = new PlaybackStateService { CurrentIndex = 0, TrackRepeat = TrackRepeatMode.Once };
        Assert.Equal(EndActionKind.ReplayCurrent, state.ResolveEnd(2).Kind);
        Assert.Equal(EndAction.PlayIndex(1), state.ResolveEnd(2));
    }

    [Fact]
    public void Track_repeat_forever_always_replays()
    {
        var state = new PlaybackStateService { CurrentIndex = 1, TrackRepeat = TrackRepeatMode.Forever };
        for (var i = 0; i < 3; i++) Assert.Equal(EndActionKind.ReplayCurrent, state.ResolveEnd(2).Kind);
    }

    [Fact]
    public void Playlist_repeat_once_runs_one_more_pass_then_stops()
    {
        // At the last of two tracks, Once wraps to 0 for one extra pass, plays 1, then stops at
        // the end of that pass.
        var state = new PlaybackStateService { CurrentIndex = 1, PlaylistRepeat = PlaylistRepeatMode.Once };
        Assert.Equal(EndAction.PlayIndex(0), state.ResolveEnd(2));
        Assert.Equal(EndAction.PlayIndex(1), state.ResolveEnd(2));
        Assert.Equal(EndActionKind.Stop, state.ResolveEnd(2).Kind);
    }

    [Fact]
    public void Playlist_repeat_forever_wraps_every_time()
    {
        // Forever alternates 1, 0 on every pass and never stops.
        var state = new PlaybackStateService { CurrentIndex = 0, PlaylistRepeat = PlaylistRepeatMode.Forever };
        for (var pass = 0; pass < 3; pass++)
        {
            Assert.Equal(EndAction.PlayIndex(1), state.ResolveEnd(2));
            Assert.Equal(EndAction.PlayIndex(0), state.ResolveEnd(2));
        }
    }

    [Fact]
    public void Shuffle_visits_every_track_once_starting_with_the_current_one()
    {
        var state = new PlaybackStateService { CurrentIndex = 2, ShuffleEnabled = true };
        // The seeded Random makes the shuffle order the same on every run; the loop collects
        // indices until ResolveEnd answers with anything other than PlayIndex.
        state.ConfigureShuffle(5, new Random(7));
        var order = new List<int> { state.CurrentIndex };
        EndAction action;
        while ((action = state.ResolveEnd(5)).Kind == EndActionKind.PlayIndex) order.Add(action.Index);

        Assert.Equal(2, order[0]);
        // Sorted, the visited indices are exactly 0 to 4, so each track played once and none
        // repeated.
        Assert.Equal([0, 1, 2, 3, 4], order.Order());
    }

    [Fact]
    public void Manual_next_and_previous_wrap_at_the_ends()
    {
        var state = new PlaybackStateService { CurrentIndex = 2 };
        // Next from the last of three wraps to 0; Previous from there wraps back to the last
        // index, 2, which shows Next moved the current index.
        Assert.Equal(0, state.ResolveManualNext(3));
        Assert.Equal(2, state.ResolveManualPrevious(3));
        // An empty queue has nothing to play and gives -1.
        Assert.Equal(-1, state.ResolveManualNext(0));
    }

    [Fact]
    public void Manual_next_under_shuffle_turned_on_mid_queue_brings_every_track_round_each_pass()
    {
        var state = new PlaybackStateService { CurrentIndex = 2, ShuffleEnabled = true };
        // No Random is passed here, so only the pass structure is checked, not an exact order.
        state.ConfigureShuffle(6);
        // 17 presses on six tracks cover the five not yet played in the first pass plus two full
        // passes of six.
        var presses = Enumerable.Range(0, 17).Select(_ => state.ResolveManualNext(6)).ToList();
        // The first pass ends after the five other tracks; each new pass starts at index 0.
        Assert.Equal([0, 1, 3, 4, 5], presses.Take(5).Order());
        Assert.Equal((0, 0), (presses[5], presses[11]));
        Assert.Equal([0, 1, 2, 3, 4, 5], presses.Skip(5).Take(6).Order());
        Assert.Equal([0, 1, 2, 3, 4, 5], presses.Skip(11).Take(6).Order());
    }
}
