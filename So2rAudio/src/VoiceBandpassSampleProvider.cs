/*
 * Band-limits samples in place. Each sample goes through a high-pass biquad at the low cut and
 * then a low-pass biquad at the high cut, both at Q 0.707. SetBand only records clamped targets.
 * Each enabled Read moves the actual cutoffs 2% toward those targets and rebuilds the
 * coefficients, so a band change glides over many blocks.
 */
using NAudio.Dsp;
using NAudio.Wave;

namespace So2rAudio;

/// <summary>
/// Real-time voice band-pass filter using two biquad filters (high-pass + low-pass).
/// Filters out audio outside the configured frequency range with smooth parameter transitions.
/// </summary>
internal sealed class VoiceBandpassSampleProvider : ISampleProvider
{
    private readonly ISampleProvider  _source;
    private readonly int              _sampleRate;
    private BiQuadFilter              _hpf;
    private BiQuadFilter              _lpf;
    private volatile float            _targetLowHz;
    private volatile float            _targetHighHz;
    private float                     _currentLowHz;
    private float                     _currentHighHz;
    private const float               SMOOTH_ALPHA = 0.02f;
    private volatile bool             _enabled = true;

    public VoiceBandpassSampleProvider(ISampleProvider source, float lowCutHz, float highCutHz)
    {
        _source = source;
        _sampleRate = source.WaveFormat.SampleRate;
        _currentLowHz = _targetLowHz = lowCutHz;
        _currentHighHz = _targetHighHz = highCutHz;
        _hpf = BiQuadFilter.HighPassFilter(_sampleRate, _currentLowHz, 0.707f);
        _lpf = BiQuadFilter.LowPassFilter(_sampleRate, _currentHighHz, 0.707f);
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    public void Enable(bool enable) => _enabled = enable;

    public void SetBand(float lowHz, float highHz)
    {
        // At 48000 Hz the low cut is held to 50–23800 Hz. The high cut must be at least 100 Hz
        // above it and at most 23950 Hz, so SetBand(20, 30) gives 50 and 150. Below 500 Hz the low
        // clamp's bounds cross and Math.Clamp throws.
        _targetLowHz = Math.Clamp(lowHz, 50f, _sampleRate / 2f - 200f);
        _targetHighHz = Math.Clamp(highHz, _targetLowHz + 100f, _sampleRate / 2f - 50f);
    }

    public int Read(float[] buffer, int offset, int count)
    {
        int samplesRead = _source.Read(buffer, offset, count);
        // When disabled, samples pass through untouched and smoothing pauses, so re-enabling
        // resumes from the last cutoffs.
        if (!_enabled) return samplesRead;

        // Smooth filter parameter transitions to avoid clicking
        UpdateFiltersSmooth();

        for (int i = 0; i < samplesRead; i++)
        {
            float s = buffer[offset + i];
            s = _hpf.Transform(s);
            s = _lpf.Transform(s);
            buffer[offset + i] = s;
        }
        return samplesRead;
    }

    private void UpdateFiltersSmooth()
    {
        // Steps once per Read, not per sample. A low cut at 300 Hz with a target of 500 reaches
        // 304 after one block.
        _currentLowHz += (_targetLowHz - _currentLowHz) * SMOOTH_ALPHA;
        _currentHighHz += (_targetHighHz - _currentHighHz) * SMOOTH_ALPHA;
        _hpf.SetHighPassFilter(_sampleRate, _currentLowHz, 0.707f);
        _lpf.SetLowPassFilter(_sampleRate, _currentHighHz, 0.707f);
    }
}
