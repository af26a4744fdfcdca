/*
 * Keys PTT on one radio over a TCP text session. Start launches one background worker that
 * connects with a timeout and runs a session; after an error it waits the reconnect delay and
 * connects again when auto-reconnect is on. SetPtt only stores the newest state in a shared field
 * and releases a semaphore. The session loop sends only when that field differs from what it last
 * sent, so quick toggles collapse into the latest one. A reader task turns incoming bytes into
 * lines on a channel that SendAsync waits on for each reply, and that task ending means the link
 * dropped.
 */
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;
using So2rCommon;

namespace PedalControl
{
    /// <summary>
    /// Hamlib rigctld PTT client: one TCP session, `T 1` / `T 0` answered by `RPRT n` (non-zero is
    /// a failure). The newest requested state is the one sent; after a failure or a dropped link
    /// the session is rebuilt after the reconnect delay, when auto-reconnect is on, and the newest
    /// state is sent again.
    /// </summary>
    public sealed class RigctldClient : IPttClient
    {
        /// <summary>
        /// Marks that no state has been requested yet (in _desired) or sent in this session (in
        /// sent); SendAsync is never called with it.
        /// </summary>
        private const int NoState = -1;

        private readonly PedalRadioConfig _config;
        private readonly CancellationTokenSource _cts = new();
        /// <summary>
        /// Starts with no count and gets one release per SetPtt, so quick calls can leave extra
        /// counts; the session loop then wakes, finds the state already sent and waits again.
        /// </summary>
        private readonly SemaphoreSlim _wake = new(0);
        /// <summary>
        /// Guards _workerTask and _disposeTask so Start and DisposeAsync cannot interleave: Start
        /// after dispose throws, and dispose sees any worker already started.
        /// </summary>
        private readonly object _lifecycleLock = new();
        private Task? _workerTask;
        private Task? _disposeTask;
        /// <summary>
        /// Newest requested state, NoState, 0 or 1; written by SetPtt on any thread and read by the
        /// session loop.
        /// </summary>
        private volatile int _desired = NoState;
        private volatile bool _disposed;
        private volatile bool _isConnected;

        public bool IsConnected => _isConnected;

        public event Action<bool, string>? ConnectionChanged;

        public RigctldClient(PedalRadioConfig config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        public void Start()
        {
            lock (_lifecycleLock)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(RigctldClient));
                // A disabled radio gets no worker, so SetPtt only stores the state and IsConnected
                // stays false.
                if (!_config.Enabled) return;
                _workerTask ??= Task.Run(WorkerLoop);
            }
        }

        public void SetPtt(bool pttOn)
        {
            if (_disposed) return;
            // Stored before the release so the woken worker reads the new value.
            _desired = pttOn ? 1 : 0;
            _wake.Release();
        }

