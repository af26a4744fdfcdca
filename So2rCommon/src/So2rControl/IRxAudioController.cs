/*
 * Declares the RX mode, focus and PTT enums and two controller interfaces; the RX controller takes
 * PttState, the TX controller a bool.
 */
namespace So2rControl;

public enum RxAudioMode { None, Rx1Mono, Rx2Mono, Stereo }

public enum TxFocus { None, Radio1, Radio2 }

public enum PttState { Off, On }

public interface IRxAudioController
{
    void SetRxMode(RxAudioMode mode);
    void SetTxFocus(TxFocus focus);
    void SetTxPtt(PttState ptt);
}

public interface ITxAudioController
{
    void SetFocus(TxFocus focus);
    void SetPtt(bool on);
}
