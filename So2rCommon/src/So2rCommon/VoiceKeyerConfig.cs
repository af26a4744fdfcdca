using System.ComponentModel;

namespace So2rCommon;

/// <summary>
/// Configuration for Voice Keyers (DVK)
/// </summary>
public sealed class VoiceKeyerConfig
{
    /// <summary>
    /// Enable/disable Voice Keyer feature
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Message folder
    /// </summary>
    public string MessageFolder { get; set; } = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "So2rVirtualBox", "VoiceMessages");

    /// <summary>
    /// Messages: Message number -> file path
    /// </summary>
    public Dictionary<int, string> Messages { get; set; } = [];

    /// <summary>
    /// Apply TX DSP (EQ/Compressor) to DVK audio
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    public bool ApplyTxDsp { get; set; }

    /// <summary>
    /// Delay (ms) between PTT ON and actual playback start
    /// </summary>
    public int PrePttDelayMs { get; set; } = 100;

    /// <summary>
    /// Delay (ms) after playback before PTT OFF
    /// </summary>
    public int PostPttDelayMs { get; set; } = 100;

    /// <summary>
    /// Playback volume (Default: 1.0)
    /// </summary>
    public float DvkVolume { get; set; } = 1.0f;

    /// <summary>
    /// Maximum number of messages (Default: 20)
    /// </summary>
    public int MaxMessages { get; set; } = 20;
}
