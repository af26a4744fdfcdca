using System.Threading.Channels;
using AudioDuplex.Audio;
using AudioDuplex.Codecs;
using AudioDuplex.Transport;
using AudioDuplex.Infrastructure;
using AudioDuplex.Common;
using So2rControl;

namespace So2rAudio;

/// <summary>
/// Manages microphone → Opus → network TX path with PTT control.
/// Routes mic audio to network connection, controlled by PTT and focus.
/// </summary>
public sealed class NetworkTxAudioManager : IDisposable, IAsyncDisposable
{
    private const int FrameQueueCapacity = 2;

    // Audio components
    private readonly WasapiAudioCapture _capture;
    private readonly PcmFrameAssembler _framer;
    private readonly OpusAudioEncoder _encoder1;
    private readonly OpusAudioEncoder _encoder2;
    private readonly TcpClientTransport? _transport1;
    private readonly TcpClientTransport? _transport2;

    // State
    private float _gain = 1.0f;
    private float _micVu = 0;
    public float MicVu => _micVu;

    // PTT and focus state
    private volatile TxFocus _focus;
    private volatile PttState _ptt;
    private volatile bool _directPttMode;

    // Queued TX processing state. Frames wait in a small bounded queue; when the
    // worker falls behind, the oldest queued frame is dropped.
    private readonly record struct TxFrame(
        float[] Samples,
        PttState Ptt,
        TxFocus Focus,
        bool DirectPttMode,
        VoiceKeyerService? VoiceKeyer,
        bool VoiceKeyerActive);
    private Channel<TxFrame>? _frameChannel;
    private CancellationTokenSource? _frameWorkerCts;
    private Task? _frameWorker;
    private int _acceptFrames;
    private long _queuedFrames;
    private long _processedFrames;
    private long _droppedFrames;

    // DSP processors
    private readonly ParametricEqProcessor _eq;
    private readonly VoiceCompressorProcessor _compressor;

    // Reusable silence buffer for sidetone (allocated once after encoder init)
    private float[]? _silenceFrame;

    // Voice keyer audio injection
    private volatile VoiceKeyerService? _voiceKeyer;
    private readonly float[] _voiceKeyerReadBuf;
    private volatile bool _voiceKeyerActive;

    // Connection state events
    public event Action<ConnectionState>? Radio1StateChanged;
    public event Action<ConnectionState>? Radio2StateChanged;
    public bool IsRadio1Connected => _transport1?.State == ConnectionState.Connected;
    public bool IsRadio2Connected => _transport2?.State == ConnectionState.Connected;
    public long QueuedFrames => Interlocked.Read(ref _queuedFrames);
    public long ProcessedFrames => Interlocked.Read(ref _processedFrames);
    public long DroppedFrames => Interlocked.Read(ref _droppedFrames);

    public enum LifecycleState
    {
        Stopped,
        Starting,
        Running,
        Stopping,
        Faulted,
        Disposed
    }

    private int _lifecycleState = (int)LifecycleState.Stopped;
    private readonly SemaphoreSlim _lifecycleGate = new(1, 1);
    private int _disposeRequested;

    public LifecycleState Lifecycle => (LifecycleState)Volatile.Read(ref _lifecycleState);

