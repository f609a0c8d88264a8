/*
 * Keeps the newest samples in one fixed circular array guarded by a single lock, so Push and
 * Snapshot can run on different threads; once full, Push overwrites the oldest samples.
 */
namespace SELVEZO.MediaStudio.Audio;

/// <summary>Thread-safe float ring buffer of audio samples.</summary>
public sealed class AudioSampleRingBuffer
{
    private readonly float[] _buffer;
    private int _write;
    private int _count;
    private readonly object _gate = new();

    public AudioSampleRingBuffer(int capacity = 8192)
    {
        // The capacity never drops below 2048, so asking for 1000 still allocates 2048 slots.
        _buffer = new float[Math.Max(2048, capacity)];
    }

    public void Push(ReadOnlySpan<float> samples)
    {
        lock (_gate)
        {
            foreach (float sample in samples)
            {
                _buffer[_write] = sample;
                _write = (_write + 1) % _buffer.Length;
                if (_count < _buffer.Length) _count++;
            }
        }
    }

    /// <summary>Oldest-to-newest snapshot of up to <paramref name="requested"/> of the newest samples.</summary>
    public float[] Snapshot(int requested)
    {
        lock (_gate)
        {
            int n = Math.Min(Math.Min(requested, _count), _buffer.Length);
            float[] result = new float[n];
            // Steps back n slots from the write position and wraps: with length 2048, _write 10
            // and n 20, start is 2038, so the copy reads 2038..2047 and then 0..9.
            int start = (_write - n + _buffer.Length) % _buffer.Length;

            for (int i = 0; i < n; i++)
                result[i] = _buffer[(start + i) % _buffer.Length];
            return result;
        }
    }
}
