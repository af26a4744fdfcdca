using System;

namespace So2rAudio;

/// <summary>
/// Lightweight noise gate + dynamic equalizer.
/// Separates noise floor from signal level and dynamically adjusts gain to attenuate noise
/// while compensating the equalized output with makeup gain. Optional pre-emphasis is applied
/// to the level detector input, with matching de-emphasis on the output.
/// </summary>
internal sealed class MonoClassicNoiseReduction
{
    public bool Enabled { get; set; } = true;
    public float Strength { get; set; } = 0.8f;
    public float NoiseFloor { get; set; } = 0.1f;
    public float MakeupAmount { get; set; } = 0.7f;
    public bool UsePreEmphasis { get; set; } = true;

    private float _noiseEnv;
    private float _signalEnv;
    private float _makeupGain = 1.0f;
    private float _preEmphZ1;
    private float _deEmphZ1;

    private const float NoiseAttack = 0.01f;
    private const float NoiseRelease = 0.20f;
    private const float SignalAttack = 0.1f;
    private const float SignalRelease = 0.05f;
    private const float MakeupAttack = 0.01f;
    private const float MakeupRelease = 0.005f;
    private const float PreEmphasisAlpha = 0.75f;
    private const float DeEmphasisAlpha = 0.55f;

    private readonly float _smoothCoeff;
    private float _smStrength;
    private float _smMakeupAmount;

    public MonoClassicNoiseReduction(int sampleRate)
    {
        // One-pole coefficient with a 10 ms time constant; at 48 kHz that is 480 samples and a
        // coefficient of about 0.0021.
        _smoothCoeff = 1.0f - MathF.Exp(-1.0f / (sampleRate * 0.01f));
        _smStrength = Strength;
        _smMakeupAmount = MakeupAmount;
    }

    public void Process(float[] buffer, int frames)
    {
        // When disabled the buffer is left untouched and no state advances, so envelopes resume
        // from their old values on re-enable.
        if (!Enabled) return;

        float targetStrength = Strength;
        float targetMakeup = MakeupAmount;
        float sc = _smoothCoeff;

        for (int i = 0; i < frames; i++)
        {
            // Smooth parameters to prevent zipper noise on slider drags
            _smStrength += sc * (targetStrength - _smStrength);
            _smMakeupAmount += sc * (targetMakeup - _smMakeupAmount);

            float sample = buffer[i];

            // One-zero filter: w[n] = x[n] - alpha * x[n-1], where x[n-1] is the raw prior sample
            float preEmphasized = sample;
            if (UsePreEmphasis)
            {
                preEmphasized = sample - PreEmphasisAlpha * _preEmphZ1;
                _preEmphZ1 = sample;
            }

            float absLevel = MathF.Abs(preEmphasized);

            // Dual envelope: separate noise floor and signal level tracking
            float noiseCoeff = absLevel > _noiseEnv ? NoiseAttack : NoiseRelease;
            _noiseEnv += noiseCoeff * (absLevel - _noiseEnv);

            float sigCoeff = absLevel > _signalEnv ? SignalAttack : SignalRelease;
            _signalEnv += sigCoeff * (absLevel - _signalEnv);

            // SNR = (signal - noise) / noise, mapped to (0, 1), strength-interpolated
            float snr = MathF.Max((_signalEnv - _noiseEnv) / (_noiseEnv + 1e-6f), 0f);
            float posterior = snr / (snr + 1.0f);
            float targetEq = 1.0f - (_smStrength * (1.0f - posterior));
            // NoiseFloor is the lowest gain ever applied, so noise is attenuated by at most that
            // factor.
            targetEq = MathF.Max(targetEq, NoiseFloor);

            // Makeup compensates equalized gain, clamped to avoid runaway boost
            float makeupComp = 1.0f / MathF.Max(targetEq, 0.01f);
            makeupComp = MathF.Min(makeupComp, 10.0f);

            float targetMakeupGain = 1.0f + (makeupComp - 1.0f) * _smMakeupAmount;

            float makeupCoeff = targetMakeupGain > _makeupGain ? MakeupAttack : MakeupRelease;
            _makeupGain += makeupCoeff * (targetMakeupGain - _makeupGain);

            // Gain is applied to the raw sample; the pre-emphasised signal only drives level
            // detection.
            float outSample = sample * targetEq * _makeupGain;

            // One-pole filter: y[n] = alpha * y[n-1] + (1 - alpha) * x[n], attenuates HF noise
            if (UsePreEmphasis)
            {
                outSample = DeEmphasisAlpha * _deEmphZ1 + (1.0f - DeEmphasisAlpha) * outSample;
                _deEmphZ1 = outSample;
            }

            buffer[i] = outSample;
        }
    }

    /// <summary>
    /// Smoothed parameters jump straight to their targets here, so a reset does not glide.
    /// </summary>
    public void Reset()
    {
        _noiseEnv = 0f;
        _signalEnv = 0f;
        _makeupGain = 1.0f;
        _preEmphZ1 = 0f;
        _deEmphZ1 = 0f;
        _smStrength = Strength;
        _smMakeupAmount = MakeupAmount;
    }
}
