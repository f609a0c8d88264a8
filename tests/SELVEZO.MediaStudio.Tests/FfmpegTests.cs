/*
 * Runs FfmpegService and the services built on it against real media files made once per test
 * class. Each test writes its output to the shared temp folder and checks the result by probing it
 * again. This covers probing, cover art, cuts, merges, conversions, thumbnail sheets and the error
 * path.
 */
using SELVEZO.MediaStudio.Services;

namespace SELVEZO.MediaStudio.Tests;

/// <summary>
/// Debian's ffmpeg linked where the app looks for its bundled copy, and the media the tests work on:
/// a 6 s 160x90 video with a sine tone and a title (the thumbnail sheet takes one frame per 10 s,
/// so shorter input gives none) and a 1 s MP3 with a PNG cover.
/// </summary>
public sealed class FfmpegFixture : IAsyncLifetime
{
    public FfmpegService Ffmpeg { get; } = new();
    public string Folder { get; } = Directory.CreateTempSubdirectory("selvezo-ffmpeg-").FullName;
    public string Video => Path.Combine(Folder, "source.mp4");
    public string CoverSong => Path.Combine(Folder, "cover.mp3");

    public async Task InitializeAsync()
    {
        // The link is made only when no ffmpeg stands at the expected path, so an existing copy is
        // reused.
        if (!File.Exists(Ffmpeg.FfmpegPath))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Ffmpeg.FfmpegPath)!);
            File.CreateSymbolicLink(Ffmpeg.FfmpegPath, "/usr/bin/ffmpeg");
        }

        // Ten frames per second with a keyframe every ten frames gives a keyframe each second,
        // which the stream-copy cut test depends on.
        await Ffmpeg.RunAsync(["-y", "-f", "lavfi", "-i", "testsrc=size=160x90:rate=10:duration=6",
            "-f", "lavfi", "-i", "sine=duration=6", "-c:v", "libx264", "-g", "10", "-c:a", "aac",
            "-metadata", "title=Test clip", Video]);
        // The red frame is mapped in as an attached picture, so the file has a cover but does not
        // count as video.
        await Ffmpeg.RunAsync(["-y", "-f", "lavfi", "-i", "sine=duration=1",
            "-f", "lavfi", "-i", "color=red:size=32x32:duration=0.1", "-map", "0:a", "-map", "1:v",
            "-c:a", "libmp3lame", "-c:v", "png", "-disposition:v", "attached_pic", CoverSong]);
    }

    public Task DisposeAsync()
    {
        // Runs once, after every test in the class, and removes all outputs together with the
        // source media.
        Directory.Delete(Folder, true);
        return Task.CompletedTask;
    }
}

public sealed class FfmpegTests(FfmpegFixture fixture) : IClassFixture<FfmpegFixture>
{
    private readonly FfmpegService _ffmpeg = fixture.Ffmpeg;

    /// <summary>
    /// The random prefix keeps each test and theory case from overwriting another's output in the
    /// shared folder.
    /// </summary>
    private string Output(string name) => Path.Combine(fixture.Folder, Guid.NewGuid().ToString("N") + name);

    /// <summary>
    /// ProbeAsync returns null for a missing file, so this turns that into an exception and the
    /// tests can read the result directly.
    /// </summary>
    private async Task<MediaProbeResult> ProbeAsync(string file) =>
        await _ffmpeg.ProbeAsync(file) ?? throw new FileNotFoundException(file);

    [Fact]
    public async Task A_video_probe_gives_its_streams_container_duration_and_tags()
    {
        var probe = await ProbeAsync(fixture.Video);

        Assert.Equal(["Video", "Audio"], probe.Streams.Select(s => s.Kind));
        Assert.StartsWith("h264", probe.Streams[0].Codec);
        Assert.Contains("160x90", probe.Streams[0].Details);
        Assert.True(probe.HasVideo);
        Assert.False(probe.HasCoverArt);
        Assert.Equal("mov,mp4,m4a,3gp,3g2,mj2", probe.Container);
        Assert.InRange(probe.Duration!.Value.TotalSeconds, 5.9, 6.1);
        Assert.True(probe.BitrateKbps > 0);
        // The tag was written as lowercase title but is read back under TITLE; handler_name is
        // expected to be absent from Tags.
        Assert.Equal("Test clip", probe.Tags.GetValueOrDefault("TITLE"));
        Assert.Null(probe.Tags.GetValueOrDefault("handler_name"));
        // The sine source defaults to 44.1 kHz mono, which the summary shows after the video part.
        Assert.Equal("H264 160x90 • AAC 44.1 kHz mono", probe.Summary);
    }

