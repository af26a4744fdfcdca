/*
 * Produces the program's stereo float output by pulling equal-length mono blocks from two frame
 * sources and passing them through noise reduction, smoothed gain, mute and crosstalk, a stereo
 * mixer, a DSP chain and a smoothed master gain, then optionally recording the result. Control
 * threads change settings through properties and methods that build a new immutable parameter
 * snapshot under a lock and publish it with a volatile write. The audio thread reads one snapshot
 * per Read call, so a block never mixes old and new settings. Revision counters in the snapshot
 * tell Read when to push DSP settings and when to reset both noise reducers.
 */
using NAudio.Wave;

namespace So2rAudio;

internal sealed class So2rOutputProvider : ISampleProvider
{
    private readonly IAudioFrameSource _inA;
    private readonly IAudioFrameSource _inB;
    /// <summary>
    /// Null when a source does not implement the diagnostics interface; that source's buffer
    /// activity is then never reported.
    /// </summary>
    private readonly IAudioFrameSourceDiagnostics? _inADiagnostics;
    private readonly IAudioFrameSourceDiagnostics? _inBDiagnostics;
    /// <summary>
    /// Last counter snapshot per input, used to turn cumulative underrun and overflow counts into
    /// per-callback deltas; seeding it in the constructor keeps earlier counts from being reported
    /// on the first Read.
    /// </summary>
    private AudioBufferStatistics _lastInAStatistics;
    private AudioBufferStatistics _lastInBStatistics;
    private readonly So2rMixer _mixer;
    
    // Thread-safe parameters use an immutable snapshot to prevent audio thread stutters.
    private sealed record RenderParameters(
        float InputAGain,
        float InputBGain,
        float OutputGain,
        bool MuteA,
        bool MuteB,
        float CrossAtoR,
        float CrossBtoL,
        So2rControl.RxAudioMode RxMode,
        bool BinauralEnabled,
        float BinauralStrength,
        bool NoiseReductionAEnabled,
        bool NoiseReductionBEnabled,
        float NoiseReductionAStrength,
        float NoiseReductionBStrength,
        float NoiseReductionAMakeup,
        float NoiseReductionBMakeup,
        bool InterauralDelayEnabled,
        int InterauralDelayMs,
        bool CwEnabled,
        float CwStrength,
        float CwToneHz,
        int DspRevision,
        int NoiseReductionResetVersion);

    /// <summary>
    /// Replaced as a whole and never mutated; readers go through CurrentParameters and writers
    /// through UpdateParameters.
    /// </summary>
    private RenderParameters _parameters;
    private readonly object _parameterUpdateLock = new();

    public float InputAGain
    {
        // Getters return the target value from the snapshot, not the smoothed value the audio
        // thread is currently using.
        get => CurrentParameters.InputAGain;
        set => UpdateParameters(p => p with { InputAGain = value });
    }

    public float InputBGain
    {
        get => CurrentParameters.InputBGain;
        set => UpdateParameters(p => p with { InputBGain = value });
    }

    public float OutputGain
    {
        get => CurrentParameters.OutputGain;
        set => UpdateParameters(p => p with { OutputGain = value });
    }

    public bool MuteA
    {
        get => CurrentParameters.MuteA;
        set => UpdateParameters(p => p with { MuteA = value });
    }

    public bool MuteB
    {
        get => CurrentParameters.MuteB;
        set => UpdateParameters(p => p with { MuteB = value });
    }

    public float CrossAtoR
    {
        get => CurrentParameters.CrossAtoR;
        set => UpdateParameters(p => p with { CrossAtoR = value });
    }

    public float CrossBtoL
    {
        get => CurrentParameters.CrossBtoL;
        set => UpdateParameters(p => p with { CrossBtoL = value });
    }

    public So2rControl.RxAudioMode RxMode
    {
        get => CurrentParameters.RxMode;
        // An unchanged mode returns the same instance, so nothing is published; a real change also
        // bumps the reset version so that both noise reducers restart.
        set => UpdateParameters(p =>
            p.RxMode != value
                ? p with { RxMode = value, NoiseReductionResetVersion = p.NoiseReductionResetVersion + 1 }
                : p);
    }