        private async Task WorkerLoop()
        {
            while (!_cts.IsCancellationRequested)
            {
                TcpClient? client = null;
                try
                {
                    // NoDelay sends each short command at once instead of holding it to coalesce
                    // with later writes.
                    client = new TcpClient { NoDelay = true };
                    using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token))
                    {
                        // A connect timeout cancels only connectCts, so its
                        // OperationCanceledException fails the shutdown filter below and is
                        // handled as a failed connect.
                        connectCts.CancelAfter(_config.RigctldTimeoutMs);
                        await client.ConnectAsync(_config.RigctldHost, _config.RigctldPort, connectCts.Token).ConfigureAwait(false);
                    }
                    _isConnected = true;
                    FireConnectionChanged(true, $"Connected to rigctld at {_config.RigctldHost}:{_config.RigctldPort}");
                    // Returns only by throwing, because the session loop has no normal exit.
                    await RunSessionAsync(client.GetStream()).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (_cts.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Connect failures, timeouts, refused commands and dropped links all end here
                    // with one message.
                    FireConnectionChanged(false, $"rigctld at {_config.RigctldHost}:{_config.RigctldPort}: {ex.Message}");
                }
                finally
                {
                    // Cleared on every exit, including shutdown, which raises no event.
                    _isConnected = false;
                    client?.Dispose();
                }

                // Without auto-reconnect the first failure ends the worker, and Start does not
                // launch another because _workerTask is already set.
                if (_cts.IsCancellationRequested || !_config.RigctldAutoReconnect) break;
                // A state requested during the wait stays in _desired and the next session sends
                // it, since its sent starts at NoState.
                try { await Task.Delay(_config.RigctldReconnectDelayMs, _cts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }

        /// <summary>Ends with an exception when the link drops or a command fails.</summary>
        private async Task RunSessionAsync(NetworkStream stream)
        {
            // Cancelling this at the end of a session stops the reader without cancelling the
            // client.
            using var sessionCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            var replies = Channel.CreateUnbounded<string>();
            var reader = ReadRepliesAsync(stream, replies.Writer, sessionCts.Token);
            try
            {
                // Per session, so the first pass after a reconnect resends the newest state.
                int sent = NoState;
                while (true)
                {
                    int desired = _desired;
                    // Example: with sent = 0, SetPtt(true) then SetPtt(false) before this read
                    // leaves desired 0, so nothing is sent.
                    if (desired != NoState && desired != sent)
                    {
                        await SendAsync(stream, replies.Reader, desired, sessionCts.Token).ConfigureAwait(false);
                        sent = desired;
                        // Loops back to catch a change that came in while the send was in flight.
                        continue;
                    }
                    // The reader ending means the link dropped, even while idle.
                    var woke = _wake.WaitAsync(sessionCts.Token);
                    // Racing the wake against the reader finds a dropped link while idle, not only
                    // at the next send.
                    if (await Task.WhenAny(woke, reader).ConfigureAwait(false) == reader)
                        throw new IOException("Disconnected");
                    // Surfaces a shutdown's cancellation to the worker.
                    await woke.ConfigureAwait(false);
                }
            }
            finally
            {
                // Stops the reader before the worker disposes the stream.
                sessionCts.Cancel();
                // Reader errors are ignored; the exception that ended the session is the one
                // reported.
                try { await reader.ConfigureAwait(false); } catch { }
            }
        }

        private async Task SendAsync(NetworkStream stream, ChannelReader<string> replies, int state, CancellationToken ct)
        {
            byte[] command = Encoding.ASCII.GetBytes($"T {state}\n");
            await stream.WriteAsync(command, ct).ConfigureAwait(false);

            // Each reply gets its own timeout, linked to the session token.
            using var replyCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            replyCts.CancelAfter(_config.RigctldTimeoutMs);
            string reply;
            try
            {
                reply = await replies.ReadAsync(replyCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // The filter tells a reply timeout from a shutdown, whose cancellation passes up
                // to the worker's break.
                throw new IOException("rigctld reply timeout");
            }
            catch (ChannelClosedException)
            {
                // The reader completes the channel when the stream ends, so a close during the
                // wait ends here.
                throw new IOException("Disconnected");
            }

            // Example: "RPRT -1" throws, ending the session; the worker then reconnects and
            // resends.
            if (reply != "RPRT 0")
                throw new IOException($"rigctld refused PTT {(state == 1 ? "on" : "off")}: {reply}");
        }

        private static async Task ReadRepliesAsync(NetworkStream stream, ChannelWriter<string> replies, CancellationToken ct)
        {
            var line = new StringBuilder();
            var buffer = new byte[256];
            try
            {
                int read;
                while ((read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    for (int i = 0; i < read; i++)
                    {
                        // Each byte becomes one char, which fits ASCII replies.
                        char ch = (char)buffer[i];
                        if (ch == '\n')
                        {
                            // Trim removes a trailing '\r'; blank lines are not queued as replies.
                            string text = line.ToString().Trim();
                            line.Clear();
                            if (text.Length > 0)
                                replies.TryWrite(text);
                        }
                        else if (line.Length < 128)
                        {
                            // Characters past 128 in one line are dropped, bounding memory for a
                            // line with no newline.
                            line.Append(ch);
                        }
                    }
                }
            }
            finally
            {
                // Completing on every exit wakes a pending ReadAsync in SendAsync with
                // ChannelClosedException.
                replies.TryComplete();
            }
        }

        private void FireConnectionChanged(bool connected, string message)
        {
            // Handler exceptions are swallowed so they cannot end the worker loop.
            try { ConnectionChanged?.Invoke(connected, message); } catch (Exception) { }
        }

        public ValueTask DisposeAsync()
        {
            lock (_lifecycleLock)
            {
                _disposed = true;
                // Repeated calls share one dispose task.
                _disposeTask ??= DisposeCoreAsync();
                return new ValueTask(_disposeTask);
            }
        }

        private async Task DisposeCoreAsync()
        {
            try { _cts.Cancel(); } catch { }
            Task? workerTask;
            // Read under the lock so a worker started just before dispose is awaited.
            lock (_lifecycleLock)
                workerTask = _workerTask;
            if (workerTask is not null)
            {
                // Worker errors are ignored; _cts is disposed only once the worker no longer uses
                // it.
                try { await workerTask.ConfigureAwait(false); } catch { }
            }
            _cts.Dispose();
        }
    }
}