    [Fact]
    public async Task An_audio_file_with_a_cover_is_not_video_and_gives_its_cover_as_png()
    {
        var probe = await ProbeAsync(fixture.CoverSong);
        Assert.False(probe.HasVideo);
        Assert.True(probe.HasCoverArt);

        var cover = await _ffmpeg.ReadCoverArtAsync(fixture.CoverSong);
        // A PNG file begins with these four signature bytes.
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], cover![..4]);
        // A missing file gives null rather than an exception.
        Assert.Null(await _ffmpeg.ProbeAsync(Path.Combine(fixture.Folder, "missing.mp4")));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task A_cut_keeps_the_part_from_A_to_B(bool precise)
    {
        var output = Output("cut.mp4");
        var cuts = new CutOperationService(_ffmpeg);
        // A is 1 s and B is 3 s, so the expected length is 2 s.
        await cuts.StartAsync(new CutRequest(fixture.Video, output, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3), precise),
            new Progress<CutProgress>(), CancellationToken.None);

        var probe = await ProbeAsync(output);
        Assert.True(probe.HasVideo);
        // A stream copy starts at a keyframe, so only the precise cut is frame exact.
        Assert.InRange(probe.Duration!.Value.TotalSeconds, 1.9, precise ? 2.2 : 3);
    }

    [Fact]
    public async Task A_cut_with_B_not_after_A_is_refused_and_a_cancelled_cut_leaves_no_output()
    {
        var output = Output("cut.mp4");
        var cuts = new CutOperationService(_ffmpeg);
        var at = TimeSpan.FromSeconds(2);
        // A equals B at 2 s, which is refused before any output file is written.
        await Assert.ThrowsAsync<ArgumentException>(() =>
            cuts.StartAsync(new CutRequest(fixture.Video, output, at, at, false), new Progress<CutProgress>(), CancellationToken.None));
        Assert.False(File.Exists(output));

        // A partly written file stands where the cancelled cut was writing.
        File.WriteAllText(output, "partial");
        // The token is already cancelled, so the cut stops at once, and the test expects the
        // partial file to be removed.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            cuts.StartAsync(new CutRequest(fixture.Video, output, TimeSpan.Zero, at, true),
                new Progress<CutProgress>(), new CancellationToken(true)));
        Assert.False(File.Exists(output));
    }

    [Fact]
    public async Task Two_files_merge_into_one_even_with_a_quote_in_a_name()
    {
        // The copy has an apostrophe in its name, which must still reach ffmpeg intact when
        // merging.
        var quoted = Path.Combine(fixture.Folder, "it's.mp4");
        File.Copy(fixture.Video, quoted, true);
        var output = Output("merged.mp4");

        await _ffmpeg.MergeAsync([fixture.Video, quoted], output);

        var probe = await ProbeAsync(output);
        Assert.True(probe.HasVideo);
        // Two 6 s clips give about 12 s.
        Assert.InRange(probe.Duration!.Value.TotalSeconds, 11.8, 12.2);
    }

    [Theory]
    [InlineData(".mp3", "mp3", false)]
    [InlineData(".flac", "flac", false)]
    [InlineData(".wav", "pcm_s16le", false)]
    [InlineData(".mp4", "aac", true)]
    public async Task Convert_writes_the_format_of_the_output_extension(string extension, string audioCodec, bool video)
    {
        var output = Output(extension);
        // The output extension picks the container and audio codec, and only the mp4 case keeps a
        // video stream.
        await _ffmpeg.ConvertAsync(fixture.Video, output, "Small");

        var probe = await ProbeAsync(output);
        Assert.StartsWith(audioCodec, probe.Streams.Single(s => s.Kind == "Audio").Codec);
        Assert.Equal(video, probe.HasVideo);
        Assert.InRange(probe.Duration!.Value.TotalSeconds, 5.9, 6.2);
    }

    [Fact]
    public async Task Thumbnails_are_saved_as_one_tiled_image()
    {
        var output = Output("sheet.jpg");
        await _ffmpeg.SaveThumbnailsAsync(fixture.Video, output, 4, 3);

        // The sheet is probed as a single-stream image, whose codec name is the first word of
        // Codec.
        var sheet = (await ProbeAsync(output)).Streams.Single();
        Assert.Equal("mjpeg", sheet.Codec.Split(' ')[0]);
        // 4 columns of 360 px, 3 gaps of 6 px and a 6 px margin on each side.
        Assert.Contains("1470x", sheet.Details);
    }

    [Fact]
    public async Task A_failing_run_throws_with_the_exit_code_after_logging_the_error()
    {
        var text = Output("notes.txt");
        File.WriteAllText(text, "not media");
        var log = new List<string>();

        // A text file is not media, so ffmpeg exits with code 1. The error lines reach the log
        // callback before the exception carries the exit code in its message.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _ffmpeg.ConvertAsync(text, Output(".mp3"), "Balanced", log.Add));

        Assert.Contains("mã lỗi 1.", error.Message);
        Assert.Contains(log, line => line.Contains("Invalid data found"));
    }
}
