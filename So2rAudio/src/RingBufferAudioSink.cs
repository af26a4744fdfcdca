/*
 * Gates decoded network audio into a RingBuffer: writes pass only between StartAsync and StopAsync
 * or Dispose, and samples arriving otherwise are dropped, not queued.
 */
using AudioDuplex.Audio;

namespace So2rAudio;

/// <summary>
/// Writes the samples the network RX pipeline decodes into NetworkAudioFrameSource's ring buffer,
/// while started.
/// </summary>
internal sealed class RingBufferAudioSink : IAudioSink
{
    private readonly RingBuffer _buffer;
    private volatile bool _running;

    public RingBufferAudioSink(RingBuffer buffer) => _buffer = buffer ?? throw new ArgumentNullException(nameof(buffer));

    public Task StartAsync(CancellationToken ct)
    {
        // A cancelled start throws and leaves the sink stopped.
        ct.ThrowIfCancellationRequested();
        _running = true;
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        _running = false;
        return Task.CompletedTask;
    }

    public void Write(ReadOnlySpan<float> samples)
    {
        if (_running)
            _buffer.Write(samples);
    }

    public void Dispose() => _running = false;
}
