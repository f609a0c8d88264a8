/*
 * Plays a media file through a DirectShow filter graph and embeds its video window as a child of a
 * host window. Open builds a fresh graph for each file, first releasing any previous one, and
 * takes the control, seeking, audio and video interfaces from that one graph object. Playback,
 * position, volume, rate and video-bounds members do nothing or return a default while those
 * fields are null. Positions are converted between DirectShow's 100-nanosecond units and
 * milliseconds, and volume between hundredths of a decibel and a 0–100 level. EndReached is raised
 * only from PollEnd, so a caller must poll it during playback.
 */
using System;
using System.Runtime.InteropServices;
using DirectShowLib;

namespace SELVEZO.MediaStudio.Playback
{
    /// <summary>
    /// Playback through a DirectShow filter graph (e.g. LAV filters), with the
    /// video window hosted inside the application's own window.
    /// </summary>
    public sealed class DirectShowPlaybackEngine : IPlaybackEngine, IDisposable
    {
        /// <summary>
        /// The handle is read on each Open, after the graph is rendered. A zero handle leaves the
        /// video window's owner and style untouched.
        /// </summary>
        private readonly Func<IntPtr> _ownerHandle;
        /// <summary>
        /// All five interface fields come from the one FilterGraph built in Open. They are null
        /// before the first successful Open and after DisposeGraph.
        /// </summary>
        private IGraphBuilder? _graph;
        private IMediaControl? _control;
        private IMediaSeeking? _seeking;
        private IBasicAudio? _audio;
        private IVideoWindow? _video;

        public string Name => "DirectShow / LAV";
        /// <summary>
        /// Fixed at construction; when false, Open returns false without building a graph.
        /// </summary>
        public bool IsAvailable { get; }
        public bool IsPlaying { get; private set; }

        public long Time
        {
            get
            {
                if (_seeking == null) return 0;
                _seeking.GetCurrentPosition(out var value);
                // DirectShow positions are in 100-nanosecond units, so dividing by 10,000 gives
                // milliseconds: 12,340,000 becomes 1,234 ms.
                return value / 10_000;
            }
            set
            {
                if (_seeking == null) return;
                // Milliseconds are scaled back to 100-nanosecond units. Only the current position
                // moves; NoPositioning leaves the stop position as it is.
                var hundredNanoseconds = value * 10_000;
                _seeking.SetPositions(
                    DsLong.FromInt64(hundredNanoseconds), AMSeekingSeekingFlags.AbsolutePositioning,
                    null, AMSeekingSeekingFlags.NoPositioning);
            }
        }

        public long Length
        {
            get
            {
                if (_seeking == null) return 0;
                _seeking.GetDuration(out var value);
                return value / 10_000;
            }
        }

        public int Volume
        {
            get
            {
                // Mathematical inverse of Volume.set.
                if (_audio == null) return 100;
                // -602 hundredths of a dB gives 100 * 10^(-0.301) ≈ 50. Anything at or below
                // -10,000, DirectShow's silence, reads as 0.
                _audio.get_Volume(out var decibelsTimes100);
                if (decibelsTimes100 <= -10_000) return 0;
                return (int)Math.Clamp(
                    100 * Math.Pow(10, decibelsTimes100 / 2_000d), 0, 100);
            }
            set
            {
                if (_audio == null) return;
                // Explicitly silent at 0 instead of letting Log10(0) become -∞.
                var decibelsTimes100 = value <= 0
                    ? -10_000
                    : (int)(2000 * Math.Log10(Math.Clamp(value, 1, 100) / 100d));
                // The level is treated as an amplitude percent: 2000 * log10(level / 100) is
                // 20·log10 in hundredths of a dB, so 50 gives -602 and 100 gives 0. The result is
                // kept within DirectShow's -10,000..0 range.
                _audio.put_Volume(Math.Clamp(decibelsTimes100, -10_000, 0));
            }
        }

        public event EventHandler? Playing;
        public event EventHandler? Paused;
        public event EventHandler? Stopped;
        public event EventHandler? EndReached;
        public event EventHandler<string>? Failed;

        public DirectShowPlaybackEngine(Func<IntPtr> ownerHandle, bool available)
        {
            _ownerHandle = ownerHandle;
            IsAvailable = available;
        }

