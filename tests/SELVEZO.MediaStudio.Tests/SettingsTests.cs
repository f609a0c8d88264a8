/*
 * Checks that AppSettingsService saves settings to a folder and loads them back, falls back to
 * defaults when the file cannot be read, and that AppSettings separates preferences from history
 * when copying. The last test checks the subtitle margin option that SubtitleService builds from
 * the vertical offset.
 */
using SELVEZO.MediaStudio.Models;
using SELVEZO.MediaStudio.Services;

namespace SELVEZO.MediaStudio.Tests;

public sealed class SettingsTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "selvezo-settings-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // Not every test writes to the folder, so it is only deleted when it exists.
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    [Fact]
    public void Saved_settings_load_back_with_case_insensitive_resume_positions()
    {
        var service = new AppSettingsService(_folder);
        var settings = service.Load();
        // The three history-related switches start off.
        Assert.False(settings.KeepRecentFiles);
        Assert.False(settings.RememberFilePosition);
        Assert.False(settings.RememberMainPlaylist);

        settings.ThemeId = "mint";
        settings.Subtitle.FontSize = 40;
        settings.VisualizerStyle = VisualizerStyle.NeonWave;
        settings.ResumePositions[@"C:\Media\Song.mp3"] = 42_000;
        service.Save(settings);

        var loaded = new AppSettingsService(_folder).Load();
        Assert.Equal("mint", loaded.ThemeId);
        Assert.Equal(40, loaded.Subtitle.FontSize);
        Assert.Equal(VisualizerStyle.NeonWave, loaded.VisualizerStyle);
        // Saved under one spelling, the key is found under another, so the loaded dictionary
        // compares keys without case.
        Assert.Equal(42_000, loaded.ResumePositions[@"c:\media\SONG.mp3"]);
    }

    [Fact]
    public void An_unreadable_file_gives_defaults_and_is_removed()
    {
        Directory.CreateDirectory(_folder);
        var file = Path.Combine(_folder, "settings.json");
        // Malformed JSON that cannot be parsed.
        File.WriteAllText(file, "{ not json");

        var loaded = new AppSettingsService(_folder).Load();

        Assert.Equal("orange", loaded.ThemeId);
        Assert.Equal("Times New Roman", loaded.Subtitle.FontFamily);
        // The unreadable file is removed as well as ignored.
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void Preferences_are_copied_apart_from_the_history()
    {
        var settings = new AppSettings { ThemeMode = "Light" };
        settings.RecentFiles.Add("a.mp4");
        // ClonePreferences copies preferences but leaves the history lists out.
        var copy = settings.ClonePreferences();
        Assert.Equal("Light", copy.ThemeMode);
        Assert.Empty(copy.RecentFiles);

        copy.Subtitle.Bold = true;
        copy.SeekStepSeconds = 10;
        // The subtitle settings of the copy are a separate object, so changing the copy leaves the
        // original untouched.
        Assert.False(settings.Subtitle.Bold);

        // Copying back takes the changed preferences but keeps the original's recent files.
        settings.ApplyPreferencesFrom(copy);
        Assert.True(settings.Subtitle.Bold);
        Assert.Equal(10, settings.SeekStepSeconds);
        Assert.Equal(["a.mp4"], settings.RecentFiles);
    }

    [Fact]
    public void The_subtitle_offset_moves_text_away_from_its_edge()
    {
        string Margin(string place) => SubtitleService.StyleOptions(new SubtitleSettings { VerticalAlignment = place, VerticalOffsetPercent = 10 })
            .Single(o => o.StartsWith("--sub-margin="));
        // The same offset gives the same margin size with opposite signs for bottom and top
        // placement.
        Assert.Equal(("--sub-margin=108", "--sub-margin=-108"), (Margin("Bottom"), Margin("Top")));
    }
}
