namespace So2rAudio;

/// <summary>
/// Running, lightly damped Goertzel filter at the target frequency with an exponentially smoothed
/// power estimate.
/// </summary>
internal sealed class CwToneTracker
{
    private readonly int _sampleRate;
    private float _targetFreqHz;
    private float _coeff;
    private float _z1;
    private float _z2;
    private float _level;
    private const float Damping = 0.99f;

    public float Level => _level;

    public CwToneTracker(int sampleRate, float targetFreqHz)
    {
        _sampleRate = sampleRate;
        _targetFreqHz = targetFreqHz;
        UpdateCoefficients();
    }

    public void SetTargetFrequency(float freqHz)
    {
        freqHz = Math.Clamp(freqHz, 300f, 1200f);
        if (Math.Abs(freqHz - _targetFreqHz) < 0.5f)
        {
            return;
        }

        _targetFreqHz = freqHz;
        UpdateCoefficients();
    }

    private void UpdateCoefficients()
    {
        // Normalised angular frequency, e.g. 700 Hz at 48 kHz gives about 0.0916 rad per sample.
        float w = 2.0f * MathF.PI * _targetFreqHz / _sampleRate;
        _coeff = 2.0f * MathF.Cos(w);
    }

    public void Process(float sample)
    {
        // The filter never resets between blocks, so Level reflects a continuous stream; the
        // damping lets on-frequency energy die away within about 100 samples once a tone stops.
        float temp = sample + Damping * _coeff * _z1 - Damping * Damping * _z2;
        _z2 = _z1;
        _z1 = temp;

        float power = _z1 * _z1 + Damping * Damping * _z2 * _z2 - Damping * _coeff * _z1 * _z2;
        // One-pole smoothing with time constant of roughly 50 samples.
        _level = 0.98f * _level + 0.02f * power;
    }

    public void Reset()
    {
        _z1 = 0f;
        _z2 = 0f;
        _level = 0f;
    }
}
