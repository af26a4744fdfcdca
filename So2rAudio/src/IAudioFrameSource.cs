namespace So2rAudio;

/// <summary>
/// A mono stream of radio audio at the engine's sample rate, read one block at a time by the mix.
/// </summary>
public interface IAudioFrameSource
{
    /// <summary>Fills the first <paramref name="frames"/> samples of buffer.</summary>
    void Read(float[] buffer, int frames);
}

/// <summary>Loss counters of a buffered source, read by the health service.</summary>
public interface IAudioFrameSourceDiagnostics
{
    AudioBufferStatistics GetBufferStatistics();
}

/// <summary>Stands in for radio 2 in single radio mode.</summary>
internal sealed class SilenceFrameSource : IAudioFrameSource
{
    public void Read(float[] buffer, int frames) => Array.Clear(buffer, 0, frames);
}