    /// <summary>
    /// Create network TX audio manager.
    /// </summary>
    /// <param name="micDeviceId">Microphone device ID</param>
    /// <param name="host1">Network host for Radio 1 TX (null to disable)</param>
    /// <param name="txPort1">TX port for Radio 1</param>
    /// <param name="host2">Network host for Radio 2 TX (null to disable)</param>
    /// <param name="txPort2">TX port for Radio 2</param>
    /// <param name="sampleRate">Sample rate (48000 Hz)</param>
    /// <param name="frameMs">Frame duration in milliseconds (20ms)</param>
    /// <param name="opusBitrate">Opus bitrate (24000 bps)</param>
    /// <param name="opusComplexity">Opus complexity (0-10, 5 for real-time)</param>
    /// <param name="autoReconnect">Enable automatic reconnection</param>
    /// <param name="reconnectDelayMs">Delay between reconnection attempts</param>
    public NetworkTxAudioManager(
        string micDeviceId,
        string? host1, int txPort1,
        string? host2, int txPort2,
        int sampleRate = 48000,
        int frameMs = 20,
        int opusBitrate = 24000,
        int opusComplexity = 5,
        bool autoReconnect = true,
        int reconnectDelayMs = 3000)
    {
        if (string.IsNullOrWhiteSpace(micDeviceId))
            throw new ArgumentException("Microphone device ID cannot be empty", nameof(micDeviceId));

        // For example, 48000 Hz × 20 ms / 1000 gives 960 samples per frame. Integer division
        // truncates, so rates that do not divide evenly round down.
        var frameSamples = sampleRate * frameMs / 1000;

        // Initialize audio capture
        _capture = new WasapiAudioCapture(micDeviceId, sampleRate);
        _capture.SamplesAvailable += OnMicrophoneSamples;

        // Initialize framing
        _framer = new PcmFrameAssembler(frameSamples);
        _framer.FrameReady += OnFrameReady;

        // Initialize Opus encoders (one per radio so encoder state stays independent)
        _encoder1 = new OpusAudioEncoder(sampleRate, 1, frameMs, opusBitrate, opusComplexity);
        _encoder2 = new OpusAudioEncoder(sampleRate, 1, frameMs, opusBitrate, opusComplexity);

        // Pre-allocate silence buffer for sidetone routing
        _silenceFrame = new float[frameSamples];
        Array.Clear(_silenceFrame, 0, _silenceFrame.Length);
        _voiceKeyerReadBuf = new float[frameSamples];

        // Initialize DSP processors
        _eq = new ParametricEqProcessor(sampleRate);
        _compressor = new VoiceCompressorProcessor(sampleRate);

        // Initialize network transport for Radio 1 (if configured)
        if (!string.IsNullOrWhiteSpace(host1))
        {
            _transport1 = new TcpClientTransport(host1, txPort1, 5000, autoReconnect, reconnectDelayMs);
            _transport1.ConnectionStateChanged += state => Radio1StateChanged?.Invoke(state);
        }

        // Initialize network transport for Radio 2 (if configured)
        if (!string.IsNullOrWhiteSpace(host2))
        {
            _transport2 = new TcpClientTransport(host2, txPort2, 5000, autoReconnect, reconnectDelayMs);
            _transport2.ConnectionStateChanged += state => Radio2StateChanged?.Invoke(state);
        }
    }

    /// <summary>
    /// Set microphone gain (0.0 - 2.0+ for amplification).
    /// </summary>
    public void SetGain(float gain)
    {
        // Negative gains are clamped to zero. There is no upper limit, so gains above 1 can push
        // samples past ±1.0 before the compressor runs.
        _gain = Math.Max(0, gain);
    }

    /// <summary>
    /// Set TX focus (which radio receives mic audio).
    /// </summary>
    public void SetFocus(TxFocus focus)
    {
        _focus = focus;
    }

    /// <summary>
    /// Set PTT state (transmit on/off).
    /// </summary>
    public void SetPtt(PttState ptt)
    {
        _ptt = ptt;
    }

    public void SetDirectPttMode(bool enabled)
    {
        _directPttMode = enabled;
    }

    // ── DSP public API ──────────────────────────────────────────────────────

    public void EnableEq(bool enable) => _eq.Enable(enable);

    /// <summary>
    /// Configure the EQ bandpass — sets HPF/LPF to the voice passband.
    /// <paramref name="bpfOn"/>=false bypasses the passband.
    /// </summary>
    public void SetEqPassband(bool bpfOn, float lo, float hi) => _eq.SetPassband(bpfOn, lo, hi);

    /// <summary>Hz, −12..+12 dB, 0.1..5.0 Q</summary>
    public void SetEqBand1(float f, float g, float q) => _eq.SetBand1(f, g, q);
    /// <summary>Hz, −12..+12 dB, 0.1..5.0 Q</summary>
    public void SetEqBand2(float f, float g, float q) => _eq.SetBand2(f, g, q);

    public void EnableCompressor(bool enable) => _compressor.Enable(enable);
    public void SetCompressorThreshold(float db) => _compressor.SetThreshold(db);
    public void SetCompressorRatio(float ratio) => _compressor.SetRatio(ratio);
    public void SetCompressorAttack(float ms) => _compressor.SetAttackMs(ms);
    public void SetCompressorRelease(float ms) => _compressor.SetReleaseMs(ms);
    public void SetCompressorMakeup(float db) => _compressor.SetMakeupGain(db);
    public float CompressorGainReductionDb => _compressor.GainReductionDb;

