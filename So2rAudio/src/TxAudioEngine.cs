/*
 * Builds the transmit audio chain and exposes its controls. Microphone capture becomes float
 * samples, is folded to mono and passes through the DSP chain and a level meter. It is optionally
 * switched against voice keyer playback and then handed to the router that drives the radio
 * outputs. Each public control forwards to the DSP chain, the router or the voice keyer, so a
 * setting changes the live chain. If any constructor step throws, the parts already created are
 * disposed before the exception is rethrown.
 */
using NAudio.CoreAudioApi;
using NAudio.Dsp;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using So2rCommon;
using So2rControl;

namespace So2rAudio;

/// <summary>TX duplex component: mic → dual radio speakers with PTT and focus routing.</summary>
public sealed class TxAudioEngine : IDisposable
{
    private readonly MicCapture _mic;
    private readonly VoiceKeyerService? _voiceKeyer;
    private readonly TxAudioSourceSelector? _sourceSelector;
    private readonly MicDspChain _dsp;
    private readonly TxRouter _router;
    private readonly MeteringSampleProvider _meter;
    /// <summary>
    /// Smoothed peak level of the processed mic signal. The meter callback writes it and MicVu
    /// reads it, and volatile lets readers see the latest value.
    /// </summary>
    private volatile float _micVu;
    private const float MIC_VU_ALPHA = 0.15f;   // EMA smoothing