    public void EnableBinaural(bool enable) => UpdateParameters(p => p with { BinauralEnabled = enable });

    public void SetBinauralStrength(float strength)
    {
        strength = Math.Clamp(strength, 0f, 1f);
        UpdateParameters(p => p with { BinauralStrength = strength });
    }

    public WaveFormat WaveFormat { get; }

    // Pre-allocated buffers
    private float[] _bufA = Array.Empty<float>();
    /// <summary>
    /// Grown only together in Read and never shrunk, so both always hold at least numFrames
    /// samples; they hold raw input first and are overwritten in place by the mixed mono signals.
    /// </summary>
    private float[] _bufB = Array.Empty<float>();
    private float[] _renderBuffer = Array.Empty<float>();

    // Smoothing state
    private float _smMuteA = 1f;
    /// <summary>
    /// Mute levels go from 1 (heard) to 0 (muted) and are smoothed like the gains, so muting fades
    /// over about 10 ms instead of clicking.
    /// </summary>
    private float _smMuteB = 1f;
    // Input gains and crosstalk levels are smoothed so that user adjustments do not
    // produce audible steps in the mix. The coefficient is derived in the constructor.
    private float _smoothCoeff;
    // Cached smoothed values; initialised from config in the constructor.
    private float _smInAGain;
    private float _smInBGain;
    private float _smOutGain;
    private float _smCrossAtoR;
    private float _smCrossBtoL;

    /// <summary>
    /// Read from config once and passed unchanged to every mixer call; no runtime setter exists.
    /// </summary>
    private readonly bool _singleEarFocus;

    // DSP chain
    private readonly So2rDspChain _dsp;
    private readonly InterauralDelayDsp _interauralDelay;
    private readonly CwEnhancerDsp _cwEnhancer;
    private readonly MonoClassicNoiseReduction _nrA;
    private readonly MonoClassicNoiseReduction _nrB;
    /// <summary>
    /// Both start at 0, matching the initial snapshot, so the first Read does not reapply settings
    /// already given in the constructor.
    /// </summary>
    private int _appliedDspRevision;
    private int _appliedNoiseReductionResetVersion;
    /// <summary>
    /// Null when recording is off, construction failed or StopRecording has run.
    /// </summary>
    private MasterOutputRecorder? _recorder;
    private readonly AudioHealthService _health;
    private readonly AudioMetricsService _metrics;

    public So2rOutputProvider(
        IAudioFrameSource inA,
        IAudioFrameSource inB,
        int sampleRate,
        AudioMetricsService metrics,
        AudioHealthService health,
        So2rCommon.AudioConfig config)
    {
        _inA = inA;
        _inB = inB;
        _inADiagnostics = inA as IAudioFrameSourceDiagnostics;
        _inBDiagnostics = inB as IAudioFrameSourceDiagnostics;
        // Taking a baseline here means only activity after construction counts as new.
        _lastInAStatistics = _inADiagnostics?.GetBufferStatistics() ?? default;
        _lastInBStatistics = _inBDiagnostics?.GetBufferStatistics() ?? default;
        _metrics = metrics;
        _mixer = new So2rMixer(sampleRate);
        _singleEarFocus = config.FocusMonoSingleEar;
        // RxMode always starts as Stereo, whatever the config holds.
        _parameters = new(
            InputAGain: config.InputAGain,
            InputBGain: config.InputBGain,
            OutputGain: config.OutputGain,
            MuteA: config.MuteA,
            MuteB: config.MuteB,
            CrossAtoR: config.CrossAtoR,
            CrossBtoL: config.CrossBtoL,
            RxMode: So2rControl.RxAudioMode.Stereo,
            BinauralEnabled: config.EnableBinaural,
            BinauralStrength: config.BinauralStrength,
            NoiseReductionAEnabled: config.EnableNoiseReductionA,
            NoiseReductionBEnabled: config.EnableNoiseReductionB,
            NoiseReductionAStrength: config.NoiseReductionStrengthA,
            NoiseReductionBStrength: config.NoiseReductionStrengthB,
            NoiseReductionAMakeup: config.NoiseReductionMakeupA,
            NoiseReductionBMakeup: config.NoiseReductionMakeupB,
            InterauralDelayEnabled: config.EnableInterauralDelay,
            InterauralDelayMs: config.InterauralDelayMs,
            CwEnabled: config.CwEnhancer,
            CwStrength: config.CwStrength,
            CwToneHz: config.CwToneHz,
            DspRevision: 0,
            NoiseReductionResetVersion: 0);

        // Smoothed values start at their targets, so playback begins at the configured levels
        // without a ramp.
        _smInAGain = config.InputAGain;
        _smInBGain = config.InputBGain;
        _smOutGain = config.OutputGain;
        _smCrossAtoR = config.CrossAtoR;
        _smCrossBtoL = config.CrossBtoL;
        _smMuteA = config.MuteA ? 0f : 1f;
        _smMuteB = config.MuteB ? 0f : 1f;
        // One-pole coefficient for a 10 ms time constant. At 48000 Hz: 48000 * 0.010 = 480, coeff
        // = 1 - e^(-1/480) ≈ 0.00208, so a step covers about 63% of its distance after 480
        // samples.
        _smoothCoeff = 1f - MathF.Exp(-1f / (sampleRate * 0.010f));

        _dsp = new So2rDspChain();
        _interauralDelay = new InterauralDelayDsp(sampleRate, config.InterauralDelayMs, config.EnableInterauralDelay);
        _dsp.Add(_interauralDelay);
        _cwEnhancer = new CwEnhancerDsp(sampleRate, config.CwToneHz) { Enabled = config.CwEnhancer, Strength = config.CwStrength };
        _dsp.Add(_cwEnhancer);
        _health = health;


        // Two-channel IEEE float, so Read's count is a number of interleaved floats, two per
        // frame.
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 2);