        public bool Open(string path)
        {
            if (!IsAvailable) return false;
            // Releasing the previous graph first means the engine holds at most one graph at a
            // time.
            DisposeGraph();
            try
            {
                _graph = (IGraphBuilder)new FilterGraph();
                _control = (IMediaControl)_graph;
                _seeking = (IMediaSeeking)_graph;
                // Audio and video interfaces are optional. Without them, Volume reads 100 and
                // ignores writes, and SetVideoBounds does nothing.
                _audio = _graph as IBasicAudio;
                _video = _graph as IVideoWindow;
                // RenderFile lets DirectShow build the filter chain for the file; a failing
                // HRESULT becomes an exception, handled below.
                DsError.ThrowExceptionForHR(_graph.RenderFile(path, null));
                if (_video != null)
                {
                    var owner = _ownerHandle();
                    if (owner != IntPtr.Zero)
                    {
                        // Host the video inside the application's own window.
                        _video.put_Owner(owner);
                        // The owner receives the video window's input messages. The Child style
                        // with clipping keeps the video drawn inside the owner without painting
                        // over sibling windows.
                        _video.put_MessageDrain(owner);
                        _video.put_WindowStyle(
                            WindowStyle.Child |
                            WindowStyle.ClipSiblings |
                            WindowStyle.ClipChildren);
                    }
                }
                return true;
            }
            catch (Exception exception)
            {
                // The failure is reported through Failed and the half-built graph is released,
                // leaving every interface field null again.
                Failed?.Invoke(this, exception.Message);
                DisposeGraph();
                return false;
            }
        }

        public void SetVideoBounds(int x, int y, int width, int height)
        {
            try
            {
                if (_video != null)
                {
                    // Sizes are floored at 1 pixel, so a 0×0 layout pass yields a 1×1 window. The
                    // window is made visible on every call.
                    _video.SetWindowPosition(x, y, Math.Max(1, width), Math.Max(1, height));
                    _video.put_Visible(OABool.True);
                }
            }
            catch
            {
                // Bounds follow a native WPF viewport which can briefly have
                // a transient empty size while the workspace grid resizes.
            }
        }

        public void Play()
        {
            if (_control == null) return;
            _control.Run();
            IsPlaying = true;
            // Playing is raised here right after Run, not from a graph notification; IsPlaying is
            // what PollEnd checks.
            Playing?.Invoke(this, EventArgs.Empty);
        }

        public void Pause()
        {
            // Pause and Stop still clear IsPlaying and raise their events when no graph is open.
            _control?.Pause();
            IsPlaying = false;
            Paused?.Invoke(this, EventArgs.Empty);
        }

        public void Stop()
        {
            _control?.Stop();
            IsPlaying = false;
            Stopped?.Invoke(this, EventArgs.Empty);
        }

        public bool SetRate(float rate)
        {
            if (_seeking == null) return false;
            // Any non-negative HRESULT is DirectShow success, so S_OK and S_FALSE both report
            // true.
            return _seeking.SetRate(rate) >= 0;
        }

        public void PollEnd()
        {
            // Because IsPlaying is cleared below, EndReached fires once per play-through, not on
            // every poll.
            if (_control == null || !IsPlaying) return;
            // Being within 150 ms of the end counts as finished: with Length 60,000, a Time of
            // 59,860 passes because 59,860 >= 59,850. A Length of 0 never ends.
            if (Length > 0 && Time >= Length - 150)
            {
                IsPlaying = false;
                EndReached?.Invoke(this, EventArgs.Empty);
            }
        }

        private void DisposeGraph()
        {
            try
            {
                // The window is hidden and detached from the host first. Errors here are swallowed
                // so that the COM release below still runs.
                if (_video != null)
                {
                    _video.put_Visible(OABool.False);
                    // Detach the renderer from the owner window before
                    // releasing the graph.
                    _video.put_Owner(IntPtr.Zero);
                }
            }
            catch { }
            // Every field is released and set to null, so a second call finds nothing to release.
            Release(_video); Release(_audio); Release(_seeking);
            Release(_control); Release(_graph);
            _video = null; _audio = null; _seeking = null;
            _control = null; _graph = null;
        }

        private static void Release(object? o)
        {
            // Null and non-COM objects are skipped. FinalReleaseComObject drops the runtime
            // wrapper's whole reference count, and any failure is ignored.
            if (o != null && Marshal.IsComObject(o))
            {
                try { Marshal.FinalReleaseComObject(o); }
                catch { }
            }
        }

        public void Dispose() => DisposeGraph();
    }
}
