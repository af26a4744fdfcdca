// Stand-in for the AudioDuplex network-audio library (not served): Opus through Concentus.
using Concentus;
using Concentus.Enums;

namespace AudioDuplex.Codecs;

public sealed class OpusAudioEncoder : IDisposable
{
    private readonly IOpusEncoder _encoder;
    private readonly int _frameSamples;
    private readonly byte[] _packet = new byte[4000];

    public OpusAudioEncoder(int sampleRate, int channels, int frameMs, int bitrate, int complexity)
    {
        _encoder = OpusCodecFactory.CreateEncoder(sampleRate, channels, OpusApplication.OPUS_APPLICATION_AUDIO);
        _encoder.Bitrate = bitrate;
        _encoder.Complexity = Math.Clamp(complexity, 0, 10);
        _frameSamples = sampleRate * frameMs / 1000;
        Channels = channels;
    }

    public int Channels { get; }

    /// <summary>One frame of frameMs (interleaved when stereo) to one Opus packet.</summary>
    public byte[] Encode(float[] frame)
    {
        if (frame.Length < _frameSamples * Channels)
            throw new ArgumentException($"A frame holds {_frameSamples} samples per channel", nameof(frame));
        int length = _encoder.Encode(frame, _frameSamples, _packet, _packet.Length);
        return _packet.AsSpan(0, length).ToArray();
    }

    public void Dispose() => (_encoder as IDisposable)?.Dispose();
}

public sealed class OpusAudioDecoder : IDisposable
{
    private readonly IOpusDecoder _decoder;
    private readonly int _frameSamples;
    private readonly int _channels;

    public OpusAudioDecoder(int sampleRate, int channels, int frameMs)
    {
        _decoder = OpusCodecFactory.CreateDecoder(sampleRate, channels);
        _frameSamples = sampleRate * frameMs / 1000;
        _channels = channels;
    }

    /// <summary>One Opus packet to its samples (interleaved when stereo).</summary>
    public float[] Decode(byte[] packet)
    {
        var pcm = new float[_frameSamples * _channels];
        int samples = _decoder.Decode(packet, pcm, _frameSamples, false);
        return samples * _channels == pcm.Length ? pcm : pcm[..(samples * _channels)];
    }

    public void Dispose() => (_decoder as IDisposable)?.Dispose();
}
