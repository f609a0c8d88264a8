using SELVEZO.MediaStudio.Services;

namespace SELVEZO.MediaStudio.Models;

public sealed record LaunchRequest(IReadOnlyList<string> Files, bool ForceNewWindow = false)
{
    /// <summary>
    /// Keeps only non-blank arguments that name an existing file or folder or look like a stream
    /// link; other arguments are dropped without error.
    /// </summary>
    public static LaunchRequest FromArgs(IEnumerable<string> args, bool forceNewWindow = false)
    {
        var files = args
            .Where(static a => !string.IsNullOrWhiteSpace(a))
            .Select(static a => a.Trim('"'))
            .Where(static a => File.Exists(a)
                || Directory.Exists(a)
                || MediaOpenPlanner.IsStreamUrl(a))
            // Files and folders go on as full paths, so a running copy started elsewhere finds them.
            .Select(static a => MediaOpenPlanner.IsStreamUrl(a) ? a : Path.GetFullPath(a))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return new LaunchRequest(files, forceNewWindow);
    }
}
