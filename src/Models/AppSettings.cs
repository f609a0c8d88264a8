namespace SELVEZO.MediaStudio.Models;

/// <summary>
/// Everything kept in settings.json. Value and string members are preferences; the lists and the
/// resume positions are the user's history, which stays off until the user turns it on.
/// </summary>
public sealed class AppSettings
{
    private Dictionary<string, long> _resumePositions = new(StringComparer.OrdinalIgnoreCase);

    public string InstallGeneration { get; set; } = string.Empty;

    public string ThemeId { get; set; } = "orange";
    public string CustomAccentHex { get; set; } = "#2E8B83";
    public string ThemeMode { get; set; } = "Dark";

    public bool KeepRecentFiles { get; set; }
    public int MaxRecentFiles { get; set; } = 20;
    public bool RememberFilePosition { get; set; }
    public bool RememberMainPlaylist { get; set; }
    public bool RememberWindowPosition { get; set; } = true;
    public bool RememberWindowSize { get; set; } = true;
    public bool AlwaysOnTop { get; set; }
    public bool ShowOsd { get; set; } = true;
    public bool ShowStatusBar { get; set; } = true;
    public bool DoubleClickFullscreen { get; set; } = true;
    public bool ClickVideoToPause { get; set; } = true;
    public bool AutoplayNext { get; set; } = true;
    public bool ProcessPriorityAboveNormal { get; set; }
    public bool HardwareDecodingPreferred { get; set; } = true;
    public bool OpenMediaInNewWindow { get; set; }
    public string MouseWheelAction { get; set; } = "Volume";
    public string VideoSizingMode { get; set; } = "Fit";
    public PlaybackEnginePreference PreferredPlaybackEngine { get; set; } = PlaybackEnginePreference.Auto;
    public double DefaultSpeed { get; set; } = 1;
    public int SeekStepSeconds { get; set; } = 5;
    public string AudioStereoMode { get; set; } = "Stereo";
    public float[]? EqualizerBands { get; set; }

    public VisualizerStyle VisualizerStyle { get; set; } = VisualizerStyle.ClassicSpectrum;
    public int VisualizerFps { get; set; }
    public bool VisualizerBackgroundEffects { get; set; } = true;
    public bool VisualizerFollowCover { get; set; } = true;
    public bool ReduceEffectsWhenMultipleMedia { get; set; } = true;

    public double? WindowLeft { get; set; }
    public double? WindowTop { get; set; }
    public double? WindowWidth { get; set; }
    public double? WindowHeight { get; set; }
    public bool WindowMaximized { get; set; }

    public SubtitleSettings Subtitle { get; set; } = new();

    public List<string> RecentFiles { get; set; } = new();
    public List<string> FavoriteFiles { get; set; } = new();
    public List<string> MainPlaylist { get; set; } = new();
    public string? SelectedPlaylistName { get; set; }

    /// <summary>
    /// Saved playlists, Liked and edited tags. Kept here because settings.json is the only file
    /// the privacy clean-up leaves in the app-data folder.
    /// </summary>
    public MediaLibrary Library { get; set; } = new();

    /// <summary>
    /// Milliseconds per file. Keys compare without case, also after loading from JSON.
    /// </summary>
    public Dictionary<string, long> ResumePositions
    {
        get => _resumePositions;
        set => _resumePositions = new(value ?? new(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A copy of the preferences (values, strings and the subtitle settings); lists and history
    /// start empty in the copy.
    /// </summary>
    public AppSettings ClonePreferences()
    {
        var copy = new AppSettings();
        copy.ApplyPreferencesFrom(this);
        return copy;
    }

    /// <summary>
    /// Takes every preference of other and keeps this object's lists and history.
    /// </summary>
    public void ApplyPreferencesFrom(AppSettings other)
    {
        foreach (var property in typeof(AppSettings).GetProperties())
        {
            if (property.CanWrite && (property.PropertyType.IsValueType || property.PropertyType == typeof(string)))
                property.SetValue(this, property.GetValue(other));
        }
        Subtitle = other.Subtitle.Clone();
    }
}

public sealed class SubtitleSettings
{
    public string FontFamily { get; set; } = "Times New Roman";
    public int FontSize { get; set; } = 28;
    public string ColorHex { get; set; } = "#FFFFFF";
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public bool OutlineEnabled { get; set; } = true;
    public bool ShadowEnabled { get; set; } = true;
    public string HorizontalAlignment { get; set; } = "Center";
    public string VerticalAlignment { get; set; } = "Bottom";
    public double VerticalOffsetPercent { get; set; }
    public long DelayMicroseconds { get; set; }

    public SubtitleSettings Clone() => (SubtitleSettings)MemberwiseClone();
}
