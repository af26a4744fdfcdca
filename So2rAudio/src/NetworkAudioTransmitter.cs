/*
 * Captures microphone audio through WASAPI, encodes it with a mono Opus encoder using fixed
 * encoder arguments, and sends frames over a TCP transport. A single TxAudioPipeline connects
 * capture, encoder and transport. Start, stop and dispose follow the same gated lifecycle used for
 * the receive side: a one-slot semaphore, a Volatile int state, and a dispose flag raised before
 * waiting. Starting brings up the transport and then the pipeline; stopping reverses that and
 * ignores errors. A pipeline error reported while Running moves the state to Faulted without
 * stopping anything, and a later StartAsync brings everything up again.
 */
using AudioDuplex.App;
using AudioDuplex.Audio;
using AudioDuplex.Codecs;
using AudioDuplex.Common;
using AudioDuplex.Transport;
using System;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;

namespace So2rAudio;

/// <summary>
/// Network audio transmitter: captures microphone audio, encodes it with Opus
/// and sends it over TCP.
/// </summary>
public sealed class NetworkAudioTransmitter : IDisposable, IAsyncDisposable
{
    public enum LifecycleState
    {
        Stopped = 0,
        Starting = 1,
        Running = 2,
        Stopping = 3,
        Faulted = 4,
        Disposed = 5
    }

    private readonly TxAudioPipeline _txPipeline;
    private readonly TcpClientTransport _transport;
    private readonly WasapiAudioCapture _capture;
    private readonly SemaphoreSlim _lifecycleGate = new(1, 1);

    /// <summary>
    /// A LifecycleState stored as an int; it starts at 0 (Stopped). Gated methods write it with
    /// Volatile, and the pipeline error handler changes it with Interlocked.CompareExchange, so an
    /// error raised while Starting or Stopping leaves the state untouched.
    /// </summary>
    private int _lifecycleState;
    /// <summary>
    /// Set to 1 by DisposeAsync and never cleared.
    /// </summary>
    private int _disposeRequested;

    private readonly string _host;
    private readonly int _port;

    public event Action<ConnectionState>? ConnectionStateChanged;

    public ConnectionState State => _transport.State;
    public ConnectionMetrics Metrics => _transport.GetMetrics();
    public LifecycleState Lifecycle => (LifecycleState)Volatile.Read(ref _lifecycleState);

    public NetworkAudioTransmitter(
        string micDeviceId,
        string host,
        int port,
        int sampleRate = 48_000,
        int frameMs = 20,
        bool autoReconnect = true,
        int reconnectDelayMs = 3000)
    {
        // Validation runs before anything is created, so a bad argument leaves no capture or
        // transport to dispose.
        if (string.IsNullOrWhiteSpace(micDeviceId))
            throw new ArgumentException("Microphone device ID cannot be empty", nameof(micDeviceId));
        if (string.IsNullOrWhiteSpace(host))
            throw new ArgumentException("Host cannot be empty", nameof(host));
        if (port <= 0 || port > 65535)
            throw new ArgumentOutOfRangeException(nameof(port));
        if (sampleRate <= 0)
            throw new ArgumentOutOfRangeException(nameof(sampleRate));
        if (frameMs <= 0)
            throw new ArgumentOutOfRangeException(nameof(frameMs));

        _host = host;
        _port = port;

        _capture = new WasapiAudioCapture(micDeviceId, sampleRate);
        var encoder = new OpusAudioEncoder(sampleRate, 1, frameMs, 16000, 5);
        _transport = new TcpClientTransport(host, port, connectionTimeoutMs: 5000, autoReconnect: autoReconnect, reconnectDelayMs: reconnectDelayMs);
        _transport.ConnectionStateChanged += state => ConnectionStateChanged?.Invoke(state);

        // Frame size in samples per mono frame: with the defaults, 48000 × 20 / 1000 = 960.
        // Integer division truncates odd combinations.
        int frameSize = (sampleRate * frameMs) / 1000;
        // The pipeline gets CancellationToken.None, so it is not bound to any StartAsync token and
        // stops only through Stop or Dispose.
        _txPipeline = new TxAudioPipeline(_capture, encoder, _transport, frameSize, id: AudioStreamId.Microphone, ct: CancellationToken.None);
        // A pipeline error while running faults the transmitter; StartAsync starts it again.
        _txPipeline.ErrorOccurred += ex => Interlocked.CompareExchange(
            ref _lifecycleState, (int)LifecycleState.Faulted, (int)LifecycleState.Running);
    }

    public async Task StartAsync(CancellationToken ct = default)
    {
        // Checked before the gate to fail without waiting, and again inside it for a dispose
        // requested during the wait.
        ThrowIfDisposeRequested();

        await _lifecycleGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            ThrowIfDisposeRequested();

            if (Lifecycle == LifecycleState.Running)
                return;

            SetLifecycle(LifecycleState.Starting);

            await _transport.StartAsync(ct).ConfigureAwait(false);
            // The pipeline is started only after the transport's StartAsync has finished, so a
            // transport failure throws before any capture work begins.
            _txPipeline.Start();

            // A cancellation seen after both parts started is handled by the first handler, which
            // stops them and reports Stopped.
            ct.ThrowIfCancellationRequested();
            ThrowIfDisposeRequested();

            SetLifecycle(LifecycleState.Running);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's token matches this filter; any other failure, including a dispose
            // requested during start, ends Faulted with the error wrapped.
            await StopResourcesBestEffortAsync().ConfigureAwait(false);
            SetLifecycle(LifecycleState.Stopped);
            throw;
        }
        catch (Exception ex)
        {
            await StopResourcesBestEffortAsync().ConfigureAwait(false);
            SetLifecycle(LifecycleState.Faulted);
            throw new InvalidOperationException($"Failed to start network audio transmitter to {_host}:{_port}", ex);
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
            // Stopping from Faulted still runs cleanup and ends in Stopped.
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
    /// The pipeline is stopped before the transport, each in its own try, so a failure stopping one
    /// never skips the other.
    /// </summary>
    private async Task StopResourcesBestEffortAsync()
    {
        try { _txPipeline.Stop(); }
        catch (Exception) { }

        try { await _transport.StopAsync().ConfigureAwait(false); }
        catch (Exception) { }
    }

    public async ValueTask DisposeAsync()
    {
        // Raised before waiting on the gate so any StartAsync that has not yet passed its checks
        // throws instead of starting.
        Interlocked.Exchange(ref _disposeRequested, 1);

        await _lifecycleGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (Lifecycle == LifecycleState.Disposed)
                return;

            SetLifecycle(LifecycleState.Stopping);
            await StopResourcesBestEffortAsync().ConfigureAwait(false);

            // Pipeline, capture and transport are disposed in that order, each guarded so every
            // one gets its dispose call.
            try { _txPipeline.Dispose(); }
            catch { }

            try { _capture.Dispose(); }
            catch { }

            try { _transport.Dispose(); }
            catch { }

            // Dropping the event releases subscriber references; the transport forwarder then has
            // nothing to call.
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
        // Blocks the caller until DisposeAsync completes on the thread pool, so the awaited work
        // does not need the caller's synchronization context while that thread is blocked.
        Task.Run(async () => await DisposeAsync().ConfigureAwait(false)).GetAwaiter().GetResult();
    }

    private void SetLifecycle(LifecycleState state)
    {
        Volatile.Write(ref _lifecycleState, (int)state);
    }

    private void ThrowIfDisposeRequested()
    {
        if (Volatile.Read(ref _disposeRequested) != 0)
            throw new ObjectDisposedException(nameof(NetworkAudioTransmitter));
    }
}
