using So2rControl;

namespace So2rAudio;

/// <summary>A stage that processes the interleaved stereo headphone mix in place.</summary>
internal interface ISo2rDsp
{
    void Process(float[] buffer, int frames, RxAudioMode mode);
    void Reset();
}

/// <summary>Runs its stages in the order they were added.</summary>
internal sealed class So2rDspChain : ISo2rDsp
{
    private readonly List<ISo2rDsp> _stages = [];

    public void Add(ISo2rDsp stage) => _stages.Add(stage ?? throw new ArgumentNullException(nameof(stage)));

    public void Process(float[] buffer, int frames, RxAudioMode mode)
    {
        foreach (var stage in _stages)
            stage.Process(buffer, frames, mode);
    }

    public void Reset()
    {
        foreach (var stage in _stages)
            stage.Reset();
    }
}

internal static class InterlockedExtensions
{
    /// <summary>Atomically raises target to value when value is larger.</summary>
    public static void Max(ref long target, long value)
    {
        long current = Interlocked.Read(ref target);
        while (value > current)
        {
            long seen = Interlocked.CompareExchange(ref target, value, current);
            if (seen == current)
                return;
            current = seen;
        }
    }
}
