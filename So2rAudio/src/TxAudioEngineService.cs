/*
 * Adapts the transmit engine to ITxAudioController. It builds a TxAudioEngine from the
 * configuration and radio state, and each member forwards unchanged to that engine. The engine
 * owns the audio resources, so Dispose simply passes through.
 */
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
    private readonly TxAudioEngine _engine;

    public TxAudioEngineService(AudioConfig cfg, RadioState radioState)
    {
        // Starts with the default focus value and PTT off, so in routed mode the router has
        // stopped both outputs before any caller keys. In direct PTT mode the router ignores both
        // calls.
        _engine = new TxAudioEngine(cfg, radioState);
        _engine.SetFocus(default(TxFocus));
        _engine.SetPtt(false);
    }

    public void SetFocus(TxFocus focus) => _engine.SetFocus(focus);
    public void SetPtt(bool on) => _engine.SetPtt(on);
    public void SetMicGain(float gain) => _engine.SetMicGain(gain);
    public float MicVu => _engine.MicVu;
    public float DvkVu => _engine.DvkVu;
    public void EnableBandpass(bool enable) => _engine.EnableBandpass(enable);
    public void SetBandpass(float lowCutHz, float highCutHz) => _engine.SetBandpass(lowCutHz, highCutHz);
    public void EnableEq(bool enable) => _engine.EnableEq(enable);
    public void SetEqBand1(float f, float g, float q) => _engine.SetEqBand1(f, g, q);
    public void SetEqBand2(float f, float g, float q) => _engine.SetEqBand2(f, g, q);
    public void EnableCompressor(bool enable) => _engine.EnableCompressor(enable);
    public void SetCompressorThreshold(float db) => _engine.SetCompressorThreshold(db);
    public void SetCompressorRatio(float ratio) => _engine.SetCompressorRatio(ratio);
    public void SetCompressorAttack(float ms) => _engine.SetCompressorAttack(ms);
    public void SetCompressorRelease(float ms) => _engine.SetCompressorRelease(ms);
    public void SetCompressorMakeup(float db) => _engine.SetCompressorMakeup(db);
    public float CompressorGainReductionDb => _engine.CompressorGainReductionDb;
    public void SetDvkVolume(float volume) => _engine.SetDvkVolume(volume);
    public VoiceKeyerService? VoiceKeyer => _engine.VoiceKeyer;

    /// <summary>
    /// Disposing the service disposes the engine, and with it the mic capture and the radio
    /// outputs.
    /// </summary>
    public void Dispose() => _engine.Dispose();
}
