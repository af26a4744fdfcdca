namespace So2rControl;

/// <summary>
/// Mutable snapshot with no synchronization of its own.
/// </summary>
public sealed class RadioState
{
    public RxAudioMode RxMode { get; set; }
    public bool Radio1Tx { get; set; }
    public bool Radio2Tx { get; set; }
    public TxFocus TxFocus { get; set; }
    public bool Ptt { get; set; }
}
