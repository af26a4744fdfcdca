// Stand-in for the AudioDuplex network-audio library (not served): cuts a sample stream into
// frames of exactly frameSamples.
namespace AudioDuplex.Audio;

public sealed class PcmFrameAssembler
{
    private readonly float[] _pending;
    private int _count;

    public PcmFrameAssembler(int frameSamples)
    {
        if (frameSamples <= 0)
            throw new ArgumentOutOfRangeException(nameof(frameSamples));
        _pending = new float[frameSamples];
    }

    public event Action<float[]>? FrameReady;

    public void AddSamples(float[] samples) => AddSamples(samples.AsSpan());

    public void AddSamples(ReadOnlySpan<float> samples)
    {
        while (!samples.IsEmpty)
        {
            int take = Math.Min(samples.Length, _pending.Length - _count);
            samples[..take].CopyTo(_pending.AsSpan(_count));
            _count += take;
            samples = samples[take..];
            if (_count == _pending.Length)
            {
                _count = 0;
                FrameReady?.Invoke((float[])_pending.Clone());
            }
        }
    }
}
