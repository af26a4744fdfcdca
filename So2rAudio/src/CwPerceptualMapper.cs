/*
 * When enabled, multiplies the sample by 1 plus a quarter of the coherence, so a coherence of 0.8
 * gives a factor of 1.2. When disabled, the sample passes through unchanged.
 */
namespace So2rAudio;

internal sealed class CwPerceptualMapper
{
    public bool Enabled { get; set; } = true;

    public float Process(float sample, float coherence)
    {
        if (!Enabled)
        {
            return sample;
        }

        float emphasis = 1f + coherence * 0.25f;
        return sample * emphasis;
    }
}
