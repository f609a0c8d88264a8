using LibVLCSharp.Shared;
using SELVEZO.MediaStudio.Models;
using SELVEZO.MediaStudio.Playback;

namespace SELVEZO.MediaStudio.Services;

/// <summary>
/// The audio and picture effects of one window's LibVLC player: the 10-band equalizer and the
/// stereo mode (kept in the settings) and the picture adjustments (kept for the session).
/// </summary>
public sealed class PlaybackEffectsService(AppSettings settings, AppSettingsService settingsService, Func<MediaPlayer?> player)
{
    /// <summary>Always ten bands in dB, clamped, whatever the stored array holds.</summary>
    public float[] EqualizerBands => EqualizerMath.Normalize(settings.EqualizerBands);

    public VideoAdjustState VideoAdjust { get; private set; } = new();

    /// <summary>A LibVLC AudioOutputChannel name: Stereo, RStereo, Left, Right or Dolbys.</summary>
    public string StereoMode => settings.AudioStereoMode;

    public void SetEqualizerBand(int band, float db)
    {
        var bands = EqualizerBands;
        bands[Math.Clamp(band, 0, EqualizerMath.BandCount - 1)] = EqualizerMath.ClampDb(db);
        settings.EqualizerBands = bands;
        settingsService.Save(settings);
        ApplyEqualizer();
    }

    public void ResetEqualizer()
    {
        settings.EqualizerBands = new float[EqualizerMath.BandCount];
        settingsService.Save(settings);
        ApplyEqualizer();
    }

    public void SetVideoAdjust(VideoAdjustState state)
    {
        VideoAdjust = state.Clamp();
        ApplyVideoAdjust();
    }

    public void ResetVideoAdjust() => SetVideoAdjust(new VideoAdjustState());

    public void SetStereoMode(string mode)
    {
        settings.AudioStereoMode = mode;
        settingsService.Save(settings);
        ApplyStereoMode();
    }

    /// <summary>Pushes every effect to the current player, as after a new media starts.</summary>
    public void ApplyAll()
    {
        ApplyEqualizer();
        ApplyVideoAdjust();
        ApplyStereoMode();
    }

    private void ApplyEqualizer()
    {
        if (player() is not { } target) return;
        using var equalizer = new Equalizer();
        var bands = EqualizerBands;
        for (uint band = 0; band < bands.Length; band++)
            equalizer.SetAmp(bands[band], band);
        target.SetEqualizer(equalizer);
    }

    private void ApplyVideoAdjust()
    {
        if (player() is not { } target) return;
        // Neutral values switch the adjust filter off, so stock rendering is untouched.
        if (VideoAdjust.IsNeutral)
        {
            target.SetAdjustInt(VideoAdjustOption.Enable, 0);
            return;
        }
        // The filter is switched on in the video output, so it waits for one.
        if (target.VoutCount == 0)
        {
            RetryOnNextTime(target, ApplyVideoAdjust);
            return;
        }
        // The values go first, so the filter starts with them.
        target.SetAdjustFloat(VideoAdjustOption.Brightness, VideoAdjust.Brightness);
        target.SetAdjustFloat(VideoAdjustOption.Contrast, VideoAdjust.Contrast);
        target.SetAdjustFloat(VideoAdjustOption.Saturation, VideoAdjust.Saturation);
        target.SetAdjustFloat(VideoAdjustOption.Hue, VideoAdjust.Hue);
        target.SetAdjustFloat(VideoAdjustOption.Gamma, VideoAdjust.Gamma);
        target.SetAdjustInt(VideoAdjustOption.Enable, 1);
    }

    private void ApplyStereoMode()
    {
        if (player() is not { } target) return;
        // SetChannel fails until the audio output exists.
        if (Enum.TryParse(StereoMode, true, out AudioOutputChannel channel) && channel != AudioOutputChannel.Error
            && !target.SetChannel(channel))
            RetryOnNextTime(target, ApplyStereoMode);
    }

    /// <summary>
    /// The audio and video outputs appear a moment after the media starts, so the next playing
    /// time tries again, from the thread pool as LibVLC must not be called from inside its events.
    /// </summary>
    private static void RetryOnNextTime(MediaPlayer target, Action apply)
    {
        EventHandler<MediaPlayerTimeChangedEventArgs>? retry = null;
        retry = (_, _) =>
        {
            target.TimeChanged -= retry;
            ThreadPool.QueueUserWorkItem(_ => apply());
        };
        target.TimeChanged += retry;
    }
}
