/*
 * Declares the shared enumerations: visualizer styles, multi-view quality, workspace mode,
 * playback engine preference, run state, host kind, playlist and track repeat modes, and end
 * action kinds.
 */
namespace SELVEZO.MediaStudio.Models;

/// <summary>Visualizer style catalog.</summary>
public enum VisualizerStyle
{
    /// <summary>
    /// Members take implicit values from 0 in declaration order, so reordering or inserting changes
    /// what any stored number means.
    /// </summary>
    SpectrumBars,
    NeonEqualizer,
    NeonNight,
    RainbowSpectrum,
    DigitalPulse,
    MirrorWave,
    MeteorSky,
    CircleSpectrum,
    NeonWave,
    CosmicWave,
    MirrorSpectrum,
    StarfieldSpectrum,
    ClassicSpectrum,
    HiFiVfd,
    AnalogVu,
    PhosphorScope,
}

public enum MultiViewQuality
{
    Auto,

    Original,
}

public enum MainWorkspaceMode
{
    NowPlaying,
    Editor,
}

public enum PlaybackEnginePreference
{
    Auto,
    LibVLC,
    DirectShow,
}

/// <summary>Shared playback states.</summary>
public enum PlaybackRunState
{
    Stopped,
    Paused,
    Playing,
}

public enum PlaybackHostKind
{
    Main,
    SecondaryWindow,
}

public enum PlaylistRepeatMode { Off, Forever, Once }
public enum TrackRepeatMode    { Off, Forever, Once }

public enum EndActionKind { Stop, ReplayCurrent, PlayIndex }
