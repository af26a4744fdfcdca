// Stand-in for the AudioDuplex network-audio library (not served): where the RX pipeline writes
// the audio it decodes.
namespace AudioDuplex.Audio;

public interface IAudioSink : IDisposable
{
    Task StartAsync(CancellationToken ct);
    Task StopAsync();
    void Write(ReadOnlySpan<float> samples);
}
