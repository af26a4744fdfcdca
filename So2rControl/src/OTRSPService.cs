/*
 * Turns carriage-return-terminated text commands, read from local TCP clients and an optional
 * serial port, into radio routing state and voice keyer actions. Bytes from either transport go
 * through FeedBytes into a per-connection StringBuilder. ProcessBuffer cuts out complete commands,
 * and HandleCommand updates the shared _state under _lock. FlushIfDirty then raises
 * RadioStateChanged with a copy of that state. Query replies go back only on the connection that
 * asked, while voice keyer start and finish events are pushed to every connected client and the
 * open serial port.
 */
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;
using So2rAudio;

namespace So2rControl;

public sealed class OTRSPService : IDisposable
{
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// The single mutable state written by every transport; it is only changed under _lock, and
    /// subscribers receive copies so they never see it change while using it.
    /// </summary>
    private readonly RadioState _state = new();
    private readonly object _lock = new();
    private readonly List<TcpClient> _clients = new();
    private readonly VoiceKeyerService? _voiceKeyer;
    private string _deviceName = "NAME GhostBox SO2R by XX0DEMO";
    private bool _dirty;
    private SerialPort? _serial;
    private Task? _serialTask;
    private CancellationTokenSource? _serialCts;

    public event Action<RadioState>? RadioStateChanged;

    public string DeviceName
    {
        get => _deviceName;
        // Assigning null falls back to a fixed name, so the ?NAME reply is never null.
        set => _deviceName = value ?? "SO2R Virtual Box";
    }

    public OTRSPService(VoiceKeyerService? voiceKeyer = null)
    {
        _voiceKeyer = voiceKeyer;
        if (_voiceKeyer != null)
        {
            // These handlers push KP<n> and KP0 to all connections; Dispose removes them again.
            _voiceKeyer.PlaybackStarted += OnVoiceKeyerStarted;
            _voiceKeyer.PlaybackFinished += OnVoiceKeyerFinished;
        }
    }

    public void StartTcp(int port)
    {
        _cts = new CancellationTokenSource();
        // Bound to loopback, so only processes on this machine can connect.
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = Task.Run(() => AcceptLoop(_cts.Token));
    }

    public void StartSerial(string portName, int baudRate)
    {
        // Only one serial port can run at a time; SerialLoop clears _serial when it ends, which
        // allows StartSerial to be called again.
        if (_serial is not null)
            throw new InvalidOperationException("Serial OTRSP already running");

        _serialCts = new CancellationTokenSource();
        _serial = new SerialPort(portName, baudRate)
        {
            Encoding = Encoding.ASCII,
            NewLine = "\n",
            ReadTimeout = 500
        };
        _serial.Open();

        // The port itself is the response target, so queries arriving on serial are answered on
        // serial.
        _serialTask = Task.Run(() => SerialLoop(_serial, _serialCts.Token));
    }

