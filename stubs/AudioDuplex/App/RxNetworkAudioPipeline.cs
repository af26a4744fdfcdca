// Stand-in for the AudioDuplex network-audio library (not served): decodes the received frames of
// one stream id into a sink.
using AudioDuplex.Audio;
using AudioDuplex.Codecs;
using AudioDuplex.Common;
using AudioDuplex.Infrastructure;
using AudioDuplex.Transport;

namespace AudioDuplex.App;

public sealed class RxNetworkAudioPipeline : IDisposable
{
    private readonly TcpClientTransport _transport;
    private readonly OpusAudioDecoder _decoder;
    private readonly IAudioSink _sink;
    private readonly AudioStreamId _id;
    private readonly object _decodeLock = new();
    private long _received, _decoded, _errors, _samples;

    public RxNetworkAudioPipeline(TcpClientTransport transport, OpusAudioDecoder decoder, IAudioSink sink, AudioStreamId id, int frameMs)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _decoder = decoder ?? throw new ArgumentNullException(nameof(decoder));
        _sink = sink ?? throw new ArgumentNullException(nameof(sink));
        _id = id;
        _transport.FrameReceived += OnFrame;
    }

    public JitterBufferStats GetJitterStats() => new(
        Interlocked.Read(ref _received), Interlocked.Read(ref _decoded),
        Interlocked.Read(ref _errors), Interlocked.Read(ref _samples));

    private void OnFrame(AudioStreamId id, byte[] payload)
    {
        if (id != _id)
            return;
        Interlocked.Increment(ref _received);
        try
        {
            float[] pcm;
            lock (_decodeLock)
                pcm = _decoder.Decode(payload);
            _sink.Write(pcm);
            Interlocked.Increment(ref _decoded);
            Interlocked.Add(ref _samples, pcm.Length);
        }
        catch (Exception)
        {
            Interlocked.Increment(ref _errors);
        }
    }

    public void Dispose()
    {
        _transport.FrameReceived -= OnFrame;
        _decoder.Dispose();
    }
}
