/*
 * Wraps the TX equaliser and compressor as NAudio ISampleProvider steps. Each Read pulls samples
 * from its source, then runs the processor over them in place through
 * SampleProcessing.ReadInPlace, so the steps can be chained. Setters forward to the processor,
 * which takes its own lock, so a control thread can change settings while the audio thread reads.
 * Each provider keeps a scratch buffer that ReadInPlace grows and reuses.
 */
using NAudio.Wave;

namespace So2rAudio;

/// <summary>The TX equaliser as a step of a mono sample-provider chain.</summary>
internal sealed class ParametricEqSampleProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    private readonly ParametricEqProcessor _eq;
    /// <summary>
    /// Starts empty and grows to the largest read at a nonzero offset; kept across calls so reads
    /// do not allocate each time.
    /// </summary>
    private float[] _scratch = [];

    public ParametricEqSampleProvider(ISampleProvider source)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        // The processor runs at the source's sample rate, so its filters match the audio they see.
        _eq = new ParametricEqProcessor(source.WaveFormat.SampleRate);
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    public void Enable(bool enable) => _eq.Enable(enable);
    public void SetPassband(bool on, float lowHz, float highHz) => _eq.SetPassband(on, lowHz, highHz);
    public void SetBand1(float freqHz, float gainDb, float q) => _eq.SetBand1(freqHz, gainDb, q);
    public void SetBand2(float freqHz, float gainDb, float q) => _eq.SetBand2(freqHz, gainDb, q);

    public int Read(float[] buffer, int offset, int count) =>
        SampleProcessing.ReadInPlace(_source, buffer, offset, count, ref _scratch, _eq.Process);
}

/// <summary>The TX compressor as a step of a mono sample-provider chain.</summary>
internal sealed class VoiceCompressorSampleProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    private readonly VoiceCompressorProcessor _compressor;
    private float[] _scratch = [];

    public VoiceCompressorSampleProvider(ISampleProvider source)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _compressor = new VoiceCompressorProcessor(source.WaveFormat.SampleRate);
    }

    public WaveFormat WaveFormat => _source.WaveFormat;
    /// <summary>
    /// Reduction at the last sample processed, for a meter.
    /// </summary>
    public float GainReductionDb => _compressor.GainReductionDb;

    public void Enable(bool enable) => _compressor.Enable(enable);
    public void SetThreshold(float db) => _compressor.SetThreshold(db);
    public void SetRatio(float ratio) => _compressor.SetRatio(ratio);
    public void SetAttackMs(float ms) => _compressor.SetAttackMs(ms);
    public void SetReleaseMs(float ms) => _compressor.SetReleaseMs(ms);
    public void SetMakeupGain(float db) => _compressor.SetMakeupGain(db);

    public int Read(float[] buffer, int offset, int count) =>
        SampleProcessing.ReadInPlace(_source, buffer, offset, count, ref _scratch, _compressor.Process);
}

internal static class SampleProcessing
{
    /// <summary>
    /// Reads from source and runs an in-place processor that works from index 0, borrowing a
    /// scratch buffer when the caller's offset is not 0.
    /// </summary>
    public static int ReadInPlace(ISampleProvider source, float[] buffer, int offset, int count,
        ref float[] scratch, Action<float[], int> process)
    {
        // Processors take an array and a count from index 0, which is why offset 0 takes the
        // direct path.
        int read = source.Read(buffer, offset, count);
        if (offset == 0)
        {
            // Only the samples actually read are processed, so a short read at end of stream
            // leaves the rest of the buffer as it was.
            process(buffer, read);
            return read;
        }

        // Example: offset 64 and 256 samples read with a 128-sample scratch: scratch becomes 256,
        // buffer[64..319] is copied in, processed and copied back.
        if (scratch.Length < read)
            scratch = new float[read];
        Array.Copy(buffer, offset, scratch, 0, read);
        process(scratch, read);
        Array.Copy(scratch, 0, buffer, offset, read);
        return read;
    }
}
