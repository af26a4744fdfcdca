/*
 * Filters mono TX samples in place under one lock. Process runs, per sample, high-pass then
 * low-pass while the passband is on, then band 1 then band 2 while enabled. Filters keep their
 * history between calls: SetPassband retunes the existing filter objects, while the band setters
 * swap in new ones. Defaults are a 300–3000 Hz passband and bands at 500 Hz and 2000 Hz with 0 dB
 * gain, both switches off.
 */
using NAudio.Dsp;

namespace So2rAudio;

/// <summary>
/// TX equaliser on mono samples: a voice passband (high-pass at the low cut, low-pass at the high
/// cut) while it is on, and two peaking bands while the EQ is enabled.
/// </summary>
public sealed class ParametricEqProcessor
{
    private readonly int _sampleRate;
    private readonly object _lock = new();
    private bool _enabled;
    private bool _passbandOn;
    private BiQuadFilter _highPass;
    private BiQuadFilter _lowPass;
    private BiQuadFilter _band1;
    private BiQuadFilter _band2;

    public ParametricEqProcessor(int sampleRate)
    {
        if (sampleRate <= 0)
            throw new ArgumentOutOfRangeException(nameof(sampleRate));
        _sampleRate = sampleRate;
        _highPass = BiQuadFilter.HighPassFilter(sampleRate, 300f, 0.707f);
        _lowPass = BiQuadFilter.LowPassFilter(sampleRate, 3000f, 0.707f);
        // 0 dB gain keeps a band flat until it is set.
        _band1 = Peaking(500f, 0f, 1f);
        _band2 = Peaking(2000f, 0f, 1f);
    }

    public void Enable(bool enable)
    {
        lock (_lock)
            _enabled = enable;
    }

    public void SetPassband(bool on, float lowHz, float highHz)
    {
        float nyquist = _sampleRate / 2f;
        // Example at 48000 Hz: nyquist 24000, low clamped to 20..23800 and high to low+100..23950;
        // lowHz 3000 with highHz 2500 gives high 3100, so the high cut stays at least 100 Hz above
        // the low one.
        float low = Math.Clamp(lowHz, 20f, nyquist - 200f);
        float high = Math.Clamp(highHz, low + 100f, nyquist - 50f);
        lock (_lock)
        {
            _passbandOn = on;
            _highPass.SetHighPassFilter(_sampleRate, low, 0.707f);
            _lowPass.SetLowPassFilter(_sampleRate, high, 0.707f);
        }
    }

    /// <summary>Hz, −12..+12 dB, 0.1..5 Q.</summary>
    public void SetBand1(float freqHz, float gainDb, float q)
    {
        // Built outside the lock so Process waits only for the reference swap.
        var band = Peaking(freqHz, gainDb, q);
        lock (_lock)
            _band1 = band;
    }

    /// <summary>Hz, −12..+12 dB, 0.1..5 Q.</summary>
    public void SetBand2(float freqHz, float gainDb, float q)
    {
        var band = Peaking(freqHz, gainDb, q);
        lock (_lock)
            _band2 = band;
    }

    public void Process(float[] samples, int count)
    {
        lock (_lock)
        {
            // With both off the samples are left as read.
            if (!_passbandOn && !_enabled)
                return;
            for (int i = 0; i < count; i++)
            {
                float s = samples[i];
                if (_passbandOn)
                    s = _lowPass.Transform(_highPass.Transform(s));
                if (_enabled)
                    s = _band2.Transform(_band1.Transform(s));
                samples[i] = s;
            }
        }
    }

    /// <summary>
    /// Clamps frequency to 20 Hz..Nyquist−50 Hz, Q to 0.1..5 and gain to ±12 dB, the ranges the
    /// setters document.
    /// </summary>
    private BiQuadFilter Peaking(float freqHz, float gainDb, float q) =>
        BiQuadFilter.PeakingEQ(
            _sampleRate,
            Math.Clamp(freqHz, 20f, _sampleRate / 2f - 50f),
            Math.Clamp(q, 0.1f, 5f),
            Math.Clamp(gainDb, -12f, 12f));
}
