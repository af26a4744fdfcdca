namespace So2rControl;

/// <summary>
/// Sets the box's TX focus and PTT from a source that has already keyed the radio itself (the
/// foot pedal), so no physical PTT is driven again.
/// </summary>
public interface IServiceTxControl
{
    void SetTxControl(TxFocus focus, bool ptt);
}
