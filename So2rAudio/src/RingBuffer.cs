namespace So2rAudio;

/// <summary>
/// Fixed-size sample FIFO between a capture (or network) thread and the audio thread. A write that
/// does not fit drops the oldest samples and counts them as overflow; a short read zero-fills the
/// rest and counts it as underrun.
/// </summary>
public sealed class RingBuffer
{
    private readonly float[] _data;
    private readonly object _lock = new();
    private int _readIndex;
    private int _count;
    private long _underrunSamples;
    private long _overflowSamples;

    public RingBuffer(int capacity)
    {
        if (capacity <= 0)
            throw new ArgumentOutOfRangeException(nameof(capacity));
        _data = new float[capacity];
    }

    public long UnderrunSamples => Interlocked.Read(ref _underrunSamples);
    public long OverflowSamples => Interlocked.Read(ref _overflowSamples);

    public void Write(float[] samples, int count) => Write(samples.AsSpan(0, count));

    public void Write(ReadOnlySpan<float> samples)
    {
        lock (_lock)
        {
            // Only the newest Capacity samples of an oversized write can be kept.
            if (samples.Length > _data.Length)
            {
                Interlocked.Add(ref _overflowSamples, samples.Length - _data.Length);
                samples = samples[^_data.Length..];
            }

            int excess = _count + samples.Length - _data.Length;
            if (excess > 0)
            {
                _readIndex = (_readIndex + excess) % _data.Length;
                _count -= excess;
                Interlocked.Add(ref _overflowSamples, excess);
            }

            int writeIndex = (_readIndex + _count) % _data.Length;
            int first = Math.Min(samples.Length, _data.Length - writeIndex);
            samples[..first].CopyTo(_data.AsSpan(writeIndex));
            samples[first..].CopyTo(_data);
            _count += samples.Length;
        }
    }

    public int Read(float[] buffer, int count)
    {
        int got;
        lock (_lock)
        {
            got = Math.Min(count, _count);
            int first = Math.Min(got, _data.Length - _readIndex);
            Array.Copy(_data, _readIndex, buffer, 0, first);
            Array.Copy(_data, 0, buffer, first, got - first);
            _readIndex = (_readIndex + got) % _data.Length;
            _count -= got;
        }

        if (got < count)
        {
            Array.Clear(buffer, got, count - got);
            Interlocked.Add(ref _underrunSamples, count - got);
        }
        return got;
    }
}