        if (config.EnableRecording)
        {
            try
            {
                // If the recorder cannot be created, the failure is reported to the health service
                // and _recorder stays null, so output continues without recording.
                _recorder = new MasterOutputRecorder(config, WaveFormat, _health);
            }
            catch (Exception)
            {
                _health.OnRecorderFailure();
            }
        }
        // Each channel has its own noise reducer so their states stay separate.
        _nrA = new MonoClassicNoiseReduction(sampleRate)
        {
            Enabled = config.EnableNoiseReductionA,
            Strength = config.NoiseReductionStrengthA,
            MakeupAmount = config.NoiseReductionMakeupA
        };
        _nrB = new MonoClassicNoiseReduction(sampleRate)
        {
            Enabled = config.EnableNoiseReductionB,
            Strength = config.NoiseReductionStrengthB,
            MakeupAmount = config.NoiseReductionMakeupB
        };
    }

    /// <summary>
    /// Fills count floats (rounded down to whole frames) starting at offset and returns how many
    /// were written.
    /// </summary>
    public int Read(float[] buffer, int offset, int count)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        // Comparing against buffer.Length - count avoids computing offset + count, which could
        // overflow.
        if (offset < 0 || count < 0 || offset > buffer.Length - count) throw new ArgumentOutOfRangeException(nameof(offset));

        // An odd count drops the last float: count 5 gives 2 frames and a return of 4. Fewer than
        // 2 floats returns 0 without touching sources or health counters.
        int numFrames = count / 2;
        int requiredStereoCount = numFrames * 2;
        if (requiredStereoCount == 0)
        {
            return 0;
        }

        _health.OnReadStart(numFrames);

        // Ensure pre-allocated buffers are large enough
        if (_bufA.Length < numFrames)
        {
            _bufA = new float[numFrames];
            _bufB = new float[numFrames];
        }

        // NAudio may request a slice of the caller's buffer at a non-zero offset.
        // Only in that uncommon case do we borrow the reusable render buffer,
		// which avoids allocating on every audio callback.
        float[] renderBuffer;
        // When offset is 0 the mix is rendered straight into the caller's buffer; otherwise it is
        // rendered at index 0 of _renderBuffer and copied to offset at the end.
        if (offset == 0)
        {
            renderBuffer = buffer;
        }
        else
        {
            if (_renderBuffer.Length < requiredStereoCount)
            {
                _renderBuffer = new float[requiredStereoCount];
            }

            renderBuffer = _renderBuffer;
        }

        // These locals alias the same arrays as _bufA and _bufB, so the mixing loop reads and
        // writes one buffer.
        float[] sourceA = _bufA;
        float[] sourceB = _bufB;

        // Both sources are read for every callback, whatever the mode, so they are drained at the
        // same rate.
        _inA.Read(sourceA, numFrames);
        _inB.Read(sourceB, numFrames);
        // Runs right after the reads so that any underrun or overflow they caused is reported in
        // this callback.
        ReportInputBufferActivity();


        // Read once so every stage of this block sees the same settings.
        var parameters = CurrentParameters;

        // Apply DSP parameter updates only when needed. The revision guard avoids
        // several float compares inside the audio callback.
        if (parameters.DspRevision != _appliedDspRevision)
        {
            // The DSP chain objects are changed only on the audio thread, here, which keeps them
            // out of reach of control threads.
            _interauralDelay.Enabled = parameters.InterauralDelayEnabled;
            _interauralDelay.SetDelayMs(parameters.InterauralDelayMs);
            _cwEnhancer.Enabled = parameters.CwEnabled;
            _cwEnhancer.Strength = parameters.CwStrength;
            _cwEnhancer.CwFrequencyHz = parameters.CwToneHz;
            _appliedDspRevision = parameters.DspRevision;
        }

        // Unlike the DSP settings, noise-reduction settings are copied on every callback without a
        // revision check.
        _nrA.Enabled = parameters.NoiseReductionAEnabled;
        _nrB.Enabled = parameters.NoiseReductionBEnabled;
        _nrA.Strength = parameters.NoiseReductionAStrength;
        _nrB.Strength = parameters.NoiseReductionBStrength;
        _nrA.MakeupAmount = parameters.NoiseReductionAMakeup;
        _nrB.MakeupAmount = parameters.NoiseReductionBMakeup;

        // Reset runs before Process so a reset requested by a mode change or enable takes effect
        // on this block.
        if (parameters.NoiseReductionResetVersion != _appliedNoiseReductionResetVersion)
        {
            _nrA.Reset();
            _nrB.Reset();
            _appliedNoiseReductionResetVersion = parameters.NoiseReductionResetVersion;
        }

        // Process noise reduction on mono buffers only if that channel is heard in the current mode
        if (parameters.RxMode is not So2rControl.RxAudioMode.Rx2Mono)
        {
            // Noise reduction runs on the raw input, before gain, mute and crosstalk.
            _nrA.Process(sourceA, numFrames);
        }
        if (parameters.RxMode is not So2rControl.RxAudioMode.Rx1Mono)
        {
            _nrB.Process(sourceB, numFrames);
        }

        // Per-sample control-rate smoothing
        float targetMuteA = parameters.MuteA ? 0f : 1f;
        float targetMuteB = parameters.MuteB ? 0f : 1f;
        float coeff = _smoothCoeff;

        float peakInA = 0, peakInB = 0;
        // All six smoothed values advance once per frame toward this snapshot's targets, so a
        // change spreads over many frames and can span several callbacks.
        for (int i = 0; i < numFrames; i++)
        {
            _smInAGain  += coeff * (parameters.InputAGain   - _smInAGain);
            _smInBGain  += coeff * (parameters.InputBGain   - _smInBGain);
            _smMuteA    += coeff * (targetMuteA             - _smMuteA);
            _smMuteB    += coeff * (targetMuteB             - _smMuteB);
            _smCrossAtoR+= coeff * (parameters.CrossAtoR    - _smCrossAtoR);
            _smCrossBtoL+= coeff * (parameters.CrossBtoL    - _smCrossBtoL);

            float inA = sourceA[i] * _smInAGain  * _smMuteA;
            float inB = sourceB[i] * _smInBGain  * _smMuteB;

            // Apply crosstalk to mono sources
            _bufA[i] = inA + inB * _smCrossBtoL; 
            // inA and inB are locals computed before either buffer slot is overwritten, so each
            // channel's crosstalk uses the other channel's pre-crosstalk value even though the
            // arrays are updated in place.
            _bufB[i] = inB + inA * _smCrossAtoR;

            // Peaks are taken after gain, mute and crosstalk, so the reported input level is what
            // the mixer receives.
            peakInA = Math.Max(peakInA, Math.Abs(_bufA[i]));
            peakInB = Math.Max(peakInB, Math.Abs(_bufB[i]));
        }
        _metrics.UpdateInputLevels(peakInA, peakInB);

        // Mix into renderBuffer stereo:

        _mixer.Mix(
            _bufA,
            _bufB,
            renderBuffer,
            numFrames,
            1f, // Gains already applied in smoothed loop above
            1f, 
            0f, // Crosstalk already applied in smoothed loop above
            0f, 
            parameters.RxMode,
            _singleEarFocus,
            parameters.BinauralEnabled,
            parameters.BinauralStrength);

        // Apply DSP chain in-place on stereo interleaved buffer
        _dsp.Process(renderBuffer, numFrames, parameters.RxMode);

        // Stereo output gain smoothing: apply per-sample gain to both channels
        float peakOutL = 0, peakOutR = 0;
        // Steps over interleaved pairs; the gain advances once per frame and scales left and right
        // alike.
        for (int i = 0; i < numFrames * 2; i += 2)
        {
            _smOutGain += coeff * (parameters.OutputGain - _smOutGain);
            renderBuffer[i]     *= _smOutGain;
            renderBuffer[i + 1] *= _smOutGain;
            peakOutL = Math.Max(peakOutL, Math.Abs(renderBuffer[i]));
            peakOutR = Math.Max(peakOutR, Math.Abs(renderBuffer[i + 1]));
        }
        // Output peaks are measured after the master gain, on the final samples.
        _metrics.UpdateOutputLevels(peakOutL, peakOutR);

        // Tap the final master output for recording
        _recorder?.WriteSamples(renderBuffer, requiredStereoCount);

        // Only the borrowed render buffer needs copying; with offset 0 the caller's buffer already
        // holds the result.
        if (offset != 0)
        {
            Array.Copy(renderBuffer, 0, buffer, offset, requiredStereoCount);
        }
        _health.OnReadComplete(numFrames);

        // This count ignores anything the sources reported about underruns.
        return requiredStereoCount;
    }

    /// <summary>
    /// Interlocked.Exchange hands the recorder to exactly one caller, so repeated or concurrent
    /// calls dispose it at most once, and later Reads see null and skip writing.
    /// </summary>
    public void StopRecording()
    {
        Interlocked.Exchange(ref _recorder, null)?.Dispose();
    }

    private void ReportInputBufferActivity()
    {
        ReportInputBufferActivity(_inADiagnostics, ref _lastInAStatistics);
        ReportInputBufferActivity(_inBDiagnostics, ref _lastInBStatistics);
    }

    /// <summary>
    /// Updates previous in place through ref, so each call compares against the snapshot taken on
    /// the last callback.
    /// </summary>
    private void ReportInputBufferActivity(
        IAudioFrameSourceDiagnostics? diagnostics,
        ref AudioBufferStatistics previous)
    {
        if (diagnostics is null)
        {
            return;
        }

        var current = diagnostics.GetBufferStatistics();
        long underrunDelta = CounterDelta(current.UnderrunSamples, previous.UnderrunSamples);
        long overflowDelta = CounterDelta(current.OverflowSamples, previous.OverflowSamples);
        previous = current;

        // Health is told only when something changed, which keeps quiet callbacks free of reports.
        if (underrunDelta != 0 || overflowDelta != 0)
        {
            _health.OnInputBufferActivity(underrunDelta, overflowDelta);
        }
    }

    /// <summary>
    /// previous 100 and current 130 give 30; after a reset, previous 100 and current 20 give 20.
    /// </summary>
    private static long CounterDelta(long current, long previous)
    {
        // If a counter reset is observed, its current count is a conservative
        // representation of new activity for this render cycle.
        return current >= previous ? current - previous : current;
    }

    /// <summary>
    /// DSP settings go through UpdateDspParameters so that Read sees a new revision and reapplies
    /// them.
    /// </summary>
    public void EnableInterauralDelay(bool enable) => UpdateDspParameters(p => p with { InterauralDelayEnabled = enable });

    public void SetInterauralDelayMs(int delayMs)
    {
        // The delay is limited to 0-100 ms before it is stored.
        delayMs = Math.Clamp(delayMs, 0, 100);
        UpdateDspParameters(p => p with { InterauralDelayMs = delayMs });
    }

    /// <summary>
    /// Enabling bumps the reset version, so a reducer turned back on starts from cleared state;
    /// disabling leaves it as it is, and an unchanged flag publishes nothing.
    /// </summary>
    public void EnableNoiseReductionA(bool enable) =>
        UpdateParameters(p => p.NoiseReductionAEnabled != enable
            ? p with
            {
                NoiseReductionAEnabled = enable,
                NoiseReductionResetVersion = enable
                    ? p.NoiseReductionResetVersion + 1
                    : p.NoiseReductionResetVersion
            }
            : p);

    public void SetNoiseReductionA(float strength)
    {
        // Strength and makeup are clamped to 0-1 here; the reducer receives the value as stored.
        strength = Math.Clamp(strength, 0f, 1f);
        UpdateParameters(p => p with { NoiseReductionAStrength = strength });
    }

    public void SetNoiseReductionMakeupA(float amount)
    {
        amount = Math.Clamp(amount, 0f, 1f);
        UpdateParameters(p => p with { NoiseReductionAMakeup = amount });
    }

    public void EnableNoiseReductionB(bool enable) =>
        UpdateParameters(p => p.NoiseReductionBEnabled != enable
            ? p with
            {
                NoiseReductionBEnabled = enable,
                NoiseReductionResetVersion = enable
                    ? p.NoiseReductionResetVersion + 1
                    : p.NoiseReductionResetVersion
            }
            : p);

    public void SetNoiseReductionB(float strength)
    {
        strength = Math.Clamp(strength, 0f, 1f);
        UpdateParameters(p => p with { NoiseReductionBStrength = strength });
    }

    public void SetNoiseReductionMakeupB(float amount)
    {
        amount = Math.Clamp(amount, 0f, 1f);
        UpdateParameters(p => p with { NoiseReductionBMakeup = amount });
    }

    public void EnableCwEnhancer(bool enable) => UpdateDspParameters(p => p with { CwEnabled = enable });

    public void SetCwStrength(float strength)
    {
        strength = Math.Clamp(strength, 0f, 1f);
        UpdateDspParameters(p => p with { CwStrength = strength });
    }

    public void SetCwToneHz(float hz)
    {
        // Tone frequency is limited to 300-1200 Hz before it reaches the CW enhancer.
        hz = Math.Clamp(hz, 300f, 1200f);
        UpdateDspParameters(p => p with { CwToneHz = hz });
    }

    /// <summary>
    /// Pairs with the Volatile.Write in UpdateParameters so the audio thread sees a fully built
    /// snapshot without taking the lock.
    /// </summary>
    private RenderParameters CurrentParameters => Volatile.Read(ref _parameters);

    /// <summary>
    /// The lock stops two writers from both building on the same snapshot and losing one change.
    /// </summary>
    private void UpdateParameters(Func<RenderParameters, RenderParameters> update)
    {
        lock (_parameterUpdateLock)
        {
            var current = _parameters;
            // A 'with' expression always creates a new instance, so plain setters publish even
            // when the value is the same; only updates that return p itself skip the write.
            var updated = update(current);

            // Writers are serialised, while render threads always read the previous
            // complete snapshot or the new complete snapshot.
            if (!ReferenceEquals(current, updated))
            {
                Volatile.Write(ref _parameters, updated);
            }
        }
    }

    /// <summary>
    /// Wraps an update so that any new snapshot also gets DspRevision + 1. Since setters always
    /// build a new instance, each DSP call bumps the revision and Read reapplies all DSP settings
    /// once.
    /// </summary>
    private void UpdateDspParameters(Func<RenderParameters, RenderParameters> update) =>
        UpdateParameters(current =>
        {
            var updated = update(current);
            return !ReferenceEquals(current, updated)
                ? updated with { DspRevision = current.DspRevision + 1 }
                : current;
        });
}
