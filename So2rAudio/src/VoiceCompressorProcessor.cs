/*
 * Compresses mono TX samples under one lock. Setters clamp and store parameters, attack and
 * release times becoming per-sample smoothing coefficients. Process follows the peak envelope
 * sample by sample and derives each sample's gain in dB from it. The envelope carries across
 * blocks and is cleared on disable; the last sample's reduction is published for a meter.
 */
namespace So2rAudio;

/// <summary>
/// Feed-forward peak compressor for the TX voice: above the threshold the level grows by 1/ratio,
/// then the makeup gain is added. Processes mono samples in place while enabled.
/// </summary>
public sealed class VoiceCompressorProcessor
{
    private readonly int _sampleRate;
    private readonly object _lock = new();
    private bool _enabled;
    private float _thresholdDb = -18f;
    private float _ratio = 3f;
    private float _attackCoeff;
    private float _releaseCoeff;
    private float _makeupDb;
    private float _envelope;
    private volatile float _gainReductionDb;

    public VoiceCompressorProcessor(int sampleRate)
    {
        if (sampleRate <= 0)
            throw new ArgumentOutOfRangeException(nameof(sampleRate));
        _sampleRate = sampleRate;
        SetAttackMs(10f);
        SetReleaseMs(100f);
    }

    /// <summary>0 when nothing is compressed, negative while compressing.</summary>
    public float GainReductionDb => _gainReductionDb;

    public void Enable(bool enable)
    {
        lock (_lock)
        {
            _enabled = enable;
            if (!enable)
            {
                _envelope = 0f;
                _gainReductionDb = 0f;
            }
        }
    }

    /// <summary>dB, −40..0.</summary>
    public void SetThreshold(float db) { lock (_lock) _thresholdDb = Math.Clamp(db, -40f, 0f); }

    /// <summary>1..20.</summary>
    public void SetRatio(float ratio) { lock (_lock) _ratio = Math.Clamp(ratio, 1f, 20f); }

    /// <summary>ms, 0.1..50.</summary>
    public void SetAttackMs(float ms) { lock (_lock) _attackCoeff = Coefficient(Math.Clamp(ms, 0.1f, 50f)); }

    /// <summary>ms, 10..500.</summary>
    public void SetReleaseMs(float ms) { lock (_lock) _releaseCoeff = Coefficient(Math.Clamp(ms, 10f, 500f)); }

    /// <summary>dB, −20..+20.</summary>
    public void SetMakeupGain(float db) { lock (_lock) _makeupDb = Math.Clamp(db, -20f, 20f); }

    public void Process(float[] samples, int count)
    {
        lock (_lock)
        {
            if (!_enabled)
                return;

            float reduction = 0f;
            for (int i = 0; i < count; i++)
            {
                float level = Math.Abs(samples[i]);
                // Rising levels follow the attack coefficient, falling ones the release
                // coefficient.
                float coeff = level > _envelope ? _attackCoeff : _releaseCoeff;
                _envelope += coeff * (level - _envelope);

                // The 1e-9 floor keeps Log10 finite for silence, at about −180 dB.
                float envDb = 20f * MathF.Log10(Math.Max(_envelope, 1e-9f));
                // Example: threshold −18 dB, ratio 3, envelope −6 dB: target −18 + 12/3 = −14 dB,
                // reduction −8 dB; with 0 dB makeup each sample is scaled by 10^(−8/20) ≈ 0.40.
                reduction = envDb > _thresholdDb
                    ? (_thresholdDb + (envDb - _thresholdDb) / _ratio) - envDb
                    : 0f;
                // Makeup gain applies to every sample, also below the threshold.
                samples[i] *= MathF.Pow(10f, (reduction + _makeupDb) / 20f);
            }
            _gainReductionDb = reduction;
        }
    }

    /// <summary>
    /// One-pole coefficient whose envelope covers about 63% of a step in ms; at 48 kHz and 10 ms it
    /// is 1 − e^(−1/480) ≈ 0.00208.
    /// </summary>
    private float Coefficient(float ms) => 1f - MathF.Exp(-1f / (_sampleRate * ms / 1000f));
}
