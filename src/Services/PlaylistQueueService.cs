using SELVEZO.MediaStudio.Models;

namespace SELVEZO.MediaStudio.Services;

/// <summary>The queue's files and index as they were before a clear.</summary>
public sealed record PlaylistQueueSnapshot(IReadOnlyList<string> Files, int Index);

/// <summary>Takes the queue before it is cleared and puts it back on undo.</summary>
public sealed class PlaylistQueueService
{
    public PlaylistQueueSnapshot Capture(IList<TrackItem> queue, int index) =>
        new(queue.Select(track => track.FilePath).ToList(), index);

    /// <summary>Refills the queue with fresh items, so hearts and tags are current, and gives back the index.</summary>
    public void Restore(PlaylistQueueSnapshot snapshot, IList<TrackItem> queue, Func<string, TrackItem> createTrack, out int index)
    {
        queue.Clear();
        foreach (var file in snapshot.Files) queue.Add(createTrack(file));
        index = snapshot.Index;
    }
}
