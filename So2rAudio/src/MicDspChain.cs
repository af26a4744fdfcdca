/*
 * Turns a raw capture stream into a fixed pull chain of sample providers: volume, voice bandpass,
 * parametric EQ, then compressor, with Output exposing the last stage. A read on Output pulls
 * samples back through every stage in that order. Setters mutate one stage in place, so the chain
 * is never rebuilt. The bandpass enable flag and edges are also kept here because any change to
 * them is re-sent to the EQ as its passband, which keeps the two stages describing the same band.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;

namespace So2rAudio;

/// <summary>
/// TX DSP: volume -> bandpass -> parametric eq -> compressor.
/// Chain is assembled once in code; settings are pushed as mutations.
/// </summary>
internal sealed class MicDspChain
{
    private readonly VolumeSampleProvider _volume;
    private readonly VoiceBandpassSampleProvider _bandpass;
    private readonly ParametricEqSampleProvider _eq;
    private readonly VoiceCompressorSampleProvider _compressor;

    /// <summary>
    /// Cached band edges and enable flag, defaulting to 300–2800 Hz with the bandpass on; they are
    /// the only record the EQ's passband is rebuilt from when only one of them changes.
    /// </summary>
    private float _lowHz = 300f;
    private float _highHz = 2800f;
    private bool _bandpassEnabled = true;

    public MicDspChain(IWaveProvider source)
    {
        var sample = source.ToSampleProvider();
        _volume = new VolumeSampleProvider(sample) { Volume = 1.0f };
        _bandpass = new VoiceBandpassSampleProvider(_volume, _lowHz, _highHz);
        // The enable flag is applied right after construction so the bandpass starts in the same
        // state the cached flag reports.
        _bandpass.Enable(_bandpassEnabled);
        _eq = new ParametricEqSampleProvider(_bandpass);
        _eq.SetPassband(_bandpassEnabled, _lowHz, _highHz);
        _compressor = new VoiceCompressorSampleProvider(_eq);
    }

    public ISampleProvider Output => _compressor;

    /// <summary>
    /// Gain is clamped to 0..1.5 before reaching the volume stage, so 2.0 becomes 1.5 and −0.2
    /// becomes 0, which rules out negative (phase-inverting) gain.
    /// </summary>
    public void SetGain(float gain) => _volume.Volume = Math.Clamp(gain, 0f, 1.5f);

    public void EnableBandpass(bool enable)
    {
        _bandpassEnabled = enable;
        _bandpass.Enable(enable);
        _eq.SetPassband(enable, _lowHz, _highHz);
    }

    public void SetVoiceBandwidth(float lowHz, float highHz)
    {
        _lowHz = lowHz;
        _highHz = highHz;
        _bandpass.SetBand(lowHz, highHz);
        // The EQ gets the current enable flag together with the new edges, so a bandwidth change
        // made while the bandpass is off still tells the EQ it is off.
        _eq.SetPassband(_bandpassEnabled, lowHz, highHz);
    }

    public void EnableEq(bool enable) => _eq.Enable(enable);
    public void SetEqBand1(float freqHz, float gainDb, float q) => _eq.SetBand1(freqHz, gainDb, q);
    public void SetEqBand2(float freqHz, float gainDb, float q) => _eq.SetBand2(freqHz, gainDb, q);

    public void EnableCompressor(bool enable) => _compressor.Enable(enable);
    public void SetCompressorThreshold(float db) => _compressor.SetThreshold(db);
    public void SetCompressorRatio(float ratio) => _compressor.SetRatio(ratio);
    public void SetCompressorAttack(float ms) => _compressor.SetAttackMs(ms);
    public void SetCompressorRelease(float ms) => _compressor.SetReleaseMs(ms);
    public void SetCompressorMakeup(float db) => _compressor.SetMakeupGain(db);

    /// <summary>
    /// Read straight from the compressor on each access, so it reflects whatever the compressor
    /// last computed during a read.
    /// </summary>
    public float CompressorGainReductionDb => _compressor.GainReductionDb;
}
