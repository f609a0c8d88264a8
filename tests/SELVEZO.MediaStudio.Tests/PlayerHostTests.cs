/*
 * Drives SessionPlayerHost over a real LibVLC instance, using short media files that ffmpeg
 * generates in a temp folder, and checks what reaches the MediaPlayer and the PlaybackSession.
 * Each test opens media through Open with a session snapshot and an optional callback for the
 * Media, then waits for host events through Next and Wait or polls with Until. Render stands in
 * for a video view by decoding into unmanaged memory, so tests can read pixels. The transform,
 * deinterlace and subtitle-style tests attach Render in MediaPlayerReplaced, since Open there
 * moves to a new MediaPlayer. The last tests cover PlaybackEffectsService and
 * PlaybackEngineCoordinator, the latter with a DirectShowDouble engine whose Open answer is fixed.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using LibVLCSharp.Shared;
using SELVEZO.MediaStudio.Models;
using SELVEZO.MediaStudio.Playback;
using SELVEZO.MediaStudio.Services;

namespace SELVEZO.MediaStudio.Tests;

/// <summary>Playback through Debian's LibVLC, with media made by Debian's ffmpeg.</summary>
public sealed class PlayerHostTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "selvezo-player-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// One LibVLC instance for the whole test; the host and any extra players are built on it.
    /// </summary>
    private readonly SharedLibVlcService _libVlc = new(hardwareDecodingPreferred: true);
    /// <summary>
    /// The host writes playback state into this session as events arrive, which the tests read back
    /// as RunState and PositionMs.
    /// </summary>
    private readonly PlaybackSession _session = new(Guid.NewGuid(), "", PlaybackHostKind.Main);
    private readonly SessionPlayerHost _host;

    public PlayerHostTests()
    {
        Directory.CreateDirectory(_folder);
        _host = new SessionPlayerHost(_libVlc, _session);
    }

    public void Dispose()
    {
        // The host is disposed before the LibVLC it was built on.
        _host.Dispose();
        _libVlc.Dispose();
        Directory.Delete(_folder, true);
    }

    private string Make(string name, string input)
    {
        var path = Path.Combine(_folder, name);
        // The output path is quoted because the temp path may contain spaces; a non-zero exit
        // fails the test here instead of as a confusing playback failure later.
        using var ffmpeg = Process.Start("/usr/bin/ffmpeg", $"-v error -y {input} \"{path}\"")!;
        ffmpeg.WaitForExit();
        Assert.Equal(0, ffmpeg.ExitCode);
        return path;
    }

    /// <summary>
    /// A 160x120 test pattern at 25 frames per second with a sine track, encoded as MPEG-4 video
    /// and MP2 audio in AVI.
    /// </summary>
    private string Clip(int seconds = 2) => Make("clip.avi",
        $"-f lavfi -i testsrc=size=160x120:rate=25:duration={seconds} -f lavfi -i sine=duration={seconds} -c:v mpeg4 -c:a mp2");

    /// <summary>
    /// Takes the session's current state and overrides only the run state, which tells Open whether
    /// to start playing or paused.
    /// </summary>
    private PlaybackSessionSnapshot Snapshot(PlaybackRunState state = PlaybackRunState.Playing) =>
        _session.CaptureSnapshot() with { RunState = state };

    private static void Wait(Task task) => Assert.True(task.Wait(TimeSpan.FromSeconds(20)), "timed out");

    /// <summary>
    /// SpinUntil polls the condition for up to 15000 ms.
    /// </summary>
    private static void Until(Func<bool> condition) => Assert.True(SpinWait.SpinUntil(condition, 15000), "timed out");

    /// <summary>
    /// Completes the task on the first raise of the event; TrySetResult ignores later raises, and
    /// running continuations asynchronously keeps them off the thread that raised the event.
    /// </summary>
    private Task Next(Action<EventHandler> subscribe)
    {
        var signal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe((_, _) => signal.TrySetResult());
        return signal.Task;
    }

    [Fact]
    public void A_tone_and_a_video_play_to_their_end_on_one_player()
    {
        // Stays false only if both files play on the same MediaPlayer, with no replacement between
        // opens.
        var replaced = false;
        _host.MediaPlayerReplaced += (_, _) => replaced = true;
        long lastTime = 0;
        _host.TimeChanged += (_, e) => lastTime = e.Time;
        // Gives the video a place to render without a window.
        Render(_host.MediaPlayer);
        foreach (var file in new[] { Make("tone.wav", "-f lavfi -i sine=frequency=440:duration=2"), Clip() })
        {
            lastTime = 0;
            var playing = Next(h => _host.Playing += h);
            var end = Next(h => _host.EndReached += h);
            _host.Open(file, Snapshot(), null);
            Wait(playing);
            Wait(end);
            Assert.True(lastTime > 0);
            // After the end, the session is stopped and holds the last time that TimeChanged
            // reported.
            Assert.Equal((PlaybackRunState.Stopped, lastTime), (_session.RunState, _session.PositionMs));
        }
        Assert.False(replaced);
    }

    [Fact]
    public void A_snapshot_starts_paused_at_its_position_with_its_volume_mute_and_speed()
    {
        var paused = Next(h => _host.Paused += h);
        Render(_host.MediaPlayer);
        // Starts paused at 1000 ms with volume 40, muted, at speed 1.5, all taken from the
        // snapshot.
        _host.Open(Clip(), Snapshot(PlaybackRunState.Paused) with { PositionMs = 1000, Volume = 40, IsMuted = true, Speed = 1.5 }, null);
        Wait(paused);
        var player = _host.MediaPlayer;
        Until(() => player.Time > 0);
        // The range leaves room for a seek that lands on a nearby frame rather than exactly at
        // 1000 ms.
        Assert.InRange(player.Time, 900, 1300);
        Assert.Equal((PlaybackRunState.Paused, 1.5f), (_session.RunState, player.Rate));
        // The volume reaches the audio output once there is one, when the audio plays.
        player.Play();
        Until(() => player.Volume == 40 && player.Mute);

        var external = 0;
        // Counts mute changes the host did not expect, ones that do not match the session.
        _host.ExternalMuteChanged += (_, _) => external++;
        player.Mute = false; // from outside the app, e.g. the system mixer
        Until(() => external == 1 && !_session.IsMuted);
        _session.IsMuted = true; // as the window mutes: the session first
        player.Mute = true;
        // The session was muted first, so the player's mute agrees with it and is not reported as
        // external.
        Assert.Equal(1, external);

        // Only the first start is paused: after Stop, one Play plays.
        var stopped = Next(h => _host.Stopped += h);
        player.Stop();
        Wait(stopped);
        player.Play();
        Until(() => player.Time > 300 && _session.RunState == PlaybackRunState.Playing);
    }

    [Fact]
    public void The_start_position_seeking_and_rate_changes_reach_the_playing_media()
    {
        long time = -1;
        // TimeChanged arrives on a LibVLC thread, so the time is written and read with
        // Interlocked.
        _host.TimeChanged += (_, e) => Interlocked.Exchange(ref time, e.Time);
        var playing = Next(h => _host.Playing += h);
        Render(_host.MediaPlayer);
        _host.Open(Clip(), Snapshot() with { PositionMs = 1000 }, null);
        Wait(playing);
        Until(() => Interlocked.Read(ref time) >= 1000);

        // Stop, then Play, starts at the beginning, not at the start position again.
        var stopped = Next(h => _host.Stopped += h);
        _host.MediaPlayer.Stop();
        Wait(stopped);
        Interlocked.Exchange(ref time, -1);
        _host.MediaPlayer.Play();
        Until(() => Interlocked.Read(ref time) > 0);
        // A time between 1 and 800 ms shows playback restarted near zero, not at the 1000 ms start
        // position.
        Assert.InRange(Interlocked.Read(ref time), 1, 800);

        // Seek and rate are set directly on the player, as user controls would set them.
        _host.MediaPlayer.Time = 1200;
        _host.MediaPlayer.SetRate(2f);
        Until(() => Interlocked.Read(ref time) >= 1200);
        Assert.Equal(2f, _host.MediaPlayer.Rate);
    }

    [Fact]
    public void Stop_then_play_keeps_the_chosen_audio_track()
    {
        var file = Make("two.mkv", "-f lavfi -i sine=frequency=440:duration=4 -f lavfi -i sine=frequency=880:duration=4 -map 0 -map 1 -c:a mp2");
        var playing = Next(h => _host.Playing += h);
        _host.Open(file, Snapshot(), null);
        Wait(playing);
        var player = _host.MediaPlayer;
        Until(() => player.AudioTrackCount == 3); // "Disable" and the two tracks
        // As AudioTrack_Click chooses it: on the player and in the session.
        var second = player.AudioTrackDescription[2].Id;
        Assert.True(player.SetAudioTrack(second));
        // The host has to put this choice back after Stop; the Until below waits for the player to
        // report it again.
        _session.AudioTrackId = second;

        var stopped = Next(h => _host.Stopped += h);
        player.Stop();
        Wait(stopped);
        player.Play();
        Until(() => player.AudioTrack == second);
    }

    [Fact]
    public void A_missing_file_or_a_disc_that_cannot_open_fails()
    {
        var failures = 0;
        _host.Failed += (_, _) => Interlocked.Increment(ref failures);
        // A missing file fails at once: the count is checked straight after Open, without waiting.
        _host.Open(Path.Combine(_folder, "missing.avi"), Snapshot(), null);
        Assert.Equal(1, failures);

        // A disc that cannot be opened fails later, on LibVLC's side, so the count is polled.
        _host.Open("dvd://" + Path.Combine(_folder, "no-disc"), Snapshot(), null);
        Until(() => failures == 2);
        Assert.Equal(PlaybackRunState.Stopped, _session.RunState);
    }

    [Fact]
    public async Task A_transform_reopens_on_a_player_that_turns_the_picture()
    {
        // White above black; flipped vertically the top row turns dark.
        var file = Make("half.avi", "-f lavfi -i color=white:size=64x64:rate=25:duration=2,drawbox=y=32:h=32:color=black:t=fill -c:v mpeg4");
        // Receives one byte from the first frame the new player renders.
        var topRow = new TaskCompletionSource<byte>();
        _host.MediaPlayerReplaced += (_, _) =>
            Render(_host.MediaPlayer, (frame, width) => topRow.TrySetResult(Marshal.ReadByte(frame, (int)width * 2 + 1)));
        // Setting the transform before Open makes Open use a player that applies it.
        _host.Transform = "vflip";
        _host.Open(file, Snapshot(), null);
        Assert.True(await topRow.Task.WaitAsync(TimeSpan.FromSeconds(20)) < 64, "the picture is not flipped");
    }

    [Fact]
    public void Each_deinterlace_choice_reaches_the_picture()
    {
        // Interlaced frames with a white and a black field: woven, the rows alternate; blended,
        // they turn grey; LibVLC's automatic choice deinterlaces them as flagged.
        var file = Make("fields.mpg", "-f lavfi -i nullsrc=s=64x64:r=50:d=2,geq=lum='255*mod(N,2)':cb=128:cr=128,tinterlace=interleave_top -c:v mpeg2video -flags +ilme+ildct -top 1");
        // Read from rows 20 and 21 at byte 128: for width 64, offsets 5248 and 5504 both land on
        // pixel 32, so the two values come from adjacent rows.
        int top = -1, next = -1;
        // Each choice opens a new player once the old one has stopped; only its own frames count.
        _host.MediaPlayerReplaced += (_, _) =>
        {
            (top, next) = (-1, -1);
            Render(_host.MediaPlayer, (frame, width) =>
                (top, next) = (Marshal.ReadByte(frame, (int)width * 4 * 20 + 128), Marshal.ReadByte(frame, (int)width * 4 * 21 + 128)));
        };
        // off expects adjacent rows about 255 apart, blend expects both in mid-grey, and auto
        // expects them nearly equal; top >= 0 makes sure a frame of the current player has arrived
        // after the reset to -1.
        foreach (var (choice, shown) in new (string, Func<bool>)[]
        {
            ("off", () => Math.Abs(top - next) > 200),
            ("blend", () => top is > 90 and < 170 && next is > 90 and < 170),
            ("auto", () => top >= 0 && Math.Abs(top - next) < 40),
        })
        {
            _host.Deinterlace = choice;
            // From the start: a seek into this tiny file lands past its end.
            _host.Open(file, Snapshot() with { PositionMs = 0 }, null);
            Until(shown);
        }
    }

    /// <summary>Renders into memory, as a video view would on screen, handing each frame (RV32) over.</summary>
    private static void Render(MediaPlayer player, Action<IntPtr, uint>? frame = null)
    {
        // The buffer and width are set in the format callback and captured by the frame callbacks
        // below.
        var buffer = IntPtr.Zero;
        uint width = 0;
        player.SetVideoFormatCallbacks((ref IntPtr _, IntPtr chroma, ref uint w, ref uint h, ref uint pitches, ref uint lines) =>
        {
            // Requests RV32, four bytes per pixel, so each row is w*4 bytes and there are h rows.
            Marshal.Copy("RV32"u8.ToArray(), 0, chroma, 4);
            (width, pitches, lines) = (w, w * 4, h);
            buffer = Marshal.AllocHGlobal((int)(w * h * 4));
            // The return value is the number of picture buffers set up; 0 would make LibVLC fail
            // the video output.
            return 1;
        }, null);
        // Every frame decodes into the same buffer, which is handed to frame when it is displayed.
        player.SetVideoCallbacks((_, planes) => { Marshal.WriteIntPtr(planes, buffer); return IntPtr.Zero; }, null,
            (_, _) => frame?.Invoke(buffer, width));
    }

    [Fact]
    public void An_external_subtitle_loads_and_its_delay_reaches_the_player()
    {
        var srt = Path.Combine(_folder, "clip.srt");
        // A single cue covering the first two seconds.
        File.WriteAllText(srt, "1\n00:00:00,000 --> 00:00:02,000\nXin chào\n");
        var subtitles = new SubtitleService();
        Assert.True(subtitles.IsSupportedSubtitlePath(srt));
        var paused = Next(h => _host.Paused += h);
        // The callback adds the default style options to the Media before it opens.
        _host.Open(Clip(), Snapshot(PlaybackRunState.Paused), media => subtitles.AddStyleOptions(media, SubtitleService.Defaults()));
        Wait(paused);

        Assert.True(subtitles.LoadExternalSubtitle(_host.MediaPlayer, srt));
        // 250000 microseconds is a quarter of a second.
        subtitles.ApplyDelay(_host.MediaPlayer, new SubtitleSettings { DelayMicroseconds = 250_000 });
        // SpuCount turns positive once the external subtitle track is loaded.
        Until(() => _host.MediaPlayer.SpuCount > 0);
        Assert.Equal(250_000, _host.MediaPlayer.SpuDelay);
    }

    [Fact]
    public void The_subtitle_style_reaches_the_picture_at_each_open()
    {
        var file = Make("black.avi", "-f lavfi -i color=black:size=320x240:rate=25:duration=2 -c:v mpeg4");
        var srt = Path.Combine(_folder, "black.srt");
        File.WriteAllText(srt, "1\n00:00:00,000 --> 00:00:02,000\nXIN CHÀO\n");
        var style = SubtitleService.Defaults();
        // This host takes a function giving the current style, so a later change to style can
        // reach the next Open.
        using var host = new SessionPlayerHost(_libVlc, _session, () => style);
        bool red = false, white = false;
        // The lower half of each frame (BGRA), where the subtitle is.
        host.MediaPlayerReplaced += (_, _) => Render(host.MediaPlayer, (frame, width) =>
        {
            // The frame is 320x240 with four bytes per pixel; the loop starts at half the buffer,
            // the first row of the lower half, and steps one pixel at a time.
            var pixels = new byte[width * 240 * 4];
            Marshal.Copy(frame, pixels, 0, pixels.Length);
            for (var i = pixels.Length / 2; i < pixels.Length; i += 4)
            {
                // Bytes i, i+1 and i+2 are blue, green and red: red means R above 200 with G and B
                // below 60, white means all three above 200.
                red |= pixels[i + 2] > 200 && pixels[i + 1] < 60 && pixels[i] < 60;
                white |= pixels[i + 2] > 200 && pixels[i + 1] > 200 && pixels[i] > 200;
            }
        });
        // As the window opens a file: the style options and the external subtitle as a slave.
        void Open() => host.Open(file, Snapshot(), media =>
        {
            new SubtitleService().AddStyleOptions(media, style);
            media.AddSlave(MediaSlaveType.Subtitle, 4, new Uri(srt));
        });

        Open();
        Until(() => white);
        Assert.False(red);
        // Only the style object changes; the second Open has to read it again to draw the text
        // red.
        style.ColorHex = "#FF0000";
        Open();
        Until(() => red);
    }

    [Fact]
    public void Equalizer_adjustments_and_stereo_mode_reach_the_player()
    {
        var settings = new AppSettings();
        // The effects service gets the player through a function, so it acts on whichever
        // MediaPlayer the host holds when it is called.
        var effects = new PlaybackEffectsService(settings, new AppSettingsService(_folder), () => _host.MediaPlayer);
        var player = _host.MediaPlayer;
        bool grey = false, coloured = false;
        // A blue bar pixel of the test picture: grey once saturation is off.
        Render(player, (frame, width) =>
        {
            // Offset width*160 is row 40 for a row of width*4 bytes; bytes 240 and 241 are blue
            // and green of pixel 60, nearly equal once the colour is gone.
            grey = Math.Abs(Marshal.ReadByte(frame, (int)width * 160 + 240) - Marshal.ReadByte(frame, (int)width * 160 + 241)) < 8;
            coloured |= !grey;
        });
        // Set before the media opens and applied as it starts, before its audio output exists.
        settings.AudioStereoMode = "Right";
        // Long enough to still be playing on a busy machine when the last change shows.
        _host.Open(Clip(20), Snapshot(), null);
        // Applied after Open, while the media is starting.
        effects.ApplyAll();
        Until(() => player.Volume >= 0 && coloured && player.Channel == AudioOutputChannel.Right);

        // Band 3 is set to 6; the saved settings read back below must hold the same value.
        effects.SetEqualizerBand(3, 6f);
        effects.SetVideoAdjust(new VideoAdjustState(Saturation: 0f, Hue: 30f));
        effects.SetStereoMode("Left");
        Until(() => grey);
        Assert.Equal((0f, 30f), (player.AdjustFloat(VideoAdjustOption.Saturation), player.AdjustFloat(VideoAdjustOption.Hue)));
        Assert.Equal(AudioOutputChannel.Left, player.Channel);
        // A fresh load from the folder shows the band change was saved.
        Assert.Equal(6f, new AppSettingsService(_folder).Load().EqualizerBands![3]);

        // Resetting brings the colour back, so grey turns false again.
        effects.ResetVideoAdjust();
        Until(() => !grey);
    }

    /// <summary>
    /// Passes as long as building the cache does not throw.
    /// </summary>
    [Fact]
    public void The_plugin_cache_builds() => SharedLibVlcService.BuildPluginCache();

    [Fact]
    public void The_engine_coordinator_stops_the_engine_it_leaves_and_opens_on_LibVLC_when_DirectShow_fails()
    {
        // A separate player for the LibVLC engine, disposed by using at the end of the test.
        using var player = new MediaPlayer(_libVlc.LibVLC);
        var primary = new LibVlcPlaybackEngine(_libVlc.LibVLC, player);
        var tone = Make("tone.wav", "-f lavfi -i sine=duration=10");
        // DirectShow is preferred but its Open answers false, so the coordinator falls back to the
        // LibVLC engine, which becomes Active.
        var coordinator = new PlaybackEngineCoordinator(primary, new DirectShowDouble(opens: false)) { Preference = PlaybackEnginePreference.DirectShow };
        Assert.True(coordinator.Open(tone));
        Assert.Same(primary, coordinator.Active);

        var playing = Next(h => primary.Playing += h);
        primary.Play();
        Wait(playing);
        // Now DirectShow opens, so the coordinator moves to it and the LibVLC engine that was
        // playing must be stopped.
        coordinator = new PlaybackEngineCoordinator(primary, new DirectShowDouble(opens: true)) { Preference = PlaybackEnginePreference.DirectShow };
        Assert.True(coordinator.Open(tone));
        Assert.False(primary.IsPlaying);
    }

    /// <summary>An available DirectShow engine whose Open gives the set answer.</summary>
    private sealed class DirectShowDouble(bool opens) : IPlaybackEngine
    {
        public string Name => "DirectShow";
        public bool IsAvailable => true;
        public bool IsPlaying => false;
        public long Time { get; set; }
        public long Length => 0;
        public int Volume { get; set; }
#pragma warning disable CS0067
        public event EventHandler? Playing, Paused, Stopped, EndReached;
        public event EventHandler<string>? Failed;
#pragma warning restore CS0067
        public bool Open(string path) => opens;
        public void Play() { }
        public void Pause() { }
        public void Stop() { }
        public bool SetRate(float rate) => false;
        public void Dispose() { }
    }
}
