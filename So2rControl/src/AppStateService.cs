using So2rAudio;

namespace So2rControl;

public sealed class AppStateService : IServiceTxControl
{
    private readonly AudioEngineService _rx;
    private readonly TxAudioEngineService? _tx;
    private IRadioPttController? _pttController;
    public event Action<RadioState>? StateChanged;

    public RadioState CurrentState { get; private set; } = new();

    public AppStateService(AudioEngineService rx, TxAudioEngineService? tx)
    {
        _rx = rx;
        _tx = tx;
    }

    public void AttachPttController(IRadioPttController controller)
    {
        _pttController = controller;
    }

    /// <summary>
    /// Change only the PTT state (e.g. from voice keyer), keeping the
    /// rest of the current state.
    /// </summary>
    public void SetVoiceKeyerPtt(bool ptt)
    {
        var current = CurrentState;
        if (current.Ptt == ptt)
            return;

        var newState = new RadioState
        {
            RxMode = current.RxMode,
            TxFocus = current.TxFocus,
            Ptt = ptt,
            Radio1Tx = current.Radio1Tx,
            Radio2Tx = current.Radio2Tx
        };
        OnRadioStateChanged(newState, suppressPhysicalPtt: false);
    }

    /// <summary>
    /// TX focus and PTT from the pedal, which has keyed the radio already; the RX mode is kept.
    /// </summary>
    public void SetTxControl(TxFocus focus, bool ptt)
    {
        var newState = new RadioState
        {
            RxMode = CurrentState.RxMode,
            TxFocus = focus,
            Ptt = ptt,
            Radio1Tx = focus == TxFocus.Radio1,
            Radio2Tx = focus == TxFocus.Radio2
        };
        OnRadioStateChanged(newState, suppressPhysicalPtt: true);
    }

    public void OnRadioStateChanged(RadioState state, bool suppressPhysicalPtt = false)
    {
        var prev = CurrentState;
        CurrentState = state;

        _rx.SetRxMode(state.RxMode);
        if (_tx != null)
        {
            _tx.SetFocus(state.TxFocus);
            _tx.SetPtt(state.Ptt);
        }

        // Mute TX radio's RX audio when transmitting
        _rx.SetTxFocus(state.TxFocus);
        _rx.SetTxPtt(state.Ptt ? PttState.On : PttState.Off);

        // Drive physical PTT when state changes
        if (!suppressPhysicalPtt && _pttController != null && state.Ptt != prev.Ptt)
        {
            if (state.Ptt)
            {
                // Key the radio that matches TxFocus
                int txRadioIdx = state.TxFocus == TxFocus.Radio2 ? 1 : 0;
                _pttController.SetRadioPtt(txRadioIdx, true);
            }
            else
            {
                // Unkey the radio that was keyed (based on previous TxFocus)
                int txRadioIdx = prev.TxFocus == TxFocus.Radio2 ? 1 : 0;
                _pttController.SetRadioPtt(txRadioIdx, false);
            }
        }

        StateChanged?.Invoke(state);
    }
}