    private async Task SerialLoop(SerialPort port, CancellationToken ct)
    {
        var sb = new StringBuilder(512);
        var buf = new byte[256];

        try
        {
            // Ends on cancellation or once the port has been closed; a read error also ends it
            // through the catch blocks below.
            while (!ct.IsCancellationRequested && port.IsOpen)
            {
                int bytesRead = await port.BaseStream.ReadAsync(buf, 0, buf.Length, ct);
                if (bytesRead > 0)
                    FeedBytes(buf, bytesRead, sb, port);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception) { }
        finally
        {
            try { if (port.IsOpen) port.Close(); } catch { }
            // Clears the field only if it still refers to this port.
            lock (_lock) { if (_serial == port) _serial = null; }
        }
    }

    public void StopTcp()
    {
        _cts?.Cancel();
        _listener?.Stop();
    }

    private void StopSerial()
    {
        if (_serialCts != null)
        {
            _serialCts.Cancel();
            // The wait is bounded at one second, so Dispose cannot hang on a stuck reader.
            _serialTask?.Wait(1000);
            _serialCts = null;
        }
        if (_serial is not null)
        {
            if (_serial.IsOpen)
                _serial.Close();
            _serial.Dispose();
            _serial = null;
        }
    }

    private async Task AcceptLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Each client is added to _clients so BroadcastEvent reaches it, and it gets its
                // own reader task that shares the listener's token.
                var client = await _listener!.AcceptTcpClientAsync(ct);
                lock (_lock)
                {
                    _clients.Add(client);
                }
                _ = Task.Run(() => ClientLoop(client, ct));
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
        }
    }

    private async Task ClientLoop(TcpClient client, CancellationToken ct)
    {
        try
        {
            using (client)
            {
                using var stream = client.GetStream();
                var buf = new byte[256];
                var sb = new StringBuilder(512);

                try
                {
                    while (!ct.IsCancellationRequested)
                    {
                        int n = await stream.ReadAsync(buf, 0, buf.Length, ct);
                        // A zero-byte read means the peer closed the connection.
                        if (n <= 0) break;

                        // The check runs before the new bytes are appended. A client that sends
                        // more than 4096 characters without a CR has that pending text dropped, so
                        // the buffer cannot grow without limit.
                        if (sb.Length > 4096)
                        {
                            sb.Clear();
                        }
                        // Passing this client's stream sends query replies to this client only.
                        FeedBytes(buf, n, sb, stream);
                    }
                }
                catch (OperationCanceledException) { /* normal shutdown */ }
                catch (System.IO.IOException) { /* client disconnected */ }
                catch (Exception) { }
            }
        }
        finally
        {
            lock (_lock)
            {
                // Removed in finally so broadcasts stop targeting the client however the loop
                // ended.
                _clients.Remove(client);
            }
        }
    }

    /// <summary>
    /// Process any complete commands in a StringBuilder buffer.
    /// The buffer retains incomplete (partial) commands so that
    /// data split across read boundaries is handled correctly.
    /// </summary>
    /// <param name="sb">Accumulator that holds any partial data from previous reads.</param>
    /// <param name="responseTarget">Optional target for sending responses (NetworkStream or SerialPort).</param>
    private void ProcessBuffer(StringBuilder sb, object? responseTarget = null)
    {
        while (true)
        {
            // Example: "RX1\r\nTX2\rX" gives RX1 on the first pass. Trim removes the leading LF,
            // so the second pass gives TX2, and "X" waits for the next read.
            string buffer = sb.ToString();

            int cr = buffer.IndexOf('\r');
            if (cr < 0)
                break; // no complete command yet — keep accumulating

            string cmd = buffer.Substring(0, cr).Trim();
            sb.Remove(0, cr + 1); // remove everything up to and including \r

            if (cmd.Length == 0)
                continue; // spurious CR — skip, don't process

            HandleCommand(cmd, responseTarget);
        }
    }

    /// <summary>
    /// Fire RadioStateChanged if state has changed.
    /// Call after modifying state under lock. Event fires on caller's thread.
    /// </summary>
    private void FlushIfDirty()
    {
        RadioState snapshot;
        lock (_lock)
        {
            // Returns without raising the event when no command changed the state since the last
            // flush.
            if (!_dirty) return;
            _dirty = false;
            snapshot = new RadioState
            {
                RxMode = _state.RxMode,
                TxFocus = _state.TxFocus,
                Ptt = _state.Ptt,
                Radio1Tx = _state.Radio1Tx,
                Radio2Tx = _state.Radio2Tx
            };
        }
        // Raised outside the lock, so a slow subscriber does not block commands from other
        // connections.
        RadioStateChanged?.Invoke(snapshot);
    }

    private void HandleCommand(string cmd, object? responseTarget = null)
    {
        // Queries only produce a reply and never change state.
        if (cmd.StartsWith('?'))
        {
            HandleQuery(cmd, responseTarget);
            return;
        }

        if (cmd == "KA")
        {
            _voiceKeyer?.AbortPlayback();
            return;
        }

        // "KP" alone, or a non-numeric suffix such as "KPX", falls through to the switch, matches
        // no case and is ignored. The playback task is not awaited.
        if (cmd.StartsWith("KP") && cmd.Length > 2)
        {
            if (int.TryParse(cmd.Substring(2), out int msgNum))
            {
                _voiceKeyer?.PlayMessageAsync(msgNum);
                return;
            }
        }

        lock (_lock)
        {
            switch (cmd)
            {
                case "RX1":
                    _state.RxMode = RxAudioMode.Rx1Mono;
                    break;
                case "RX2":
                    _state.RxMode = RxAudioMode.Rx2Mono;
                    break;
                // Both stereo commands select the same mode.
                case "RX1S":
                case "RX2S":
                    _state.RxMode = RxAudioMode.Stereo;
                    break;
                case "TX1":
                    _state.TxFocus = TxFocus.Radio1;
                    break;
                case "TX2":
                    _state.TxFocus = TxFocus.Radio2;
                    break;
                case "X1":
                    _state.Ptt = true;
                    break;
                case "X0":
                    _state.Ptt = false;
                    break;
                default:
                    // Unknown commands get no reply and leave the state untouched.
                    return; // no state change — don't flag dirty
            }

            // The per-radio TX flags are re-derived from TxFocus after every recognised command,
            // so they follow TxFocus even when only PTT changed.
            _state.Radio1Tx = _state.TxFocus == TxFocus.Radio1;
            _state.Radio2Tx = _state.TxFocus == TxFocus.Radio2;
            _dirty = true;
        }

        FlushIfDirty();
    }

    private void HandleQuery(string query, object? responseTarget)
    {
        // Query matching ignores case, unlike the exact-case command switch. ?KP answers KP0 when
        // there is no keyer.
        string response = query.ToUpper() switch
        {
            "?NAME" => _deviceName,
            "?VERSION" => "1.0",
            "?CMDS" => string.Join(",", Commands),
            "?STATE" => GetStateString(),
            "?KP" => $"KP{_voiceKeyer?.CurrentlyPlaying ?? 0}",
            _ => "ERROR"
        };

        SendResponse(response, responseTarget);
    }

    private string GetStateString()
    {
        lock (_lock)
        {
            // Enum values appear by name, for example "RX:Stereo,TX:Radio1,PTT:ON".
            return $"RX:{_state.RxMode},TX:{_state.TxFocus},PTT:{(_state.Ptt ? "ON" : "OFF")}";
        }
    }

    private void SendResponse(string response, object? target)
    {
        // Without a target the reply is silently dropped.
        if (target is null) return;

        try
        {
            // Replies end in CR LF, while broadcast events end in CR only.
            byte[] data = Encoding.ASCII.GetBytes(response + "\r\n");
            if (target is NetworkStream ns)
            {
                ns.Write(data, 0, data.Length);
                ns.Flush();
            }
            else if (target is SerialPort sp && sp.IsOpen)
            {
                sp.Write(data, 0, data.Length);
            }
        }
        catch (Exception) { }
    }

    private void FeedBytes(byte[] buf, int count, StringBuilder sb, object? responseTarget = null)
    {
        // ASCII decoding turns any byte above 127 into '?'.
        sb.Append(Encoding.ASCII.GetString(buf, 0, count));
        ProcessBuffer(sb, responseTarget);
    }

    // ── Async voice keyer messages ──────────────────────────────────

    private void OnVoiceKeyerStarted(int msgNum)
    {
        BroadcastEvent($"KP{msgNum}");
    }

    private void OnVoiceKeyerFinished()
    {
        BroadcastEvent("KP0");
    }

    private void BroadcastEvent(string eventText)
    {
        byte[] data = Encoding.ASCII.GetBytes(eventText + "\r");
        List<TcpClient> clients;
        SerialPort? serial;
        lock (_lock)
        {
            // The client list is copied under the lock and written to outside it, so slow sockets
            // do not hold _lock.
            clients = _clients.ToList();
            serial = _serial is { IsOpen: true } ? _serial : null;
        }

        foreach (var client in clients)
        {
            try
            {
                // Write errors are swallowed per client, so one broken connection does not stop
                // delivery to the others.
                if (client.Connected)
                {
                    var stream = client.GetStream();
                    stream.Write(data, 0, data.Length);
                    stream.Flush();
                }
            }
            catch { }
        }
        if (serial is not null)
        {
            try { serial.Write(data, 0, data.Length); } catch { }
        }
    }

    public void Dispose()
    {
        if (_voiceKeyer != null)
        {
            _voiceKeyer.PlaybackStarted -= OnVoiceKeyerStarted;
            _voiceKeyer.PlaybackFinished -= OnVoiceKeyerFinished;
        }
        // Unsubscribing comes before the transports are stopped, so no keyer event is broadcast
        // during shutdown.
        StopTcp();
        StopSerial();
    }

    /// <summary>
    /// ?CMDS returns this list comma-joined, in this order.
    /// </summary>
    private static readonly string[] Commands = { "RX1S", "RX2S", "RX1", "RX2", "TX1", "TX2", "X1", "X0", "KP", "KA", "?KP" };
}
