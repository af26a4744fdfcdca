namespace So2rAudio;

/// <summary>What feeds the TX path; the selector starts on the microphone.</summary>
internal enum TxAudioSource
{
    Microphone,
    VoiceKeyer
}
