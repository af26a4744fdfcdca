using System;
using System.Threading;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using So2rCommon;
using So2rControl;
using AudioDuplex.Transport;

namespace So2rAudio;

/// <summary>
/// Main audio engine service that manages local WASAPI or network RX and TX audio.
/// Supports both local audio devices and network-based audio sources.
/// </summary>
public sealed class AudioEngineService : IDisposable, IAsyncDisposable, IRxAudioController
{
    // ── Lifecycle State Machine ────────────────────────────────────────
    public enum EngineState { Stopped, Starting, Running, Stopping, Faulted, Disposed }
    private readonly AudioConfig _cfg;
    private readonly AudioMetricsService _metrics;
    private readonly AudioHealthService _health;
    
    // Frame sources (can be local WASAPI or network)
    private IAudioFrameSource _inputA;
    private IAudioFrameSource _inputB;
    
    // Network sources for cleanup
    private readonly System.Collections.Generic.List<NetworkAudioFrameSource> _networkRxSources = [];
    private readonly System.Collections.Generic.List<NetworkAudioTransmitter> _networkTxSources = [];
    
    // Local WASAPI sources for cleanup
    private WasapiInput _localInputA;
    private WasapiInput _localInputB;
    
    // Stereo split WASAPI input
    private StereoSplitWasapiInput _stereoSplit;
    
    private WasapiOut _output;
    private So2rOutputProvider _provider;
    
    // TX audio
    private NetworkTxAudioManager _networkTxManager;
    
    // State management for cancellation
    private readonly SemaphoreSlim _lifecycleGate = new(1, 1);
    private int _state; // EngineState (Interlocked)
    private int _disposeRequested; // Interlocked flag
    public EngineState State => (EngineState)Volatile.Read(ref _state);
    public bool IsRunning => State == EngineState.Running;

    public AudioEngineService(AudioConfig cfg)
    {
        _cfg = cfg ?? throw new ArgumentNullException(nameof(cfg));

        _metrics = new AudioMetricsService();
        _health = new AudioHealthService();

        // Only do synchronous setup for local audio sources (no network waiting)
        bool needsNetworkWaiting = _cfg.InputAType == AudioSourceType.Network || 
                                    _cfg.InputBType == AudioSourceType.Network ||
                                    (_cfg.EnableTxAudio && _cfg.TxSourceType == AudioSourceType.Network);
        
        if (!needsNetworkWaiting)
        {
            // With only local sources the engine starts inside the constructor and is Running on
            // return; with any network source it stays Stopped until StartAsync, which does the
            // awaited connects.
            SetState(EngineState.Starting);
            try
            {
                // No TX setup here, so local-only TX never starts a transmit manager from this
                // path.
                StartSynchronous();
                SetState(EngineState.Running);
            }
            catch
            {
                SetState(EngineState.Faulted);
                // A throwing constructor leaves no instance, so Faulted is never seen by a caller;
                // rethrowing keeps the wrapped startup failure.
                throw;
            }
        }
    }

    private void StartSynchronous()
    {
        try
        {
            // Handle stereo split mode: single device, two channels
            if (_cfg.InputAType == AudioSourceType.StereoSplit)
            {
                _stereoSplit = new StereoSplitWasapiInput(
                    _cfg.StereoSplitDeviceId, _cfg.SampleRate, _cfg.BufferMs);
                _inputA = _stereoSplit.LeftChannel;
                _inputB = _stereoSplit.RightChannel;
            }
            else
            {
                _inputA = CreateLocalFrameSource(_cfg.InputADeviceId, "Input A");
                if (_cfg.SingleRadioMode)
                    _inputB = new SilenceFrameSource();
                else
                    _inputB = CreateLocalFrameSource(_cfg.InputBDeviceId, "Input B");
            }

            _provider = new So2rOutputProvider(_inputA, _inputB, _cfg.SampleRate, _metrics, _health, _cfg);
            
            MMDevice outDev;
            using (var enumerator = new MMDeviceEnumerator())
            {
                outDev = enumerator.GetDevice(_cfg.OutputDeviceId);
            }
            _output = new WasapiOut(outDev, AudioClientShareMode.Shared, true, _cfg.WasapiLatencyMs);
            _output.Init(_provider);
            _output.Play();
            
            // Set after Play, so the first few buffers may use the provider's default mode before
            // switching to A only.
            if (_cfg.SingleRadioMode)
                _provider.RxMode = RxAudioMode.Rx1Mono;
        }
        catch (Exception ex)
        {
            // Frees whatever the failed step had opened (inputs, output device) before the
            // exception leaves, since the caller gets no object to dispose.
            CleanupSync(); // Ensure partial resources are cleaned up
            throw new InvalidOperationException("Failed to start audio engine", ex);
        }
    }