    /// <summary>
    /// Wire a voice keyer: when it plays, its frames are injected into the TX
    /// encoder path instead of the microphone. Detach by passing null.
    /// </summary>
    public void SetVoiceKeyer(VoiceKeyerService? voiceKeyer)
    {
        ThrowIfDisposeRequested();
        if (_voiceKeyer is not null)
        {
            _voiceKeyer.PlaybackStarted -= OnVoiceKeyerStarted;
            _voiceKeyer.PlaybackFinished -= OnVoiceKeyerFinished;
        }
        _voiceKeyer = voiceKeyer;
        if (_voiceKeyer is not null)
        {
            _voiceKeyer.PlaybackStarted += OnVoiceKeyerStarted;
            _voiceKeyer.PlaybackFinished += OnVoiceKeyerFinished;
        }
    }

    private void OnVoiceKeyerStarted(int msgNum) => _voiceKeyerActive = true;
    private void OnVoiceKeyerFinished() => _voiceKeyerActive = false;

    /// <summary>
    /// Start capture and network connections.
    /// </summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        ThrowIfDisposeRequested();

        // The gate serialises StartAsync, StopAsync and DisposeAsync. The dispose flag is checked
        // again after the wait, because DisposeAsync may have run while this call waited.
        await _lifecycleGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            ThrowIfDisposeRequested();
            // A second Start while already running does nothing. A Start from Faulted or Stopped
            // runs again in full.
            if (Lifecycle == LifecycleState.Running)
                return;

            SetLifecycle(LifecycleState.Starting);

            if (_transport1 is not null)
                await _transport1.StartAsync(ct).ConfigureAwait(false);

            if (_transport2 is not null)
                await _transport2.StartAsync(ct).ConfigureAwait(false);

            // The worker and its channel must exist before frames are accepted, and frames must be
            // accepted before capture starts, or the first frames would be dropped.
            StartFrameWorker();
            Volatile.Write(ref _acceptFrames, 1);
            _capture.Start();

