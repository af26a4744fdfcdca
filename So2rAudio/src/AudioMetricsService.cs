using System.Threading;

namespace So2rAudio;

/// <summary>
/// Lock-free per-stage audio level publication for the presentation layer.
/// The audio thread writes the levels with volatile stores; the UI reads them
/// into an <see cref="AudioMetrics"/> instance. No timers, marshalling or event
/// dispatch exist on the audio path.
/// </summary>
public sealed class AudioMetricsService
{
    private float _inALevel;
    private float _inBLevel;
    private float _outLLevel;
    private float _outRLevel;

    /// <summary>Publishes the A and B input levels.</summary>
    public void UpdateInputLevels(float a, float b)
    {
        Volatile.Write(ref _inALevel, a);
        Volatile.Write(ref _inBLevel, b);
    }

    /// <summary>Publishes the output left and right levels.</summary>
    public void UpdateOutputLevels(float l, float r)
    {
        Volatile.Write(ref _outLLevel, l);
        Volatile.Write(ref _outRLevel, r);
    }

    /// <summary>
    /// Copies the four channel levels into <paramref name="target"/>; each read is
    /// an independent volatile load.
    /// </summary>
    public void GetSnapshot(AudioMetrics target)
    {
        target.InALevel = Volatile.Read(in _inALevel);
        target.InBLevel = Volatile.Read(in _inBLevel);
        target.OutLLevel = Volatile.Read(in _outLLevel);
        target.OutRLevel = Volatile.Read(in _outRLevel);
    }
}

/// <summary>
/// Mutable target filled by GetSnapshot so the UI can reuse one instance rather than allocate on
/// each poll.
/// </summary>
public sealed class AudioMetrics
{
    public float InALevel;
    public float InBLevel;
    public float OutLLevel;
    public float OutRLevel;
}
