namespace So2rControl;

/// <summary>
/// Mutable snapshot with no synchronization of its own.
/// Modifiable snapshot of So2rControl's output state.
/// </summary>
public sealed class RadioState
{
    /// <summary>RX audio routing mode.</summary>
    public RxAudioMode RxMode { get; set; }

    /// <summary>TX1 terminal active.</summary>
    public bool Radio1Tx { get; set; }

    /// <summary>TX2 terminal active.</summary>
    public bool Radio2Tx { get; set; }

    /// <summary>Current TX focus.</summary>
    public TxFocus TxFocus { get; set; }

    /// <summary>PTT output is active.</summary>
    public bool Ptt { get; set; }
}
