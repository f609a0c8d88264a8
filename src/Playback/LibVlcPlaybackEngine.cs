/*
 * Wraps LibVLC's media player in the engine interface, and chooses between two such engines per
 * file. The LibVLC engine re-raises the player's events with itself as sender and passes
 * properties straight through. The coordinator picks which engine is Active from Preference and
 * stops the engine being left. When the preferred fallback fails to open, it drops to the primary
 * engine; TryFallback moves the current file the other way.
 */
using System;
using LibVLCSharp.Shared;

namespace SELVEZO.MediaStudio.Playback
{
    /// <summary>
    /// Wraps LibVLC as an interchangeable playback engine.
    /// </summary>
    public sealed class LibVlcPlaybackEngine : IPlaybackEngine
    {
        private readonly LibVLC _libVlc;
        private readonly MediaPlayer _player;
        private Media? _media;

        public LibVlcPlaybackEngine(LibVLC libVlc, MediaPlayer player)
        {
            _libVlc = libVlc;
            _player = player;
            // Handlers see this engine as the sender. Errors carry a fixed message rather than
            // details.
            _player.Playing += (_, _) => Playing?.Invoke(this, EventArgs.Empty);
            _player.Paused += (_, _) => Paused?.Invoke(this, EventArgs.Empty);
            _player.Stopped += (_, _) => Stopped?.Invoke(this, EventArgs.Empty);
            _player.EndReached += (_, _) => EndReached?.Invoke(this, EventArgs.Empty);
            _player.EncounteredError += (_, _) =>
                Failed?.Invoke(this, "LibVLC encountered a playback error");
        }

        public string Name => "LibVLC";
        public bool IsAvailable => true;
        public bool IsPlaying => _player.IsPlaying;

        public long Time
        {
            get => _player.Time;
            set => _player.Time = value;
        }

        public long Length => _player.Length;

        public int Volume
        {
            get => _player.Volume;
            set => _player.Volume = value;
        }

        public event EventHandler? Playing;
        public event EventHandler? Paused;
        public event EventHandler? Stopped;
        public event EventHandler? EndReached;
        public event EventHandler<string>? Failed;

        public bool Open(string path)
        {
            try
            {
                _player.Stop();
                _media?.Dispose();
                // new Uri needs an absolute path or URI; a relative path throws and is reported
                // through Failed. The player is stopped and the previous Media disposed before the
                // replacement is created.
                _media = new Media(_libVlc, new Uri(path));
                _player.Media = _media;
                return true;
            }
            catch (Exception exception)
            {
                Failed?.Invoke(this, exception.Message);
                return false;
            }
        }

        public void Play() => _player.Play();
        public void Pause() => _player.Pause();
        public void Stop() => _player.Stop();
        /// <summary>
        /// LibVLC returns 0 on success, so any other result reports false.
        /// </summary>
        public bool SetRate(float rate) => _player.SetRate(rate) == 0;

        /// <summary>
        /// Only the current Media is disposed; the LibVLC instance and player given to the
        /// constructor are not.
        /// </summary>
        public void Dispose() => _media?.Dispose();
    }

    public sealed class PlaybackEngineCoordinator
    {
        public Models.PlaybackEnginePreference Preference { get; set; }
        public IPlaybackEngine Primary { get; }
        public IPlaybackEngine Fallback { get; }
        public IPlaybackEngine Active { get; private set; }

        public PlaybackEngineCoordinator(IPlaybackEngine primary, IPlaybackEngine fallback)
        {
            Primary = primary;
            Fallback = fallback;
            // Primary stays Active until the first Open chooses otherwise.
            Active = primary;
        }

        public bool Open(string path)
        {
            // The fallback is chosen only when Preference is DirectShow and the fallback reports
            // available; every other case uses Primary.
            var next = Preference == Models.PlaybackEnginePreference.DirectShow &&
                       Fallback?.IsAvailable == true ? Fallback : Primary;
            // The engine being left is stopped, so its file does not play on beside the new one.
            if (!ReferenceEquals(Active, next)) Active.Stop();
            Active = next;
            // If the preferred fallback engine fails to open, the primary engine is tried before
            // giving up.
            if (Active.Open(path)) return true;
            if (Preference == Models.PlaybackEnginePreference.DirectShow &&
                Fallback?.IsAvailable == true)
            {
                Active = Primary;
                return Active.Open(path);
            }
            return false;
        }

        /// <summary>
        /// Switches the current file to the fallback engine.
        /// This is deliberately one-way for the current file: no alternating.
        /// </summary>
        public bool TryFallback(string path)
        {
            // Refuses unless the DirectShow preference is set, the fallback is available and it is
            // not already active. Repeated calls for one file therefore open it in the fallback
            // only once.
            if (Preference != Models.PlaybackEnginePreference.DirectShow ||
                Fallback?.IsAvailable != true || ReferenceEquals(Active, Fallback))
                return false;
            // Past the check above, Active cannot be the fallback, so it is Primary and stopping
            // Primary stops the engine being left.
            Primary.Stop();
            Active = Fallback;
            return Active.Open(path);
        }
    }
}
