using System.Text;

namespace SELVEZO.MediaStudio.Services;

/// <summary>
/// Reads and writes playlist files: M3U/M3U8 (extended or plain) and PLS.
/// </summary>
public sealed class PlaylistFileService
{
    /// <summary>Writes an extended M3U8 in UTF-8 without a BOM, one #EXTINF title per entry.</summary>
    public void WriteM3u8(string path, IEnumerable<(string FilePath, string DisplayTitle)> items)
    {
        var builder = new StringBuilder("#EXTM3U\n");
        foreach (var (filePath, title) in items)
            builder.Append("#EXTINF:-1,").Append(title).Append('\n').Append(filePath).Append('\n');
        File.WriteAllText(path, builder.ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// The entries in order: URLs as written, file: URIs as local paths, other paths made absolute
    /// against the playlist's folder.
    /// </summary>
    public static IReadOnlyList<string> Read(string path)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(path)) ?? string.Empty;
        var pls = Path.GetExtension(path).Equals(".pls", StringComparison.OrdinalIgnoreCase);
        var entries = new List<string>();
        foreach (var raw in File.ReadLines(path))
        {
            var line = raw.Trim();
            if (pls)
            {
                // PLS entries are FileN=location; titles and lengths are separate keys.
                var equals = line.IndexOf('=');
                if (equals <= 4 || !line.StartsWith("File", StringComparison.OrdinalIgnoreCase)) continue;
                line = line[(equals + 1)..].Trim();
            }
            else if (line.StartsWith('#'))
            {
                continue;
            }

            if (line.Length == 0) continue;
            // A file: URI stands for its local path, unescaped.
            entries.Add(MediaOpenPlanner.IsStreamUrl(line)
                ? line
                : line.StartsWith("file:", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(line, UriKind.Absolute, out var uri)
                    ? uri.LocalPath
                    : Path.GetFullPath(Path.Combine(folder, line)));
        }
        return entries;
    }
}
