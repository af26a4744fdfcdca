/*
 * Keeps one TCP connection to a PTT server and turns requested PTT states into "T 1"/"T 0" lines,
 * waiting up to the configured timeout for a reply only after a PTT-on. A background worker loop
 * connects (retrying on failure), runs a session and reconnects, waiting longer when the server
 * dropped the session within half a second. Each session runs a writer and a reader task that
 * share the current stream and the pending-reply waiter. The writer drains the command channel and
 * sends zero-byte keepalives. The reader splits incoming bytes into lines and completes the waiter
 * or raises events. Call Start before commands can reach the server; commands queued earlier wait
 * in the channel.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using So2rCommon;

namespace PedalControl
{
    /// <summary>
    /// ESP32 PTT server client over a line-based TCP protocol.
    /// Single TcpClient per instance:
    ///   - Bounded Channel for PTT commands (DropOldest = latest always wins)
    ///   - Writer task: sends cmd, waits for ACK, sends \x00 keepalive during gaps
    ///   - Reader task: parses ACKT1/ACKT0/BUSY/FORCEOFF unsolicited server→client
    /// SO2R creates two instances: one for R1 and one for R2
    /// </summary>
    public sealed class Esp32PttClient : IPttClient
    {
        private readonly PedalRadioConfig  _config;
        private readonly Esp32KeepaliveConfig _keepalive;
        private readonly CancellationTokenSource _cts = new();
        /// <summary>
        /// Capacity 2 means at most two commands wait at once. Only DrainCommandsAsync reads, but
        /// any thread may write through SetPtt.
        /// </summary>
        private readonly Channel<bool> _pttChannel = Channel.CreateBounded<bool>(
            new BoundedChannelOptions(2)
            {
                SingleReader = true,
                SingleWriter = false,
                FullMode = BoundedChannelFullMode.DropOldest
            });
        /// <summary>
        /// Serializes creation of the worker and dispose tasks, so Start and DisposeAsync cannot
        /// both act on a half-set state.
        /// </summary>
        private readonly object _lifecycleLock = new();
        private Task?  _workerTask;
        private Task?  _disposeTask;
        /// <summary>
        /// Volatile because SetPtt and IsConnected read these flags without taking a lock.
        /// </summary>
        private volatile bool _disposed;
        private volatile bool _isConnected;

        // Current TCP session state (written by WorkerLoop only, read by Writer/Reader)
        private TcpClient? _activeClient;
        private NetworkStream? _activeStream;

        // Resolves when ACKT received from ESP32
        private volatile TaskCompletionSource<string>? _pendingAck;
        // One write at a time on the stream: a command and a keepalive may be due together
        private readonly SemaphoreSlim _writeLock = new(1, 1);

        // Minimum session lifetime before applying backoff.
        // Sessions shorter than this are considered "tail-drops" (server closed the connection right away).
        private const int MinSessionLifetimeMs = 500;
        private const int RejectionBackoffMs   = 10_000; // 10s after a tail-drop rejection

        /// <summary>
        /// True from a successful connect until CloseConnection runs or a later connect attempt
        /// fails.
        /// </summary>
        public bool IsConnected => _isConnected;

        public event Action<bool, string>?  ConnectionChanged;
        /// <summary>
        /// Raised with true when ACKT1 answers a waiting PTT-on, and from DispatchReply for an
        /// ACKT1 that found no waiter or for any ACKT0.
        /// </summary>
        public event Action<bool>?          PttConfirmed;      // ACKT1 received
        /// <summary>
        /// Raised only when BUSY answers a PTT-on that is waiting for its reply; a BUSY with no
        /// waiter raises nothing.
        /// </summary>
        public event Action?                BusyReceived;      // Other channel TX'ing
        /// <summary>
        /// Raised for every FORCEOFF line, whether or not a command was waiting.
        /// </summary>
        public event Action?                ForceOffReceived;  // Hardware released PTT

        /// <summary>
        /// Construction opens no connection; the worker starts only in Start.
        /// </summary>
        public Esp32PttClient(PedalRadioConfig config, Esp32KeepaliveConfig keepalive)
        {
            _config    = config    ?? throw new ArgumentNullException(nameof(config));
            _keepalive = keepalive ?? throw new ArgumentNullException(nameof(keepalive));
        }

        public void Start()
        {
            lock (_lifecycleLock)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(Esp32PttClient));
                if (!_config.Enabled) return;
                // ??= makes repeated Start calls reuse the one worker; a disabled radio never gets
                // a worker.
                _workerTask ??= Task.Run(WorkerLoop);
            }
        }

        public void SetPtt(bool pttOn)
        {
            // After dispose, commands are dropped silently rather than throwing.
            if (_disposed) return;
            // TryWrite: non-blocking; DropOldest ensures latest command always wins
            // e.g.: PTT_ON, PTT_ON (duplicate), PTT_OFF -> channel has [PTT_ON, PTT_OFF]
            _pttChannel.Writer.TryWrite(pttOn);
        }

        // Worker loop: connect with backoff, run session, reconnect
        private async Task WorkerLoop()
        {
            while (!_cts.IsCancellationRequested)
            {
                // False only when shutdown cancelled the attempt or auto-reconnect is off after a
                // failure.
                var connected = await ConnectWithRetryAsync();
                if (!connected) break;

                // TickCount64 is a monotonic millisecond counter, so clock changes cannot distort
                // the session length.
                var sessionStartTick = Environment.TickCount64;
                await RunSessionAsync();
                if (_cts.IsCancellationRequested) break;

                if (!_config.RigctldAutoReconnect) break;

                // Decide reconnect delay based on session lifetime:
                // a short session is treated as a tail-drop rejection and gets the long backoff,
                // any other session reconnects after the configured delay.
                var sessionLifetimeMs = Environment.TickCount64 - sessionStartTick;
                int delayMs;
                // Example: a session closed after 200 ms waits 10000 ms; one that lasted 5000 ms
                // waits RigctldReconnectDelayMs.
                if (sessionLifetimeMs < MinSessionLifetimeMs)
                {
                    // Tail-drop rejection: ESP32 promptly closed us.
                    delayMs = RejectionBackoffMs;
                }
                else
                {
                    delayMs = _config.RigctldReconnectDelayMs;
                }

                try
                {
                    // Cancellation by dispose interrupts the wait and ends the loop instead of
                    // reconnecting.
                    await Task.Delay(delayMs, _cts.Token);
                }
                catch (OperationCanceledException) { break; }
            }
        }

        // Connect to ESP32 (retrying after a fixed delay on failure)
        private async Task<bool> ConnectWithRetryAsync()
        {
            while (!_cts.IsCancellationRequested)
            {
                TcpClient? client = null;
                try
                {
                    client = new TcpClient { NoDelay = true };
                    using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                    // Each attempt gets its own deadline. A timeout throws
                    // OperationCanceledException while _cts is not cancelled, so it falls to the
                    // general catch and is retried like any failure.
                    connectCts.CancelAfter(_config.RigctldTimeoutMs);
                    await client.ConnectAsync(_config.RigctldHost, _config.RigctldPort, connectCts.Token);
                    _activeClient = client;
                    // The stream is stored before returning, because the session tasks started
                    // next read _activeStream.
                    _activeStream = client.GetStream();
                    _isConnected  = true;
                    FireConnectionChanged(true, $"Connected to {_config.RigctldHost}:{_config.RigctldPort}");
                    return true;
                }
                catch (OperationCanceledException) when (_cts.IsCancellationRequested)
                {
                    client?.Dispose();
                    return false;
                }
                catch (Exception ex)
                {
                    client?.Dispose();
                    _isConnected = false;
                    // Every failed attempt reports false, so subscribers may see a series of
                    // failure messages while retries continue.
                    FireConnectionChanged(false, $"Connect failed: {ex.Message}");
                    if (!_config.RigctldAutoReconnect) return false;
                    try { await Task.Delay(_config.RigctldReconnectDelayMs, _cts.Token); }
                    catch (OperationCanceledException) { return false; }
                }
            }
            return false;
        }

        // Run writer + reader tasks for one TCP session
        private async Task RunSessionAsync()
        {
            // Linked to _cts so dispose also stops this session; cancelling it alone leaves the
            // worker loop running.
            using var sessionCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            var writerTask = Task.Run(() => WriterLoopAsync(sessionCts.Token), sessionCts.Token);
            var readerTask = Task.Run(() => ReaderLoopAsync(sessionCts.Token), sessionCts.Token);

            // Whichever task ends first ends the session: the reader on server close or a read
            // error, the writer on a write error or ACK timeout.
            await Task.WhenAny(writerTask, readerTask);

            sessionCts.Cancel();
            // Cancelling the waiter releases a writer blocked on a reply at once. Clearing it lets
            // the next session start with no waiter.
            _pendingAck?.TrySetCanceled();
            _pendingAck = null;

            // Errors are swallowed here; the session has already ended, and WorkerLoop decides
            // whether to reconnect.
            try { await Task.WhenAll(writerTask, readerTask); }
            catch { }

            // Runs only after both tasks have finished, so neither can touch the stream while it
            // is disposed.
            CloseConnection();
        }

        // Writer: processes channel commands + sends keepalive when idle
        private async Task WriterLoopAsync(CancellationToken ct)
        {
            try
            {
                // The timer exists only when keepalives are enabled, and it is disposed when the
                // writer exits.
                using var keepaliveTimer = _keepalive.SendKeepalive
                    ? new PeriodicTimer(TimeSpan.FromMilliseconds(_keepalive.KeepaliveIntervalMs))
                    : null;

                var commandTask = DrainCommandsAsync(ct);
                var keepaliveTask = keepaliveTimer is null ? Task.CompletedTask : SendKeepaliveAsync(keepaliveTimer, ct);

                await Task.WhenAny(commandTask, keepaliveTask);
                // The command loop is awaited first, then the keepalive loop, so the writer ends
                // only when both have stopped.
                await commandTask;
                await keepaliveTask;
            }
            catch (OperationCanceledException) { }
            catch (Exception)
            {
                // Rethrowing faults the writer task, which makes RunSessionAsync end the session.
                throw;
            }
        }

        private async Task DrainCommandsAsync(CancellationToken ct)
        {
            await foreach (var pttOn in _pttChannel.Reader.ReadAllAsync(ct))
            {
                // A missing stream ends the drain; the command just read is not sent.
                if (_activeStream is null) return;
                var cmd   = pttOn ? "T 1\n" : "T 0\n";
                var bytes = Encoding.ASCII.GetBytes(cmd);

                // RunContinuationsAsynchronously keeps the writer's continuation off the reader
                // thread that calls TrySetResult, so the reader does not stall inside writer code.
                var ackTask = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                // The waiter is published before the write, so a fast reply finds it and the
                // keepalive loop pauses during the command, including a PTT-off.
                _pendingAck = ackTask;
                try
                {
                    await _writeLock.WaitAsync(ct);
                    try
                    {
                        await _activeStream.WriteAsync(bytes, ct);
                        await _activeStream.FlushAsync(ct);
                    }
                    finally { _writeLock.Release(); }

                    // Only PTT-on waits for a reply; a PTT-off's ACKT0 arrives later as an
                    // unsolicited line.
                    if (pttOn)
                    {
                        using var ackCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                        ackCts.CancelAfter(_config.RigctldTimeoutMs);
                        try
                        {
                            // The waiter completes with ACKT1 or BUSY. A FORCEOFF cancels it
                            // instead, which also lands in the catch below and ends the session.
                            var ack = await ackTask.Task.WaitAsync(ackCts.Token);
                            HandleAckReply(ack, pttOn);
                        }
                        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                        {
                            // Turning the timeout into an IOException faults the writer and forces
                            // a reconnect. Shutdown cancellation is excluded by the filter.
                            throw new IOException("ACK timeout");
                        }
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch
                {
                    // On any failure the waiter is cleared so nothing later completes a dead
                    // command.
                    _pendingAck = null;
                    throw;
                }
                finally
                {
                    // A PTT-off has no reply to wait for, so its waiter is dropped right after the
                    // write; a PTT-on's waiter is cleared by the reader.
                    if (!pttOn) _pendingAck = null;
                }
            }
        }

        private async Task SendKeepaliveAsync(PeriodicTimer timer, CancellationToken ct)
        {
            // Returns false once the timer is disposed and throws on cancellation; either ends the
            // keepalive loop.
            while (await timer.WaitForNextTickAsync(ct))
            {
                if (_activeStream is null) return;
                // Only send keepalive when not waiting for ACK
                if (_pendingAck is null)
                {
                    // The write lock keeps the zero byte from landing between a command's bytes.
                    await _writeLock.WaitAsync(ct);
                    try
                    {
                        await _activeStream.WriteAsync(new byte[] { 0x00 }, ct);
                        await _activeStream.FlushAsync(ct);
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                    finally { _writeLock.Release(); }
                }
            }
        }

        // Reader: parses text lines from ESP32, dispatches to pending ACK and events
        private async Task ReaderLoopAsync(CancellationToken ct)
        {
            if (_activeStream is null) return;

            var lineBuffer = new StringBuilder(64);
            var byteBuffer = new byte[256];

            try
            {
                while (!ct.IsCancellationRequested)
                {
                    var read = await _activeStream.ReadAsync(byteBuffer, ct);
                    // Zero bytes read means the server closed the connection, which ends the
                    // reader and the session.
                    if (read == 0) break;

                    for (int i = 0; i < read; i++)
                    {
                        // Each byte is taken as one character with no UTF-8 decoding, which is
                        // enough for the ASCII reply words.
                        var ch = (char)byteBuffer[i];
                        // Skipping CR lets both CRLF and LF line endings give the same reply text.
                        if (ch == '\r') continue;
                        if (ch == '\n')
                        {
                            var line = lineBuffer.ToString().Trim();
                            lineBuffer.Clear();
                            if (line.Length > 0)
                                DispatchReply(line);
                        }
                        else
                        {
                            lineBuffer.Append(ch);
                            // A line longer than 128 characters is thrown away. Example: 200 junk
                            // bytes then "ACKT1\n" leaves 71 junk characters before ACKT1, so that
                            // line matches nothing.
                            if (lineBuffer.Length > 128) lineBuffer.Clear();
                        }
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Matches whole trimmed lines exactly; any other text is ignored.
        /// </summary>
        private void DispatchReply(string line)
        {
            switch (line)
            {
                case "ACKT1":
                case "ACKT0":
                {
                    // Take the waiter and clear the slot in one step, so each reply completes at
                    // most one command. Only a PTT-on waits, so an ACKT0 (a PTT-off's late
                    // answer) leaves its waiter alone.
                    var ack = line == "ACKT1" ? _pendingAck : null;
                    if (ack is not null) _pendingAck = null;
                    ack?.TrySetResult(line);
                    // A solicited ACKT1 is reported by the writer; everything else is reported here
                    if (ack is null)
                        FirePttConfirmed(line == "ACKT1");
                    break;
                }
                case "BUSY":
                {
                    // BUSY hands its text to a waiting PTT-on, so HandleAckReply raises
                    // BusyReceived. The session stays open.
                    var ack = _pendingAck;
                    _pendingAck = null;
                    ack?.TrySetResult(line);
                    break;
                }
                case "FORCEOFF":
                {
                    var ack = _pendingAck;
                    _pendingAck = null;
                    // The waiter is cancelled before the event is raised, so the writer's PTT-on
                    // ends with the timeout path.
                    ack?.TrySetCanceled();
                    FireForceOffReceived();
                    break;
                }
            }
        }

        /// <summary>
        /// Called only for a PTT-on. DispatchReply completes the waiter only with ACKT1 or BUSY.
        /// </summary>
        private void HandleAckReply(string reply, bool pttOn)
        {
            switch (reply)
            {
                case "ACKT1":
                    FirePttConfirmed(true);
                    break;
                case "BUSY":
                    FireBusyReceived();
                    break;
                default:
                    // Any other reply to a PTT-on tears the session down.
                    throw new InvalidOperationException($"Unexpected PTT reply: {reply}");
            }
        }

        private void CloseConnection()
        {
            // The old flag decides the event, so a second close on an already closed session
            // raises no extra "Disconnected".
            var wasConnected = _isConnected;
            _isConnected = false;
            // Each step has its own try, so one failure still lets the rest run and the fields get
            // cleared.
            try { _activeStream?.Close(); } catch { }
            try { _activeStream?.Dispose(); } catch { }
            _activeStream = null;
            try { _activeClient?.Close(); } catch { }
            try { _activeClient?.Dispose(); } catch { }
            _activeClient = null;
            if (wasConnected) FireConnectionChanged(false, "Disconnected");
        }

        private void FireConnectionChanged(bool connected, string message)
        {
            // Subscriber exceptions are swallowed so a handler cannot fault the reader or writer
            // task that raised the event.
            try { ConnectionChanged?.Invoke(connected, message); } catch (Exception) { }
        }

        private void FirePttConfirmed(bool pttOn)
        {
            try { PttConfirmed?.Invoke(pttOn); } catch (Exception) { }
        }

        private void FireBusyReceived()
        {
            try { BusyReceived?.Invoke(); } catch (Exception) { }
        }

        private void FireForceOffReceived()
        {
            try { ForceOffReceived?.Invoke(); } catch (Exception) { }
        }

        public ValueTask DisposeAsync()
        {
            lock (_lifecycleLock)
            {
                // _disposed is set under the lock, so a Start racing with dispose either sees it
                // and throws or has already stored its worker.
                _disposed = true;
                // Every call returns the same task. DisposeCoreAsync runs inline until its first
                // await, re-entering _lifecycleLock on the same thread, which Monitor allows.
                _disposeTask ??= DisposeCoreAsync();
                return new ValueTask(_disposeTask);
            }
        }

        private async Task DisposeCoreAsync()
        {
            // Cancelling first stops connect attempts, reconnect delays and the current session.
            try { _cts.Cancel(); } catch { }
            try { _pendingAck?.TrySetCanceled(); } catch { }
            _pendingAck = null;
            // Completing the writer side makes later writes fail and lets the channel reader
            // finish.
            try { _pttChannel.Writer.TryComplete(); } catch { }

            Task? workerTask;
            lock (_lifecycleLock)
            {
                workerTask = _workerTask;
            }

            // Null when Start was never called or the radio was disabled.
            if (workerTask is not null)
            {
                try { await workerTask.ConfigureAwait(false); }
                catch (OperationCanceledException) { }
                catch (Exception) { }
            }

            // The token source is disposed only after the worker has finished, so nothing is still
            // using its token.
            try { _cts.Dispose(); } catch { }
        }

        public void Dispose()
        {
            // Blocks the caller until async disposal completes. Task.Run keeps the wait from
            // depending on the caller's synchronization context.
            Task.Run(async () =>
            {
                await DisposeAsync().ConfigureAwait(false);
            }).GetAwaiter().GetResult();
        }
    }
}
