using NAudio.Wave;
using System;

namespace So2rAudio;

/// <summary>
/// Provides a shared microphone source to both TX and monitor engines.
/// TX reads the primary output directly. Every read copies the captured
/// bytes into a monitor buffer produced at the same time, keeping both
/// consumers synchronized to the same capture hardware clock.
/// The monitor buffer pads underruns with silence, so the consumer's DSP
/// chain handles them naturally.
/// </summary>
internal sealed class MicSplitter
{
    private readonly IWaveProvider _source;
    private readonly BufferedWaveProvider _secondaryBuffer;

    public IWaveProvider Primary { get; }
    public IWaveProvider Secondary { get; }

    public MicSplitter(IWaveProvider source)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        // Overflow discards instead of throwing, so a stalled monitor consumer can never block or
        // fail the TX read path.
        _secondaryBuffer = new BufferedWaveProvider(source.WaveFormat)
        {
            DiscardOnBufferOverflow = true,
            // 200ms provides enough slack for monitor-thread scheduling jitter
            // without meaningfully increasing perceived monitor latency.
            BufferDuration = TimeSpan.FromMilliseconds(200)
        };

        Primary = new PrimaryProvider(this);
        Secondary = _secondaryBuffer;
    }

    private sealed class PrimaryProvider : IWaveProvider
    {
        private readonly MicSplitter _owner;
        private readonly byte[] _readBuf;

        public WaveFormat WaveFormat => _owner._source.WaveFormat;

        public PrimaryProvider(MicSplitter owner)
        {
            _owner = owner;
            // Integer division truncates; at 48 kHz 16-bit mono, 96000 bytes/s gives 96 bytes per
            // ms and a 19200-byte buffer.
            int bytesPerMs = owner._source.WaveFormat.AverageBytesPerSecond / 1000;
            _readBuf = new byte[bytesPerMs * 200];
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            // The secondary buffer is filled only as a side effect of this read, so the monitor
            // receives audio only while TX is pulling.
            int n = _owner._source.Read(buffer, offset, count);
            // Only the bytes actually read are copied, so a short or zero read adds nothing to the
            // monitor buffer.
            if (n > 0)
                _owner._secondaryBuffer.AddSamples(buffer, offset, n);
            return n;
        }
    }
}
