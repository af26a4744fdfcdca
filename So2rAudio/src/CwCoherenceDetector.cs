/*
 * Scores how smooth the signal is from its second difference. A second difference of 0 scores 1
 * and one of 0.02 or more scores 0. The score is then smoothed with a factor of 0.02 into
 * `Coherence`.
 */
namespace So2rAudio;

internal sealed class CwCoherenceDetector
{
    private float _prevSample;
    private float _prevDiff;
    private float _coherence;
    private const float Alpha = 0.02f;

    public float Coherence => _coherence;

    public void Process(float sample)
    {
        float diff = sample - _prevSample;
        float ddiff = diff - _prevDiff;
        float score = 1f - MathF.Min(MathF.Abs(ddiff) * 50f, 1f);
        _coherence += Alpha * (score - _coherence);
        _prevSample = sample;
        _prevDiff = diff;
    }
}
