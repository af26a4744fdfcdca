using NAudio.Wave;

namespace So2rAudio;

/// <summary>
/// Selects between microphone and voice keyer audio for input to the TX engine.
/// Switches between sources based on voice keyer playback state.
/// </summary>
internal sealed class TxAudioSourceSelector : ISampleProvider, IDisposable
{
    private readonly ISampleProvider _microphone;
    private readonly VoiceKeyerService _voiceKeyer;
    /// <summary>
    /// Written from the keyer's event threads and read on the audio thread, hence volatile.
    /// </summary>
    private volatile TxAudioSource _currentSource;
    private bool _disposed = false;

    public TxAudioSourceSelector(ISampleProvider microphone, VoiceKeyerService voiceKeyer)
    {
        _microphone = microphone ?? throw new ArgumentNullException(nameof(microphone));
        _voiceKeyer = voiceKeyer ?? throw new ArgumentNullException(nameof(voiceKeyer));

        // Validate that both sources have the same format
        if (_microphone.WaveFormat.SampleRate != _voiceKeyer.WaveFormat.SampleRate ||
            _microphone.WaveFormat.Channels != _voiceKeyer.WaveFormat.Channels)
        {
            throw new ArgumentException("Microphone and voice keyer must have matching wave formats");
        }

        // Subscribe to voice keyer events
        _voiceKeyer.PlaybackStarted += OnVoiceKeyerStarted;
        _voiceKeyer.PlaybackFinished += OnVoiceKeyerFinished;
    }

    /// <summary>
    /// Formats were checked to match in the constructor, so the mic format stands for both sources.
    /// </summary>
    public WaveFormat WaveFormat => _microphone.WaveFormat;

    public int Read(float[] buffer, int offset, int count)
    {
        return _currentSource switch
        {
            TxAudioSource.Microphone => _microphone.Read(buffer, offset, count),
            TxAudioSource.VoiceKeyer => _voiceKeyer.Read(buffer, offset, count),
            _ => 0 // No audio
        };
    }

    private void OnVoiceKeyerStarted(int messageNumber)
    {
        // Switch to voice keyer audio
        _currentSource = TxAudioSource.VoiceKeyer;
    }

    private void OnVoiceKeyerFinished()
    {
        // Switch back to microphone audio
        _currentSource = TxAudioSource.Microphone;
    }

    /// <summary>
    /// Only unhooks events; the mic and keyer are owned and disposed by the engine.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;

        // Unsubscribe from voice keyer events
        _voiceKeyer.PlaybackStarted -= OnVoiceKeyerStarted;
        _voiceKeyer.PlaybackFinished -= OnVoiceKeyerFinished;
    }
}
