/*
 * Drives a bundled ffmpeg executable for probing, cover extraction, cutting, merging, converting
 * and contact sheets. Each call builds its start info through CreateStartInfo with both pipes
 * redirected, then drains both pipes while awaiting exit so the child never stalls on a full pipe.
 * The probe and cover reads return null when any piece is missing. The job methods all go through
 * RunAsync, which logs each line, derives progress from time= markers, kills the process tree on
 * cancellation and throws on a non-zero exit.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace SELVEZO.MediaStudio.Services;

/// <summary>
/// While a job runs, Percent stays between 0 and 99.5; it reaches 100 only in the final report
/// after a successful exit, and Message is the line that produced the report.
/// </summary>
public readonly record struct FfmpegProgress(
    double Percent,
    TimeSpan Elapsed,
    string Message);

public sealed class FfmpegService
{
    /// <summary>
    /// Hours must be exactly two digits: time=00:01:30.50 yields h=00, m=01 and s=30.50.
    /// </summary>
    private static readonly Regex TimeRegex = new(
        @"time=(?<h>\d{2}):(?<m>\d{2}):(?<s>\d{2}(?:\.\d+)?)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public string FfmpegPath { get; }

    public FfmpegService()
    {
        // The path is resolved against the app's base directory only, so PATH is never searched.
        FfmpegPath = Path.Combine(
            AppContext.BaseDirectory,
            "Tools",
            "ffmpeg",
            "bin",
            "ffmpeg.exe");
    }

    public bool IsAvailable =>
        File.Exists(FfmpegPath);

    public async Task<MediaProbeResult?> ProbeAsync(
        string input,
        CancellationToken cancellationToken = default)
    {
        string? output = await ReadInputReportAsync(input, cancellationToken);
        return output is null ? null : MediaProbeParser.Parse(output);
    }

    public async Task<bool?> ProbeHasVideoAsync(
        string input,
        CancellationToken cancellationToken = default)
    {
        string? output = await ReadInputReportAsync(input, cancellationToken);
        if (output is null)
        {
            return null;
        }

        MediaProbeResult result = MediaProbeParser.Parse(output);
        // An empty stream list gives null rather than false, so an unreadable file stays distinct
        // from one that has no video.
        return result.Streams.Count == 0 ? null : result.HasVideo;
    }

    public async Task<string?> ReadInputReportAsync(
        string input,
        CancellationToken cancellationToken = default)
    {
        if (!IsAvailable || !File.Exists(input))
        {
            return null;
        }

        // No output is given, so ffmpeg only describes the input; the exit code is not inspected
        // and the text is returned whatever the status.
        ProcessStartInfo startInfo = CreateStartInfo(["-hide_banner", "-nostdin", "-i", input]);
        using Process process = new()
        {
            StartInfo = startInfo
        };

        if (!process.Start())
        {
            return null;
        }

        // FFmpeg xuất báo cáo input ở stderr, không phải stdout.
        Task<string> stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);
        Task<string> stdoutTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
        await Task.WhenAll(stderrTask, stdoutTask, process.WaitForExitAsync(cancellationToken));
        return stderrTask.Result;
    }

    /// <summary>
    /// Returns the PNG bytes of the first frame of the first video stream, with width capped at 800
    /// and an even height that keeps the aspect ratio: 3000x3000 becomes 800x800, while 600x400
    /// passes through unchanged.
    /// </summary>
    public async Task<byte[]?> ReadCoverArtAsync(
        string input,
        CancellationToken cancellationToken = default)
    {
        if (!IsAvailable || !File.Exists(input))
        {
            return null;
        }

        // -vf scale=...:-2 giảm kích thước trước khi ghi PNG: không scaling thì một
        // ảnh bìa 3000x3000 có thể cho ra tới cả chục MB trên stdout.
        ProcessStartInfo startInfo = CreateStartInfo([
            "-hide_banner", "-nostdin", "-v", "error", "-i", input,
            "-map", "0:v:0", "-frames:v", "1",
            "-vf", "scale='min(800,iw)':-2",
            "-f", "image2pipe", "-c:v", "png", "-"
        ]);

        using Process process = new()
        {
            StartInfo = startInfo
        };

        if (!process.Start())
        {
            return null;
        }

        // Đọc stderr song song để chạy ffmpeg báo lỗi giải mã sẽ không treo chờ stdout
        // mãi mãi; byte PNG có thể lớn nên đọc theo stream thật thay vì ReadToEndAsync
        // ra một chuỗi rồi Encoding.UTF8.GetBytes, vốn sẽ làm hỏng dữ liệu nhị phân.
        using MemoryStream buffer = new();
        // Copying BaseStream bypasses the UTF-8 reader set in CreateStartInfo, so the PNG bytes
        // arrive unaltered.
        Task copyTask = process.StandardOutput.BaseStream.CopyToAsync(buffer, cancellationToken);
        Task<string> stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);
        await Task.WhenAll(copyTask, stderrTask, process.WaitForExitAsync(cancellationToken));

        // A failed exit or an empty buffer gives null, so an input with no video stream, where
        // -map 0:v:0 matches nothing, yields null rather than an exception.
        return process.ExitCode == 0 && buffer.Length > 0 ? buffer.ToArray() : null;
    }

    public Task RunAsync(
        IEnumerable<string> arguments,
        Action<string>? log = null,
        CancellationToken cancellationToken = default) =>
        RunAsync(arguments, log, progress: null, expectedDuration: null, cancellationToken);

    /// <summary>
    /// Throws FileNotFoundException when the tool is missing, InvalidOperationException on a start
    /// failure or a non-zero exit, and OperationCanceledException on cancellation. Progress is
    /// computed only when both a reporter and a positive expected duration are supplied.
    /// </summary>
    public async Task RunAsync(
        IEnumerable<string> arguments,
        Action<string>? log,
        IProgress<FfmpegProgress>? progress,
        TimeSpan? expectedDuration,
        CancellationToken cancellationToken = default)
    {
        if (!IsAvailable)
        {
            throw new FileNotFoundException(
                "Không tìm thấy FFmpeg đi kèm ứng dụng.",
                FfmpegPath);
        }

        ProcessStartInfo startInfo = CreateStartInfo(arguments);

        // Khai báo using để Process luôn được dispose đúng cách.
        using Process process = new()
        {
            StartInfo = startInfo,
            EnableRaisingEvents = true
        };

        if (!process.Start())
        {
            throw new InvalidOperationException("Không thể khởi chạy FFmpeg.");
        }

        // Kills the whole tree as soon as the token fires, even while the pumps are waiting in
        // ReadLineAsync; the HasExited check and the swallowed exception cover ffmpeg exiting at
        // that same moment.
        await using var registration = cancellationToken.Register(() =>
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                }
            }
            catch
            {
                // Bỏ qua lỗi khi tiến trình vừa kết thúc.
            }
        });

        // Every line from either pipe goes both to the log and to the progress parser.
        async Task PumpAsync(StreamReader reader)
        {
            while (true)
            {
                string? line = await reader.ReadLineAsync(cancellationToken);
                if (line is null)
                {
                    break;
                }
                log?.Invoke(line);
                ReportProgress(line, expectedDuration, progress);
            }
        }

        // FFmpeg thường ghi tiến trình/cảnh báo lên stderr.
        Task stderrTask = PumpAsync(process.StandardError);
        Task stdoutTask = PumpAsync(process.StandardOutput);

        try
        {
            await Task.WhenAll(process.WaitForExitAsync(cancellationToken), stderrTask, stdoutTask);
        }
        catch (OperationCanceledException)
        {
            // Kill again so that no ffmpeg is left running before the cancellation is rethrown.
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                }
            }
            catch
            {
            }

            throw;
        }

        // Catches a cancellation that arrives after all awaited tasks have completed, so a
        // cancelled job never counts as a success.
        cancellationToken.ThrowIfCancellationRequested();

        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException(
                $"FFmpeg kết thúc với mã lỗi {process.ExitCode}.");
        }

        // Báo 100% khi FFmpeg kết thúc thành công, kể cả khi dòng "time=..." cuối cùng
        // bị đẩy ra trước lúc process thoát và ReadLineAsync không còn nhận được nữa.
        if (expectedDuration is { TotalMilliseconds: > 0 } finishedDuration)
        {
            progress?.Report(new FfmpegProgress(100, finishedDuration, "Hoàn tất"));
        }
    }

    /// <summary>
    /// Cuts by stream copy: -ss and -to before -i seek in the input, all streams are copied without
    /// re-encoding, and make_zero starts output timestamps at zero. The expected duration is B
    /// minus A; A=00:01:00 and B=00:01:30 give 30 s, so time=00:00:15 reports 50%.
    /// </summary>
    public Task FastCutAsync(
        string input,
        string output,
        TimeSpan start,
        TimeSpan end,
        Action<string>? log = null,
        IProgress<FfmpegProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (end <= start)
        {
            throw new ArgumentException("Điểm B phải lớn hơn điểm A.");
        }

        TimeSpan duration = end - start;

        return RunAsync(
        [
            "-y",
            "-ss", ToTimestamp(start),
            "-to", ToTimestamp(end),
            "-i", input,
            "-map", "0",
            "-c", "copy",
            "-avoid_negative_ts", "make_zero",
            output
        ], log, progress, duration, cancellationToken);
    }

    /// <summary>
    /// Re-encodes to H.264 at CRF 18 and AAC at 192k. The ? in 0:v? and 0:a? lets audio-only or
    /// video-only inputs through instead of failing the mapping, and other stream types are not
    /// mapped.
    /// </summary>
    public Task PreciseCutAsync(
        string input,
        string output,
        TimeSpan start,
        TimeSpan end,
        Action<string>? log = null,
        IProgress<FfmpegProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (end <= start)
        {
            throw new ArgumentException("Điểm B phải lớn hơn điểm A.");
        }

        TimeSpan duration = end - start;

        return RunAsync(
        [
            "-y",
            "-ss", ToTimestamp(start),
            "-to", ToTimestamp(end),
            "-i", input,
            "-map", "0:v?",
            "-map", "0:a?",
            "-c:v", "libx264",
            "-preset", "medium",
            "-crf", "18",
            "-c:a", "aac",
            "-b:a", "192k",
            output
        ], log, progress, duration, cancellationToken);
    }

    /// <summary>
    /// Concatenates with the concat demuxer and stream copy, so the inputs need matching codecs;
    /// this path has no progress and no cancellation.
    /// </summary>
    public async Task MergeAsync(
        IReadOnlyList<string> inputs,
        string output,
        Action<string>? log = null)
    {
        if (inputs.Count < 2)
        {
            throw new ArgumentException("Cần ít nhất 2 file để ghép.");
        }

        string listFile = Path.Combine(
            Path.GetTempPath(),
            $"selvezo_concat_{Guid.NewGuid():N}.txt");

        try
        {
            StringBuilder builder = new();
            foreach (string file in inputs)
            {
                // Each embedded single quote becomes '\'' (close, escaped quote, reopen), so
                // it's.mp4 is written as file 'it'\''s.mp4'.
                builder.AppendLine(
                    $"file '{file.Replace("'", "'\\''")}'");
            }

            await File.WriteAllTextAsync(
                listFile,
                builder.ToString(),
                new UTF8Encoding(false));

            // -safe 0 lets the list hold absolute paths, which the demuxer otherwise refuses.
            await RunAsync(
            [
                "-y",
                "-f", "concat",
                "-safe", "0",
                "-i", listFile,
                "-c", "copy",
                output
            ], log);
        }
        finally
        {
            try
            {
                // Delete failures are swallowed so that cleanup never masks the merge's own
                // outcome.
                File.Delete(listFile);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// The output extension, compared case-insensitively, picks the path: .mp3, .flac and .wav
    /// encode audio only, while any other extension, such as .mkv, gets H.264/AAC with the preset
    /// choosing quality.
    /// </summary>
    public Task ConvertAsync(
        string input,
        string output,
        string preset,
        Action<string>? log = null)
    {
        string extension = Path.GetExtension(output).ToLowerInvariant();

        if (extension == ".mp3")
        {
            return RunAsync(
            [
                "-y",
                "-i", input,
                "-vn",
                "-c:a", "libmp3lame",
                "-q:a", "2",
                output
            ], log);
        }

        if (extension == ".flac")
        {
            return RunAsync(
            [
                "-y",
                "-i", input,
                "-vn",
                "-c:a", "flac",
                output
            ], log);
        }

        if (extension == ".wav")
        {
            return RunAsync(
            [
                "-y",
                "-i", input,
                "-vn",
                "-c:a", "pcm_s16le",
                output
            ], log);
        }

        // A lower CRF means higher quality and larger files; any unrecognised preset falls back to
        // 22.
        string crf = preset switch
        {
            "Maximum" => "16",
            "High" => "18",
            "Small" => "26",
            _ => "22"
        };

        string h264Preset = preset == "Maximum" ? "slow" : "medium";

        // +faststart moves the MP4 index to the front of the file, and it is passed for every
        // non-audio extension.
        return RunAsync(
        [
            "-y",
            "-i", input,
            "-map", "0:v?",
            "-map", "0:a?",
            "-c:v", "libx264",
            "-preset", h264Preset,
            "-crf", crf,
            "-c:a", "aac",
            "-b:a", "192k",
            "-movflags", "+faststart",
            output
        ], log);
    }

    /// <summary>
    /// Takes one frame every 10 s at width 360 and tiles them columns x rows. -frames:v 1 stops
    /// after the first full sheet, so the default 4x3 grid covers about the first 120 seconds.
    /// </summary>
    public Task SaveThumbnailsAsync(
        string input,
        string output,
        int columns = 4,
        int rows = 3,
        Action<string>? log = null)
    {
        return RunAsync(
        [
            "-y",
            "-i", input,
            "-vf",
            $"fps=1/10,scale=360:-1,tile={columns}x{rows}:padding=6:margin=6",
            "-frames:v", "1",
            "-q:v", "2",
            output
        ], log);
    }

    /// <summary>
    /// ArgumentList passes each item as its own argument, so paths with spaces need no manual
    /// quoting. Because both pipes are redirected, every caller must drain both.
    /// </summary>
    private ProcessStartInfo CreateStartInfo(
        IEnumerable<string> arguments)
    {
        ProcessStartInfo startInfo = new()
        {
            FileName = FfmpegPath,
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            CreateNoWindow = true,

            // Thiết lập rõ ràng mã hóa cho stderr và stdout của tiến trình.
            StandardErrorEncoding = Encoding.UTF8,
            StandardOutputEncoding = Encoding.UTF8
        };

        foreach (string argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        return startInfo;
    }

    private static void ReportProgress(
        string line,
        TimeSpan? duration,
        IProgress<FfmpegProgress>? progress)
    {
        // A missing reporter or a non-positive duration reports nothing, which also avoids
        // dividing by zero.
        if (progress is null || duration is not { TotalMilliseconds: > 0 })
        {
            return;
        }

        Match match = TimeRegex.Match(line);

        if (!match.Success)
        {
            return;
        }

        if (!int.TryParse(match.Groups["h"].Value, out int hours)
            || !int.TryParse(match.Groups["m"].Value, out int minutes)
            || !double.TryParse(
                match.Groups["s"].Value,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out double seconds))
        {
            return;
        }

        TimeSpan elapsed = TimeSpan.FromHours(hours)
            + TimeSpan.FromMinutes(minutes)
            + TimeSpan.FromSeconds(seconds);

        // Capped at 99.5 so that only a clean exit reports 100: time=00:01:30.50 against 3 minutes
        // gives 90.5/180*100 ≈ 50.28.
        double percent = Math.Clamp(
            elapsed.TotalMilliseconds / duration.Value.TotalMilliseconds * 100,
            0,
            99.5);

        progress.Report(new FfmpegProgress(percent, elapsed, line));
    }

    /// <summary>
    /// Hours come from TotalHours, so 1 day 2 h 3 min 4.5 s formats as 26:03:04.500.
    /// </summary>
    private static string ToTimestamp(TimeSpan t) =>
        string.Create(
            CultureInfo.InvariantCulture,
            $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00}.{t.Milliseconds:000}");
}
