/*
 * Checks a cut request and runs it through FfmpegService as a precise or a fast cut. The service
 * converts FFmpeg progress into CutProgress reports and deletes the partial output file when the
 * cut is cancelled.
 */
namespace SELVEZO.MediaStudio.Services;

public readonly record struct CutRequest(
    string Input,
    string Output,
    TimeSpan Start,
    TimeSpan End,
    bool Precise);

public readonly record struct CutProgress(double Percent, TimeSpan Elapsed, string Message);

public sealed class CutOperationService(FfmpegService ffmpeg)
{
    private readonly FfmpegService _ffmpeg = ffmpeg;

    public async Task StartAsync(CutRequest request,
        IProgress<CutProgress> progress, CancellationToken token)
    {
        // This check runs before FFmpeg is touched, so equal or reversed points fail at once with
        // an ArgumentException.
        if (request.End <= request.Start)
            throw new ArgumentException("Điểm B phải lớn hơn điểm A.");

        // Progress<T> captures the synchronization context current at this point, so reports are
        // posted there. A null progress is allowed and simply drops the reports.
        var ffProgress = new Progress<FfmpegProgress>(p =>
            progress?.Report(new CutProgress(p.Percent, p.Elapsed, p.Message)));
        try
        {
            if (request.Precise)
                await _ffmpeg.PreciseCutAsync(request.Input, request.Output,
                    request.Start, request.End, null, ffProgress, token);
            else
                await _ffmpeg.FastCutAsync(request.Input, request.Output,
                    request.Start, request.End, null, ffProgress, token);
        }
        catch (OperationCanceledException)
        {
            // Only cancellation removes the output file. Other exceptions propagate and leave any
            // partial file in place, and the rethrow keeps cancellation visible to the caller.
            try { if (File.Exists(request.Output)) File.Delete(request.Output); }
            catch { }
            throw;
        }
    }
}