    public TxAudioEngine(
        AudioConfig cfg, RadioState radioState)
    {
        // These stay nullable locals so the catch block can dispose whatever was created before a
        // failure. Fields are assigned only once every step has succeeded.
        MicCapture? mic = null;
        VoiceKeyerService? voiceKeyer = null;
        TxAudioSourceSelector? sourceSelector = null;
        TxRouter? router = null;
        try
        {
            mic = new MicCapture(cfg.MicDeviceId, cfg.MicCaptureBufferMs);
            ISampleProvider micSample = mic.WaveProvider.ToSampleProvider();
            ISampleProvider? preDspMonoSource = null;

            // A mic with more than one channel is averaged into mono at half weight per side, so
            // left and right samples of 0.8 give 0.8 rather than 1.6.
            if (micSample.WaveFormat.Channels != 1)
            {
                preDspMonoSource = new StereoToMonoSampleProvider(micSample)
                {
                    LeftVolume = 0.5f,
                    RightVolume = 0.5f
                };
            }
            else
            {
                preDspMonoSource = micSample;
            }

            var dsp = new MicDspChain(preDspMonoSource.ToWaveProvider());
            dsp.SetGain(cfg.MicGain);
            dsp.EnableBandpass(cfg.TxBandpassEnabled);
            dsp.SetVoiceBandwidth(cfg.TxLowCutHz, cfg.TxHighCutHz);
            dsp.EnableEq(cfg.TxEqEnabled);
            dsp.SetEqBand1(cfg.TxEqBand1Freq, cfg.TxEqBand1GainDb, cfg.TxEqBand1Q);
            dsp.SetEqBand2(cfg.TxEqBand2Freq, cfg.TxEqBand2GainDb, cfg.TxEqBand2Q);
            dsp.EnableCompressor(cfg.TxCompressorEnabled);
            dsp.SetCompressorThreshold(cfg.TxCompressorThresholdDb);
            dsp.SetCompressorRatio(cfg.TxCompressorRatio);
            dsp.SetCompressorAttack(cfg.TxCompressorAttackMs);
            dsp.SetCompressorRelease(cfg.TxCompressorReleaseMs);
            dsp.SetCompressorMakeup(cfg.TxCompressorMakeupDb);

            var meter = new MeteringSampleProvider(dsp.Output);
            meter.StreamVolume += OnMicMeter;

            ISampleProvider finalSource = meter;
            // When the voice keyer is enabled, its start and stop callbacks set the shared radio
            // PTT state. The selector then switches the transmitted source between the metered mic
            // and keyer playback, and it throws unless both have the same sample rate and channel
            // count.
            if (cfg.VoiceKeyer?.Enabled == true)
            {
                voiceKeyer = new VoiceKeyerService(cfg.VoiceKeyer,
                    () => radioState.Ptt = true,
                    () => radioState.Ptt = false,
                    cfg.SampleRate);
                sourceSelector = new TxAudioSourceSelector(meter, voiceKeyer);
                finalSource = sourceSelector;
            }

            MMDevice? r1Dev = null;
            MMDevice? r2Dev = null;
            try
            {
                // Radio 2 is looked up only outside single-radio mode and only with a non-blank
                // ID; otherwise the router gets null. The finally block disposes both device
                // objects once the router is built, or after a failure.
                using (var deviceEnum = new MMDeviceEnumerator())
                {
                    r1Dev = deviceEnum.GetDevice(cfg.Radio1TxDeviceId);
                    if (!cfg.SingleRadioMode && !string.IsNullOrWhiteSpace(cfg.Radio2TxDeviceId))
                        r2Dev = deviceEnum.GetDevice(cfg.Radio2TxDeviceId);
                }

                router = new TxRouter(r1Dev, r2Dev, finalSource.ToWaveProvider(), cfg.TxLatencyMs, cfg.DirectPttMode);
            }
            finally
            {
                r2Dev?.Dispose();
                r1Dev?.Dispose();
            }

            _mic = mic;
            _voiceKeyer = voiceKeyer;
            _sourceSelector = sourceSelector;
            _dsp = dsp;
            _meter = meter;
            _router = router;
        }
        catch
        {
            // Disposes in reverse order of creation. Each call is wrapped so that a failing
            // cleanup cannot replace the original exception rethrown below.
            try { router?.Dispose(); } catch { }
            try { sourceSelector?.Dispose(); } catch { }
            try { voiceKeyer?.Dispose(); } catch { }
            try { mic?.Dispose(); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Takes the largest channel peak in the block and moves the VU value 15% of the way toward it.
    /// Starting from 0 with peaks of 1.0, it reads 0.15 and then 0.2775.
    /// </summary>
    private void OnMicMeter(object? sender, StreamVolumeEventArgs e)
    {
        float peak = 0f;
        for (int ch = 0; ch < e.MaxSampleValues.Length; ch++)
            peak = Math.Max(peak, e.MaxSampleValues[ch]);
        _micVu += (peak - _micVu) * MIC_VU_ALPHA;
    }

    // ── Public control methods ───────────────────────────────────────────────

    public void SetFocus(TxFocus focus) => _router.SetFocus(focus);
    /// <summary>
    /// Every PTT-on maps to On; which radio actually plays is chosen by focus inside the router.
    /// </summary>
    public void SetPtt(bool on) => _router.SetPtt(on ? PttState.On : PttState.Off);
    public void SetMicGain(float gain) => _dsp.SetGain(gain);
    public float MicVu => _micVu;
    public float DvkVu => _voiceKeyer?.DvkVu ?? 0f;
    public void EnableBandpass(bool enable) => _dsp.EnableBandpass(enable);
    public void SetBandpass(float lowCutHz, float highCutHz) => _dsp.SetVoiceBandwidth(lowCutHz, highCutHz);
    public void EnableEq(bool enable) => _dsp.EnableEq(enable);
    public void SetEqBand1(float f, float g, float q) => _dsp.SetEqBand1(f, g, q);
    public void SetEqBand2(float f, float g, float q) => _dsp.SetEqBand2(f, g, q);
    public void EnableCompressor(bool enable) => _dsp.EnableCompressor(enable);
    public void SetCompressorThreshold(float db) => _dsp.SetCompressorThreshold(db);
    public void SetCompressorRatio(float ratio) => _dsp.SetCompressorRatio(ratio);
    public void SetCompressorAttack(float ms) => _dsp.SetCompressorAttack(ms);
    public void SetCompressorRelease(float ms) => _dsp.SetCompressorRelease(ms);
    public void SetCompressorMakeup(float db) => _dsp.SetCompressorMakeup(db);
    public float CompressorGainReductionDb => _dsp.CompressorGainReductionDb;
    public void SetDvkVolume(float volume) => _voiceKeyer?.SetVolume(volume);
    public VoiceKeyerService? VoiceKeyer => _voiceKeyer;

    public void Dispose()
    {
        // The selector is disposed first, so it unsubscribes from the voice keyer's events before
        // the keyer itself is disposed.
        _sourceSelector?.Dispose();
        _voiceKeyer?.Dispose();
        _router.Dispose();
        _mic.Dispose();
    }
}
