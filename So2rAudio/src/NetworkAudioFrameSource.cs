/*
 * Receives an audio stream over TCP, decodes it with a mono Opus decoder, and has the receive
 * pipeline push decoded samples through a sink into a ring buffer that Read drains. Start, stop
 * and dispose are serialized by a one-slot semaphore and move an int lifecycle state that is
 * written and read with Volatile. Read never takes the gate; it only checks that state and returns
 * silence unless Running. Starting brings up the transport and then the sink, while stopping takes
 * down the sink and then the transport, swallowing errors from either. A dispose flag is raised
 * before waiting on the gate, so a start that is queued or arrives later fails fast.
 */
using AudioDuplex.App;
using AudioDuplex.Codecs;
using AudioDuplex.Common;
using AudioDuplex.Infrastructure;
using AudioDuplex.Transport;
using System;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;

namespace So2rAudio;

/// <summary>
/// Network audio frame source: receives Opus audio over TCP, decodes it and
/// buffers the samples in a ring buffer from which frames are read.
/// </summary>
public sealed class NetworkAudioFrameSource : IAudioFrameSource, IAudioFrameSourceDiagnostics, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Kept as an int in _lifecycleState so it can be used with Volatile and Interlocked; the
    /// field's default of 0 means a new instance reports Stopped.
    /// </summary>
    public enum LifecycleState
    {
        Stopped = 0,
        Starting = 1,
        Running = 2,
        Stopping = 3,
        Faulted = 4,
        Disposed = 5
    }

    private readonly RingBuffer _buffer;
    private readonly RxNetworkAudioPipeline _rxPipeline;
    private readonly TcpClientTransport _transport;
    private readonly RingBufferAudioSink _sink;
    private readonly SemaphoreSlim _lifecycleGate = new(1, 1);

    private int _lifecycleState;
    /// <summary>
    /// Set to 1 by DisposeAsync and never cleared; ThrowIfDisposeRequested reads it.
    /// </summary>
    private int _disposeRequested;

    private readonly int _sampleRate;
    private readonly string _host;
    private readonly int _port;

    public event Action<ConnectionState>? ConnectionStateChanged;

    public ConnectionState State => _transport.State;
    public ConnectionMetrics Metrics => _transport.GetMetrics();
    public LifecycleState Lifecycle => (LifecycleState)Volatile.Read(ref _lifecycleState);

    public NetworkAudioFrameSource(
        string host,
        int port,
        int sampleRate = 48_000,
        int frameMs = 20,
        int bufferCapacityMs = 500,
        bool autoReconnect = true,
        int reconnectDelayMs = 3000)
    {
        if (string.IsNullOrWhiteSpace(host))
            throw new ArgumentException("Host cannot be empty", nameof(host));
        if (port <= 0 || port > 65535)
            throw new ArgumentOutOfRangeException(nameof(port));
        if (sampleRate <= 0)
            throw new ArgumentOutOfRangeException(nameof(sampleRate));
        if (frameMs <= 0)
            throw new ArgumentOutOfRangeException(nameof(frameMs));
        if (bufferCapacityMs <= 0)
            throw new ArgumentOutOfRangeException(nameof(bufferCapacityMs));

        _host = host;
        _port = port;
        _sampleRate = sampleRate;

        _transport = new TcpClientTransport(host, port, connectionTimeoutMs: 5000, autoReconnect: autoReconnect, reconnectDelayMs: reconnectDelayMs);
        // Transport events are re-raised to this class's subscribers; after DisposeAsync clears
        // the event, forwarded events reach no one.
        _transport.ConnectionStateChanged += state => ConnectionStateChanged?.Invoke(state);

        // Capacity counts mono samples: with the defaults, 48000 × 500 / 1000 = 24000 samples.
        // Integer division truncates, so 44100 Hz with 15 ms gives 661 instead of 661.5.
        int capacity = (sampleRate * bufferCapacityMs) / 1000;
        _buffer = new RingBuffer(capacity);
        _sink = new RingBufferAudioSink(_buffer);

        var decoder = new OpusAudioDecoder(sampleRate, 1, frameMs);
        _rxPipeline = new RxNetworkAudioPipeline(_transport, decoder, _sink, id: AudioStreamId.Audio, frameMs: frameMs);
    }

    public async Task StartAsync(CancellationToken ct = default)
    {
        // Checked twice: here to fail without waiting on the gate, and again after entering it to
        // catch a dispose requested while this call waited.
        ThrowIfDisposeRequested();

        await _lifecycleGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            ThrowIfDisposeRequested();

            // An already running source is left as is; Stopped, Faulted and Stopping all go
            // through a full start.
            if (Lifecycle == LifecycleState.Running)
                return;

            SetLifecycle(LifecycleState.Starting);

            await _transport.StartAsync(ct).ConfigureAwait(false);
            await _sink.StartAsync(ct).ConfigureAwait(false);

            // If cancellation arrives after both parts started, it lands in the first handler,
            // which stops them again and leaves Stopped rather than Running.
            ct.ThrowIfCancellationRequested();
            ThrowIfDisposeRequested();

            SetLifecycle(LifecycleState.Running);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's token matches this filter. A cancellation from elsewhere, or the
            // ObjectDisposedException from a dispose requested mid-start, falls to the general
            // handler, leaving the state Faulted with the error wrapped.
            await StopResourcesBestEffortAsync().ConfigureAwait(false);
            SetLifecycle(LifecycleState.Stopped);
            throw;
        }
        catch (Exception ex)
        {
            await StopResourcesBestEffortAsync().ConfigureAwait(false);
            SetLifecycle(LifecycleState.Faulted);
            throw new InvalidOperationException($"Failed to start network audio source for {_host}:{_port}", ex);
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    public async Task StopAsync()
    {
        await _lifecycleGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // A Faulted source still runs cleanup here, which moves it to Stopped.
            if (Lifecycle is LifecycleState.Stopped or LifecycleState.Disposed)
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

    /// <summary>
    /// Sink and transport are stopped in separate try blocks, so a failure stopping the sink does
    /// not skip the transport; both exceptions are discarded.
    /// </summary>
    private async Task StopResourcesBestEffortAsync()
    {
        try { await _sink.StopAsync().ConfigureAwait(false); }
        catch (Exception) { }

        try { await _transport.StopAsync().ConfigureAwait(false); }
        catch (Exception) { }
    }

    public void Read(float[] buffer, int frames)
    {
        var lifecycle = Lifecycle;

        // Outside Running, the first frames entries are zeroed so the caller gets silence instead
        // of stale data.
        if (lifecycle != LifecycleState.Running)
        {
            Array.Clear(buffer, 0, frames);
            return;
        }

        _buffer.Read(buffer, frames);
    }

    public JitterBufferStats GetJitterStats() => _rxPipeline.GetJitterStats();

    AudioBufferStatistics IAudioFrameSourceDiagnostics.GetBufferStatistics()
    {
        return new AudioBufferStatistics(_buffer.UnderrunSamples, _buffer.OverflowSamples);
    }

    public async ValueTask DisposeAsync()
    {
        // Raised before waiting on the gate so a StartAsync entering the gate after this point
        // throws rather than starting resources that are about to be disposed.
        Interlocked.Exchange(ref _disposeRequested, 1);

        await _lifecycleGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // A second dispose returns without touching anything.
            if (Lifecycle == LifecycleState.Disposed)
                return;

            SetLifecycle(LifecycleState.Stopping);
            await StopResourcesBestEffortAsync().ConfigureAwait(false);

            // Resources are released in order: pipeline, then transport, then sink. Each is
            // guarded on its own so every one gets its dispose call.
            try { _rxPipeline.Dispose(); }
            catch { }

            try { _transport.Dispose(); }
            catch { }

            try { _sink.Dispose(); }
            catch { }

            // Clearing the event drops references to all subscribers.
            ConnectionStateChanged = null;
            SetLifecycle(LifecycleState.Disposed);
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    public void Dispose()
    {
        // Runs DisposeAsync on the thread pool and blocks until it finishes, so the async
        // continuation does not need the caller's synchronization context while that thread is
        // blocked.
        Task.Run(async () => await DisposeAsync().ConfigureAwait(false)).GetAwaiter().GetResult();
    }

    private void SetLifecycle(LifecycleState state)
    {
        Volatile.Write(ref _lifecycleState, (int)state);
    }

    private void ThrowIfDisposeRequested()
    {
        if (Volatile.Read(ref _disposeRequested) != 0)
            throw new ObjectDisposedException(nameof(NetworkAudioFrameSource));
    }
}
