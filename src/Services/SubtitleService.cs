using System.Globalization;
using LibVLCSharp.Shared;
using SELVEZO.MediaStudio.Models;

namespace SELVEZO.MediaStudio.Services;

/// <summary>Subtitle style, delay and external subtitle files for the LibVLC player.</summary>
public sealed class SubtitleService
{
    public static SubtitleSettings Defaults() => new();

    /// <summary>
    /// The style as LibVLC instance options: the freetype text renderer and sub-margin belong to
    /// the player's video output, which LibVLC 3 reads only from its instance's options, so the
    /// player host opens on an instance made with these.
    /// </summary>
    public static List<string> StyleOptions(SubtitleSettings settings)
    {
        var options = new List<string>
        {
            "--freetype-font=" + settings.FontFamily,
            "--freetype-fontsize=" + settings.FontSize.ToString(CultureInfo.InvariantCulture),
        };
        if (int.TryParse(settings.ColorHex.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
            options.Add("--freetype-color=" + rgb.ToString(CultureInfo.InvariantCulture));
        options.Add(settings.Bold ? "--freetype-bold" : "--no-freetype-bold");
        options.Add("--freetype-outline-thickness=" + (settings.OutlineEnabled ? "4" : "0"));
        options.Add("--freetype-shadow-opacity=" + (settings.ShadowEnabled ? "128" : "0"));
        // The margin is in pixels; the percentage is taken of a 1080-line picture, and Center lifts
        // bottom-placed text by half of it. LibVLC moves text up by the margin, so top-placed text
        // takes it negative to move away from its edge.
        var percent = settings.VerticalOffsetPercent + (settings.VerticalAlignment == "Center" ? 50 : 0);
        if (percent > 0)
            options.Add("--sub-margin=" + ((int)Math.Round(percent * 10.8) * (settings.VerticalAlignment == "Top" ? -1 : 1)).ToString(CultureInfo.InvariantCulture));
        return options;
    }

    /// <summary>Adds the part of the style LibVLC takes per media: the subsdec decoder's placement.</summary>
    public void AddStyleOptions(Media media, SubtitleSettings settings)
    {
        // subsdec-align holds LibVLC's placement bits: 1 left, 2 right (neither is centred), 4 top.
        var align = settings.HorizontalAlignment switch { "Left" => 1, "Right" => 2, _ => 0 };
        if (settings.VerticalAlignment == "Top") align |= 4;
        media.AddOption(":subsdec-align=" + align.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>LibVLC's subtitle delay is in microseconds, as the settings keep it.</summary>
    public void ApplyDelay(MediaPlayer player, SubtitleSettings settings) => player.SetSpuDelay(settings.DelayMicroseconds);

    /// <summary>Returns whether LibVLC took the file as a subtitle of the playing media.</summary>
    public bool LoadExternalSubtitle(MediaPlayer player, string path) =>
        player.AddSlave(MediaSlaveType.Subtitle, new Uri(Path.GetFullPath(path)).AbsoluteUri, true);

    public bool IsSupportedSubtitlePath(string path) => MediaFormats.IsSubtitle(path);
}