    public async Task StartAsync(CancellationToken ct = default)
    {
        // Checked before and after taking the gate: a dispose that begins while this call waits
        // must not be followed by a restart.
        ThrowIfDisposeRequested();

        await _lifecycleGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            ThrowIfDisposeRequested();

            // Check if already started
            if (State == EngineState.Running)
                return;

            // A Faulted or Stopped engine is rebuilt from scratch here; all fields are reassigned,
            // so a prior cleanup must have cleared them.
            SetState(EngineState.Starting);

            // Handle stereo split mode: single device, two channels
            if (_cfg.InputAType == AudioSourceType.StereoSplit)
            {
                _stereoSplit = new StereoSplitWasapiInput(
                    _cfg.StereoSplitDeviceId, _cfg.SampleRate, _cfg.BufferMs);
                _inputA = _stereoSplit.LeftChannel;
                _inputB = _stereoSplit.RightChannel;
            }
            else
            {
                // Create InputA source based on source type
                _inputA = await CreateFrameSourceAsync(
                    _cfg.InputAType, _cfg.InputADeviceId, _cfg.InputANetwork, "Input A", ct).ConfigureAwait(false);

                // Create InputB source (optional in single radio mode)
                if (_cfg.SingleRadioMode)
                    _inputB = new SilenceFrameSource();
                else
                    _inputB = await CreateFrameSourceAsync(
                        _cfg.InputBType, _cfg.InputBDeviceId, _cfg.InputBNetwork, "Input B", ct).ConfigureAwait(false);
            }

            _provider = new So2rOutputProvider(_inputA, _inputB, _cfg.SampleRate, _metrics, _health, _cfg);
            
            MMDevice outDev;
            using (var enumerator = new MMDeviceEnumerator())
            {
                outDev = enumerator.GetDevice(_cfg.OutputDeviceId);
            }
            _output = new WasapiOut(outDev, AudioClientShareMode.Shared, true, _cfg.WasapiLatencyMs);
            _output.Init(_provider);
            _output.Play();
            
            // Set initial mode if in single radio mode
            if (_cfg.SingleRadioMode)
                _provider.RxMode = RxAudioMode.Rx1Mono;

            // Setup TX audio if enabled
            if (_cfg.EnableTxAudio)
            {
                // Runs after RX output is playing, so a TX connect failure tears down an RX mix
                // that was already audible.
                await StartTxAudioAsync(ct).ConfigureAwait(false);
            }

            // Check for cancellation before completing startup
            ct.ThrowIfCancellationRequested();

            // Final state check
            ThrowIfDisposeRequested();
            SetState(EngineState.Running);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only a cancellation from this token counts as a plain stop; any other
            // OperationCanceledException falls to the Faulted branch below.
            await CleanupAfterFailedStartAsync().ConfigureAwait(false);
            SetState(EngineState.Stopped);
            throw;
        }
        catch (Exception ex)
        {
            await CleanupAfterFailedStartAsync().ConfigureAwait(false);
            SetState(EngineState.Faulted);
            // Wrapped so callers see one exception type for every startup failure; the cause is
            // kept as InnerException.
            throw new InvalidOperationException("Failed to start audio engine", ex);
        }
        finally
        {
            // Released on every path, including the early return when already Running.
            _lifecycleGate.Release();
        }
    }
    
    public async Task StopAsync()
    {
        await _lifecycleGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Faulted still goes through cleanup, so resources left by a failed start or run are
            // freed.
            if (State is EngineState.Stopped or EngineState.Disposed)
                return; // Already stopped or disposed

            SetState(EngineState.Stopping);
            try
            {
                await CleanupResourcesAsync().ConfigureAwait(false);
            }
            finally
            {
                // Stopped is set even if cleanup throws, so a later StartAsync is not blocked by a
                // stuck Stopping state.
                SetState(EngineState.Stopped);
            }
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }
    
    private async Task<IAudioFrameSource> CreateFrameSourceAsync(
        AudioSourceType sourceType,
        string localDeviceId,
        NetworkAudioConfig networkConfig,
        string sourceName,
        CancellationToken ct)
    {
        return sourceType switch
        {
            AudioSourceType.Local => CreateLocalFrameSource(localDeviceId, sourceName),
            
            AudioSourceType.Network => await CreateNetworkFrameSourceAsync(networkConfig, sourceName, ct),
            
            _ => throw new ArgumentException($"Unknown audio source type: {sourceType}")
        };
    }
    
    private IAudioFrameSource CreateLocalFrameSource(string deviceId, string sourceName)
    {
        // Fails early with the source name instead of a device lookup error from WASAPI.
        if (string.IsNullOrWhiteSpace(deviceId))
            throw new InvalidOperationException($"{sourceName} requires a valid device ID for local audio");
            
        var wasapiInput = new WasapiInput(deviceId, _cfg.SampleRate, _cfg.BufferMs);
        
        // Save reference for cleanup
        if (sourceName == "Input A")
            _localInputA = wasapiInput;
        else if (sourceName == "Input B")
            _localInputB = wasapiInput;
            
        return new WasapiFrameSource(wasapiInput);
    }
    
    private async Task<IAudioFrameSource> CreateNetworkFrameSourceAsync(
        NetworkAudioConfig config,
        string sourceName,
        CancellationToken ct)
    {
        if (config == null)
            throw new InvalidOperationException($"{sourceName} requires network configuration");
            
        // Frame size comes from the engine config while buffering and reconnect come from the
        // per-source config.
        var networkSource = new NetworkAudioFrameSource(
            config.Host,
            config.RxPort, 
            _cfg.SampleRate,
            _cfg.OpusFrameMs,
            config.BufferCapacityMs,
            config.AutoReconnect,
            config.ReconnectDelayMs);
            
        // Subscribe to connection state changes
        networkSource.ConnectionStateChanged += state => { };
            
        // Track for cleanup
        _networkRxSources.Add(networkSource);
        
        await networkSource.StartAsync(ct);
        return networkSource;
    }
    
    private async Task StartTxAudioAsync(CancellationToken ct)
    {
        // Local TX returns without creating a manager, so every TX setter and MicVu are no-ops and
        // MicVu reads 0.
        if (_cfg.TxSourceType == AudioSourceType.Local)
        {
            // Local TX audio is not needed — TX uses NetworkTxAudioManager exclusively.
            // The radio2 TX audio is handled by selecting operator mode.
            return;
        }
        else if (_cfg.TxSourceType == AudioSourceType.Network)
        {
            await StartNetworkTxAudioAsync(ct);
        }
    }
    
    private async Task StartNetworkTxAudioAsync(CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(_cfg.MicDeviceId))
            throw new InvalidOperationException("Microphone device ID required for TX audio");

        // Create network TX manager for both radios (or just one in single radio mode)
        var host1 = _cfg.TxRadio1Network?.Host;
        // Ports fall back to 9000 and 9001 only when the whole radio config is missing.
        var port1 = _cfg.TxRadio1Network?.TxPort ?? 9000;

        // A null second host in single radio mode tells the manager there is no second radio.
        var host2 = _cfg.SingleRadioMode ? null : _cfg.TxRadio2Network?.Host;
        var port2 = _cfg.TxRadio2Network?.TxPort ?? 9001;

        // Use Radio1 configuration for shared parameters (auto-reconnect, reconnect delay)
        var autoReconnect = _cfg.TxRadio1Network?.AutoReconnect ?? true;
        // Reconnect settings for both radios come from Radio 1's config; Radio 2's own values are
        // ignored.
        var reconnectDelay = _cfg.TxRadio1Network?.ReconnectDelayMs ?? 3000;

        _networkTxManager = new NetworkTxAudioManager(
            _cfg.MicDeviceId,
            host1,
            port1,
            host2,
            port2,
            _cfg.SampleRate,
            _cfg.OpusFrameMs,
            _cfg.OpusBitrate,
            _cfg.OpusComplexity,
            autoReconnect,
            reconnectDelay);
        
        // Subscribe to connection state changes
        _networkTxManager.Radio1StateChanged += state => { };
        _networkTxManager.Radio2StateChanged += state => { };
            
        // Apply initial gain
        if (_cfg.MicGain > 0)
            _networkTxManager.SetGain(_cfg.MicGain);
            
        // Apply direct PTT mode
        if (_cfg.DirectPttMode)
            _networkTxManager.SetDirectPttMode(true);
            
        // Apply TX EQ settings
        _networkTxManager.EnableEq(_cfg.TxEqEnabled);
        _networkTxManager.SetEqPassband(_cfg.TxBandpassEnabled, _cfg.TxLowCutHz, _cfg.TxHighCutHz);
        _networkTxManager.SetEqBand1(_cfg.TxEqBand1Freq, _cfg.TxEqBand1GainDb, _cfg.TxEqBand1Q);
        _networkTxManager.SetEqBand2(_cfg.TxEqBand2Freq, _cfg.TxEqBand2GainDb, _cfg.TxEqBand2Q);

        // Apply TX Compressor settings
        _networkTxManager.EnableCompressor(_cfg.TxCompressorEnabled);
        _networkTxManager.SetCompressorThreshold(_cfg.TxCompressorThresholdDb);
        _networkTxManager.SetCompressorRatio(_cfg.TxCompressorRatio);
        _networkTxManager.SetCompressorAttack(_cfg.TxCompressorAttackMs);
        _networkTxManager.SetCompressorRelease(_cfg.TxCompressorReleaseMs);
        _networkTxManager.SetCompressorMakeup(_cfg.TxCompressorMakeupDb);

        await _networkTxManager.StartAsync(ct);
    }
    
    private async Task CleanupResourcesAsync()
    {
        // Stop output first, then check provider recording, then dispose provider last
        try { _output?.Stop(); } catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"Exception: {ex}"); }

        // Cleanup network RX sources
        foreach (var source in _networkRxSources)
        {
            try { await source.DisposeAsync().ConfigureAwait(false); } catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"Exception: {ex}"); }
        }
        // Lists are cleared so a later StartAsync or second cleanup does not dispose the same
        // objects again.
        _networkRxSources.Clear();

        // Cleanup network TX sources
        foreach (var transmitter in _networkTxSources)
        {
            try { await transmitter.DisposeAsync().ConfigureAwait(false); } catch { }
        }
        _networkTxSources.Clear();
        
        // Cleanup TX manager
        if (_networkTxManager != null)
        {
            try { await _networkTxManager.DisposeAsync().ConfigureAwait(false); } catch { }
            // Nulled so the TX setters turn into no-ops after stop.
            _networkTxManager = null;
        }
        
        // Dispose output device (WasapiOut)
        try { _output?.Dispose(); } catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"Exception: {ex}"); }
        _output = null;

        // Dispose local WASAPI sources
        try { _localInputA?.Dispose(); } catch { }
        try { _localInputB?.Dispose(); } catch { }
        _localInputA = null;
        _localInputB = null;

        // Dispose provider last so any recording task finishes
        try { _stereoSplit?.Dispose(); } catch { }
        _stereoSplit = null;

        // The provider is only told to stop recording and then dropped; it is not disposed here.
        try { _provider?.StopRecording(); } catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"Exception: {ex}"); }
        _provider = null;

        // Inputs are only dropped, not disposed: their owners (local inputs, network sources,
        // stereo split) were disposed above.
        _inputA = null;
        _inputB = null;
    }

    private async Task CleanupAfterFailedStartAsync()
    {
        try
        {
            // Errors are logged and swallowed so the original startup exception is what the caller
            // sees.
            await CleanupResourcesAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[AudioEngine] Cleanup after failed start: {ex.Message}");
        }
    }
    
    private void CleanupSync()
    {
        // Synchronous cleanup for constructor failures
        foreach (var source in _networkRxSources)
        {
            // Waits at most 500 ms for each stop so a failing constructor cannot hang on a dead
            // network connection.
            try { source.StopAsync().Wait(TimeSpan.FromMilliseconds(500)); } catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"Exception: {ex}"); }
            try { source.Dispose(); } catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"Exception: {ex}"); }
        }
        _networkRxSources.Clear();

        try { _output?.Stop(); } catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"Exception: {ex}"); }
        try { _output?.Dispose(); } catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"Exception: {ex}"); }
        _output = null;

        // Dispose local WASAPI sources
        try { _localInputA?.Dispose(); } catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"Exception: {ex}"); }
        try { _localInputB?.Dispose(); } catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"Exception: {ex}"); }
        _localInputA = null;
        _localInputB = null;

        try { _stereoSplit?.Dispose(); } catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"Exception: {ex}"); }
        _stereoSplit = null;

        try { _provider?.StopRecording(); } catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"Exception: {ex}"); }
        _provider = null;

        _inputA = null;
        _inputB = null;
        // TX not handled in sync version
    }

    public void GetMetrics(AudioMetrics target)
    {
        _metrics.GetSnapshot(target);
    }

    public void GetHealth(AudioHealthMetrics target)
    {
        _health.Snapshot(target);
    }

    // ── IRxAudioController ──────────────────────────────────────────

    public void SetRxMode(RxAudioMode mode)
    {
        _provider?.RxMode = mode;
    }

    public void SetInputAGain(float gain)
    {
        _provider?.InputAGain = gain;
    }

    public void SetInputBGain(float gain)
    {
        _provider?.InputBGain = gain;
    }

    public void SetOutputGain(float gain)
    {
        _provider?.OutputGain = gain;
    }

    public void SetMuteA(bool mute)
    {
        _provider?.MuteA = mute;
    }

    public void SetMuteB(bool mute)
    {
        _provider?.MuteB = mute;
    }

    public void SetCrossAtoR(float value)
    {
        _provider?.CrossAtoR = value;
    }

    public void SetCrossBtoL(float value)
    {
        _provider?.CrossBtoL = value;
    }

    public void EnableInterauralDelay(bool enable)
    {
        _provider?.EnableInterauralDelay(enable);
    }

    public void SetInterauralDelayMs(int delayMs)
    {
        _provider?.SetInterauralDelayMs(delayMs);
    }

    public void EnableBinaural(bool enable)
    {
        _provider?.EnableBinaural(enable);
    }

    public void SetBinauralStrength(float strength)
    {
        _provider?.SetBinauralStrength(strength);
    }

    public void EnableNoiseReductionA(bool enable)
    {
        _provider?.EnableNoiseReductionA(enable);
    }

    public void SetNoiseReductionA(float strength)
    {
        _provider?.SetNoiseReductionA(strength);
    }

    public void SetNoiseReductionMakeupA(float amount)
    {
        _provider?.SetNoiseReductionMakeupA(amount);
    }

    public void EnableNoiseReductionB(bool enable)
    {
        _provider?.EnableNoiseReductionB(enable);
    }

    public void SetNoiseReductionB(float strength)
    {
        _provider?.SetNoiseReductionB(strength);
    }

    public void SetNoiseReductionMakeupB(float amount)
    {
        _provider?.SetNoiseReductionMakeupB(amount);
    }

    public void EnableCwEnhancer(bool enable)
    {
        _provider?.EnableCwEnhancer(enable);
    }

    public void SetCwStrength(float strength)
    {
        _provider?.SetCwStrength(strength);
    }

    public void SetCwToneHz(float hz)
    {
        _provider?.SetCwToneHz(hz);
    }

    // ── TX Audio ──────────────────────────────────────────────────

    public void SetMicGain(float gain) => _networkTxManager?.SetGain(gain);
    public float MicVu => _networkTxManager?.MicVu ?? 0f;

    public void SetTxFocus(TxFocus focus) => _networkTxManager?.SetFocus(focus);

    public void SetTxPtt(PttState ptt) => _networkTxManager?.SetPtt(ptt);

    // DisposeAsync method for proper async cleanup
    public async ValueTask DisposeAsync()
    {
        // Set before waiting on the gate so a StartAsync already queued on the gate sees it and
        // throws instead of starting.
        Interlocked.Exchange(ref _disposeRequested, 1);
        await _lifecycleGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Repeat disposes return here; the gate is never disposed, so a second call can still
            // take it.
            if (State == EngineState.Disposed) return;
            SetState(EngineState.Stopping);
            try
            {
                await CleanupResourcesAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[AudioEngine] Dispose cleanup: {ex.Message}");
            }
            finally
            {
                // Disposed is final: StartAsync always throws afterwards because the dispose flag
                // is never reset.
                SetState(EngineState.Disposed);
            }
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Gets the network TX manager for voice keyer integration.
    /// Returns null if TX audio is not enabled or not using network mode.
    /// </summary>
    public NetworkTxAudioManager GetNetworkTxManager() => _networkTxManager;

    /// <summary>
    /// Set the voice keyer service for audio injection into the TX stream.
    /// Must be called after StartAsync (requires active TX).
    /// </summary>
    public void SetVoiceKeyer(VoiceKeyerService voiceKeyer)
    {
        _networkTxManager?.SetVoiceKeyer(voiceKeyer);
    }

    /// <summary>
    /// Enable/disable the TX 3-band parametric EQ on the network TX pipeline.
    /// </summary>
    public void EnableNetworkTxEq(bool enable) => _networkTxManager?.EnableEq(enable);

    /// <summary>Set the TX EQ global passband filter (BPF) and its low/high cutoffs.</summary>
    public void SetNetworkTxEqPassband(bool bpfOn, float lo, float hi) => _networkTxManager?.SetEqPassband(bpfOn, lo, hi);

    /// <summary>Set the TX parametric EQ mid band 1 parameters.</summary>
    public void SetNetworkTxEqBand1(float f, float g, float q) => _networkTxManager?.SetEqBand1(f, g, q);

    /// <summary>Set the TX parametric EQ mid band 2 parameters.</summary>
    public void SetNetworkTxEqBand2(float f, float g, float q) => _networkTxManager?.SetEqBand2(f, g, q);

    /// <summary>Enable/disable the TX compressor on the network TX pipeline.</summary>
    public void EnableNetworkTxCompressor(bool enable) => _networkTxManager?.EnableCompressor(enable);
    
    /// <summary>Threshold in dB (-40.0 to 0.0). Audio above this level gets compressed.</summary>
    public void SetNetworkTxCompressorThreshold(float db) => _networkTxManager?.SetCompressorThreshold(db);
    
    /// <summary>Compression ratio (1.0 to 20.0). Higher = more aggressive compression.</summary>
    public void SetNetworkTxCompressorRatio(float ratio) => _networkTxManager?.SetCompressorRatio(ratio);
    
    /// <summary>Attack time in milliseconds (0.1 to 50.0). How fast compression reacts.</summary>
    public void SetNetworkTxCompressorAttack(float ms) => _networkTxManager?.SetCompressorAttack(ms);
    
    /// <summary>Release time in milliseconds (10.0 to 500.0). How fast compression releases.</summary>
    public void SetNetworkTxCompressorRelease(float ms) => _networkTxManager?.SetCompressorRelease(ms);
    
    /// <summary>Makeup gain in dB (-20.0 to +20.0). Boost after compression to maintain loudness.</summary>
    public void SetNetworkTxCompressorMakeup(float db) => _networkTxManager?.SetCompressorMakeup(db);

    /// <summary>Current TX compressor gain reduction in dB (0.0 = no compression, negative = compressing).</summary>
    public float NetworkTxCompressorGainReductionDb => _networkTxManager?.CompressorGainReductionDb ?? 0f;

    // Synchronous Dispose runs the async version on the thread pool and blocks until it completes
    public void Dispose()
    {
        // Runs on the thread pool so awaits inside do not need the caller's synchronisation
        // context, avoiding a deadlock when called from a UI thread.
        Task.Run(async () => await DisposeAsync().ConfigureAwait(false))
            .GetAwaiter().GetResult();
    }
    
    private void SetState(EngineState state)
    {
        // Plain writes under the gate; Volatile lets State be read from any thread without taking
        // the gate.
        Volatile.Write(ref _state, (int)state);
    }

    private void ThrowIfDisposeRequested()
    {
        if (Volatile.Read(ref _disposeRequested) != 0)
            throw new ObjectDisposedException(nameof(AudioEngineService));
    }
}
