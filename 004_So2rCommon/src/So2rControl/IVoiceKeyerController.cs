namespace So2rControl;

/// <summary>
/// Provides playback control for the DVK radio-voiceover feature.
/// </summary>
public interface IVoiceKeyerController
{
    /// <summary>Raised after a message begins audible playback.</summary>
    public event Action<int>? PlaybackStarted;

    /// <summary>Raised when playback stops normally.</summary>
    public event Action? PlaybackFinished;

    /// <summary>Gets the currently playing message number, or <c>null</c> when idle.</summary>
    int? CurrentlyPlaying { get; }
    /// <summary>
    /// PlaybackStarted fires only once audio is audible, which can be after this task begins.
    /// </summary>
    Task PlayMessageAsync(int messageNumber);
    /// <summary>
    /// No PlaybackFinished event is declared for aborts; that event is documented for normal
    /// completion only.
    /// </summary>
    void AbortPlayback();
}
