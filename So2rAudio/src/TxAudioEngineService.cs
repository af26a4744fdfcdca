using So2rControl;
using So2rCommon;
using NAudio.CoreAudioApi;
using NAudio.Dsp;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace So2rAudio;

/// <summary>Implements ITxAudioController by delegating to a TxAudioEngine.</summary>
public sealed class TxAudioEngineService : IDisposable, ITxAudioController
{
    private readonly TxAudioEngine _thread;

    public TxAudioEngineService(AudioConfig cfg, RadioState radioState)
    {
        _thread = new TxAudioEngine(cfg, radioState);
        // Starts with the default focus and PTT off, so the router plays nothing until it is
        // keyed.
        _thread.SetFocus(default(TxFocus));
        _thread.SetPtt(false);
    }

    public void SetFocus(TxFocus focus) => _thread.SetFocus(focus);
    public void SetPtt(bool on) => _thread.SetPtt(on);
    public void SetMicGain(float gain) => _thread.SetMicGain(gain);
    public float MicVu => _thread.MicVu;
    public float DvkVu => _thread.DvkVu;
    public void EnableBandpass(bool enable) => _thread.EnableBandpass(enable);
    public void SetBandpass(float lowCutHz, float highCutHz) => _thread.SetBandpass(lowCutHz, highCutHz);
    public void EnableEq(bool enable) => _thread.EnableEq(enable);
    public void SetEqBand1(float f, float g, float q) => _thread.SetEqBand1(f, g, q);
    public void SetEqBand2(float f, float g, float q) => _thread.SetEqBand2(f, g, q);
    public void EnableCompressor(bool enable) => _thread.EnableCompressor(enable);
    public void SetCompressorThreshold(float db) => _thread.SetCompressorThreshold(db);
    public void SetCompressorRatio(float ratio) => _thread.SetCompressorRatio(ratio);
    public void SetCompressorAttack(float ms) => _thread.SetCompressorAttack(ms);
    public void SetCompressorRelease(float ms) => _thread.SetCompressorRelease(ms);
    public void SetCompressorMakeup(float db) => _thread.SetCompressorMakeup(db);
    public float CompressorGainReductionDb => _thread.CompressorGainReductionDb;
    public void SetDvkVolume(float volume) => _thread.SetDvkVolume(volume);
    public VoiceKeyerService? VoiceKeyer => _thread.VoiceKeyer;

    public void Dispose() => _thread.Dispose();
}
