/*
 * Captures what the system is playing through WASAPI loopback, downmixes it to mono and pushes it
 * into a ring buffer. Separately, it smooths per-band levels for display. Start subscribes OnData
 * to the capture; OnData converts each block, and Snapshot reads recent samples back.
 * GetSmoothedBands receives band values from its caller and keeps its own history under a lock,
 * apart from the sample path. After Stop or Dispose, Start can begin a new capture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SELVEZO.MediaStudio.Audio;
using NAudio.Wave;

namespace SELVEZO.MediaStudio.Services
{
    /// <summary>
    /// Captures system audio output via WASAPI loopback and exposes smoothed
    /// frequency bands for visualization. Falls back gracefully when no audio
    /// device is available.
    /// </summary>
    public sealed class VisualizerService : IDisposable
    {
        private WasapiLoopbackCapture? _capture;
        private readonly AudioSampleRingBuffer _buffer = new(16_384);
        private readonly object _smoothGate = new();
        /// <summary>
        /// _smoothed and _recent are only touched inside the _smoothGate lock.
        /// </summary>
        private float[] _smoothed = Array.Empty<float>();
        private readonly Queue<float[]> _recent = new();

        public bool IsRunning => _capture != null;

        public void Start()
        {
            if (_capture != null) return;
            try
            {
                _capture = new WasapiLoopbackCapture();
                _capture.DataAvailable += OnData;
                _capture.StartRecording();
            }
            catch
            {
                // Any failure, such as having no output device, leaves _capture null. IsRunning
                // then stays false and no samples arrive.
                _capture?.Dispose();
                _capture = null;
            }
        }

        private void OnData(object? sender, WaveInEventArgs e)
        {
            if (_capture == null) return;
            var format = _capture.WaveFormat;
            var bytesPerSample = format.BitsPerSample / 8;
            if (bytesPerSample <= 0) return;
            // count is frames, not bytes: 3,840 bytes of 32-bit stereo give 3840 / 4 / 2 = 480
            // frames.
            var count = e.BytesRecorded / bytesPerSample / Math.Max(1, format.Channels);
            if (count <= 0) return;
            // Rent may return a longer array, so only the first count entries are filled and
            // pushed. The array goes back to the pool in finally.
            var mono = System.Buffers.ArrayPool<float>.Shared.Rent(count);
            try
            {
                var written = false;
                // 32-bit data is read as IEEE floats, and 16-bit data as signed PCM scaled by
                // 1/32768 into [-1, 1). Each frame's channels are averaged into one sample, and
                // other bit depths are never pushed.
                if (format.BitsPerSample == 32)
                {
                    written = true;
                    for (var i = 0; i < count; i++)
                    {
                        double sum = 0;
                        for (var c = 0; c < format.Channels; c++)
                        {
                            sum += BitConverter.ToSingle(
                                e.Buffer, (i * format.Channels + c) * 4);
                        }
                        mono[i] = (float)(sum / format.Channels);
                    }
                }
                else if (format.BitsPerSample == 16)
                {
                    written = true;
                    for (var i = 0; i < count; i++)
                    {
                        double sum = 0;
                        for (var c = 0; c < format.Channels; c++)
                        {
                            sum += BitConverter.ToInt16(
                                e.Buffer, (i * format.Channels + c) * 2) / 32768f;
                        }
                        mono[i] = (float)(sum / format.Channels);
                    }
                }
                if (written) _buffer.Push(mono.AsSpan(0, count));
            }
            finally
            {
                System.Buffers.ArrayPool<float>.Shared.Return(mono);
            }
        }

        public float[] Snapshot(int samples = 2048) => _buffer.Snapshot(samples);

        /// <summary>
        /// Sample rate of the active capture device, in Hz. Needed to map
        /// FFT bins to frequencies accurately.
        /// </summary>
        public int SampleRate
        {
            get
            {
                // Falls back to 48,000 Hz when nothing is capturing or the format cannot be read.
                try { return _capture?.WaveFormat.SampleRate ?? 48_000; }
                catch { return 48_000; }
            }
        }

        /// <summary>
        /// Applies a decaying smoothing so the visualizer doesn't jitter.
        /// </summary>
        public ReadOnlyMemory<float> GetSmoothedBands(
            ReadOnlySpan<float> raw, bool isPlaying)
        {
            lock (_smoothGate)
            {
                // Temporal rolling average (3 frames) removes single-frame spikes
                // without adding noticeable latency.
                if (_smoothed.Length != raw.Length)
                {
                    // A change in band count discards the old levels and history, because frames
                    // of different lengths cannot be averaged together.
                    _smoothed = new float[raw.Length];
                    _recent.Clear();
                }

                // A span cannot be kept after the call returns, so a copy is queued.
                _recent.Enqueue(raw.ToArray());
                while (_recent.Count > 3) _recent.Dequeue();

                for (var i = 0; i < _smoothed.Length; i++)
                {
                    // Average across the recent frames.
                    float target = 0;
                    // When not playing, the target is 0, so every band decays toward silence.
                    if (isPlaying && _recent.Count > 0)
                    {
                        foreach (var frame in _recent) target += frame[i];
                        target /= _recent.Count;
                    }

                    // Different response for low/mid/high bands: bass is a little
                    // snappier, highs decay a little slower to feel natural.
                    var position = _smoothed.Length <= 1 ? 0d : (double)i / (_smoothed.Length - 1);
                    // Bands in the first quarter use attack 0.55 and decay 0.1, bands below 70%
                    // use 0.4 and 0.08, and the rest use 0.3 and 0.06. position runs from 0 at the
                    // first band to 1 at the last.
                    var attack = position < 0.25 ? 0.55f : position < 0.7 ? 0.4f : 0.3f;
                    var decay = position < 0.25 ? 0.1f : position < 0.7 ? 0.08f : 0.06f;
                    var rising = target > _smoothed[i];
                    var rate = rising ? attack : decay;

                    var candidate = _smoothed[i] + (target - _smoothed[i]) * rate;
                    var maximumRise = 0.22f;
                    var maximumFall = 0.12f;
                    var delta = candidate - _smoothed[i];
                    // Each step is capped at +0.22 and -0.12. For a low band at 0.2 with target
                    // 1.0, 0.2 + 0.8 * 0.55 = 0.64, so the step of 0.44 is cut to 0.22 and the
                    // band ends at 0.42.
                    delta = Math.Clamp(delta, -maximumFall, maximumRise);
                    _smoothed[i] = Math.Clamp(_smoothed[i] + delta, 0f, 1f);

                    // Snap to silence when stopped.
                    if (!isPlaying && _smoothed[i] < 0.004f)
                        _smoothed[i] = 0f;
                }
                // A copy is returned, so later calls do not change what the caller already holds.
                return _smoothed.ToArray();
            }
        }

        public void Stop()
        {
            if (_capture == null) return;
            // StopRecording errors are ignored so the capture is still disposed and cleared, which
            // lets Start run again.
            try { _capture.StopRecording(); } catch { }
            _capture.Dispose();
            _capture = null;
        }

        public void Dispose() => Stop();
    }
}
