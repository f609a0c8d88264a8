namespace SELVEZO.MediaStudio.Playback;

/// <summary>
/// A single playback backend, keeping the available engines behind one seam.
/// </summary>
public interface IPlaybackEngine : IDisposable
{
    string Name { get; }
    bool IsAvailable { get; }
    event EventHandler? Playing;

    event EventHandler? Paused;

    event EventHandler? Stopped;

    /// <summary>Raised when the opened media has played to its end.</summary>
    event EventHandler? EndReached;
    /// <summary>
    /// Carries a failure message as its argument.
    /// </summary>
    event EventHandler<string>? Failed;
    /// <summary>
    /// Returns false when the media cannot be opened.
    /// </summary>
    bool Open(string path);
    void Play();
    void Pause();
    void Stop();
    long Time { get; set; }
    long Length { get; }
    int Volume { get; set; }
    bool IsPlaying { get; }
    /// <summary>
    /// Returns whether the backend accepted the rate.
    /// </summary>
    bool SetRate(float rate);
}
