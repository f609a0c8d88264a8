using SELVEZO.MediaStudio.Models;

namespace SELVEZO.MediaStudio.Services;

/// <summary>
/// The recent and favourite files and the resume positions kept in the settings. Nothing here
/// saves; callers save the settings after a change.
/// </summary>
public sealed class PlaybackHistoryService
{
    /// <summary>Most recent first, once each, capped as the recent menu shows it; only while KeepRecentFiles.</summary>
    public void RecordOpened(AppSettings settings, string file)
    {
        if (!settings.KeepRecentFiles) return;
        var recent = settings.RecentFiles;
        recent.RemoveAll(f => string.Equals(f, file, StringComparison.OrdinalIgnoreCase));
        recent.Insert(0, file);
        int max = Math.Clamp(settings.MaxRecentFiles, 1, 200);
        if (recent.Count > max) recent.RemoveRange(max, recent.Count - max);
    }

    /// <summary>Drops files no longer on disk from the recent and favourite lists and the resume positions.</summary>
    public void PruneMissing(AppSettings settings)
    {
        settings.RecentFiles.RemoveAll(f => !File.Exists(f));
        settings.FavoriteFiles.RemoveAll(f => !File.Exists(f));
        foreach (var file in settings.ResumePositions.Keys.Where(f => !File.Exists(f)).ToList())
            settings.ResumePositions.Remove(file);
    }

    public long GetResumePosition(AppSettings settings, string file) =>
        settings.RememberFilePosition ? settings.ResumePositions.GetValueOrDefault(file) : 0;

    public void SaveResumePosition(AppSettings settings, string file, long positionMs)
    {
        if (settings.RememberFilePosition) settings.ResumePositions[file] = positionMs;
    }

    /// <summary>Adds the file to the favourites or takes it out; returns whether it is a favourite now.</summary>
    public bool ToggleFavorite(AppSettings settings, string file)
    {
        bool favorite = settings.FavoriteFiles.RemoveAll(f => string.Equals(f, file, StringComparison.OrdinalIgnoreCase)) == 0;
        if (favorite) settings.FavoriteFiles.Add(file);
        return favorite;
    }
}
