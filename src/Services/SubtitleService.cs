using System.Globalization;
using LibVLCSharp.Shared;
using SELVEZO.MediaStudio.Models;

namespace SELVEZO.MediaStudio.Services;

/// <summary>Subtitle style, delay and external subtitle files for the LibVLC player.</summary>
public sealed class SubtitleService
{
    public static SubtitleSettings Defaults() => new();

    /// <summary>Adds the style as media options: LibVLC's freetype renderer and subsdec decoder.</summary>
    public void AddStyleOptions(Media media, SubtitleSettings settings)
    {
        media.AddOption(":freetype-font=" + settings.FontFamily);
        media.AddOption(":freetype-fontsize=" + settings.FontSize.ToString(CultureInfo.InvariantCulture));
        if (int.TryParse(settings.ColorHex.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
            media.AddOption(":freetype-color=" + rgb.ToString(CultureInfo.InvariantCulture));
        media.AddOption(settings.Bold ? ":freetype-bold" : ":no-freetype-bold");
        media.AddOption(":freetype-outline-thickness=" + (settings.OutlineEnabled ? "4" : "0"));
        media.AddOption(":freetype-shadow-opacity=" + (settings.ShadowEnabled ? "128" : "0"));
        // subsdec-align holds LibVLC's placement bits: 1 left, 2 right (neither is centred), 4 top.
        var align = settings.HorizontalAlignment switch { "Left" => 1, "Right" => 2, _ => 0 };
        if (settings.VerticalAlignment == "Top") align |= 4;
        media.AddOption(":subsdec-align=" + align.ToString(CultureInfo.InvariantCulture));
        // The margin is in pixels; the percentage is taken of a 1080-line picture, and Center lifts
        // bottom-placed text by half of it.
        var percent = settings.VerticalOffsetPercent + (settings.VerticalAlignment == "Center" ? 50 : 0);
        if (percent > 0)
            media.AddOption(":sub-margin=" + ((int)Math.Round(percent * 10.8)).ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>LibVLC's subtitle delay is in microseconds, as the settings keep it.</summary>
    public void ApplyDelay(MediaPlayer player, SubtitleSettings settings) => player.SetSpuDelay(settings.DelayMicroseconds);

    /// <summary>Returns whether LibVLC took the file as a subtitle of the playing media.</summary>
    public bool LoadExternalSubtitle(MediaPlayer player, string path) =>
        player.AddSlave(MediaSlaveType.Subtitle, new Uri(Path.GetFullPath(path)).AbsoluteUri, true);

    public bool IsSupportedSubtitlePath(string path) => MediaFormats.IsSubtitle(path);
}
