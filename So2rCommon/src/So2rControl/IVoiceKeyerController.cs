namespace So2rControl;

/// <summary>
/// Provides playback control for the DVK radio-voiceover feature.
/// </summary>
public interface IVoiceKeyerController
{
    /// <summary>Raised after a message begins audible playback.</summary>
    public event Action<int>? PlaybackStarted;

    /// <summary>Raised when playback stops, at its end or by an abort.</summary>
    public event Action? PlaybackFinished;

    /// <summary>Gets the currently playing message number, or <c>null</c> when idle.</summary>
    int? CurrentlyPlaying { get; }
    /// <summary>
    /// PlaybackStarted fires only once audio is audible, which can be after this task begins.
    /// </summary>
    Task PlayMessageAsync(int messageNumber);
    /// <summary>
    /// Stops at once and raises PlaybackFinished, so listeners return to the microphone.
    /// </summary>
    void AbortPlayback();
}