            ct.ThrowIfCancellationRequested();
            ThrowIfDisposeRequested();
            SetLifecycle(LifecycleState.Running);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation by the caller leaves the manager Stopped and rethrows the original
            // exception. Any other failure leaves it Faulted and wraps the exception.
            await StopResourcesBestEffortAsync().ConfigureAwait(false);
            SetLifecycle(LifecycleState.Stopped);
            throw;
        }
        catch (Exception ex)
        {
            await StopResourcesBestEffortAsync().ConfigureAwait(false);
            SetLifecycle(LifecycleState.Faulted);
            throw new InvalidOperationException("Failed to start network TX audio", ex);
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Stop capture and network connections.
    /// </summary>
    public async Task StopAsync()
    {
        await _lifecycleGate.WaitAsync().ConfigureAwait(false);
        try
        {
            var state = Lifecycle;
            // Stop from Faulted still runs the teardown. Stopped and Disposed return without doing
            // anything.
            if (state is LifecycleState.Stopped or LifecycleState.Disposed)
                return;

            SetLifecycle(LifecycleState.Stopping);
            await StopResourcesBestEffortAsync().ConfigureAwait(false);
            SetLifecycle(LifecycleState.Stopped);
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    private async Task StopResourcesBestEffortAsync()
    {
        // Clearing the accept flag first means frames arriving during teardown are ignored instead
        // of being written to a channel that is being completed.
        Volatile.Write(ref _acceptFrames, 0);

        try
        {
            _capture.Stop();
        }
        catch (Exception)
        {
            // Cleanup must continue even if the audio driver reports already-closed.
        }

        // The worker is stopped before the transports, so no send is in flight on a transport that
        // is stopping.
        await StopFrameWorkerAsync().ConfigureAwait(false);
        await StopTransportBestEffortAsync(_transport1, "Radio 1").ConfigureAwait(false);
        await StopTransportBestEffortAsync(_transport2, "Radio 2").ConfigureAwait(false);
    }

    private static async Task StopTransportBestEffortAsync(TcpClientTransport? transport, string radioName)
    {
        if (transport is null)
            return;

        try
        {
            await transport.StopAsync().ConfigureAwait(false);
        }
        catch (Exception)
        {
            // One radio transport must not keep the other radio's transport alive.
        }
    }

    private void OnMicrophoneSamples(float[] samples)
    {
        if (Volatile.Read(ref _disposeRequested) != 0)
            return;

        try
        {
            // Apply gain
            if (_gain != 1.0f)
            {
                for (int i = 0; i < samples.Length; i++)
                    samples[i] *= _gain;
            }

            // DSP: EQ → Compressor → VU metering (in order so VU reflects processed signal)
            _eq.Process(samples, samples.Length);
            _compressor.Process(samples, samples.Length);

            // Calculate peak for mic VU meter
            float peak = 0;
            for (int i = 0; i < samples.Length; i++)
            {
                float absVal = Math.Abs(samples[i]);
                if (absVal > peak) peak = absVal;
            }
            // The peak of the processed block, not of the raw microphone, is what the VU meter
            // shows.
            _micVu = peak;

            // Add to framer
            _framer.AddSamples(samples);
        }
        catch (Exception)
        {
            // Never throw from audio thread
        }
    }

    private void OnFrameReady(float[] frame)
    {
        // Frames that arrive before Start finishes or after Stop begins are discarded silently and
        // are not counted as dropped.
        if (Volatile.Read(ref _disposeRequested) != 0 || Volatile.Read(ref _acceptFrames) == 0)
            return;

        // PTT, focus, direct mode and keyer state are captured here with the frame, so the worker
        // routes it by the state at capture time, not by the state when it is dequeued.
        var item = new TxFrame(frame, _ptt, _focus, _directPttMode, _voiceKeyer, _voiceKeyerActive);
        var channel = _frameChannel;
        // TryWrite fails when no channel exists or after the writer has been completed during
        // stop, and that frame is counted as dropped.
        if (channel is not null && channel.Writer.TryWrite(item))
        {
            Interlocked.Increment(ref _queuedFrames);
            return;
        }

        OnFrameDropped();
    }

    private void StartFrameWorker()
    {
        _frameWorkerCts = new CancellationTokenSource();
        // A capacity of two frames bounds added latency to about 40 ms at the default 20 ms
        // frames. With DropOldest a full queue discards the oldest frame and reports it through
        // the callback, so TryWrite still succeeds.
        _frameChannel = Channel.CreateBounded<TxFrame>(
            new BoundedChannelOptions(FrameQueueCapacity)
            {
                SingleReader = true,
                SingleWriter = true,
                FullMode = BoundedChannelFullMode.DropOldest,
                AllowSynchronousContinuations = false
            },
            _ => OnFrameDropped());

        _frameWorker = ProcessFramesAsync(_frameChannel.Reader, _frameWorkerCts.Token);
    }

    private void OnFrameDropped()
    {
        var dropped = Interlocked.Increment(ref _droppedFrames);
        // The count is reported on the first drop and on every 50th after it. The branch is empty
        // so that nothing blocks the audio thread.
        if (dropped == 1 || dropped % 50 == 0)
        {
            // Keep the audio thread lock-free; diagnostics can be sampled outside it.
        }
    }

    private async Task StopFrameWorkerAsync()
    {
        var channel = _frameChannel;
        var cancellation = _frameWorkerCts;
        var worker = _frameWorker;

        // The fields are cleared before completing, so a later OnFrameReady sees a null channel
        // and drops the frame instead of writing to this one.
        _frameChannel = null;
        _frameWorkerCts = null;
        _frameWorker = null;

        // Completing the writer ends ReadAllAsync, and cancelling also interrupts a send that is
        // still pending.
        channel?.Writer.TryComplete();
        cancellation?.Cancel();

        if (worker is not null)
        {
            try
            {
                await worker.ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (cancellation?.IsCancellationRequested == true)
            {
                // Expected while quiescing the bounded frame worker.
            }
            catch (Exception)
            {
                // Never let one queued TX frame block backend disposal/reconfiguration.
            }
        }

        cancellation?.Dispose();
    }

    private async Task ProcessFramesAsync(ChannelReader<TxFrame> reader, CancellationToken ct)
    {
        try
        {
            // The worker ends when the writer completes or the token is cancelled. A failure
            // inside one frame is absorbed by ProcessFrameAsync, so the loop keeps going.
            await foreach (var item in reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                await ProcessFrameAsync(item, ct).ConfigureAwait(false);
                Interlocked.Increment(ref _processedFrames);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Expected while stopping/disposing the network audio path.
        }
        catch (Exception)
        {
            // Never kill the worker because one network frame failed transiently.
        }
    }

    private async Task ProcessFrameAsync(TxFrame item, CancellationToken ct)
    {
        try
        {
            var ptt = item.Ptt;
            var focus = item.Focus;

            bool radio1GetsMic = false;
            bool radio2GetsMic = false;

            // Direct PTT mode sends mic audio to both radios whatever the PTT or focus. Otherwise,
            // with PTT inactive or an unmatched focus, both radios get silence.
            if (item.DirectPttMode)
            {
                // Direct PTT: mic audio goes to both radios
                radio1GetsMic = true;
                radio2GetsMic = true;
            }
            else if (ptt == PttState.On)
            {
                if (focus == TxFocus.Radio1)
                {
                    radio1GetsMic = true;
                    radio2GetsMic = false;
                }
                else if (focus == TxFocus.Radio2)
                {
                    radio1GetsMic = false;
                    radio2GetsMic = true;
                }
            }

            // Use voice keyer audio when active, otherwise use microphone
            var audioFrame = item.Samples;
            var voiceKeyer = item.VoiceKeyer;
            if (voiceKeyer != null && item.VoiceKeyerActive)
            {
                // The keyer buffer is a single shared array, which works only because the channel
                // has a single reader that handles one frame at a time.
                voiceKeyer.Read(_voiceKeyerReadBuf, 0, _voiceKeyerReadBuf.Length);
                audioFrame = _voiceKeyerReadBuf;
            }

            if (_transport1 is not null && _transport1.State == ConnectionState.Connected)
            {
                try
                {
                    // A radio that is connected but not chosen still gets an encoded silence frame
                    // every period, so its stream keeps a steady cadence and its encoder state
                    // stays continuous.
                    byte[] encoded = (radio1GetsMic && _silenceFrame != null)
                        ? _encoder1.Encode(audioFrame)
                        : _encoder1.Encode(_silenceFrame!);
                    await _transport1.SendAsync(AudioStreamId.TxAudioA, encoded, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception)
                {
                    // Ignore send errors per frame
                }
            }

            if (_transport2 is not null && _transport2.State == ConnectionState.Connected)
            {
                try
                {
                    byte[] encoded = (radio2GetsMic && _silenceFrame != null)
                        ? _encoder2.Encode(audioFrame)
                        : _encoder2.Encode(_silenceFrame!);
                    // Both radios send on the TxAudioA stream id, because each radio has its own
                    // transport.
                    await _transport2.SendAsync(AudioStreamId.TxAudioA, encoded, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception)
                {
                    // Ignore send errors per frame
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception)
        {
            // Never throw from background network audio loop
        }
    }

    /// <summary>
    /// Dispose all resources and close connections.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // The flag is set before waiting on the gate, so the audio callbacks and a pending Start
        // stop at once, even while another lifecycle call holds the gate.
        Interlocked.Exchange(ref _disposeRequested, 1);
        await _lifecycleGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (Lifecycle == LifecycleState.Disposed)
                return;

            SetLifecycle(LifecycleState.Stopping);

            // The keyer is detached before teardown, so its events cannot set the active flag
            // again during disposal.
            var captured = _voiceKeyer;
            _voiceKeyer = null;
            _voiceKeyerActive = false;
            if (captured is not null)
            {
                captured.PlaybackStarted -= OnVoiceKeyerStarted;
                captured.PlaybackFinished -= OnVoiceKeyerFinished;
            }

            await StopResourcesBestEffortAsync().ConfigureAwait(false);

            try { _capture.Dispose(); } catch { /* best effort */ }
            try { _encoder1.Dispose(); } catch { /* best effort */ }
            try { _encoder2.Dispose(); } catch { /* best effort */ }
            try { _transport1?.Dispose(); } catch { /* best effort */ }
            try { _transport2?.Dispose(); } catch { /* best effort */ }

            // Clearing the events drops subscriber references, so late transport state changes
            // reach no one.
            Radio1StateChanged = null;
            Radio2StateChanged = null;

            SetLifecycle(LifecycleState.Disposed);
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    public void Dispose()
    {
        // DisposeAsync runs on the thread pool and this thread blocks until it finishes. Running
        // it there keeps its continuations off a captured synchronisation context.
        Task.Run(async () => await DisposeAsync().ConfigureAwait(false))
            .GetAwaiter()
            .GetResult();
    }

    private void SetLifecycle(LifecycleState state)
    {
        Volatile.Write(ref _lifecycleState, (int)state);
    }

    private void ThrowIfDisposeRequested()
    {
        if (Volatile.Read(ref _disposeRequested) != 0)
            throw new ObjectDisposedException(nameof(NetworkTxAudioManager));
    }
}
