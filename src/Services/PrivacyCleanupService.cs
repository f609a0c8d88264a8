namespace SELVEZO.MediaStudio.Services;

/// <summary>
/// Clears what earlier versions left in the app-data folder, since only settings.json is kept
/// there now.
/// </summary>
public static class PrivacyCleanupService
{
    /// <summary>Throws when something cannot be removed.</summary>
    public static void RemoveLegacyMediaData(string? folder = null)
    {
        folder ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SELVEZO Media Studio");
        if (!Directory.Exists(folder)) return;
        foreach (var directory in Directory.GetDirectories(folder))
            Directory.Delete(directory, true);
        foreach (var file in Directory.GetFiles(folder))
        {
            if (!string.Equals(Path.GetFileName(file), "settings.json", StringComparison.OrdinalIgnoreCase))
                File.Delete(file);
        }
    }
}
