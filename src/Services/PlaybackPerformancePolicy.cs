/*
 * Maps the number of on-screen players, a reduce-effects flag and the multi-view quality to UI
 * refresh settings, so busier layouts update progress less often and only layouts of up to two
 * players keep the visualizer.
 */
namespace SELVEZO.MediaStudio.Services;

public readonly record struct PlaybackUiPolicy(TimeSpan ProgressInterval, bool AllowVisualizer, bool AllowBackgroundEffects, bool HighFrequencyHoverUpdates);
public sealed class PlaybackPerformancePolicy
{
    /// <summary>
    /// Original quality uses progress intervals of 100/160/250 ms and other qualities use
    /// 120/250/500 ms; hover updates are on in every branch, and reduceEffects only turns
    /// background effects off above two players.
    /// </summary>
    public PlaybackUiPolicy ForPlayerCount(int playerCount, bool reduceEffects, SELVEZO.MediaStudio.Models.MultiViewQuality quality) => quality == SELVEZO.MediaStudio.Models.MultiViewQuality.Original
        ? playerCount <= 2 ? new(TimeSpan.FromMilliseconds(100), true, true, true)
        : playerCount <= 4 ? new(TimeSpan.FromMilliseconds(160), false, !reduceEffects, true)
        : new(TimeSpan.FromMilliseconds(250), false, !reduceEffects, true)
        : playerCount <= 2 ? new(TimeSpan.FromMilliseconds(120), true, true, true)
        : playerCount <= 4 ? new(TimeSpan.FromMilliseconds(250), false, !reduceEffects, true)
        : new(TimeSpan.FromMilliseconds(500), false, !reduceEffects, true);
}
