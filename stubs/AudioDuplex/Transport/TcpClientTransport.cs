// Stand-in for the AudioDuplex network-audio library (not served): a TCP link carrying frames
// [stream id byte][2-byte big-endian length][payload], with timed connect and auto-reconnect.
using System.Net.Sockets;
using AudioDuplex.Common;

namespace AudioDuplex.Transport;

public enum ConnectionState
{
    Disconnected,
    Connecting,
    Connected
}

public sealed record ConnectionMetrics(long FramesSent, long FramesReceived, long BytesSent, long BytesReceived, int Connects);

/// <summary>Reads and writes the frames of the wire format.</summary>
public static class AudioFrameIO
{
    public static async Task WriteAsync(Stream stream, AudioStreamId id, byte[] payload, CancellationToken ct)
    {
        if (payload.Length > ushort.MaxValue)
            throw new ArgumentException("Payload too large for one frame", nameof(payload));
        var frame = new byte[3 + payload.Length];
        frame[0] = (byte)id;
        frame[1] = (byte)(payload.Length >> 8);
        frame[2] = (byte)payload.Length;
        payload.CopyTo(frame, 3);
        await stream.WriteAsync(frame, ct).ConfigureAwait(false);
    }

    /// <summary>The next frame, or null at the end of the stream.</summary>
    public static async Task<(AudioStreamId Id, byte[] Payload)?> ReadAsync(Stream stream, CancellationToken ct)
    {
        var header = new byte[3];
        if (!await ReadExactlyOrEndAsync(stream, header, ct).ConfigureAwait(false))
            return null;
        var payload = new byte[(header[1] << 8) | header[2]];
        if (!await ReadExactlyOrEndAsync(stream, payload, ct).ConfigureAwait(false))
            return null;
        return ((AudioStreamId)header[0], payload);
    }

    private static async Task<bool> ReadExactlyOrEndAsync(Stream stream, byte[] buffer, CancellationToken ct)
    {
        try
        {
            await stream.ReadExactlyAsync(buffer, ct).ConfigureAwait(false);
            return true;
        }
        catch (EndOfStreamException)
        {
            return false;
        }
    }
}

public sealed class TcpClientTransport : IDisposable
{
    private readonly string _host;
    private readonly int _port;
    private readonly int _connectionTimeoutMs;
    private readonly bool _autoReconnect;
    private readonly int _reconnectDelayMs;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private CancellationTokenSource? _cts;
    private TcpClient? _client;
    private NetworkStream? _stream;
    private int _state;
    private long _framesSent, _framesReceived, _bytesSent, _bytesReceived;
    private int _connects;

    public TcpClientTransport(string host, int port, int connectionTimeoutMs, bool autoReconnect, int reconnectDelayMs)
    {
        _host = host;
        _port = port;
        _connectionTimeoutMs = connectionTimeoutMs;
        _autoReconnect = autoReconnect;
        _reconnectDelayMs = reconnectDelayMs;
    }

    public event Action<ConnectionState>? ConnectionStateChanged;

    /// <summary>Every frame received, with its stream id.</summary>
    public event Action<AudioStreamId, byte[]>? FrameReceived;

    public ConnectionState State => (ConnectionState)Volatile.Read(ref _state);

    public ConnectionMetrics GetMetrics() => new(
        Interlocked.Read(ref _framesSent), Interlocked.Read(ref _framesReceived),
        Interlocked.Read(ref _bytesSent), Interlocked.Read(ref _bytesReceived), Volatile.Read(ref _connects));

    /// <summary>
    /// Connects within the connection timeout. When that fails it throws, unless auto-reconnect is
    /// on: then it keeps trying in the background.
    /// </summary>
    public async Task StartAsync(CancellationToken ct)
    {
        await StopAsync().ConfigureAwait(false);
        var cts = new CancellationTokenSource();
        _cts = cts;
        try
        {
            await ConnectAsync(cts.Token, ct).ConfigureAwait(false);
        }
        catch (Exception) when (_autoReconnect && !ct.IsCancellationRequested)
        {
            SetState(ConnectionState.Disconnected);
            _ = Task.Run(() => ReconnectLoopAsync(cts.Token));
        }
    }

    public async Task SendAsync(AudioStreamId id, byte[] payload, CancellationToken ct)
    {
        var stream = _stream;
        if (stream is null || State != ConnectionState.Connected)
            throw new InvalidOperationException("Not connected");
        await _sendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await AudioFrameIO.WriteAsync(stream, id, payload, ct).ConfigureAwait(false);
            Interlocked.Increment(ref _framesSent);
            Interlocked.Add(ref _bytesSent, payload.Length + 3);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    public Task StopAsync()
    {
        var cts = Interlocked.Exchange(ref _cts, null);
        cts?.Cancel();
        CloseClient();
        SetState(ConnectionState.Disconnected);
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        StopAsync().GetAwaiter().GetResult();
        ConnectionStateChanged = null;
        FrameReceived = null;
    }

    private async Task ConnectAsync(CancellationToken life, CancellationToken caller)
    {
        SetState(ConnectionState.Connecting);
        var client = new TcpClient { NoDelay = true };
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(life, caller);
        timeout.CancelAfter(_connectionTimeoutMs);
        try
        {
            await client.ConnectAsync(_host, _port, timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!caller.IsCancellationRequested && !life.IsCancellationRequested)
        {
            client.Dispose();
            throw new TimeoutException($"Connecting to {_host}:{_port} timed out after {_connectionTimeoutMs} ms");
        }
        catch
        {
            client.Dispose();
            throw;
        }

        _client = client;
        _stream = client.GetStream();
        Interlocked.Increment(ref _connects);
        SetState(ConnectionState.Connected);
        _ = Task.Run(() => ReceiveLoopAsync(client, life));
    }

    private async Task ReceiveLoopAsync(TcpClient client, CancellationToken life)
    {
        try
        {
            var stream = client.GetStream();
            while (!life.IsCancellationRequested)
            {
                var frame = await AudioFrameIO.ReadAsync(stream, life).ConfigureAwait(false);
                if (frame is null)
                    break;
                Interlocked.Increment(ref _framesReceived);
                Interlocked.Add(ref _bytesReceived, frame.Value.Payload.Length + 3);
                FrameReceived?.Invoke(frame.Value.Id, frame.Value.Payload);
            }
        }
        catch (Exception)
        {
            // A dropped link ends the loop; reconnecting is decided below.
        }

        if (life.IsCancellationRequested || !ReferenceEquals(client, _client))
            return;
        CloseClient();
        SetState(ConnectionState.Disconnected);
        if (_autoReconnect)
            await ReconnectLoopAsync(life).ConfigureAwait(false);
    }

    private async Task ReconnectLoopAsync(CancellationToken life)
    {
        while (!life.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(_reconnectDelayMs, life).ConfigureAwait(false);
                await ConnectAsync(life, CancellationToken.None).ConfigureAwait(false);
                return;
            }
            catch (OperationCanceledException) when (life.IsCancellationRequested)
            {
                return;
            }
            catch (Exception)
            {
                SetState(ConnectionState.Disconnected);
            }
        }
    }

    private void CloseClient()
    {
        var client = Interlocked.Exchange(ref _client, null);
        _stream = null;
        try { client?.Dispose(); } catch { }
    }

    private void SetState(ConnectionState state)
    {
        if (Interlocked.Exchange(ref _state, (int)state) != (int)state)
            ConnectionStateChanged?.Invoke(state);
    }
}
