/*
 * Boosts an interleaved stereo buffer in place when both channels look like a steady CW tone. Each
 * frame feeds both samples through a tone tracker and a coherence detector per channel. The
 * averages of their outputs set a shared gain between 1 and 1.8 for that frame.
 */
namespace So2rAudio;

internal sealed class CwEnhancerDsp : ISo2rDsp
{
    private readonly CwToneTracker _trackerL;
    private readonly CwToneTracker _trackerR;
    private readonly CwCoherenceDetector _coherenceL;
    private readonly CwCoherenceDetector _coherenceR;
    private volatile float _strength = 0.6f;
    private volatile bool _enabled;
    private float _cwFreqHz;

    public bool Enabled { get => _enabled; set => _enabled = value; }
    public float Strength
    {
        get => _strength;
        set => _strength = Math.Clamp(value, 0f, 1f);
    }

    public CwEnhancerDsp(int sampleRate, float cwFreqHz)
    {
        // Keeps the tracker frequency between 300 and 1200 Hz. The setter and
        // `CwToneTracker.SetTargetFrequency` clamp to the same range.
        _cwFreqHz = Math.Clamp(cwFreqHz, 300f, 1200f);
        _trackerL = new CwToneTracker(sampleRate, _cwFreqHz);
        _trackerR = new CwToneTracker(sampleRate, _cwFreqHz);
        _coherenceL = new CwCoherenceDetector();
        _coherenceR = new CwCoherenceDetector();
    }

    public void Process(float[] buffer, int frames, So2rControl.RxAudioMode mode)
    {
        if (!_enabled)
        {
            return;
        }

        for (int f = 0; f < frames; f++)
        {
            // Samples alternate left then right, so the buffer must hold at least `frames * 2`
            // values.
            int i = f * 2;
            float l = buffer[i];
            float r = buffer[i + 1];

            _trackerL.Process(l);
            _trackerR.Process(r);
            _coherenceL.Process(l);
            _coherenceR.Process(r);

            float coh = 0.5f * (_coherenceL.Coherence + _coherenceR.Coherence);
            float cwPresence = 0.5f * (_trackerL.Level + _trackerR.Level);
            // Tracker level is scaled by 4 and capped at 1, so any level of 0.25 or more counts as
            // full presence. For example, strength 0.6, coherence 0.5 and full presence give g =
            // 0.3, and the gain at the next line is then 1.24.
            float g = _strength * coh * MathF.Min(cwPresence * 4f, 1f);
            float gain = 1f + g * 0.8f;
            buffer[i] = l * gain;
            buffer[i + 1] = r * gain;
        }
    }

    public float CwFrequencyHz
    {
        get => _cwFreqHz;
        set
        {
            value = Math.Clamp(value, 300f, 1200f);
            // Changes smaller than half a hertz are ignored, so the filter coefficients are not
            // recomputed for jitter.
            if (Math.Abs(value - _cwFreqHz) < 0.5f)
            {
                return;
            }

            _cwFreqHz = value;
            _trackerL.SetTargetFrequency(value);
            _trackerR.SetTargetFrequency(value);
        }
    }

    public void Reset()
    {
    }
}
